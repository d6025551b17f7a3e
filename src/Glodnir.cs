/*
 * Builds the Ember Cultist creature prefab by cloning the Dverger fire mage and grafting in parts
 * of other vanilla creatures. Register first copies four attack items from their source humanoids
 * and sets their fire damage and AI ranges. It then tries to add a self-shield item copied from
 * the Goblin Shaman, reskins a ragdoll corpse and the creature with the shared mesh data and bone
 * layout, and attaches donor animation, shield casting, a staff flame, a level lock and burn
 * capping. Every clone is parented under StoneSoldier's storage object, so StoneSoldier must have
 * registered first, and Report returns the summary text built along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

// Ember Cultist: the Dverger fire mage scaled up as a mini-boss of the cultists' faction. He casts the
// fireball, the fire burst with its field, the cultist's flame cone and the cluster bomb, raises the
// Goblin Shaman's shield on himself when hurt, and his burning is capped by BelbetraBurnCap.
internal static class Glodnir
{
    /// <summary>
    /// The finished creature prefab takes this name, and it is registered with the scene under it.
    /// </summary>
    internal const string PrefabName = "BELBETRA_Glodnir";
    private const string DisplayName = "Ember Cultist";
    /// <summary>
    /// Applied to the creature, its corpse and each attack offset, and used to place the staff
    /// flame: 1.9 times the mage's size.
    /// </summary>
    private const float Scale = 1.9f;
    private const int Stars = 2;
    /// <summary>
    /// Burn damage per second handed to BelbetraBurnCap and printed in the report.
    /// </summary>
    private const float BurnTick = 5f;

    /// <summary>
    /// One attack to copy: where to find the vanilla item and what to overwrite on the copy.
    /// </summary>
    private struct AttackSpec
    {
        /// <summary>
        /// Suffix names the copy and selects its fixed fire value; Source and Item locate the
        /// vanilla item; a null Animation or Projectile keeps the source's own; Note is only
        /// printed in the report.
        /// </summary>
        public string Suffix, Source, Item, Animation, Projectile, Note;
        /// <summary>
        /// The Ai fields go into the item's shared AI settings, Range and Height into its Attack;
        /// Fire, when above zero, replaces the item's own fire damage in the damage factor
        /// calculation.
        /// </summary>
        public float AiRange, AiRangeMin, AiInterval, AiMaxAngle, Range, Height, Fire;
    }

    // His spells: the fire mage's fireball, fire burst and cluster bomb, and the cultist's flame cone.
    private static readonly AttackSpec[] Attacks =
    {
        new AttackSpec { Suffix = "fireball", Source = "DvergerMageFire",
            Item = "DvergerStaffFire_fireball",
            AiRange = 18f, AiRangeMin = 2f, AiInterval = 5f, AiMaxAngle = 15f, Range = 1f, Height = 2.2f },
        // The fire burst: the fireball's fire field, laid down close around him.
        new AttackSpec { Suffix = "fireburst", Source = "DvergerMageFire",
            Item = "DvergerStaffFire_fireball",
            AiRange = 5f, AiRangeMin = 0f, AiInterval = 11f, AiMaxAngle = 35f, Range = 2.4f, Height = 0.4f,
            Animation = "attack_poke", Projectile = "DvergerStaffFire_fire_aoe",
            Fire = 120f, Note = "fire field of the mage's fireball, 100 fire/s" },
        // The flame cone, the cultist's own attack with its own animation.
        new AttackSpec { Suffix = "flamecone", Source = "Fenring_Cultist",
            Item = "Fenring_attack_flames",
            AiRange = 7f, AiRangeMin = 2f, AiInterval = 9f, AiMaxAngle = 12f, Range = 0.6f, Height = 1.5f,
            Animation = "coaht_flames" },
        // The cluster bomb, thrown from long range.
        new AttackSpec { Suffix = "clusterbomb", Source = "DvergerMageFire",
            Item = "DvergerStaffFire_clusterbomb",
            AiRange = 30f, AiRangeMin = 5f, AiInterval = 18f, AiMaxAngle = 30f, Range = 1f, Height = 2.7f }
    };

    /// <summary>
    /// Gives the summary text for display or logging.
    /// </summary>
    internal static string Report() => report;
    /// <summary>
    /// Returned until Register completes, when the assembled summary replaces it.
    /// </summary>
    private static string report = "Glóðnir nie jest zarejestrowany.";

    /// <summary>
    /// Searches default items, then random weapons, then every random set's items, treating null
    /// arrays as empty, and returns the first non-null object whose name matches exactly; it throws
    /// when there is no match, so a missing attack aborts Register.
    /// </summary>
    private static GameObject FindItem(Humanoid humanoid, string name) =>
        (humanoid.m_defaultItems ?? new GameObject[0]).Concat(humanoid.m_randomWeapon ?? new GameObject[0])
            .Concat((humanoid.m_randomSets ?? new Humanoid.ItemSet[0]).SelectMany(s => s.m_items ?? new GameObject[0]))
            .FirstOrDefault(i => i != null && i.name == name)
        ?? throw new InvalidOperationException("Attack item missing: " + name);

    /// <summary>
    /// Clones are created in dependency order: the small fire field before the fireball that spawns
    /// it, the attack items before they become default items, and the corpse before the death
    /// effects that reference it; items, corpse and creature are registered with the scene only at
    /// the end.
    /// </summary>
    internal static void Register(ZNetScene scene)
    {
        // Need is used for the mage and the Jotun, while the golem and shaman come from GetPrefab
        // and may be null; a null shaman is handled below by skipping the shield and keeping the
        // mage's death effects.
        GameObject source = StoneSoldier.Need(scene, "DvergerMageFire"),
            jotun = StoneSoldier.Need(scene, "JotunWarrior"),
            golem = scene.GetPrefab("StoneGolem"),
            shaman = scene.GetPrefab("GoblinShaman");
        GameObject storage = StoneSoldier.storage
            ?? throw new InvalidOperationException("BELBETRA storage missing (Soldier must register first).");
        var owned = StoneSoldier.owned;
        var sourceHumanoid = source.GetComponent<Humanoid>()
            ?? throw new InvalidOperationException("DvergerMageFire is not a Humanoid.");

        Material material = StoneSoldier.CreateMaterial(golem, jotun, "glodnir5.jpg", "glodnir5_n.jpg", true);
        // A warm tint over the texture.
        material.color = new Color(1.55f, 1.12f, 0.98f);

        // The mage's fire field, shrunk, spawned by his own fireball.
        const float FieldScale = 0.25f;
        // Copy of the mage's fire field, kept under storage so the vanilla field is left
        // unchanged.
        GameObject fireField = UnityEngine.Object.Instantiate(
            StoneSoldier.Need(scene, "DvergerStaffFire_fire_aoe"), storage.transform, false);
        fireField.name = "BELBETRA_Glodnir_fire_aoe";
        // Only direct children are shrunk, to a quarter; the root keeps its scale.
        foreach (Transform c in fireField.transform) c.localScale *= FieldScale;
        foreach (ParticleSystem ps in fireField.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule m = ps.main;
            // Hierarchy scaling makes the particles follow the shrunk transforms instead of
            // keeping their full size.
            m.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }
        Aoe field = fireField.GetComponent<Aoe>();
        // Radius and lifetime are set here; the timed destruction below gets the same 3.5 s so the
        // object and its damage area end together.
        if (field != null) { field.m_radius = 1.5f; field.m_ttl = 3.5f; }
        TimedDestruction tl = fireField.GetComponent<TimedDestruction>();
        if (tl != null) tl.m_timeout = 3.5f;
        StoneSoldier.RegisterScene(scene, fireField);
        GameObject bolt = UnityEngine.Object.Instantiate(
            StoneSoldier.Need(scene, "DvergerStaffFire_fireball_projectile"), storage.transform, false);
        bolt.name = "BELBETRA_Glodnir_fireball_projectile";
        Projectile spell = bolt.GetComponent<Projectile>();
        // The copied fireball spawns the small field rather than the mage's, and its own blast
        // shrinks to 70%, so an aoe of 2 becomes 1.4.
        if (spell != null) { spell.m_spawnOnHit = fireField; spell.m_aoe *= 0.7f; }
        StoneSoldier.RegisterScene(scene, bolt);

        material.name = "BELBETRA Glodnir";
        // One shared empty mesh, handed to HideWeaponVisual for every attack item.
        var empty = new Mesh { name = "BELBETRA empty" };
        owned.Add(empty);
        StoneSoldier.MeshData data = StoneSoldier.MeshData.Read("glodnir5_body.bin");

        const float Hp = 250f;
        // First pass only finds the strongest fire value across the attacks, used to scale damage.
        float sourceMax = 0f;
        foreach (AttackSpec spec in Attacks)
        {
            GameObject original = FindItem(
                StoneSoldier.Need(scene, spec.Source).GetComponent<Humanoid>(), spec.Item);
            // The fire burst contributes its fixed 120, each other attack the fire damage on its
            // vanilla item; the largest wins.
            sourceMax = Mathf.Max(sourceMax, spec.Fire > 0f ? spec.Fire
                : original.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_fire);
        }
        // When Hrimvald has not set a value above 1, 209.6 is used.
        float hardest = Hrimvald.HardestHit > 1f ? Hrimvald.HardestHit : 209.6f;
        // Scales the strongest attack to 75% of the hardest hit: with sourceMax 120 and hardest
        // 209.6, 0.75 × 209.6 / 120 gives 1.31; a sourceMax of 1 or less leaves the factor at 1.
        float factor = sourceMax > 1f ? 0.75f * hardest / sourceMax : 1f;
        // The field's damage is fixed at 72 fire, independent of the factor.
        if (field != null) field.m_damage.m_fire = 72f;
        var report = new StringBuilder();
        report.AppendLine("Ember Cultist (base DvergerMageFire x" + Scale.ToString("0.0") + ", mini-boss)");
        report.AppendLine("Faction " + StoneSoldier.CultistFaction(scene)
            + " (Fenring Cultist)");
        report.AppendLine("HP " + Hp.ToString("0") + ", damage x" + factor.ToString("0.00")
            + " (hardest spell = 75% of the Frost Cultist's " + hardest.ToString("0") + "), always level 1, no stars");
        report.AppendLine("Fire strikes at once and burns " + BurnTick.ToString("0")
            + " per second: 3 s after fireball and flame cone, 5 s after fire burst, fire field and cluster bomb");
        var items = new List<GameObject>();
        // Fire damage of the fireball and the flame cone, for the burn cap.
        var shorts = new List<float>();
        // Second pass builds the actual attack items.
        foreach (AttackSpec spec in Attacks)
        {
            GameObject original = FindItem(
                StoneSoldier.Need(scene, spec.Source).GetComponent<Humanoid>()
                    ?? throw new InvalidOperationException(spec.Source + " is not a Humanoid."), spec.Item);
            GameObject item = UnityEngine.Object.Instantiate(original, storage.transform, false);
            item.name = "BELBETRA_Glodnir_" + spec.Suffix;
            var drop = item.GetComponent<ItemDrop>();
            ItemDrop originalDrop = original.GetComponent<ItemDrop>()
                ?? throw new InvalidOperationException("Attack item missing ItemDrop: " + original.name);
            // The shared data is copied by a reflected MemberwiseClone, giving a shallow copy, and
            // its Attack is cloned separately; edits below then touch only this copy and not the
            // vanilla item that other creatures use.
            drop.m_itemData = originalDrop.m_itemData.Clone();
            var shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone", null, null)
                .Invoke(originalDrop.m_itemData.m_shared, null);
            shared.m_attack = shared.m_attack.Clone();
            drop.m_itemData.m_shared = shared;
            // Points the copied item data back at the new prefab.
            drop.m_itemData.m_dropPrefab = item;
            float fire = (spec.Fire > 0f ? spec.Fire : shared.m_damages.m_fire) * factor;
            // For the four listed suffixes the fixed values replace the scaled fire; the scaled
            // value is kept only for any other suffix, while the factor is still written to the
            // report.
            fire = spec.Suffix == "fireball" ? 75f :
                spec.Suffix == "fireburst" ? 76f :
                spec.Suffix == "flamecone" ? 52f :
                spec.Suffix == "clusterbomb" ? 70f : fire;
            shared.m_damages = new HitData.DamageTypes { m_fire = fire };
            // Collects fireball 75 then flame cone 52, in Attacks order, as the burn cap's
            // ShortTotals.
            if (spec.Suffix == "fireball" || spec.Suffix == "flamecone") shorts.Add(fire);
            // No per-level damage growth; level is also pinned by BelbetraLevelLock.
            shared.m_damagesPerLevel = default;
            shared.m_aiAttackRange = spec.AiRange;
            shared.m_aiAttackRangeMin = spec.AiRangeMin;
            shared.m_aiAttackInterval = spec.AiInterval;
            shared.m_aiAttackMaxAngle = spec.AiMaxAngle;
            Attack a = shared.m_attack;
            a.m_attackRange = spec.Range;
            a.m_attackHeight = spec.Height;
            // Offsets grow with the body so spells leave from the scaled position.
            a.m_attackOffset *= Scale;
            a.m_attackOriginJoint = "";
            // A replaced animation also drops chain levels, so the attack plays as a single swing.
            if (spec.Animation != null) { a.m_attackAnimation = spec.Animation; a.m_attackChainLevels = 0; }
            if (spec.Suffix == "fireball") a.m_attackProjectile = bolt;
            // Only the fire burst sets Projectile: the field is fired as one projectile in one
            // burst with zero speed and launch angle.
            if (spec.Projectile != null)
            {
                a.m_attackProjectile = spec.Projectile == "DvergerStaffFire_fire_aoe"
                    ? fireField : StoneSoldier.Need(scene, spec.Projectile);
                a.m_attackType = Attack.AttackType.Projectile;
                a.m_projectiles = 1;
                a.m_projectileBursts = 1;
                a.m_projectileVel = 0f;
                a.m_projectileVelMin = 0f;
                a.m_launchAngle = 0f;
            }
            // Hides the held item's visual with the empty mesh.
            StoneSoldier.HideWeaponVisual(item, empty, 0f, 0f);
            items.Add(item);
            // One report line per attack: fire, optional note, source item and animation, AI range
            // and interval.
            report.AppendLine("  " + item.name + ": fire " + fire.ToString("0")
                + (spec.Note != null ? " (" + spec.Note + ")" : "") + " [" + original.name + ", "
                + a.m_attackAnimation + "], ai range " + spec.AiRangeMin + "-" + spec.AiRange
                + ", interval " + spec.AiInterval);
        }
        // His shield: the Goblin Shaman's protect spell, cast on himself below eighty per cent health.
        SE_Shield shield = null;
        // The shield is optional. Any failure leaves the shield null, and then no BelbetraShieldCast
        // is added further on.
        try
        {
            Humanoid shamanHumanoid = shaman != null ? shaman.GetComponent<Humanoid>() : null;
            GameObject protectItem = shamanHumanoid != null
                ? shamanHumanoid.m_defaultItems.FirstOrDefault(i => i != null && i.name == "GoblinShaman_attack_protect")
                : null;
            SE_Shield donorShield = protectItem != null
                ? protectItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_attackStatusEffect as SE_Shield
                : null;
            if (donorShield != null)
            {
                // An instantiated copy so the absorb, lifetime and name changes do not alter the
                // shaman's shield.
                SE_Shield own = UnityEngine.Object.Instantiate(donorShield);
                own.name = "BELBETRA_Glodnir_Shield_SE";
                own.m_name = "Ember Ward";
                own.m_absorbDamage = 300f;
                own.m_absorbDamageWorldLevel = 0f;
                own.m_ttl = 15f;
                owned.Add(own);
                // Added to ObjectDB's status effect list only when it is not already there, so
                // repeated registration does not duplicate it.
                if (ObjectDB.instance != null && !ObjectDB.instance.m_StatusEffects.Contains(own))
                    ObjectDB.instance.m_StatusEffects.Add(own);
                GameObject item = UnityEngine.Object.Instantiate(protectItem, storage.transform, false);
                item.name = "BELBETRA_Glodnir_shield";
                var drop = item.GetComponent<ItemDrop>();
                drop.m_itemData = protectItem.GetComponent<ItemDrop>().m_itemData.Clone();
                // Same shallow copy of the shared data and Attack as for the attack items.
                var shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone", null, null)
                    .Invoke(protectItem.GetComponent<ItemDrop>().m_itemData.m_shared, null);
                shared.m_attack = shared.m_attack.Clone();
                drop.m_itemData.m_shared = shared;
                drop.m_itemData.m_dropPrefab = item;
                shield = own;
                // The item carries no damage and no effect of its own. The shield is applied by
                // BelbetraShieldCast, which is matched to this item by name.
                shared.m_damages = default;
                shared.m_attackStatusEffect = null;
                shared.m_consumeStatusEffect = null;
                shared.m_attack.m_attackAnimation = "attack_protect";          // the goblin's own raise
                shared.m_attack.m_attackType = Attack.AttackType.None;         // no projectile to chase
                shared.m_attack.m_attackProjectile = null;
                // With speed factor zero he stands still while casting and may still turn slowly.
                shared.m_attack.m_speedFactor = 0f;
                shared.m_attack.m_speedFactorRotation = 0.2f;
                shared.m_aiMaxHealthPercentage = 0.8f;                          // below eighty per cent
                shared.m_aiPrioritized = true;
                // AI may use it from 0 to 40 m, at a 25 s interval, within 90 degrees of facing.
                shared.m_aiAttackRangeMin = 0f;
                shared.m_aiAttackRange = 40f;
                shared.m_aiAttackInterval = 25f;
                shared.m_aiAttackMaxAngle = 90f;
                StoneSoldier.HideWeaponVisual(item, empty, 0f, 0f);
                items.Add(item);
                report.AppendLine("  " + item.name + ": shield absorbing 300 damage for 15 s, on himself,"
                    + " below 80% HP, every 30 s; both arms raised for 2 s before it forms, a stagger breaks the cast");
            }
        }
        catch (Exception e)
        {
            BelbetraPlugin.Log.LogWarning("Glodnir shield skipped: " + e.Message);
        }
        // Items are handed to StoneSoldier here and put into ObjectDB by RegisterItems at the end.
        StoneSoldier.itemPrefabs.AddRange(items);

        // His corpse: the mage's ragdoll, reskinned.
        GameObject deathPiece = sourceHumanoid.m_deathEffects.m_effectPrefabs.Select(e => e.m_prefab)
                .FirstOrDefault(p => p != null && p.GetComponent<Ragdoll>() != null);
        // The corpse is the first prefab with a Ragdoll among the mage's death effects; it stays
        // null when none exists or reskinning fails.
        GameObject corpse = null;
        if (deathPiece != null)
        {
            try
            {
                corpse = UnityEngine.Object.Instantiate(deathPiece, storage.transform, false);
                corpse.name = "BELBETRA_Glodnir_Ragdoll";
                // Level effects and LOD groups are stripped so they do not override the
                // replacement skin.
                foreach (LevelEffects le in corpse.GetComponentsInChildren<LevelEffects>(true))
                    UnityEngine.Object.DestroyImmediate(le);
                foreach (LODGroup lod in corpse.GetComponentsInChildren<LODGroup>(true))
                    UnityEngine.Object.DestroyImmediate(lod);
                // The ragdoll takes his bone layout; its joints are re-anchored to it so they
                // do not pull their bodies back to the old pose.
                BelbetraBoneLayout.Apply(
                    corpse,
                    GlodnirPose.Bones.Select(b => new KeyValuePair<string, Vector3>(b.Name, b.Rest)),
                    null);
                foreach (Joint j in corpse.GetComponentsInChildren<Joint>(true))
                {
                    if (j.connectedBody == null) continue;
                    j.autoConfigureConnectedAnchor = false;
                    // With auto configuration off, the connected anchor is set to the joint's own
                    // anchor point expressed in the connected body's local space, matching the new
                    // layout.
                    j.connectedAnchor = j.connectedBody.transform.InverseTransformPoint(
                        j.transform.TransformPoint(j.anchor));
                }
                // The returned skinned renderer becomes the ragdoll's main model.
                SkinnedMeshRenderer main = StoneSoldier.ApplySkin(corpse, data, material, owned, null, null);
                Ragdoll ragdoll = corpse.GetComponent<Ragdoll>();
                ragdoll.m_mainModel = main;
                ragdoll.m_dropItems = true;
                corpse.transform.localScale = Vector3.one * Scale;
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("Ember Cultist: ragdoll failed (he will vanish on death): " + e.Message);
                // A failed corpse is destroyed and nulled so death effects are built without it.
                if (corpse != null) UnityEngine.Object.DestroyImmediate(corpse);
                corpse = null;
            }
        }
        else BelbetraPlugin.Log.LogWarning("Dverger ragdoll not found; Ember Cultist will vanish on death.");

        // The creature itself is a full copy of the fire mage prefab.
        GameObject glodnir = UnityEngine.Object.Instantiate(source, storage.transform, false);
        glodnir.name = PrefabName;
        var self = glodnir.GetComponent<Humanoid>();
        self.m_name = DisplayName;
        self.m_group = "";
        self.m_faction = StoneSoldier.CultistFaction(scene);
        self.m_health = Hp;
        self.m_boss = false;
        self.m_defeatSetGlobalKey = "";
        self.m_tolerateFire = true;
        // Default items are the four attacks plus the shield item when it was built; every random
        // list is emptied so nothing else is equipped.
        self.m_defaultItems = items.ToArray();
        self.m_randomWeapon = new GameObject[0];
        self.m_randomArmor = new GameObject[0];
        self.m_randomShield = new GameObject[0];
        self.m_randomItems = new Humanoid.RandomItem[0];
        self.m_randomSets = new Humanoid.ItemSet[0];

        // Not aggravatable, unafraid of fire; the Goblin Shaman's hit, death, alert and idle effects.
        var glodnirAi = glodnir.GetComponent<BaseAI>();
        // Applied only when the clone has a BaseAI.
        if (glodnirAi != null) { glodnirAi.m_aggravatable = false; glodnirAi.m_avoidFire = false; glodnirAi.m_afraidOfFire = false; }
        var shamanCharacter = shaman != null ? shaman.GetComponent<Character>() : null;
        var shamanAi = shaman != null ? shaman.GetComponent<BaseAI>() : null;
        if (shamanCharacter != null) self.m_hitEffects = shamanCharacter.m_hitEffects;
        if (shamanAi != null && glodnirAi != null)
        {
            glodnirAi.m_alertedEffects = shamanAi.m_alertedEffects;
            glodnirAi.m_idleSound = shamanAi.m_idleSound;
        }
        // Uses the shaman's death effects when the shaman exists, otherwise the mage's, combined
        // with the corpse, which may be null.
        self.m_deathEffects = StoneSoldier.BuildDeathEffects(
            (shamanCharacter != null ? shamanCharacter.m_deathEffects : sourceHumanoid.m_deathEffects), corpse);
        CharacterDrop characterDrop = glodnir.GetComponent<CharacterDrop>();
        // Clears the mage's loot table on the clone.
        if (characterDrop != null) characterDrop.m_drops.Clear();

        // Level effects and LOD groups would work against the new skin, as on the corpse.
        foreach (LevelEffects le in glodnir.GetComponentsInChildren<LevelEffects>(true))
            UnityEngine.Object.DestroyImmediate(le);
        foreach (LODGroup lod in glodnir.GetComponentsInChildren<LODGroup>(true))
            UnityEngine.Object.DestroyImmediate(lod);
        // Apply returns each bone's new local position; it is stored below so BelbetraBoneLayout
        // can reapply it.
        var boneLocal = BelbetraBoneLayout.Apply(
            glodnir,
            GlodnirPose.Bones.Select(b => new KeyValuePair<string, Vector3>(b.Name, b.Rest)),
            null);
        SkinnedMeshRenderer skin = StoneSoldier.ApplySkin(glodnir, data, material, owned, null, null);
        // Animators keep updating even when the creature is not rendered.
        foreach (Animator anim in glodnir.GetComponentsInChildren<Animator>(true))
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        var layout = glodnir.AddComponent<BelbetraBoneLayout>();
        // Bones, Local and Vanilla are parallel arrays; a dictionary enumerates keys and values in
        // the same order, so index i refers to one bone in all three.
        layout.Bones = boneLocal.Keys.ToArray();
        layout.Local = boneLocal.Values.ToArray();
        layout.Vanilla = boneLocal.Keys.Select(k => BelbetraBoneLayout.VanillaOf(k)).ToArray();

        // The cultist's animation, mapped onto his spine and arms.
        var boneByName = new Dictionary<string, Transform>();
        // Only the first transform found with each name is kept; later duplicates are ignored.
        foreach (Transform t in glodnir.GetComponentsInChildren<Transform>(true))
            if (!boneByName.ContainsKey(t.name)) boneByName[t.name] = t;
        try
        {
            BelbetraBeastDonor.Build(glodnir, scene, "Fenring_Cultist", boneByName, CultistMap);
        }
        catch (Exception e)
        {
            BelbetraPlugin.Log.LogError("Cultist donor failed (the flame cone is cast with the mage's own animation): " + e);
        }
        // Scaled after the donor is built and before AddStaffFlame, so the hand's lossy scale used
        // there already includes the 1.9 factor.
        glodnir.transform.localScale = Vector3.one * Scale;
        if (shield != null)
        {
            // Matched to the shield item by name, so this string must equal the item name set
            // above; any arm bone that is not found stays null.
            BelbetraShieldCast cast = glodnir.AddComponent<BelbetraShieldCast>();
            cast.Item = "BELBETRA_Glodnir_shield";
            cast.Shield = shield;
            boneByName.TryGetValue("l.upperarm", out cast.LeftUpper);
            boneByName.TryGetValue("l.lowerarm", out cast.LeftLower);
            boneByName.TryGetValue("l.hand", out cast.LeftHand);
            boneByName.TryGetValue("r.upperarm", out cast.RightUpper);
            boneByName.TryGetValue("r.lowerarm", out cast.RightLower);
            boneByName.TryGetValue("r.hand", out cast.RightHand);
        }
        // A failure here only loses the flame.
        try { AddStaffFlame(scene, boneByName, Scale); }
        catch (Exception e) { BelbetraPlugin.Log.LogWarning("Glodnir staff flame skipped: " + e.Message); }
        glodnir.AddComponent<BelbetraCreature>();
        glodnir.AddComponent<BelbetraLevelLock>();
        // Fireball and flame cone burn for Seconds, the other fire for LongSeconds, at Tick per
        // second.
        BelbetraBurnCap burn = glodnir.AddComponent<BelbetraBurnCap>();
        burn.Tick = BurnTick;
        burn.Seconds = 3f;     // the fireball and the flame cone
        burn.LongSeconds = 5f; // the fire burst, its field and the cluster bomb
        burn.ShortTotals = shorts.ToArray();

        // Items, then corpse, then creature are registered with the scene, then the items go into
        // ObjectDB.
        foreach (GameObject i in items) StoneSoldier.RegisterScene(scene, i);
        if (corpse != null) StoneSoldier.RegisterScene(scene, corpse);
        StoneSoldier.RegisterScene(scene, glodnir);
        StoneSoldier.RegisterItems(ObjectDB.instance);
        // The trimmed summary replaces the default text and is logged.
        Glodnir.report = report.ToString().TrimEnd();
        BelbetraPlugin.Log.LogInfo(Glodnir.report);
    }

    // A torch's carried flame and light, parented to his right hand and set out along his staff.
    private static void AddStaffFlame(ZNetScene scene, Dictionary<string, Transform> bones, float scale)
    {
        // Returns silently when the right hand bone or the torch prefab is missing.
        if (!bones.TryGetValue("r.hand", out Transform hand)) return;
        GameObject torch = scene.GetPrefab("Torch");
        if (torch == null) return;
        var anchor = new GameObject("BELBETRA staff flame").transform;
        anchor.SetParent(hand, false);
        // Placed 0.47 units per scale along the hand's right axis, 0.893 at scale 1.9, with world
        // rotation reset.
        anchor.position = hand.position + hand.right * (0.470f * scale);
        anchor.rotation = Quaternion.identity;
        float s = Mathf.Max(0.0001f, hand.lossyScale.x);
        // Divides out the hand's world scale so the flame ends up 1.7 in world size: with a lossy
        // scale of 1.9 the local scale is 0.895; the 0.0001 floor avoids division by zero.
        anchor.localScale = Vector3.one * (1.7f / s);
        // The flame and light are optional and each is copied only when its path exists on the
        // torch.
        Transform flame = torch.transform.Find("attach/equiped/fx_Torch_Carried");
        if (flame != null)
        {
            GameObject copy = UnityEngine.Object.Instantiate(flame.gameObject, anchor, false);
            copy.transform.localPosition = Vector3.zero;
            copy.SetActive(true);
        }
        Transform light = torch.transform.Find("attach/equiped/Point light");
        if (light != null)
        {
            GameObject copy = UnityEngine.Object.Instantiate(light.gameObject, anchor, false);
            copy.transform.localPosition = Vector3.zero;
            copy.SetActive(true);
        }
        // No networked objects in the copied flame.
        foreach (ZNetView nv in anchor.GetComponentsInChildren<ZNetView>(true))
            UnityEngine.Object.DestroyImmediate(nv.gameObject);
    }

    /// <summary>
    /// Pairs source bones of the Fenring_Cultist with his bone names; the third entry, when given,
    /// is passed to the donor as the alignment target.
    /// </summary>
    private static readonly BelbetraBeastDonor.Pair[] CultistMap =
    {
        P("Spine",         "spine1"),
        P("Spine1",        "spine2"),
        P("Spine2",        "spine3"),
        P("Neck",          "neck"),
        P("Head",          "head"),
        P("LeftShoulder",  "l.shoulder"),
        P("LeftArm",       "l.upperarm",  "l.lowerarm"),
        P("LeftForeArm",   "l.lowerarm",  "l.hand"),
        P("LeftHand",      "l.hand",      "^"),
        P("RightShoulder", "r.shoulder"),
        P("RightArm",      "r.upperarm",  "r.lowerarm"),
        P("RightForeArm",  "r.lowerarm",  "r.hand"),
        P("RightHand",     "r.hand",      "^")
    };

    /// <summary>
    /// Shorthand for a pair, with alignTo empty when omitted.
    /// </summary>
    private static BelbetraBeastDonor.Pair P(string source, string target, string alignTo = "") =>
        new BelbetraBeastDonor.Pair(source, target, alignTo);
}
