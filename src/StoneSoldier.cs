/*
 * Builds a "Stone Soldier" creature prefab by cloning the JotunWarrior prefab. Its faction comes
 * from the Fenring cultist, and its damage modifiers and stagger factor from SeekerBrute. Its
 * weapons are copies of the Jotun two-handed sword items with reworked damage. The body is
 * reskinned with a mesh and granite textures from embedded resources: Resource unwraps gzip,
 * MeshData.Read parses the binary mesh, CreateMaterial builds the material, and ApplySkin binds
 * the mesh to the clone's armature. Every runtime object goes into the shared lists itemPrefabs
 * and owned, or under the inactive storage object, so that Unregister can remove it all. Register
 * calls Unregister first, so a second call replaces the earlier build.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.UI;

namespace ChildrenOfTheAncientHeart
{
    internal static class StoneSoldier
    {
        internal const string PrefabName = "BELBETRA_StoneSoldier";
        private const string BaseName = "JotunWarrior";
        private const string LevelReferenceName = "SeekerBrute";
        /// <summary>
        /// Sword item copies made by Register. RegisterItems adds them to ObjectDB and Unregister
        /// takes them out again.
        /// </summary>
        internal static readonly List<GameObject> itemPrefabs = new List<GameObject>();
        /// <summary>
        /// Meshes, materials and textures created at runtime, destroyed by Unregister. Cloned
        /// GameObjects are not listed here; they live under storage and go when storage is
        /// destroyed.
        /// </summary>
        internal static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Inactive parent for every clone. Children of an inactive object stay inactive in the
        /// hierarchy, so the cloned prefabs do not wake up as live objects in the world.
        /// </summary>
        internal static GameObject storage;
        /// <summary>
        /// Text returned by Report until a Register run completes; Register then replaces it with
        /// its own summary.
        /// </summary>
        private static string report = "Stone Soldier nie jest zarejestrowany.";

        /// <summary>
        /// Bone name that the mesh data may use for a weapon. When the armature lacks it, ApplySkin
        /// creates it under the right hand.
        /// </summary>
        internal const string WeaponBoneName = "BELBETRA_Axe";
        internal static string Report() => report;

        internal static void Register(ZNetScene scene)
        {
            // Clears any earlier build before the new one, so repeated registration leaves no
            // stale items, textures or storage.
            Unregister();

            var jotun = Need(scene, BaseName);
            var seeker = Need(scene, LevelReferenceName);
            // Unlike Need, GetPrefab here may return null; the golem and the stone drop are both
            // checked for null before use below.
            var golem = scene.GetPrefab("StoneGolem");
            var stoneDrop = scene.GetPrefab("Stone");
            storage = new GameObject("BELBETRA storage");
            storage.SetActive(false);
            storage.transform.SetParent(scene.transform, false);

            var source = jotun.GetComponent<Humanoid>()
                ?? throw new InvalidOperationException("JotunWarrior is not a Humanoid.");
            var level = seeker.GetComponent<Character>()
                ?? throw new InvalidOperationException("SeekerBrute is not a Character.");

            // Humanoid weapons must be humanoid equipment, not bare creature
            // attacks, so the Jotun two-handed sword set is the base.
            var swordSet = source.m_randomSets.FirstOrDefault(s =>
                s.m_items.Any(i => i != null && i.name.Contains("2HSword")))
                ?? throw new InvalidOperationException("Jotun two-handed sword set not found.");
            // Passing true compresses the colour texture; the material is shared by the soldier
            // body and its ragdoll.
            var headMaterial = CreateMaterial(golem, jotun, "soldier5.jpg", "soldier5_n.jpg", true);

            // An empty mesh that is swapped into every weapon mesh filter, so the swords hit but
            // draw nothing.
            var hiddenWeapon = new Mesh { name = "BELBETRA empty" };
            owned.Add(hiddenWeapon);

            // Read once and reused. ApplySkin calls ToMesh on each call, so the ragdoll and the
            // prefab each get their own Mesh.
            var bodyData = MeshData.Read("soldier5_body.bin");

            // Average damage of SeekerBrute's default attacks with taunts left out; AverageHit
            // also drops items whose damage is zero.
            float attackAverage = AverageHit(level.GetComponent<Humanoid>().m_defaultItems
                .Where(i => i != null && !IsTaunt(i)));
            float swordAverage = AverageHit(swordSet.m_items.Where(i => i != null));
            // Ratio between the two averages. For example, a Seeker average of 60 and a Jotun
            // average of 120 give a scale of 0.5. Max(1, …) keeps the divisor at least 1, so a
            // zero Jotun average yields the Seeker average instead of a division by zero.
            float damageScale = attackAverage / Mathf.Max(1f, swordAverage);
            // This local shadows the static report field, which is why the field is assigned
            // through StoneSoldier.report at the end.
            var report = new StringBuilder();
            report.AppendLine("Stone Soldier (base JotunWarrior, level reference SeekerBrute)");
            report.AppendLine("Faction " + CultistFaction(scene)
                + " (Fenring Cultist)");
            report.AppendLine("HP 400, damage scale x" + damageScale.ToString("0.000")
                + " (Seeker avg hit " + attackAverage.ToString("0.0") + ", Jotun avg hit "
                + swordAverage.ToString("0.0") + ")");

            // Copy the Jotun sword items independently. The new items use the
            // Jotun prefab, so the two-handed collider and swing speed follow
            // that valid humanoid weapon; only the damage is adapted.
            var attackItems = new List<GameObject>();
            // Each item in the Jotun sword set becomes one attack item, in the same order.
            foreach (var swordItem in swordSet.m_items)
            {
                var item = UnityEngine.Object.Instantiate(swordItem, storage.transform, false);
                // A name such as "JotunWarrior_2HSword_cleave" becomes "_2HSword_cleave" after the
                // first Replace, then "_cleave", giving "BELBETRA_StoneSoldier__cleave".
                item.name = "BELBETRA_StoneSoldier_" + swordItem.name.Replace(BaseName, "").Replace("2HSword_", "");
                var drop = item.GetComponent<ItemDrop>();
                var originalDrop = swordItem.GetComponent<ItemDrop>();
                // The item data is cloned first; its shared block is still the source's until it
                // is replaced two lines below.
                drop.m_itemData = originalDrop.m_itemData.Clone();
                // Detach the shared data from the source item so the changes
                // below do not touch the Jotun's own sword.
                var shared = (ItemDrop.ItemData.SharedData)typeof(object)
                    .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(originalDrop.m_itemData.m_shared, null);
                drop.m_itemData.m_shared = shared;

                // The same attack, with long reaches cut to 0.7 of the base.
                shared.m_attack = shared.m_attack.Clone();
                // Only reaches of 2 or more are shortened. A range of 3.0 becomes 2.1, while 1.5
                // stays 1.5.
                if (shared.m_attack.m_attackRange >= 2f)
                {
                    shared.m_attack.m_attackRange *= 0.7f;
                }
                // Read before m_damages is replaced at the assignment below, so it keeps the
                // sword's original values for the scaling and the report.
                var baseDamage = shared.m_damages;
                // Used only in the report line. CharacterDamage leaves out chop and pickaxe, so
                // this "was" figure counts only the damage types that hit characters.
                float baseTotal = CharacterDamage(baseDamage);
                if (swordItem.name.Contains("dodge") || swordItem.name.Contains("charge"))
                {
                    // Items whose name contains "dodge" or "charge" get a 12 second AI interval,
                    // so the AI uses them less often.
                    shared.m_aiAttackInterval = 12f;
                }
                // Blunt is a fixed value and is not scaled: 103 for "cleave", 104 for "charge", 99
                // otherwise. A name with both words gets 103, because "cleave" is tested first.
                float blunt = swordItem.name.Contains("cleave") ? 103f
                    : swordItem.name.Contains("charge") ? 104f : 99f;
                // Only blunt, chop and pickaxe are set. Every other damage type of the sword,
                // slash included, is left at zero, and only chop and pickaxe follow damageScale.
                var damages = new HitData.DamageTypes
                {
                    m_blunt = blunt,
                    m_chop = baseDamage.m_chop * damageScale,
                    m_pickaxe = baseDamage.m_pickaxe * damageScale
                };
                shared.m_damages = damages;
                // Per-level bonus damage is cleared, so a higher creature level adds no damage
                // through this field.
                shared.m_damagesPerLevel = default;
                // Points the item's drop prefab at the copy, not at the Jotun's sword.
                drop.m_itemData.m_dropPrefab = item;
                // The trail is moved to run from z 0.55 to 1.8 along the hidden blade.
                HideWeaponVisual(item, hiddenWeapon, 0.55f, 1.8f);
                attackItems.Add(item);
                report.AppendLine("  " + item.name + ": blunt " + damages.m_blunt.ToString("0.0") + ", chop "
                    + damages.m_chop.ToString("0.0") + ", pickaxe " + damages.m_pickaxe.ToString("0.0")
                    + "  (was " + baseTotal.ToString("0") + ")");
            }
            itemPrefabs.AddRange(attackItems);

            // Jotun's own death ragdoll, reskinned with the stone body.
            var deathEffect = source.m_deathEffects.m_effectPrefabs
                .Select(e => e.m_prefab)
                .FirstOrDefault(p => p != null && p.GetComponent<Ragdoll>() != null);

            GameObject ragdoll = deathEffect != null ? UnityEngine.Object.Instantiate(deathEffect, storage.transform, false)
                : null;
            if (ragdoll != null)
            {
                ragdoll.name = "BELBETRA_StoneSoldier_Ragdoll";
                // No alignTo is passed, so every bone in the mesh must exist on the ragdoll or be
                // the weapon bone. Otherwise ApplySkin throws, and that exception stops Register
                // here.
                var ragdollSkin = ApplySkin(ragdoll, bodyData, headMaterial, owned);
                var ragdollComponent = ragdoll.GetComponent<Ragdoll>();
                ragdollComponent.m_mainModel = ragdollSkin;
                // The ragdoll is set to drop items and takes the new stone body as its main model.
                ragdollComponent.m_dropItems = true;
            }
            else
            {
                BelbetraPlugin.Log.LogWarning("Jotun ragdoll not found; Stone Soldier will vanish on death.");
            }

            var prefab = UnityEngine.Object.Instantiate(jotun, storage.transform, false);
            prefab.name = PrefabName;
            var soldier = prefab.GetComponent<Humanoid>();
            soldier.m_name = "Stone Soldier";
            // Called a second time, so a missing cultist prefab logs its warning twice.
            soldier.m_faction = CultistFaction(scene);
            soldier.m_health = 400f;
            // Damage modifiers and stagger factor are taken over from the level reference
            // creature.
            soldier.m_damageModifiers = level.m_damageModifiers;
            soldier.m_staggerDamageFactor = level.m_staggerDamageFactor;
            soldier.m_defeatSetGlobalKey = "";
            soldier.m_tolerateFire = true;
            // Every equipment source is emptied, so the only gear the soldier gets is the single
            // random set assigned below.
            soldier.m_defaultItems = Array.Empty<GameObject>();
            soldier.m_randomWeapon = Array.Empty<GameObject>();
            soldier.m_randomArmor = Array.Empty<GameObject>();
            soldier.m_randomShield = Array.Empty<GameObject>();
            soldier.m_randomItems = Array.Empty<Humanoid.RandomItem>();
            // One set holding all attack items.
            soldier.m_randomSets = new[]
            {
                new Humanoid.ItemSet { m_name = "Stone Greatsword", m_items = attackItems.ToArray() },
            };

            // The golem's hit effects, alert effects and idle sound.
            if (golem != null)
            {
                var golemCharacter = golem.GetComponent<Character>();
                if (golemCharacter != null)
                {
                    soldier.m_hitEffects = golemCharacter.m_hitEffects;
                }
                var golemAI = golem.GetComponent<BaseAI>();
                var soldierAI = prefab.GetComponent<BaseAI>();
                if (golemAI != null && soldierAI != null)
                {
                    soldierAI.m_alertedEffects = golemAI.m_alertedEffects;
                    soldierAI.m_idleSound = golemAI.m_idleSound;
                }
                // Both branches pass null for the base list, so the soldier's death effects are
                // only the reskinned ragdoll, or nothing when none was found. None of the Jotun's
                // other death effects are kept.
                soldier.m_deathEffects = BuildDeathEffects(null, ragdoll);
            }
            else
            {
                soldier.m_deathEffects = BuildDeathEffects(null, ragdoll);
            }

            var characterDrop = prefab.GetComponent<CharacterDrop>();
            if (characterDrop != null)
            {
                // The Jotun's loot is replaced by one guaranteed drop of 6 to 10 Stone, or by no
                // drops at all when the Stone prefab is missing.
                characterDrop.m_drops.Clear();
                if (stoneDrop != null)
                {
                    characterDrop.m_drops.Add(new CharacterDrop.Drop { m_prefab = stoneDrop, m_amountMin = 6, m_amountMax = 10, m_chance = 1f });
                }
            }

            // DestroyImmediate removes these components at once rather than at the end of the
            // frame, so the ApplySkin and animator scans below no longer see them.
            foreach (var levelEffects in prefab.GetComponentsInChildren<LevelEffects>(true))
            {
                UnityEngine.Object.DestroyImmediate(levelEffects);
            }
            foreach (var group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(group);
            }
            // Disables the Jotun's renderers and adds the stone body; the headMaterial textures
            // are added to owned.
            ApplySkin(prefab, bodyData, headMaterial, owned);
            foreach (var animator in prefab.GetComponentsInChildren<Animator>(true))
            {
                // Animators keep posing bones even when off screen, which matches
                // updateWhenOffscreen on the new skinned renderer.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            // Needs the bones Spine2, LeftArm, LeftForeArm and LeftHand on the clone, or the
            // dictionary lookup throws.
            AddPoseDriver(prefab, soldier);
            prefab.AddComponent<BelbetraCreature>();
            prefab.AddComponent<BelbetraGuard>();

            // The attack items and the ragdoll are registered with the scene before the creature
            // that uses them.
            foreach (var item in attackItems)
            {
                RegisterScene(scene, item);
            }
            if (ragdoll != null)
            {
                RegisterScene(scene, ragdoll);
            }
            RegisterScene(scene, prefab);
            // Does nothing when ObjectDB.instance is null; RegisterItems can then be called again
            // later with a live ObjectDB.
            RegisterItems(ObjectDB.instance);

            // Only reached when every step above succeeded, so a failed run leaves the earlier
            // report text in place.
            StoneSoldier.report = report.ToString().TrimEnd();
            BelbetraPlugin.Log.LogInfo(StoneSoldier.report);
        }

        internal static void Unregister()
        {
            // Removes this class's items and any null entries from ObjectDB, but only when there
            // are items to remove.
            if (itemPrefabs.Count > 0 && ObjectDB.instance != null && ObjectDB.instance.m_items != null)
            {
                ObjectDB.instance.m_items.RemoveAll(i => i == null || itemPrefabs.Contains(i));
            }
            itemPrefabs.Clear();
            foreach (var item in owned)
            {
                if (item != null)
                {
                    // Object.Destroy is deferred to the end of the frame; the lists are cleared at
                    // once.
                    UnityEngine.Object.Destroy(item);
                }
            }
            owned.Clear();
            if (storage != null)
            {
                // Destroying storage also takes every clone parented to it: the attack items, the
                // ragdoll and the soldier prefab.
                UnityEngine.Object.Destroy(storage);
            }
            storage = null;
        }

        /// <summary>
        /// Adds each sword copy that ObjectDB does not yet hold. It skips nulls and duplicates and
        /// returns early on a null database or an empty list.
        /// </summary>
        internal static void RegisterItems(ObjectDB db)
        {
            if (db == null || db.m_items == null || itemPrefabs.Count == 0)
            {
                return;
            }
            bool changed = false;
            foreach (var item in itemPrefabs)
            {
                if (item != null && !db.m_items.Contains(item))
                {
                    db.m_items.Add(item);
                    changed = true;
                }
            }
            // The item registers are rebuilt only when at least one item was added.
            if (changed)
            {
                UpdateRegisters(db);
            }
        }

        private static void UpdateRegisters(ObjectDB db)
        {
            try
            {
                // The method is looked up by name through Harmony's AccessTools and invoked by
                // reflection. Any exception, including one from a missing method, is logged rather
                // than thrown.
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")
                    .Invoke(db, null);
            }
            catch (Exception ex)
            {
                BelbetraPlugin.Log.LogError("ObjectDB.UpdateRegisters failed: " + ex);
            }
        }

        internal static void RegisterScene(ZNetScene scene, GameObject prefab)
            => ObriNia.Prefabs.RegisterScene(scene, prefab);

        /// <summary>
        /// Returns the Fenring_Cultist prefab's faction, or MountainMonsters (with a warning) when
        /// that prefab or its Character component is missing.
        /// </summary>
        internal static Character.Faction CultistFaction(ZNetScene scene)
        {
            GameObject cultistPrefab = scene.GetPrefab("Fenring_Cultist");
            Character cultist = cultistPrefab != null ? cultistPrefab.GetComponent<Character>() : null;
            if (cultist == null)
                BelbetraPlugin.Log.LogWarning("Fenring_Cultist prefab missing; using MountainMonsters as the cultist faction.");
            return cultist != null ? cultist.m_faction : Character.Faction.MountainMonsters;
        }

        internal static GameObject Need(ZNetScene scene, string name)
            => scene.GetPrefab(name) ?? throw new InvalidOperationException("Prefab missing: " + name);

        /// <summary>
        /// True only for an item that has an ItemDrop whose attack animation is "taunt"; an item
        /// without an ItemDrop counts as not a taunt.
        /// </summary>
        internal static bool IsTaunt(GameObject item)
        {
            var drop = item.GetComponent<ItemDrop>();
            return drop != null && drop.m_itemData.m_shared.m_attack.m_attackAnimation == "taunt";
        }

        /// <summary>
        /// Adds nine damage types. Chop, pickaxe and any other type are left out, so a sword with
        /// 50 slash and 20 chop counts as 50.
        /// </summary>
        internal static float CharacterDamage(HitData.DamageTypes d)
            => d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire
                + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;

        /// <summary>
        /// Items must not be null; the callers filter them first. Items without an ItemDrop or with
        /// zero total damage are dropped, so hits of 40, 0 and 80 average to 60. An empty result
        /// gives 0.
        /// </summary>
        internal static float AverageHit(IEnumerable<GameObject> items)
        {
            var hits = items.Select(i => i.GetComponent<ItemDrop>())
                .Where(d => d != null)
                .Select(d => CharacterDamage(d.m_itemData.m_shared.m_damages))
                .Where(h => h > 0f)
                .ToList();
            return hits.Count == 0 ? 0f : hits.Average();
        }

        /// <summary>
        /// Any ragdoll inside baseDeathEffects is skipped so only the given ragdoll is spawned. With
        /// both arguments null, the result is an empty effect list.
        /// </summary>
        internal static EffectList BuildDeathEffects(EffectList baseDeathEffects, GameObject ragdoll)
        {
            var effects = new List<EffectList.EffectData>();
            if (ragdoll != null)
            {
                // The ragdoll goes first, with variant -1.
                effects.Add(new EffectList.EffectData { m_prefab = ragdoll, m_enabled = true, m_variant = -1 });
            }
            if (baseDeathEffects != null)
            {
                foreach (var e in baseDeathEffects.m_effectPrefabs)
                {
                    // Every effect except the source ragdoll.
                    if (e.m_prefab != null && e.m_prefab.GetComponent<Ragdoll>() == null)
                    {
                        effects.Add(e);
                    }
                }
            }
            return new EffectList { m_effectPrefabs = effects.ToArray() };
        }
        internal static Material CreateMaterial(GameObject golem, GameObject jotun, string colorRes, string normalRes, bool compress = false)
        {
            // The source body part's own material when present, then any part,
            // then the golem's; a plain shader last, so there is always a
            // material to bind.
            var template = jotun.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.name == "bodymale").Select(r => r.sharedMaterial)
                .FirstOrDefault(m => m != null)
                ?? jotun.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.sharedMaterial)
                       .FirstOrDefault(m => m != null);
            if (template == null && golem != null)
            {
                template = golem.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);
            }
            // new Material(template) copies the template, so the changes below do not touch the
            // source creature's material. A missing template falls back to the Standard shader,
            // then Diffuse.
            var material = template != null ? new Material(template)
                : new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse"));
            material.name = "BELBETRA granite";
            owned.Add(material);

            // The 2×2 size is only a placeholder: LoadImage resizes the texture to the decoded
            // image.
            var color = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            using (var stream = Resource(colorRes))
            using (var ms = new MemoryStream())
            {
                // LoadImage takes a byte array, so the whole resource is first copied into memory.
                stream.CopyTo(ms);
                if (!ImageConversion.LoadImage(color, ms.ToArray()))
                {
                    // A failed decode throws with the resource name and stops the material build.
                    throw new InvalidDataException(colorRes);
                }
            }
            color.name = "BELBETRA granite atlas";
            color.wrapMode = TextureWrapMode.Clamp;
            color.filterMode = FilterMode.Bilinear;
            color.anisoLevel = 4;
            if (compress)
            {
                // Compression followed by Apply with makeNoLongerReadable true drops the CPU-side
                // copy. Any failure is logged and the texture is kept as it is.
                try { color.Compress(false); color.Apply(false, true); }
                catch (Exception ex) { BelbetraPlugin.Log.LogWarning("Texture compression skipped for " + colorRes + ": " + ex.Message); }
            }
            owned.Add(color);

            // The fifth argument marks the texture as linear, so the normal data is not
            // sRGB-converted.
            var normal = new Texture2D(2, 2, TextureFormat.RGBA32, true, true);
            using (var stream = Resource(normalRes))
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                if (!ImageConversion.LoadImage(normal, ms.ToArray()))
                {
                    throw new InvalidDataException(normalRes);
                }
            }
            normal.name = "BELBETRA granite normals";
            normal.wrapMode = TextureWrapMode.Clamp;
            normal.anisoLevel = 4;
            owned.Add(normal);

            material.mainTexture = color;
            material.color = Color.white;
            // The normal sheet is bound as a plain tangent-space normal map.
            if (material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", normal);
                SetFloat(material, "_BumpScale", 1f);
                material.EnableKeyword("_NORMALMAP");
            }
            // SetTexture and SetFloat skip properties that the shader lacks, so the same calls
            // work whatever shader the template uses.
            SetTexture(material, "_MetallicGlossMap", null);
            SetTexture(material, "_EmissionMap", null);
            material.DisableKeyword("_METALLICGLOSSMAP");
            material.DisableKeyword("_EMISSION");
            SetFloat(material, "_Metallic", 0f);
            SetFloat(material, "_MetalGloss", 0f);
            // Glossiness is kept low at 0.06, with metallic and emission switched off.
            SetFloat(material, "_Glossiness", 0.06f);
            SetFloat(material, "_GlossMapScale", 0.06f);
            SetFloat(material, "_UseGlossmap", 0f);
            SetFloat(material, "_Hue", 0f);
            SetFloat(material, "_Saturation", 0f);
            SetFloat(material, "_Value", 0f);
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", Color.black);
            }
            return material;
        }

        private static void AddPoseDriver(GameObject clone, Character owner)
        {
            // When names repeat, the first transform in hierarchy order wins.
            var bones = new Dictionary<string, Transform>();
            foreach (var t in clone.GetComponentsInChildren<Transform>(true))
            {
                if (!bones.ContainsKey(t.name))
                {
                    bones[t.name] = t;
                }
            }
            var spine = bones["Spine2"];
            var arm = bones["LeftArm"];
            var fore = bones["LeftForeArm"];
            var hand = bones["LeftHand"];
            // Rest rotations and arm directions are stored relative to the clone's root rotation,
            // so they do not depend on where the prefab happens to be placed in the world.
            Quaternion inverseRoot = Quaternion.Inverse(clone.transform.rotation);
            var driver = clone.AddComponent<BelbetraPoseDriver>();
            driver.Owner = owner;
            driver.Spine = spine;
            driver.Arm = arm;
            driver.Fore = fore;
            driver.Hand = hand;
            driver.RestSpine = inverseRoot * spine.rotation;
            driver.RestArm = inverseRoot * arm.rotation;
            driver.RestFore = inverseRoot * fore.rotation;
            driver.RestHand = inverseRoot * hand.rotation;
            // Unit direction from the upper arm to the forearm, and from the forearm to the hand,
            // in root space.
            driver.RestDirArm = (inverseRoot * (fore.position - arm.position)).normalized;
            driver.RestDirFore = (inverseRoot * (hand.position - fore.position)).normalized;
        }

        private static void SetTexture(Material m, string name, Texture t)
        {
            if (m.HasProperty(name)) m.SetTexture(name, t);
        }

        private static void SetFloat(Material m, string name, float v)
        {
            if (m.HasProperty(name)) m.SetFloat(name, v);
        }

        /// <summary>
        /// The blade node is searched in order: "attach/2HandedSword", then any child whose name
        /// starts with "2Handed", then the first mesh filter under "attach". It throws when none is
        /// found or when the node lacks a MeshFilter or MeshRenderer.
        /// </summary>
        internal static void ReplaceSwordVisual(GameObject weapon, Mesh mesh, Material material,
            float trailBaseZ = 0.95f, float trailTipZ = 2.45f)
        {
            var attach = weapon.transform.Find("attach");
            var visual = weapon.transform.Find("attach/2HandedSword")
                ?? weapon.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => t.name.StartsWith("2Handed"))
                ?? (attach != null
                    ? attach.GetComponentsInChildren<MeshFilter>(true).Select(f => f.transform).FirstOrDefault()
                    : null);
            if (visual == null)
            {
                throw new InvalidOperationException("Sword visual node missing in " + weapon.name);
            }
            var meshFilter = visual.GetComponent<MeshFilter>();
            var meshRenderer = visual.GetComponent<MeshRenderer>();
            if (meshFilter == null || meshRenderer == null)
            {
                throw new InvalidOperationException("Sword mesh components missing in " + weapon.name);
            }
            meshFilter.sharedMesh = mesh;
            meshRenderer.sharedMaterial = material;
            // The local transform is reset, so the new mesh is placed only by its own vertex
            // coordinates.
            visual.localPosition = Vector3.zero;
            visual.localRotation = Quaternion.identity;
            visual.localScale = Vector3.one;

            // Move the unchanged trail endpoints onto the new blade span so the
            // attached swing effect starts/ends at the visible hilt/tip.
            var tip = weapon.transform.Find("attach/equiped/trail/tip");
            var baseTrail = weapon.transform.Find("attach/equiped/trail/base");
            if (tip != null)
            {
                var p = tip.localPosition;
                // Only the z of each trail end changes. With the defaults, the trail runs from z
                // 0.95 at the hilt to 2.45 at the tip.
                tip.localPosition = new Vector3(p.x, p.y, trailTipZ);
            }
            if (baseTrail != null)
            {
                var p = baseTrail.localPosition;
                baseTrail.localPosition = new Vector3(p.x, p.y, trailBaseZ);
            }
        }

        /// <summary>
        /// Weapon meshes are swapped for the empty mesh rather than disabled, and skinned renderers
        /// are turned off. The trail ends are moved the same way as in ReplaceSwordVisual.
        /// </summary>
        internal static void HideWeaponVisual(GameObject weapon, Mesh emptyMesh,
            float trailBaseZ, float trailTipZ)
        {
            foreach (var filter in weapon.GetComponentsInChildren<MeshFilter>(true))
            {
                filter.sharedMesh = emptyMesh;
            }
            foreach (var skinned in weapon.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                skinned.enabled = false;
            }
            var tip = weapon.transform.Find("attach/equiped/trail/tip");
            var baseTrail = weapon.transform.Find("attach/equiped/trail/base");
            if (tip != null)
            {
                var p = tip.localPosition;
                tip.localPosition = new Vector3(p.x, p.y, trailTipZ);
            }
            if (baseTrail != null)
            {
                var p = baseTrail.localPosition;
                baseTrail.localPosition = new Vector3(p.x, p.y, trailBaseZ);
            }
        }

        /// <summary>
        /// Clones the first ragdoll among source's death effects under storage, so Register must
        /// have created storage first. It then scales and stretches bones, re-anchors the joints
        /// and reskins the clone. Any failure is logged and null is returned.
        /// </summary>
        internal static GameObject BuildRagdoll(ZNetScene scene, GameObject source, GameObject creature,
            string name, MeshData data, Material material, string scaledNode, float scale,
            IEnumerable<KeyValuePair<string, float>> lengths)
        {
            GameObject ragdoll = null;
            try
            {
                var creatureCharacter = source.GetComponent<Character>();
                var deathEffect = creatureCharacter != null
                    ? creatureCharacter.m_deathEffects.m_effectPrefabs
                        .Select(e => e.m_prefab)
                        .FirstOrDefault(p => p != null && p.GetComponent<Ragdoll>() != null)
                    : null;
                if (deathEffect == null)
                {
                    BelbetraPlugin.Log.LogWarning(name + ": the base creature has no ragdoll.");
                    return null;
                }
                ragdoll = UnityEngine.Object.Instantiate(deathEffect, storage.transform, false);
                ragdoll.name = name;
                foreach (var levelEffects in ragdoll.GetComponentsInChildren<LevelEffects>(true))
                {
                    UnityEngine.Object.DestroyImmediate(levelEffects);
                }
                foreach (var group in ragdoll.GetComponentsInChildren<LODGroup>(true))
                {
                    UnityEngine.Object.DestroyImmediate(group);
                }

                var bones = new Dictionary<string, Transform>();
                foreach (var t in ragdoll.GetComponentsInChildren<Transform>(true))
                {
                    if (!bones.ContainsKey(t.name))
                    {
                        bones[t.name] = t;
                    }
                }
                // A scale of 1.2 multiplies the local scale of scaledNode by 1.2, or of the whole
                // ragdoll when that node is null or not found.
                if (!Mathf.Approximately(scale, 1f))
                {
                    Transform target;
                    if (scaledNode == null || !bones.TryGetValue(scaledNode, out target))
                    {
                        target = ragdoll.transform;
                    }
                    target.localScale *= scale;
                }
                if (lengths != null)
                {
                    // Each factor multiplies the bone's offset from its parent. A factor of 1.5
                    // moves the bone half as far again from its parent, and unknown names are
                    // ignored.
                    foreach (var part in lengths)
                    {
                        Transform node;
                        if (bones.TryGetValue(part.Key, out node))
                        {
                            node.localPosition *= part.Value;
                        }
                    }
                }
                // The ragdoll segments are authored against the unscaled body,
                // so stretched/shortened links would snap their joints apart.
                // Re-derive every anchor at its own rest from the connected
                // body before the physics ever runs.
                foreach (var joint in ragdoll.GetComponentsInChildren<Joint>(true))
                {
                    if (joint.connectedBody == null)
                    {
                        continue;
                    }
                    // The joint's anchor is taken from joint space to world space and then into
                    // the connected body's space. Auto-configure is turned off so that this
                    // computed value is kept.
                    joint.autoConfigureConnectedAnchor = false;
                    joint.connectedAnchor = joint.connectedBody.transform
                        .InverseTransformPoint(joint.transform.TransformPoint(joint.anchor));
                }

                // With alignTo set, bones missing from the ragdoll fall back to an ancestor or to
                // the root, and the body is aligned to the creature's own pose.
                var renderer = ApplySkin(ragdoll, data, material, owned, creature.transform);
                ragdoll.GetComponent<Ragdoll>().m_mainModel = renderer;
                RegisterScene(scene, ragdoll);
                return ragdoll;
            }
            catch (Exception ex)
            {
                BelbetraPlugin.Log.LogError(name + " failed (the creature will vanish on death): " + ex);
                // A half-built ragdoll is destroyed so that nothing partial stays under storage.
                if (ragdoll != null)
                {
                    UnityEngine.Object.Destroy(ragdoll);
                }
                return null;
            }
        }

        internal static SkinnedMeshRenderer ApplySkin(GameObject root, MeshData data, Material material,
            List<UnityEngine.Object> owner, Transform alignTo = null, Transform space = null)
        {
            // The old renderers are disabled, not destroyed.
            foreach (var existing in root.GetComponentsInChildren<Renderer>(true))
            {
                if (existing is SkinnedMeshRenderer || existing is MeshRenderer)
                {
                    existing.enabled = false;
                }
            }
            var bones = new Dictionary<string, Transform>();
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (!bones.ContainsKey(t.name))
                {
                    bones[t.name] = t;
                }
            }
            // The mesh lives under its own node; its bind poses are computed
            // against the armature from that node.
            var holder = new GameObject("BELBETRA stone body").transform;
            // With no space given, the holder sits under root. The scale step below divides by
            // root's scale on that basis.
            holder.SetParent(space != null ? space : root.transform, false);

            // Each mesh bone is resolved in turn: an exact name match, then the weapon bone, then
            // the nearest matching ancestor of the same bone in alignTo, then root when alignTo is
            // set. Without alignTo, an unknown bone throws.
            var skinBones = new Transform[data.BoneNames.Length];
            int exact = -1;
            for (int i = 0; i < skinBones.Length; i++)
            {
                if (bones.TryGetValue(data.BoneNames[i], out skinBones[i]))
                {
                    // exact records the index of the first bone found by name; it is used to align
                    // the holder.
                    if (exact < 0) exact = i;
                    continue;
                }
                if (data.BoneNames[i] == WeaponBoneName)
                {
                    Transform handParent;
                    // The weapon bone is placed under RightHand_Attach, or under RightHand when
                    // that is missing; when both are missing, it throws.
                    if (!bones.TryGetValue("RightHand_Attach", out handParent)
                        && !bones.TryGetValue("RightHand", out handParent))
                    {
                        throw new InvalidOperationException("Right hand missing on " + root.name);
                    }
                    var axe = new GameObject(WeaponBoneName).transform;
                    axe.SetParent(handParent, false);
                    skinBones[i] = axe;
                    bones[WeaponBoneName] = axe;
                    continue;
                }
                // A bone the armature lacks rides on its nearest known ancestor.
                var part = alignTo != null
                    ? alignTo.GetComponentsInChildren<Transform>(true)
                        .FirstOrDefault(t => t.name == data.BoneNames[i])
                    : null;
                // Walks up from the reference bone's parent. For example, an unknown finger bone
                // whose parent in alignTo is LeftHand rides on this armature's LeftHand.
                for (var a = part != null ? part.parent : null;
                     a != null && skinBones[i] == null; a = a.parent)
                {
                    bones.TryGetValue(a.name, out skinBones[i]);
                }
                if (skinBones[i] == null && alignTo != null)
                {
                    skinBones[i] = root.transform;
                }
                if (skinBones[i] == null)
                {
                    throw new InvalidOperationException("Bone missing on " + root.name
                        + ": " + data.BoneNames[i]);
                }
            }

            // Align the holder so the first matched bone sits where it does in
            // the reference creature.
            if (alignTo != null && exact >= 0)
            {
                var referenceBone = alignTo.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => t.name == data.BoneNames[exact]);
                if (referenceBone != null)
                {
                    // Mesh space into armature space in one matrix: a child's
                    // local offset has its parent's scale already baked in, so
                    // world-matrix deltas scaled the figure a second time.
                    var local = skinBones[exact].localToWorldMatrix * (alignTo.worldToLocalMatrix
                        * referenceBone.localToWorldMatrix).inverse;
                    holder.position = local.GetColumn(3);
                    holder.rotation = local.rotation;
                    var rp = root.transform.lossyScale;
                    var hs = local.lossyScale;
                    // World scale is divided by root's world scale to get a local scale; a world
                    // scale of 2 under a root of 2 gives 1. The 1e-6 floor guards against division
                    // by zero.
                    holder.localScale = new Vector3(hs.x / Mathf.Max(1e-6f, rp.x),
                        hs.y / Mathf.Max(1e-6f, rp.y), hs.z / Mathf.Max(1e-6f, rp.z));
                }
            }

            var poses = new Matrix4x4[skinBones.Length];
            for (int i = 0; i < poses.Length; i++)
            {
                // The bind pose maps holder space into each bone's current space, so the pose at
                // this moment becomes the rest pose. BindAdjust multiplies on the right, so it
                // acts on the vertex first.
                poses[i] = skinBones[i].worldToLocalMatrix * holder.localToWorldMatrix;
                if (data.BindAdjust != null)
                {
                    poses[i] = poses[i] * data.BindAdjust[i];
                }
            }
            var mesh = data.ToMesh("BELBETRA stone soldier body", owner);
            mesh.bindposes = poses;
            var smr = holder.gameObject.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = skinBones;
            Transform rootBone;
            // The root bone is Hips when present, otherwise the first mesh bone.
            smr.rootBone = bones.TryGetValue("Hips", out rootBone) ? rootBone : skinBones[0];
            smr.sharedMaterial = material;
            smr.updateWhenOffscreen = true;
            // The imported body weighs up to four bones per vertex.
            smr.quality = SkinQuality.Bone4;
            return smr;
        }

        internal static Stream Resource(string name)
        {
            // Resource names are looked up with a "belbetra." prefix.
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("belbetra." + name)
                ?? throw new FileNotFoundException("Embedded resource missing: " + name);
            // Non-seekable streams and streams of fewer than 3 bytes are returned untouched, since
            // they cannot be checked and rewound.
            if (!stream.CanSeek || stream.Length < 3)
            {
                return stream;
            }
            int b1 = stream.ReadByte(), b2 = stream.ReadByte();
            stream.Position = 0;
            // 0x1f 0x8b is the gzip signature. Without it, the stream is returned rewound to the
            // start.
            if (b1 != 0x1f || b2 != 0x8b)
            {
                return stream;
            }
            var buffer = new MemoryStream();
            // GZipStream closes the resource stream when disposed; the caller gets an in-memory
            // copy positioned at 0.
            using (var gz = new GZipStream(stream, CompressionMode.Decompress))
            {
                gz.CopyTo(buffer);
            }
            buffer.Position = 0;
            return buffer;
        }

        internal sealed class MeshData
        {
            public string[] BoneNames;
            public Vector3[] Positions;
            public Vector3[] Normals;
            public Vector2[] Uvs;
            public BoneWeight[] Weights;
            public Vector4[] Tangents;
            // Explicit triangle list (index buffer), present on v3 meshes.
            public int[] Indices;
            /// <summary>
            /// Per-bone affine correction matrices, present only in COAHM300 data.
            /// </summary>
            public Matrix4x4[] BindAdjust;

            public static MeshData Read(string resource)
            {
                // The resource itself may be a gzip stream or the same binary
                // uncompressed: sniff it before deciding, so both work.
                using (var raw = Resource(resource))
                {
                    var buffered = new MemoryStream();
                    raw.CopyTo(buffered);
                    buffered.Position = 0;
                    // Resource has already unwrapped one gzip layer; this check unwraps another
                    // when the bytes still start with the gzip signature. The && stops the reads
                    // early, so the position is reset below either way.
                    var gzip = buffered.Length > 2 && buffered.ReadByte() == 0x1f && buffered.ReadByte() == 0x8b;
                    buffered.Position = 0;
                    using (var stream = gzip ? (Stream)new GZipStream(buffered, CompressionMode.Decompress) : buffered)
                    using (var reader = new BinaryReader(stream))
                {
                // The format is an 8-byte ASCII tag followed by little-endian values read by
                // BinaryReader. Only the three known tags are accepted.
                var magic = Encoding.ASCII.GetString(reader.ReadBytes(8));
                if (magic != "COAHM100" && magic != "COAHM200" && magic != "COAHM300")
                {
                    throw new InvalidDataException(resource + ": bad header");
                }
                var data = new MeshData { BoneNames = new string[reader.ReadInt32()] };
                for (int i = 0; i < data.BoneNames.Length; i++)
                {
                    // Each bone name is an Int32 byte length followed by that many UTF-8 bytes.
                    data.BoneNames[i] = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                }
                if (magic == "COAHM300")
                {
                    // Twelve floats per bone fill rows 0 to 2. Row 3 stays identity's (0, 0, 0,
                    // 1), so every adjustment is affine.
                    data.BindAdjust = new Matrix4x4[data.BoneNames.Length];
                    for (int i = 0; i < data.BindAdjust.Length; i++)
                    {
                        var m = Matrix4x4.identity;
                        for (int r = 0; r < 3; r++)
                        {
                            for (int c = 0; c < 4; c++)
                            {
                                m[r, c] = reader.ReadSingle();
                            }
                        }
                        data.BindAdjust[i] = m;
                    }
                }
                int count = reader.ReadInt32();
                // v1 interleaves the attributes per vertex; v2/v3 store each
                // attribute as its own stream, bulk-read below.
                bool skinned = data.BoneNames.Length > 0;
                data.Positions = new Vector3[count];
                data.Normals = new Vector3[count];
                data.Uvs = new Vector2[count];
                // Weights are null when there are no bones, and ToMesh then leaves the mesh
                // unskinned.
                data.Weights = skinned ? new BoneWeight[count] : null;
                if (magic == "COAHM100")
                {
                    // Each v1 vertex is 8 floats (32 bytes), plus 4 index bytes and 4 weight
                    // floats (52 bytes in total) when the mesh is skinned.
                    for (int i = 0; i < count; i++)
                    {
                        data.Positions[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        data.Normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        data.Uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                        if (skinned)
                        {
                            int b0 = reader.ReadByte(), b1 = reader.ReadByte(), b2 = reader.ReadByte(), b3 = reader.ReadByte();
                            float w0 = reader.ReadSingle(), w1 = reader.ReadSingle(), w2 = reader.ReadSingle(), w3 = reader.ReadSingle();
                            data.Weights[i] = new BoneWeight { boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3,
                                weight0 = w0, weight1 = w1, weight2 = w2, weight3 = w3 };
                        }
                    }
                    return data;
                }
                // v2/v3 streams: bulk-read then strided-decode, avoiding a
                // BinaryReader call per float.
                var flat3 = new float[count * 3];
                // count × 12 bytes hold 3 floats per vertex. A truncated stream returns fewer
                // bytes, and BlockCopy then throws.
                Buffer.BlockCopy(reader.ReadBytes(count * 12), 0, flat3, 0, count * 12);
                for (int i = 0; i < count; i++) data.Positions[i] = new Vector3(flat3[i * 3], flat3[i * 3 + 1], flat3[i * 3 + 2]);
                Buffer.BlockCopy(reader.ReadBytes(count * 12), 0, flat3, 0, count * 12);
                for (int i = 0; i < count; i++) data.Normals[i] = new Vector3(flat3[i * 3], flat3[i * 3 + 1], flat3[i * 3 + 2]);
                // v3 carries explicit tangents.
                if (magic == "COAHM300")
                {
                    var flat4 = new float[count * 4];
                    Buffer.BlockCopy(reader.ReadBytes(count * 16), 0, flat4, 0, count * 16);
                    data.Tangents = new Vector4[count];
                    for (int i = 0; i < count; i++) data.Tangents[i] = new Vector4(flat4[i * 4], flat4[i * 4 + 1], flat4[i * 4 + 2], flat4[i * 4 + 3]);
                }
                var flat2 = new float[count * 2];
                Buffer.BlockCopy(reader.ReadBytes(count * 8), 0, flat2, 0, count * 8);
                for (int i = 0; i < count; i++) data.Uvs[i] = new Vector2(flat2[i * 2], flat2[i * 2 + 1]);
                // Bone indices are single bytes, so at most 256 bones can be addressed. The
                // indices come before the four weights of each vertex.
                if (skinned)
                {
                    var per4 = reader.ReadBytes(count * 4);
                    var flatw = new float[count * 4];
                    Buffer.BlockCopy(reader.ReadBytes(count * 16), 0, flatw, 0, count * 16);
                    for (int i = 0; i < count; i++)
                    {
                        data.Weights[i] = new BoneWeight { boneIndex0 = per4[i * 4], boneIndex1 = per4[i * 4 + 1],
                            boneIndex2 = per4[i * 4 + 2], boneIndex3 = per4[i * 4 + 3],
                            weight0 = flatw[i * 4], weight1 = flatw[i * 4 + 1], weight2 = flatw[i * 4 + 2], weight3 = flatw[i * 4 + 3] };
                    }
                }
                // v3: the mesh's own triangle list.
                if (magic == "COAHM300")
                {
                    // A v3 mesh ends with an Int32 index count followed by that many Int32
                    // indices.
                    int ic = reader.ReadInt32();
                    data.Indices = new int[ic];
                    Buffer.BlockCopy(reader.ReadBytes(ic * 4), 0, data.Indices, 0, ic * 4);
                }
                return data;
                }
                }
            }

            public Mesh ToMesh(string name, List<UnityEngine.Object> owner)
            {
                var indices = Indices;
                if (indices == null)
                {
                    // v1/v2 streams are packed triangle soups, meshed 1:1.
                    indices = new int[Positions.Length];
                    for (int i = 0; i < indices.Length; i++)
                    {
                        indices[i] = i;
                    }
                }
                // 32-bit indices allow more than 65535 vertices.
                var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                mesh.vertices = Positions;
                mesh.normals = Normals;
                mesh.uv = Uvs;
                mesh.triangles = indices;
                if (Weights != null)
                {
                    mesh.boneWeights = Weights;
                }
                // Bounds are computed after the vertices are set. When the data carries no
                // tangents, they are recalculated from the normals and UVs assigned above.
                mesh.RecalculateBounds();
                if (Tangents != null)
                {
                    mesh.tangents = Tangents;
                }
                else
                {
                    mesh.RecalculateTangents();
                }
                // The mesh is added to owner so that Unregister destroys it.
                owner.Add(mesh);
                return mesh;
            }
        }
    }
}
