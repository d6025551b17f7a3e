/*
 * Builds a twice-sized variant of DvergerMageFire with a stone skin and gives it seven retuned
 * attacks, their spawned projectiles and area effects, a shield status effect, a death ragdoll and
 * a corrupted ground pool. Register drives everything: it finds the game prefabs with Find, copies
 * them into StoneSoldier's storage object with CloneItem, and overwrites their tuning. Attack
 * items go to items and helper objects go to prefabs, and all of them are registered with the
 * scene at the end. It depends on StoneSoldier having run first, because it reuses that class's
 * storage object, owned list and item list. BuildPool and DiscMesh make the pool that the brain
 * component receives, and Report returns the text summary that Register writes last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    // Earthen Cultist: a mini-boss of the Fenring Cultist faction, a 2x scaled
    // DvergerMageFire in a stone skin. His attacks are borrowed from other
    // creatures and retuned: a tarring leap, an earth fissure, a barrage of
    // falling stones, a shield, a burrow that leaves corrupted pools, and a slam.
    internal static class Eitrskarn
    {
        /// <summary>
        /// Name given to the cloned character root in Register, and the name under which it is
        /// registered with the scene.
        /// </summary>
        internal const string PrefabName = "IT_Eitrskarn";
        private const string DisplayName = "Earthen Cultist";
        /// <summary>
        /// Prefix put on every object cloned here, so each clone's name differs from the source
        /// prefab it was copied from.
        /// </summary>
        private const string P = "IT_Eitrskarn_";
        /// <summary>
        /// Applied to the localScale of both the character root and its death ragdoll.
        /// </summary>
        private const float Scale = 2f;
        /// <summary>
        /// Used twice: as his hit points and as the amount the Eitr Shield absorbs, so one shield
        /// can soak up as much damage as his full health.
        /// </summary>
        private const float Health = 250f;

        // How long a corrupted pool burns.
        internal const float PoolSeconds = 10f;

        /// <summary>
        /// Returns the initial text of report until Register has finished. After that it returns
        /// the summary that Register assembled.
        /// </summary>
        internal static string Report() => report;

        /// <summary>
        /// Looks for a prefab in four places in turn: the scene, ObjectDB's items, the items
        /// carried by the named creature's Humanoid, and finally any loaded root object with that
        /// exact name. It throws if all four fail, so a missing attack source aborts the whole
        /// Register call.
        /// </summary>
        private static GameObject Find(ZNetScene scene, string name, string creature = null)
        {
            GameObject go = scene.GetPrefab(name);
            if (go == null && ObjectDB.instance != null) go = ObjectDB.instance.GetItemPrefab(name);
            if (go == null && creature != null)
            {
                // GetPrefab is called a second time only when the first call found the creature,
                // so a missing creature yields null and skips to the last search.
                Character ch = scene.GetPrefab(creature) != null ? scene.GetPrefab(creature).GetComponent<Character>() : null;
                Humanoid h = ch as Humanoid;
                // Null item arrays become empty arrays so Concat and SelectMany never see null.
                // Default items come before random sets, and the first item with a matching name
                // wins.
                if (h != null) go = (h.m_defaultItems ?? new GameObject[0])
                    .Concat((h.m_randomSets ?? new Humanoid.ItemSet[0]).SelectMany(s => s.m_items ?? new GameObject[0]))
                    .FirstOrDefault(i => i != null && i.name == name);
            }
            // Requiring a null parent limits this to root objects, so a nested child that happens
            // to share the name is never returned.
            if (go == null) go = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(
                g => g != null && g.name == name && g.transform.parent == null);
            if (go == null) throw new InvalidOperationException("Prefab missing: " + name);
            return go;
        }

        /// <summary>
        /// Null prefabs are filtered out. Effects(null) therefore yields an empty list, which lets
        /// callers pass a GetPrefab result that may have failed.
        /// </summary>
        private static EffectList Effects(params GameObject[] prefabs)
        {
            return new EffectList
            {
                m_effectPrefabs = prefabs.Where(p => p != null)
                    .Select(p => new EffectList.EffectData { m_prefab = p, m_enabled = true, m_variant = -1 }).ToArray()
            };
        }

        /// <summary>
        /// Returns the copied shared data and hands back the new item object through weapon. The
        /// source's SharedData is copied memberwise through reflection because MemberwiseClone is
        /// protected. The Attack is then cloned separately, so retuning the copy leaves the game's
        /// own item unchanged. Other reference fields, such as the effect lists, still point at the
        /// source objects, which is why callers assign new EffectList instances instead of editing
        /// the existing ones.
        /// </summary>
        private static ItemDrop.ItemData.SharedData CloneItem(GameObject original, string name, GameObject storage,
            out GameObject weapon)
        {
            weapon = UnityEngine.Object.Instantiate(original, storage.transform, false);
            weapon.name = name;
            ItemDrop drop = weapon.GetComponent<ItemDrop>();
            ItemDrop source = original.GetComponent<ItemDrop>()
                ?? throw new InvalidOperationException("Attack item missing ItemDrop: " + original.name);
            drop.m_itemData = source.m_itemData.Clone();
            ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData)
                AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(source.m_itemData.m_shared, null);
            shared.m_attack = shared.m_attack.Clone();
            // Clearing this means the cloned attacks gain no extra damage per creature level.
            shared.m_damagesPerLevel = default(HitData.DamageTypes);
            // Resets the source's AI limits: the attack may be used anywhere, at any health, while
            // walking, and against enemies. Callers then narrow these where needed, as the shield
            // does with its 80% health limit.
            shared.m_aiInDungeonOnly = false;
            shared.m_aiMaxHealthPercentage = 1f;
            shared.m_aiMinHealthPercentage = 0f;
            shared.m_aiPrioritized = false;
            shared.m_aiWhenWalking = true;
            shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
            shared.m_toolTier = 0;
            shared.m_attack.m_attackOriginJoint = "";
            shared.m_attack.m_attackChainLevels = 0;
            drop.m_itemData.m_shared = shared;
            // The item's drop prefab is set to the clone itself, not to the source.
            drop.m_itemData.m_dropPrefab = weapon;
            // Every renderer and light in the clone is switched off, so the carried attack item
            // shows nothing.
            foreach (Renderer r in weapon.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (Light l in weapon.GetComponentsInChildren<Light>(true)) l.enabled = false;
            return shared;
        }

        /// <summary>
        /// Sets the AI's usage window for an attack: minimum and maximum range, the interval
        /// between uses, and the maximum angle. For example, Ai(shared, 5f, 13f, 5f, 20f) lets the
        /// leap be used only between 5 and 13 m, once every 5 s, within an angle of 20.
        /// </summary>
        private static void Ai(ItemDrop.ItemData.SharedData shared, float min, float max, float interval, float angle)
        {
            shared.m_aiAttackRangeMin = min;
            shared.m_aiAttackRange = max;
            shared.m_aiAttackInterval = interval;
            shared.m_aiAttackMaxAngle = angle;
        }

        private static void StripChildren(GameObject go)
        {
            // Runs backwards because DestroyImmediate removes each child at once and shifts the
            // indices that follow; a forward loop would skip every other child.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
        }

        // A prefab's visible child on its own, out of everything that drives it.
        private static GameObject Decoration(ZNetScene scene, string prefab, string child, Transform parent)
        {
            // Returns null when either the prefab or the named child is missing. Every caller
            // either skips a null result or ignores the return value.
            GameObject source = scene.GetPrefab(prefab);
            Transform found = source != null ? source.transform.Find(child) : null;
            if (found == null) return null;
            GameObject copy = UnityEngine.Object.Instantiate(found.gameObject, parent, false);
            copy.name = child;
            copy.SetActive(true);
            // Scripts and audio are stripped from the copy, leaving only its transforms, renderers
            // and particle systems.
            foreach (MonoBehaviour m in copy.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(m);
            foreach (AudioSource a in copy.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(a);
            return copy;
        }

        /// <summary>
        /// Order matters here. The tar status must be resolved before the leap and the pool use it.
        /// TarName must be set before BuildPool reads it. The items must be final before they
        /// become the character's default items. Every object must be built before the scene
        /// registration at the end. Missing required sources throw InvalidOperationException, while
        /// optional parts only log a warning.
        /// </summary>
        internal static void Register(ZNetScene scene)
        {
            GameObject dverger = StoneSoldier.Need(scene, "DvergerMageFire");
            GameObject jotun = StoneSoldier.Need(scene, "JotunWarrior");
            GameObject golem = scene.GetPrefab("StoneGolem");
            GameObject goblinShaman = scene.GetPrefab("GoblinShaman");
            // Storage is the parent for every clone made here; if it does not exist yet, Register
            // throws instead of building anything.
            GameObject storage = StoneSoldier.storage
                ?? throw new InvalidOperationException("BELBETRA storage missing (Soldier must register first).");
            // Materials, meshes and status effects created at runtime are added to this shared
            // list.
            List<UnityEngine.Object> owned = StoneSoldier.owned;
            Humanoid body = dverger.GetComponent<Humanoid>()
                ?? throw new InvalidOperationException("DvergerMageFire is not a Humanoid.");

            // His material, built from the golem's and the jotun's.
            Material material = StoneSoldier.CreateMaterial(golem, jotun, "eitrskarn5.jpg", "eitrskarn5_n.jpg", true);
            // The single material is used for both the living body and the ragdoll.
            material.name = "BELBETRA Eitrskarn";
            // This mesh data is read once and applied twice, to the ragdoll and to the root.
            StoneSoldier.MeshData meshData = StoneSoldier.MeshData.Read("eitrskarn5_body.bin");
            // The status he inflicts: the game's "Tared", or else the one the
            // BlobTar's attack carries.
            StatusEffect tarred = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect("Tared".GetStableHashCode()) : null;
            // Fallback when ObjectDB lacks the status: take the first BlobTar default item whose
            // attack carries a status effect, and use that effect.
            if (tarred == null)
            {
                GameObject tarblob = scene.GetPrefab("BlobTar");
                Humanoid tarblobBody = tarblob != null ? tarblob.GetComponent<Humanoid>() : null;
                GameObject tarAttack = tarblobBody != null ? tarblobBody.m_defaultItems.FirstOrDefault(i =>
                    i != null && i.GetComponent<ItemDrop>() != null
                    && i.GetComponent<ItemDrop>().m_itemData.m_shared.m_attackStatusEffect != null) : null;
                if (tarAttack != null) tarred = tarAttack.GetComponent<ItemDrop>().m_itemData.m_shared.m_attackStatusEffect;
            }
            // If tarred is still null, the leap applies no status and the pool is built without
            // one.
            if (tarred == null) BelbetraPlugin.Log.LogWarning("Eitrskarn: status effect Tared not found; his blows will only poison.");

            // The game's own effects.
            GameObject dig = scene.GetPrefab("vfx_Place_digg");
            GameObject stomp = scene.GetPrefab("vfx_troll_groundslam");
            GameObject crack = scene.GetPrefab("sfx_rock_destroyed") ?? scene.GetPrefab("sfx_troll_rock_destroyed");

            StringBuilder report = new StringBuilder();
            // Scale 2 formats as "2.0" with the "0.0" pattern.
            report.AppendLine("Earthen Cultist (base DvergerMageFire x" + Eitrskarn.Scale.ToString("0.0") + ", mini-boss)");
            report.AppendLine("Faction " + StoneSoldier.CultistFaction(scene) + " (Fenring Cultist)");
            report.AppendLine("HP " + Health.ToString("0")
                + ", always level 1; damage in the range of a 0-star DvergerMageFire (melee 70, fireball 130)");

            // items become the character's default items and are added to the shared item list.
            // prefabs are only registered with the scene.
            List<GameObject> items = new List<GameObject>();
            List<GameObject> prefabs = new List<GameObject>();

            // 1. Strike — his own staff blow, heavier.
            {
                GameObject weapon;
                // Usable from 0 to 3.4 m, every 3.5 s, within 35; the attack's own range below is
                // set to the same 3.4 m.
                Ai(CloneItem(Find(scene, "Dverger_melee", "DvergerMageFire"), P + "StaffStrike", storage, out weapon),
                    0f, 3.4f, 3.5f, 35f);
                // Replaces all of the source damage with 60 blunt.
                weapon.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages =
                    new HitData.DamageTypes { m_blunt = 60f };
                weapon.GetComponent<ItemDrop>().m_itemData.m_shared.m_attackForce = 40f;
                weapon.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackAnimation = "attack_poke";
                weapon.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackRange = 3.4f;
                weapon.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackHeight = 1.4f;
                items.Add(weapon);
            }

            // 2. CorruptedLeap — the Elaking's jump, poisoning and tarring what it hits.
            {
                GameObject weapon;
                ItemDrop.ItemData.SharedData shared = CloneItem(
                    Find(scene, "Elaking_AttackJump", "Elaking"), P + "CorruptedLeapStrike", storage, out weapon);
                shared.m_damages = new HitData.DamageTypes { m_blunt = 56f, m_poison = 19f };
                shared.m_attackForce = 35f;
                // May be null (see above). With a chance of 1, every hit applies it whenever a
                // status was found.
                shared.m_attackStatusEffect = tarred;
                shared.m_attackStatusEffectChance = 1f;
                shared.m_attack.m_attackAnimation = "attack_poke";
                // Switched to an area attack, which hits within a ray width of 2.6 around a 1.6 m
                // range.
                shared.m_attack.m_attackType = Attack.AttackType.Area;
                shared.m_attack.m_attackRange = 1.6f;
                shared.m_attack.m_attackHeight = 1f;
                shared.m_attack.m_attackRayWidth = 2.6f;
                shared.m_attack.m_speedFactor = 1f;
                shared.m_attack.m_speedFactorRotation = 0.5f;
                // The source's start effect is dropped; the troll ground slam plays on trigger, or
                // nothing if that prefab is missing.
                shared.m_startEffect = new EffectList();
                shared.m_triggerEffect = Effects(stomp);
                Ai(shared, 5f, 13f, 5f, 20f);
                items.Add(weapon);
                report.AppendLine("  " + weapon.name + ": leap, blunt 125 + poison 40 + Tarred around the landing, 5-13 m, every 5 s");
            }

            // 3. EarthenFissure — the Fader's fissure: eruptions of earth along
            //    the ground towards the target.
            {
                // The Aoe that deals the damage. Its children are stripped, and it is retuned to
                // use its own 55 blunt instead of the attacker's settings.
                GameObject eruption = UnityEngine.Object.Instantiate(Find(scene, "Fader_Fissure_AOE"), storage.transform, false);
                eruption.name = P + "EarthenFissure_AOE";
                StripChildren(eruption);
                Aoe aoe = eruption.GetComponent<Aoe>()
                    ?? throw new InvalidOperationException("Fader_Fissure_AOE has no Aoe.");
                aoe.m_useAttackSettings = false;
                aoe.m_damage = new HitData.DamageTypes { m_blunt = 55f };
                aoe.m_attackForce = 45f;
                aoe.m_dodgeable = true;
                aoe.m_blockable = true;
                aoe.m_statusEffect = "";
                aoe.m_radius = 2.4f;
                aoe.m_activationDelay = 0f;
                // With no delay, a 1.5 s lifetime and m_hitSame off, each eruption lasts briefly
                // and hits any one target at most once.
                aoe.m_hitInterval = 0f;
                aoe.m_ttl = 1.5f;
                aoe.m_hitOwner = false;
                aoe.m_hitSame = false;
                aoe.m_hitFriendly = false;
                aoe.m_hitProps = false;
                aoe.m_launchCharacters = false;
                prefabs.Add(eruption);

                // A bare object carrying BelbetraEitrskarnFissure, which the attack fires as its
                // single projectile. The component receives the eruption prefab and the warning,
                // burst and sound effects.
                GameObject spawn = new GameObject(P + "EarthenFissure_Spawn");
                spawn.transform.SetParent(storage.transform, false);
                BelbetraEitrskarnFissure fissure = spawn.AddComponent<BelbetraEitrskarnFissure>();
                fissure.Eruption = eruption;
                fissure.Warning = dig;
                fissure.Burst = stomp;
                fissure.Sound = crack;
                GameObject weapon;
                ItemDrop.ItemData.SharedData shared = CloneItem(
                    Find(scene, "Fader_Fissure", "Fader"), P + "EarthenFissure", storage, out weapon);
                shared.m_damages = new HitData.DamageTypes { m_blunt = 55f };
                shared.m_attack.m_attackAnimation = "attack_nova";
                shared.m_attack.m_attackType = Attack.AttackType.Projectile;
                // projectiles 1 and bursts 1 mean one spawn object per use of the attack.
                shared.m_attack.m_attackProjectile = spawn;
                shared.m_attack.m_projectiles = 1;
                shared.m_attack.m_projectileBursts = 1;
                shared.m_attack.m_attackRange = 1.5f;
                shared.m_attack.m_attackHeight = 0.2f;
                shared.m_attack.m_attackOffset = 0f;
                shared.m_attack.m_speedFactor = 0f;
                shared.m_attack.m_speedFactorRotation = 0.2f;
                shared.m_startEffect = new EffectList();
                shared.m_hitEffect = new EffectList();
                // Uses the Fader's pillar sound if it exists, otherwise the rock crack.
                shared.m_triggerEffect = Effects(scene.GetPrefab("sfx_fader_fissure_pillar") ?? crack);
                // Usable between 4 and 17 m, every 8 s.
                Ai(shared, 4f, 17f, 8f, 20f);
                items.Add(weapon);
                report.AppendLine("  " + weapon.name + ": 3-5 eruptions in a line, blunt 105 each, 4-17 m, every 8 s");
            }

            // 4. StoneBarrage — the Goblin King's meteor shower retuned:
            //    thrown stones falling onto the target.
            {
                // Each falling stone deals 48 blunt plus 7 pierce in a 1.6 radius and lasts at
                // most 8 s.
                GameObject stoneAttack = UnityEngine.Object.Instantiate(Find(scene, "troll_throw_projectile"), storage.transform, false);
                stoneAttack.name = P + "StoneProjectile";
                Projectile projectile = stoneAttack.GetComponent<Projectile>()
                    ?? throw new InvalidOperationException("troll_throw_projectile has no Projectile.");
                projectile.m_damage = new HitData.DamageTypes { m_blunt = 48f, m_pierce = 7f };
                projectile.m_aoe = 1.6f;
                projectile.m_attackForce = 45f;
                projectile.m_dodgeable = true;
                projectile.m_blockable = true;
                projectile.m_statusEffect = "";
                projectile.m_ttl = 8f;
                // Only the visual child shrinks, to 60% of its size; the projectile's own hit
                // values are set above.
                if (projectile.m_visual != null) projectile.m_visual.transform.localScale *= 0.6f;
                prefabs.Add(stoneAttack);

                // The meteor spawner is retuned to drop 3 to 6 stones on the closest enemy within
                // 45 m. They spread within 4.5 m of the target, start 20 above the snapped
                // terrain, and appear 0.3 s after firing and then 0.35 s apart at speed 20.
                GameObject spawner = UnityEngine.Object.Instantiate(Find(scene, "spawn_meteors"), storage.transform, false);
                spawner.name = P + "StoneBarrage_Spawn";
                SpawnAbility ability = spawner.GetComponent<SpawnAbility>()
                    ?? throw new InvalidOperationException("spawn_meteors has no SpawnAbility.");
                // Only the stone prefab built above is spawned.
                ability.m_spawnPrefab = new[] { stoneAttack };
                ability.m_minToSpawn = 3;
                ability.m_maxToSpawn = 6;
                ability.m_maxSpawned = 0;
                ability.m_targetType = SpawnAbility.TargetType.ClosestEnemy;
                ability.m_maxTargetRange = 45f;
                ability.m_spawnAtTarget = true;
                ability.m_spawnRadius = 4.5f;
                ability.m_circleSpawn = false;
                ability.m_snapToTerrain = true;
                ability.m_spawnGroundOffset = 20f;
                ability.m_initialSpawnDelay = 0.3f;
                ability.m_spawnDelay = 0.35f;
                ability.m_projectileVelocity = 20f;
                ability.m_projectileVelocityMax = 0f;
                ability.m_projectileAccuracy = 10f;
                ability.m_randomDirection = false;
                ability.m_preSpawnEffects = new EffectList();
                ability.m_spawnEffects = new EffectList();
                GameObject weapon;
                ItemDrop.ItemData.SharedData shared = CloneItem(
                    Find(scene, "GoblinKing_Meteors", "GoblinKing"), P + "StoneBarrage", storage, out weapon);
                shared.m_damages = new HitData.DamageTypes { m_blunt = 48f, m_pierce = 7f };
                shared.m_attack.m_attackAnimation = "attack_fireshower";
                shared.m_attack.m_attackType = Attack.AttackType.Projectile;
                // The attack fires the spawner itself as its projectile, and the spawner then
                // produces the stones.
                shared.m_attack.m_attackProjectile = spawner;
                shared.m_attack.m_projectiles = 1;
                shared.m_attack.m_projectileBursts = 1;
                shared.m_attack.m_attackRange = 0.5f;
                shared.m_attack.m_attackHeight = 1.5f;
                shared.m_attack.m_speedFactor = 0f;
                shared.m_attack.m_speedFactorRotation = 0.2f;
                shared.m_startEffect = new EffectList();
                shared.m_trailStartEffect = new EffectList();
                shared.m_hitEffect = new EffectList();
                shared.m_triggerEffect = Effects(scene.GetPrefab("sfx_stonegolem_attack_wosh"));
                // Usable between 8 and 25 m, every 10 s, within 30.
                Ai(shared, 8f, 25f, 10f, 30f);
                items.Add(weapon);
                report.AppendLine("  " + weapon.name + ": 3-5 falling stones, blunt 90 + pierce 15 each, 8-25 m, every 10 s");
            }

            // 5. EitrShield — the GoblinShaman's protective bubble, cast on himself.
            GameObject protectItem = Find(scene, "GoblinShaman_attack_protect", "GoblinShaman");
            // The cast with as yields null when the protect item's status is missing or is not an
            // SE_Shield. Find has already thrown if the item itself is missing.
            SE_Shield baseShield = protectItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_attackStatusEffect as SE_Shield;
            SE_Shield eitrShield = null;
            if (baseShield != null)
            {
                // A separate status-effect instance, so the goblin's own shield keeps its values.
                // This copy absorbs 250 damage, gains nothing from world level, and lasts 20 s.
                eitrShield = UnityEngine.Object.Instantiate(baseShield);
                eitrShield.name = P + "EitrShield_SE";
                eitrShield.m_name = "Eitr Shield";
                eitrShield.m_absorbDamage = Health;
                eitrShield.m_absorbDamageWorldLevel = 0f;
                eitrShield.m_ttl = 20f;
                owned.Add(eitrShield);
                // The bubble is tinted green.
                GameObject bubble = baseShield.m_startEffects.m_effectPrefabs
                    .Select(e => e.m_prefab).FirstOrDefault(p => p != null && p.name == "vfx_GoblinShield");
                if (bubble != null)
                {
                    GameObject tinted = UnityEngine.Object.Instantiate(bubble, storage.transform, false);
                    tinted.name = P + "EitrShield_vfx";
                    // Colours are multiplied component by component, so a white (1,1,1,1) tint
                    // becomes (0.45,0.75,0.25,1), and any existing tint keeps its shading but
                    // shifts towards green.
                    Color green = new Color(0.45f, 0.75f, 0.25f, 1f);
                    foreach (Renderer r in tinted.GetComponentsInChildren<Renderer>(true))
                    {
                        // Particle renderers are skipped here; their colour is set through the
                        // main module below.
                        if (r.sharedMaterial == null || r is ParticleSystemRenderer) continue;
                        // Each renderer gets a new material, so the shared bubble material used by
                        // the goblin shield keeps its colour.
                        Material m = new Material(r.sharedMaterial);
                        owned.Add(m);
                        foreach (string prop in new[] { "_Color", "_TintColor", "_EmissionColor" })
                            if (m.HasProperty(prop)) m.SetColor(prop, m.GetColor(prop) * green);
                        r.sharedMaterial = m;
                    }
                    foreach (ParticleSystem ps in tinted.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ParticleSystem.MainModule main = ps.main;
                        main.startColor = new Color(0.35f, 0.5f, 0.2f, 0.6f);
                    }
                    foreach (Light l in tinted.GetComponentsInChildren<Light>(true)) l.color = new Color(0.5f, 0.9f, 0.3f);
                    prefabs.Add(tinted);
                    // Rebuilds the start-effect list entry by entry, copying every setting and
                    // swapping only the bubble for the tinted copy.
                    eitrShield.m_startEffects = new EffectList { m_effectPrefabs = baseShield.m_startEffects.m_effectPrefabs
                        .Select(e => new EffectList.EffectData
                        {
                            m_prefab = e.m_prefab == bubble ? tinted : e.m_prefab,
                            m_enabled = e.m_enabled, m_variant = e.m_variant, m_attach = e.m_attach,
                            m_follow = e.m_follow, m_inheritParentRotation = e.m_inheritParentRotation,
                            m_inheritParentScale = e.m_inheritParentScale, m_multiplyParentVisualScale = e.m_multiplyParentVisualScale,
                            m_randomRotation = e.m_randomRotation, m_scale = e.m_scale, m_childTransform = e.m_childTransform
                        }).ToArray() };
                }
                // Added to ObjectDB so the effect can be found by its hash. The Contains check
                // stops this same object from being added twice.
                if (ObjectDB.instance != null && !ObjectDB.instance.m_StatusEffects.Contains(eitrShield))
                    ObjectDB.instance.m_StatusEffects.Add(eitrShield);
            }
            else
            {
                BelbetraPlugin.Log.LogWarning("Eitrskarn: GoblinShaman_shield not found; Eitr Shield disabled.");
            }

            {
                GameObject weapon;
                // The item is built even when there is no shield, but it joins items only when
                // eitrShield exists.
                ItemDrop.ItemData.SharedData shared = CloneItem(protectItem, P + "EitrShield", storage, out weapon);
                shared.m_damages = default(HitData.DamageTypes);
                shared.m_attackStatusEffect = null;
                // The shield is carried as the consume status instead of the attack status, and it
                // deals no damage and fires nothing. Its hash is also handed to the brain as
                // ShieldHash.
                shared.m_consumeStatusEffect = eitrShield;
                shared.m_attack.m_attackAnimation = "attack_protect";
                shared.m_attack.m_attackType = Attack.AttackType.None;
                shared.m_attack.m_attackProjectile = null;
                shared.m_attack.m_speedFactor = 0f;
                shared.m_attack.m_speedFactorRotation = 0.2f;
                // Offered only below 80% health, and given priority over the other attacks.
                shared.m_aiMaxHealthPercentage = 0.8f;
                shared.m_aiPrioritized = true;
                Ai(shared, 0f, 40f, 25f, 90f);
                if (eitrShield != null)
                {
                    items.Add(weapon);
                    report.AppendLine("  " + weapon.name + ": absorbs 250 damage for 20 s, on himself, below 80% HP, every 25 s");
                }
            }

            // 6. CorruptedBurrow — the Seeker Queen's teleport, retuned: he digs
            //    in and comes up near the target, leaving corrupted pools.
            if (tarred != null) TarName = tarred.name;
            // The pool applies tar only when a tar status exists.
            GameObject pool = BuildPool(scene, storage, owned, tarred != null);
            prefabs.Add(pool);
            {
                GameObject weapon;
                ItemDrop.ItemData.SharedData shared = CloneItem(
                    Find(scene, "SeekerQueen_Teleport", "SeekerQueen"), P + "Burrow", storage, out weapon);
                // Emission is turned off on every particle system of the teleport item, and below
                // all its effects, damage and projectile are cleared, so the attack only plays the
                // heal animation. The pool and burrow effects go to the brain further down.
                foreach (ParticleSystem ps in weapon.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.EmissionModule em = ps.emission;
                    em.enabled = false;
                }
                shared.m_damages = default(HitData.DamageTypes);
                shared.m_attack.m_attackAnimation = "attack_heal";
                shared.m_attack.m_attackType = Attack.AttackType.None;
                shared.m_attack.m_attackProjectile = null;
                shared.m_attack.m_speedFactor = 0f;
                shared.m_attack.m_speedFactorRotation = 0f;
                shared.m_startEffect = new EffectList();
                shared.m_triggerEffect = new EffectList();
                shared.m_hitEffect = new EffectList();
                // Usable between 8 and 25 m, every 12 s, within 90.
                Ai(shared, 8f, 25f, 12f, 90f);
                items.Add(weapon);
                report.AppendLine("  " + weapon.name + ": digs in, comes up 8-18 m from the target and leaves 5 pools (poison 25 + Tarred, "
                    + PoolSeconds.ToString("0") + " s), 8-25 m, every 25 s");
            }

            // 7. StonefallSlam — the Goblin King's nova, retuned: a slam around
            //    him that spawns a shockwave.
            GameObject shockwave = UnityEngine.Object.Instantiate(Find(scene, "vfx_gdking_stomp"), storage.transform, false);
            shockwave.name = P + "StoneShockwave";
            // The stomp effect is enlarged to 1.6 times its size, and the sledge's "waves" child
            // is added when it exists.
            shockwave.transform.localScale = Vector3.one * 1.6f;
            Decoration(scene, "vfx_sledge_iron_hit", "waves", shockwave.transform);
            prefabs.Add(shockwave);
            {
                GameObject weapon;
                ItemDrop.ItemData.SharedData shared = CloneItem(
                    Find(scene, "GoblinKing_Nova", "GoblinKing"), P + "StonefallSlam", storage, out weapon);
                shared.m_damages = new HitData.DamageTypes { m_blunt = 72f };
                shared.m_attackForce = 110f;
                shared.m_dodgeable = true;
                shared.m_blockable = true;
                shared.m_attack.m_attackAnimation = "attack_nova";
                shared.m_attack.m_attackType = Attack.AttackType.Area;
                // The shockwave object is spawned when the attack triggers.
                shared.m_attack.m_spawnOnTrigger = shockwave;
                // A zero range with a ray width of 7 centres the area hit on him.
                shared.m_attack.m_attackRange = 0f;
                shared.m_attack.m_attackOffset = 0f;
                shared.m_attack.m_attackHeight = 0.3f;
                shared.m_attack.m_attackRayWidth = 7f;
                // Triples the stagger dealt, along with the raised knockback of 110.
                shared.m_attack.m_staggerMultiplier = 3f;
                shared.m_attack.m_speedFactor = 0f;
                shared.m_attack.m_speedFactorRotation = 0f;
                shared.m_triggerEffect = Effects(scene.GetPrefab("sfx_gdking_stomp") ?? crack);
                shared.m_startEffect = new EffectList();
                shared.m_aiPrioritized = true;
                // Usable from 0 to 9 m, every 10 s, at any angle up to 180, and prioritised.
                Ai(shared, 0f, 9f, 10f, 180f);
                items.Add(weapon);
                report.AppendLine("  " + weapon.name + ": jumps, hangs, slams down; shockwave radius 7 m, blunt 135, heavy stagger and knockback, 0-9 m, every 10 s");
            }

            // The attack items join the shared item list.
            StoneSoldier.itemPrefabs.AddRange(items);
            // The base ragdoll is the first death-effect prefab that carries a Ragdoll component.
            GameObject baseRagdoll = body.m_deathEffects.m_effectPrefabs.Select(e => e.m_prefab)
                .FirstOrDefault(p => p != null && p.GetComponent<Ragdoll>() != null);
            GameObject deathRagdoll = null;
            if (baseRagdoll != null)
            {
                // His own ragdoll, built from the base's.
                try
                {
                    deathRagdoll = UnityEngine.Object.Instantiate(baseRagdoll, storage.transform, false);
                    deathRagdoll.name = P + "Ragdoll";
                    // Removed for the same reason as on the root below.
                    foreach (LevelEffects level in deathRagdoll.GetComponentsInChildren<LevelEffects>(true))
                        UnityEngine.Object.DestroyImmediate(level);
                    foreach (LODGroup lod in deathRagdoll.GetComponentsInChildren<LODGroup>(true))
                        UnityEngine.Object.DestroyImmediate(lod);
                    // The ragdoll's bones are moved into his pose.
                    BelbetraBoneLayout.Apply(deathRagdoll, EitrskarnPose.Bones.Select(b => new KeyValuePair<string, Vector3>(b.Name, b.Rest)));
                    // Each joint's connected anchor is recomputed from where its
                    // own anchor now lies.
                    foreach (Joint j in deathRagdoll.GetComponentsInChildren<Joint>(true))
                    {
                        if (j.connectedBody == null) continue;
                        j.autoConfigureConnectedAnchor = false;
                        j.connectedAnchor = j.connectedBody.transform.InverseTransformPoint(j.transform.TransformPoint(j.anchor));
                    }
                    SkinnedMeshRenderer ragdollSkin = StoneSoldier.ApplySkin(deathRagdoll, meshData, material, owned);
                    Ragdoll dr = deathRagdoll.GetComponent<Ragdoll>();
                    // The ragdoll shows the new skin, drops items, and is scaled to match the
                    // living body.
                    dr.m_mainModel = ragdollSkin;
                    dr.m_dropItems = true;
                    deathRagdoll.transform.localScale = Vector3.one * Eitrskarn.Scale;
                }
                catch (Exception ex)
                {
                    BelbetraPlugin.Log.LogWarning("Earthen Cultist: ragdoll failed (he will vanish on death): " + ex.Message);
                    if (deathRagdoll != null) UnityEngine.Object.DestroyImmediate(deathRagdoll);
                    deathRagdoll = null;
                }
            }

            // The character itself.
            GameObject root = UnityEngine.Object.Instantiate(dverger, storage.transform, false);
            root.name = PrefabName;
            Humanoid humanoid = root.GetComponent<Humanoid>();
            humanoid.m_name = DisplayName;
            humanoid.m_group = "";
            humanoid.m_faction = StoneSoldier.CultistFaction(scene);
            humanoid.m_health = Health;
            humanoid.m_boss = false;
            humanoid.m_defeatSetGlobalKey = "";
            // Only the attack items built above are carried; every random weapon, armour, shield,
            // item and set list is emptied.
            humanoid.m_defaultItems = items.ToArray();
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            // Immune to poison.
            humanoid.m_damageModifiers.m_poison = HitData.DamageModifier.Immune;
            BaseAI ai = root.GetComponent<BaseAI>();
            // Both checks tolerate a clone without these AI components.
            if (ai != null) ai.m_aggravatable = false;
            MonsterAI mai = root.GetComponent<MonsterAI>();
            if (mai != null)
            {
                mai.m_circulateWhileCharging = false;
                mai.m_fleeIfHurtWhenTargetCantBeReached = false;
            }
            // Hit, alert, idle and death effects are borrowed from GoblinShaman when it exists.
            // Otherwise the death effects stay those of the base body.
            Character shamanCharacter = goblinShaman != null ? goblinShaman.GetComponent<Character>() : null;
            BaseAI shamanAi = goblinShaman != null ? goblinShaman.GetComponent<BaseAI>() : null;
            if (shamanCharacter != null) humanoid.m_hitEffects = shamanCharacter.m_hitEffects;
            if (shamanAi != null && ai != null)
            {
                ai.m_alertedEffects = shamanAi.m_alertedEffects;
                ai.m_idleSound = shamanAi.m_idleSound;
            }
            humanoid.m_deathEffects = StoneSoldier.BuildDeathEffects(
                shamanCharacter != null ? shamanCharacter.m_deathEffects : body.m_deathEffects, deathRagdoll);
            CharacterDrop drop = root.GetComponent<CharacterDrop>();
            // He drops nothing.
            if (drop != null) drop.m_drops.Clear();
            // The level effects of the body would swap the base's materials back in.
            foreach (LevelEffects level in root.GetComponentsInChildren<LevelEffects>(true))
                UnityEngine.Object.DestroyImmediate(level);
            // LOD groups are removed along with the level effects.
            foreach (LODGroup g in root.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(g);
            // The base's animation effects are replaced by a sink for their events.
            foreach (AnimationEffect e in root.GetComponentsInChildren<AnimationEffect>(true))
            {
                GameObject bearer = e.gameObject;
                UnityEngine.Object.DestroyImmediate(e);
                bearer.AddComponent<BelbetraAnimEventSink>();
            }
            // Apply returns each moved bone with a Vector3 value; keys and values of one
            // Dictionary enumerate in matching order, so the three arrays below stay parallel.
            Dictionary<Transform, Vector3> vanilla = BelbetraBoneLayout.Apply(root, EitrskarnPose.Bones
                .Select(b => new KeyValuePair<string, Vector3>(b.Name, b.Rest)));
            SkinnedMeshRenderer skin = StoneSoldier.ApplySkin(root, meshData, material, owned);
            // Off screen, a culled skinned mesh stops the joints from following the animator.
            foreach (Animator an in root.GetComponentsInChildren<Animator>(true))
                an.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            BelbetraBoneLayout layout = root.AddComponent<BelbetraBoneLayout>();
            layout.Bones = vanilla.Keys.ToArray();
            layout.Local = vanilla.Values.ToArray();
            layout.Vanilla = vanilla.Keys.Select(k => BelbetraBoneLayout.VanillaOf(k)).ToArray();
            // The brain receives the visual transform, the new skin, the pool, the dust, and the
            // queen's burrow-down and burrow-up effects.
            BelbetraEitrskarnBrain brain = root.AddComponent<BelbetraEitrskarnBrain>();
            brain.Visual = root.transform.Find("Visual");
            brain.Body = skin;
            brain.Pool = pool;
            brain.Dust = dig;
            brain.BurrowDown = scene.GetPrefab("fx_Queen_BurrowDown");
            brain.BurrowUp = scene.GetPrefab("fx_Queen_BurrowUp");
            // Zero when no shield was built.
            brain.ShieldHash = eitrShield != null ? eitrShield.NameHash() : 0;

            // Scaled after skinning and posing, so the whole object grows uniformly.
            root.transform.localScale = Vector3.one * Eitrskarn.Scale;
            root.AddComponent<BelbetraCreature>();
            root.AddComponent<BelbetraLevelLock>();

            // Items, helper prefabs, the ragdoll (when there is one) and finally the root are
            // registered with the scene. The shared item list then goes to ObjectDB.
            foreach (GameObject i in items) StoneSoldier.RegisterScene(scene, i);
            foreach (GameObject p in prefabs) StoneSoldier.RegisterScene(scene, p);
            if (deathRagdoll != null) StoneSoldier.RegisterScene(scene, deathRagdoll);
            StoneSoldier.RegisterScene(scene, root);
            StoneSoldier.RegisterItems(ObjectDB.instance);

            // Trailing line breaks are trimmed before the summary is stored and logged.
            Eitrskarn.report = report.ToString().TrimEnd();
            BelbetraPlugin.Log.LogInfo(Eitrskarn.report);
        }

        // A low pool on the ground that poisons and tars. The disc is a green
        // variant of the thrown stone's material, strewn with small stone fragments.
        private static GameObject BuildPool(ZNetScene scene, GameObject storage, List<UnityEngine.Object> owned, bool tar)
        {
            // Starts from the fire staff's cluster-bomb Aoe; its children and any script whose
            // type is named SmokeSpawner are removed. That script is matched by type name, not by
            // type.
            GameObject go = UnityEngine.Object.Instantiate(Find(scene, "DvergerStaffFire_clusterbomb_aoe"), storage.transform, false);
            go.name = P + "CorruptedPool";
            StripChildren(go);
            foreach (MonoBehaviour m in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (m == null || m.GetType().Name != "SmokeSpawner") continue;
                UnityEngine.Object.DestroyImmediate(m);
            }
            Aoe aoe = go.GetComponent<Aoe>() ?? throw new InvalidOperationException("Cluster bomb AoE has no Aoe.");
            aoe.m_useAttackSettings = false;
            // 12 poison after a 0.6 s delay, with a 1 s hit interval, in a 2.1 radius for
            // PoolSeconds. It has no force and cannot be dodged or blocked.
            aoe.m_damage = new HitData.DamageTypes { m_poison = 12f };
            aoe.m_statusEffect = tar ? TarName : "";
            aoe.m_attackForce = 0f;
            aoe.m_dodgeable = false;
            aoe.m_blockable = false;
            aoe.m_radius = 2.1f;
            aoe.m_activationDelay = 0.6f;
            aoe.m_hitInterval = 1f;
            aoe.m_ttl = PoolSeconds;
            aoe.m_hitOwner = false;
            aoe.m_hitSame = false;
            aoe.m_hitFriendly = false;
            aoe.m_hitProps = false;
            aoe.m_hitTerrain = false;
            aoe.m_launchCharacters = false;
            foreach (TimedDestruction t in go.GetComponentsInChildren<TimedDestruction>(true))
                t.m_timeout = Mathf.Max(t.m_timeout, aoe.m_ttl + 1f);
            SphereCollider sc = go.GetComponent<SphereCollider>();
            // The collider is matched to the Aoe radius of 2.1.
            if (sc != null) sc.radius = aoe.m_radius;

            GameObject stone = scene.GetPrefab("troll_throw_projectile");
            // When the stone has no mesh renderer or material, the pool gets neither the disc nor
            // the fragments, only the effects below.
            MeshRenderer rockRenderer = stone != null ? stone.GetComponentInChildren<MeshRenderer>(true) : null;
            MeshFilter rockFilter = stone != null ? stone.GetComponentInChildren<MeshFilter>(true) : null;
            if (rockRenderer != null && rockRenderer.sharedMaterial != null)
            {
                Material earth = new Material(rockRenderer.sharedMaterial) { name = "BELBETRA corrupted earth" };
                if (earth.HasProperty("_Color")) earth.color = new Color(0.20f, 0.26f, 0.12f, 1f);
                if (earth.HasProperty("_Glossiness")) earth.SetFloat("_Glossiness", 0.55f);
                owned.Add(earth);
                GameObject floor = new GameObject("earth");
                floor.transform.SetParent(go.transform, false);
                floor.transform.localPosition = new Vector3(0f, 0.03f, 0f);
                floor.AddComponent<MeshFilter>().sharedMesh = Eitrskarn.DiscMesh(owned);
                floor.AddComponent<MeshRenderer>().sharedMaterial = earth;

                Material crust = new Material(rockRenderer.sharedMaterial) { name = "BELBETRA corrupted stone" };
                if (crust.HasProperty("_Color")) crust.color = new Color(0.42f, 0.48f, 0.34f, 1f);
                owned.Add(crust);
                if (rockFilter != null && rockFilter.sharedMesh != null)
                {
                    // Fragment sizes are relative to the stone mesh's own world scale, so each
                    // comes out at 0.12 to 0.28 times it.
                    float scale = rockFilter.transform.lossyScale.x;
                    // A fixed seed gives the same 9 fragments every time, placed 0.4 to 1.8 m from
                    // the centre with random rotations.
                    System.Random random = new System.Random(7);
                    for (int i = 0; i < 9; i++)
                    {
                        double angle = random.NextDouble() * Math.PI * 2.0;
                        double radius = 0.4 + random.NextDouble() * 1.4;
                        GameObject fragment = new GameObject("fragment");
                        fragment.transform.SetParent(go.transform, false);
                        fragment.transform.localPosition = new Vector3(
                            (float)(Math.Cos(angle) * radius), 0.04f, (float)(Math.Sin(angle) * radius));
                        fragment.transform.localRotation = Quaternion.Euler(
                            random.Next(360), random.Next(360), random.Next(360));
                        fragment.transform.localScale = Vector3.one * scale * (0.12f + (float)random.NextDouble() * 0.16f);
                        fragment.AddComponent<MeshFilter>().sharedMesh = rockFilter.sharedMesh;
                        fragment.AddComponent<MeshRenderer>().sharedMaterial = crust;
                    }
                }
            }
            // Poison smoke and tar bubbles, looping, spread over a circle on the disc.
            foreach (GameObject effect in new[] {
                Decoration(scene, "vfx_Poison", "smoke_world", go.transform),
                Decoration(scene, "fx_tar_bubbles", "bubbles", go.transform) })
            {
                if (effect == null) continue;
                // Both effects are made to loop and emit from a 1.6 radius circle turned flat onto
                // the disc.
                effect.transform.localPosition = new Vector3(0f, 0.10f, 0f);
                foreach (ParticleSystem ps in effect.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = ps.main;
                    main.loop = true;
                    main.playOnAwake = true;
                    ParticleSystem.ShapeModule shape = ps.shape;
                    shape.enabled = true;
                    shape.shapeType = ParticleSystemShapeType.Circle;
                    shape.radius = 1.6f;
                    shape.rotation = new Vector3(-90f, 0f, 0f);
                    // Only the tar bubbles are recoloured and slowed to 5 particles per second.
                    if (effect.name == "bubbles")
                    {
                        main.startColor = new Color(0.30f, 0.42f, 0.14f, 1f);
                        ParticleSystem.EmissionModule em = ps.emission;
                        em.rateOverTime = 5f;
                    }
                }
            }
            return go;
        }

        // A low disc: a raised centre, an uneven inner ring and a ragged outer
        // edge that dips into the ground.
        private static Mesh DiscMesh(List<UnityEngine.Object> owned)
        {
            // Vertex 0 is the centre at height 0.07. Vertices 1 to 28 form the inner ring at
            // radius 1 to 1.3 and height 0.05. Vertices 29 to 56 form the outer ring at radius
            // 1.75 to 2.2 and height -0.02, so 57 vertices in all.
            const int Segments = 28;
            // A fixed seed gives the same ragged outline on every registration.
            System.Random random = new System.Random(3);
            Vector3[] vertices = new Vector3[1 + 2 * Segments];
            Vector2[] uvs = new Vector2[vertices.Length];
            List<int> triangles = new List<int>();
            vertices[0] = new Vector3(0f, 0.07f, 0f);
            uvs[0] = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * Mathf.PI * 2f / Segments;
                float inner = 1f + (float)random.NextDouble() * 0.3f;
                float outer = 1.75f + (float)random.NextDouble() * 0.45f;
                vertices[1 + i] = new Vector3(Mathf.Cos(angle) * inner, 0.05f, Mathf.Sin(angle) * inner);
                vertices[1 + Segments + i] = new Vector3(Mathf.Cos(angle) * outer, -0.02f, Mathf.Sin(angle) * outer);
                // The inner ring maps to UV radius 0.25 and the outer ring to 0.5 around the
                // texture centre.
                uvs[1 + i] = new Vector2(0.5f + Mathf.Cos(angle) * 0.25f, 0.5f + Mathf.Sin(angle) * 0.25f);
                uvs[1 + Segments + i] = new Vector2(0.5f + Mathf.Cos(angle) * 0.5f, 0.5f + Mathf.Sin(angle) * 0.5f);
            }
            for (int i = 0; i < Segments; i++)
            {
                // n wraps the last segment back to the first: for i = 27, n = 0, which closes the
                // disc.
                int n = (i + 1) % Segments;
                // Each segment adds one centre triangle and two triangles joining the rings,
                // giving 84 triangles and 252 indices.
                triangles.AddRange(new[] { 0, 1 + n, 1 + i });
                triangles.AddRange(new[] { 1 + i, 1 + n, 1 + Segments + n });
                triangles.AddRange(new[] { 1 + i, 1 + Segments + n, 1 + Segments + i });
            }
            Mesh mesh = new Mesh { name = "BELBETRA corrupted pool" };
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = triangles.ToArray();
            // Normals, tangents and bounds are rebuilt once all vertices and triangles are in
            // place.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            owned.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// Report returns this text until Register replaces it at the end.
        /// </summary>
        private static string report = "Eitrskarn nie jest zarejestrowany.";
        /// <summary>
        /// Replaced with the found status's name in Register; BuildPool reads it only when its tar
        /// flag is set.
        /// </summary>
        private static string TarName = "Tared";
    }
}
