/*
 * Builds the Stone Troll creature when the scene registers. It clones the Troll prefab and four
 * attack items taken from other creatures, gives each attack a fixed blunt hit, skins the body and
 * the ragdoll with a rock material, reshapes bones through BelbetraBoneLayout and runs
 * BelbetraBeastDonor.Build with bone maps for StoneGolem and GoblinBrute. Register relies on
 * StoneSoldier having registered first, because it uses StoneSoldier's storage object,
 * owned-object list and item list. Inside Register the order is fixed: attack items before the
 * prefab's item set, bone layout while the scale is 1, donors before scaling, and scene
 * registration last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>
/// Kamienny Troll: Troll w skali 1,2, 1000 HP, piesci, slam, szal i wrzut z zatruciem.
/// Raport (atak, zasieg, interwal, HP) jest logowany przy rejestracji.
/// </summary>
internal static class StoneTroll
{
    /// <summary>
    /// Used both as the creature prefab's name and as the prefix of its ragdoll's name.
    /// </summary>
    internal const string PrefabName = "BELBETRA_StoneTroll";
    /// <summary>
    /// Applied as a uniform local scale to the prefab and to the ragdoll, in both cases after the
    /// bone layout.
    /// </summary>
    private const float Scale = 1.2f;
    /// <summary>
    /// Appears only in the report text, in the header and the HP line.
    /// </summary>
    private const float HealthFactor = 1.2f;
    /// <summary>
    /// Multiplies the SeekerBrute melee DPS into the target DPS that the report prints, and feeds
    /// dpsTarget.
    /// </summary>
    private const float DpsFactor = 1.5f;
    /// <summary>
    /// Each attack's blunt damage is this value times its Mult. With every Mult at 1, each hit
    /// deals 99 blunt.
    /// </summary>
    private const float ArmourHit = 99f;   // blunt za trafienie

    /// <summary> Zatrucie wrzutu: PoisonPerTick przez PoisonSeconds sekund. </summary>
    internal const float PoisonSeconds = 8f;
    /// <summary>
    /// The throw gets a poison total of PoisonSeconds times PoisonPerTick, which is 8 × 5 = 40.
    /// </summary>
    internal const float PoisonPerTick = 5f;

    /// <summary>
    /// Replaced by the built report text at the end of a successful Register. Until then it keeps
    /// this "not registered" message.
    /// </summary>
    private static string report = "Stone Troll nie jest zarejestrowany.";

    /// <summary> Raport z ostatniej rejestracji. </summary>
    internal static string Report() => report;

    /// <summary>
    /// Holds one attack recipe. Source and Item locate the donor item, Mult and Hits weigh the
    /// damage, and the Ai fields are copied onto the item's AI settings. Reach scales the attack's
    /// physical range, height and ray width. A non-null Animation swaps in a custom animation and
    /// hides the weapon mesh.
    /// </summary>
    private struct AttackSpec
    {
        public string Suffix, Source, Item, Animation;
        public float Mult;
        public int Hits;
        /// <summary>
        /// An AiRangeMin above zero marks the attack as ranged. That excludes it from the baseHit
        /// average and from MeleeDps-style counting.
        /// </summary>
        public float AiRange, AiRangeMin, AiInterval, Reach;
        public bool Poison;
    }

    /// <summary>
    /// Ataki: piesci i wrzut od Trolla, slam od Golema, szal od Berserkera.
    /// Wrzut na odleglosc (AiRangeMin), reszta z bliska. "Reach" to mnoznik zasiegu fizyki.
    /// Slam i szal maja wlasna animacje. Szal to trzy trafienia na uzycie.
    /// </summary>
    private static readonly AttackSpec[] Attacks =
    {
        new AttackSpec { Suffix = "punch", Source = "Troll", Item = "troll_punch",
            Mult = 1f, Hits = 1, AiRange = 4.8f, AiInterval = 4f, Reach = 1.2f },
        new AttackSpec { Suffix = "slam", Source = "StoneGolem", Item = "stonegolem_attack2_left_groundslam",
            Mult = 1f, Hits = 1, AiRange = 6f, AiInterval = 10f, Reach = 1.15f, Animation = "coaht_slam" },
        new AttackSpec { Suffix = "rage", Source = "GoblinBrute", Item = "GoblinBrute_RageAttack",
            Mult = 1f, Hits = 3, AiRange = 6f, AiInterval = 15f, Reach = 1.8f, Animation = "coaht_rage" },
        new AttackSpec { Suffix = "throw", Source = "Troll", Item = "troll_throw",
            Mult = 1f, Hits = 1, AiRange = 24f, AiRangeMin = 9.6f, AiInterval = 10f,
            Reach = 1.2f, Poison = true },
    };

    /// <summary> Mapa kosci Golema na kosci Trolla. </summary>
    private static readonly BelbetraBeastDonor.Pair[] GolemMap =
    {
        P("Hip", "LeftHip"), P("Hip", "RightHip"),
        P("Spine0", "Spine0"), P("Spine1", "Spine1"), P("Spine2", "Spine2"),
        P("Head", "Head"),
        P("Shoulder.l", "LeftShoulder"),
        P("Upperarm.l", "LeftArm", "LeftForeArm"),
        P("Underarm.l", "LeftForeArm", "LeftHand"),
        P("Wrist.l", "LeftHand", "^"),
        P("Shoulder.r", "RightShoulder"),
        P("Upperarm.r", "RightArm", "RightForeArm"),
        P("Underarm.r", "RightForeArm", "RightHand"),
        P("Wrist.r", "RightHand", "^"),
        P("UpperLeg.l", "LeftUpLeg", "LeftLeg"),
        P("LowerLeg.l", "LeftLeg", "LeftFoot"),
        P("Foot.l", "LeftFoot"),
        P("UpperLeg.r", "RightUpLeg", "RightLeg"),
        P("LowerLeg.r", "RightLeg", "RightFoot"),
        P("Foot.r", "RightFoot"),
    };

    /// <summary> Mapa kosci Berserkera na kosci Trolla. </summary>
    private static readonly BelbetraBeastDonor.Pair[] BruteMap =
    {
        P("Hip2", "LeftHip"), P("Hip2", "RightHip"),
        P("Spine1", "Spine0"), P("Spine2", "Spine1"), P("Spine3", "Spine2"),
        P("Head", "Head"),
        P("Clavicle.l", "LeftShoulder"),
        P("Upperarm.l", "LeftArm", "LeftForeArm"),
        P("Lowerarm.l", "LeftForeArm", "LeftHand"),
        P("Hand.l", "LeftHand", "^"),
        P("Clavicle.r", "RightShoulder"),
        P("Upperarm.r", "RightArm", "RightForeArm"),
        P("Lowerarm.r", "RightForeArm", "RightHand"),
        P("Hand.r", "RightHand", "^"),
        P("uppoerleg.l", "LeftUpLeg", "LeftLeg"),
        P("lowerleg.l", "LeftLeg", "LeftFoot"),
        P("foot.l", "LeftFoot"),
        P("uppoerleg.r", "RightUpLeg", "RightLeg"),
        P("lowerleg.r", "RightLeg", "RightFoot"),
        P("foot.r", "RightFoot"),
    };

    /// <summary>
    /// Shorthand for building the bone map entries. The third argument is passed through to
    /// BelbetraBeastDonor.Pair unchanged.
    /// </summary>
    private static BelbetraBeastDonor.Pair P(string source, string target, string alignTo = "") =>
        new BelbetraBeastDonor.Pair(source, target, alignTo);

    /// <summary>
    /// Searches, in order, the humanoid's default items, random weapons and every item of its
    /// random sets, and returns the first one whose name matches exactly. Null arrays count as
    /// empty. If nothing matches it throws, so a missing donor item stops Register.
    /// </summary>
    private static GameObject FindItem(Humanoid humanoid, string name) =>
        (humanoid.m_defaultItems ?? new GameObject[0])
            .Concat(humanoid.m_randomWeapon ?? new GameObject[0])
            .Concat((humanoid.m_randomSets ?? new Humanoid.ItemSet[0]).SelectMany(s => s.m_items ?? new GameObject[0]))
            .FirstOrDefault(i => i != null && i.name == name)
        ?? throw new InvalidOperationException("Attack item missing: " + name);

    /// <summary>
    /// Sums damage per second over the melee items: each item's character damage divided by its AI
    /// attack interval. Nulls, taunts, items without ItemDrop, zero-damage items, ranged items
    /// (AiRangeMin above 0) and items with no interval are skipped. For example, one item dealing
    /// 60 every 3 s gives 20.
    /// </summary>
    private static float MeleeDps(IEnumerable<GameObject> items)
    {
        float dps = 0f;
        foreach (GameObject item in items)
        {
            if (item == null || StoneSoldier.IsTaunt(item)) continue;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop == null) continue;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            float damage = StoneSoldier.CharacterDamage(shared.m_damages);
            // Without the interval check a zero interval would divide by zero. Without the range
            // check ranged attacks would inflate the melee figure.
            if (damage <= 0f || shared.m_aiAttackRangeMin > 0f || shared.m_aiAttackInterval <= 0f) continue;
            dps += damage / shared.m_aiAttackInterval;
        }
        return dps;
    }

    internal static void Register(ZNetScene scene)
    {
        GameObject troll = StoneSoldier.Need(scene, "Troll");
        GameObject brute = StoneSoldier.Need(scene, "SeekerBrute");
        GameObject jotun = StoneSoldier.Need(scene, "JotunWarrior");
        GameObject golem = scene.GetPrefab("StoneGolem");
        GameObject stone = scene.GetPrefab("Stone");
        GameObject holder = StoneSoldier.storage
            ?? throw new InvalidOperationException("BELBETRA storage missing (Soldier must register first).");
        List<UnityEngine.Object> owned = StoneSoldier.owned;
        Humanoid trollHumanoid = troll.GetComponent<Humanoid>()
            ?? throw new InvalidOperationException("Troll is not a Humanoid.");
        Character bruteCharacter = brute.GetComponent<Character>()
            ?? throw new InvalidOperationException("SeekerBrute is not a Character.");
        Humanoid seeker = brute.GetComponent<Humanoid>()
            ?? throw new InvalidOperationException("SeekerBrute is not a Humanoid.");

        // Golem and stone may be null at this point, since they come from GetPrefab rather than
        // Need. This call receives golem as it stands.
        Material rock = StoneSoldier.CreateMaterial(golem, jotun, "troll5.jpg", "troll5_n.jpg", true);

        // A shared mesh for hiding weapon visuals on attacks that have their own animation. It is
        // added to owned alongside the other created objects.
        Mesh emptyMesh = new Mesh { name = "BELBETRA empty" };
        owned.Add(emptyMesh);

        StoneSoldier.MeshData body = StoneSoldier.MeshData.Read("troll5_body.bin");

        // The melee DPS of SeekerBrute's default items, used as the reference level for the
        // report.
        float seekerDps = MeleeDps(seeker.m_defaultItems);
        // Wrzut (zasieg minimalny wiekszy od zera) nie wchodzi do sredniej.
        float baseHit = Attacks.Where(a => a.AiRangeMin <= 0f)
            .Sum(a => a.Mult * a.Hits / a.AiInterval);
        // baseHit sums Mult × Hits / AiInterval over the melee attacks: punch 1/4 = 0.25, slam
        // 1/10 = 0.1 and rage 3/15 = 0.2, for 0.55. With a seekerDps of 20, dpsTarget = 20 × 1.5 /
        // 0.55 ≈ 54.5.
        float dpsTarget = seekerDps * DpsFactor / baseHit;

        float health = 1000f;

        var lines = new System.Text.StringBuilder();
        lines.AppendLine("Stone Troll (base Troll x" + HealthFactor.ToString("0.0") + ", level reference SeekerBrute)");
        lines.AppendLine("Faction " + StoneSoldier.CultistFaction(scene) + " (Fenring Cultist)");
        lines.AppendLine("HP " + health.ToString("0") + " (x" + HealthFactor.ToString("0.0") + "), melee DPS " +
                         (seekerDps * DpsFactor).ToString("0.0") + " (Seeker Soldier " +
                         seekerDps.ToString("0.0") + " x" + DpsFactor.ToString("0.0") + "), base hit " +
                         dpsTarget.ToString("0.0") + ", blunt");

        List<GameObject> items = new List<GameObject>();
        foreach (AttackSpec spec in Attacks)
        {
            // Need is expected to supply the Source creature prefab. A missing Humanoid or item
            // throws and aborts the whole registration.
            GameObject source = FindItem(StoneSoldier.Need(scene, spec.Source).GetComponent<Humanoid>()
                ?? throw new InvalidOperationException(spec.Source + " is not a Humanoid."), spec.Item);
            GameObject item = UnityEngine.Object.Instantiate(source, holder.transform, false);
            item.name = "BELBETRA_StoneTroll_" + spec.Suffix;
            ItemDrop itemDrop = item.GetComponent<ItemDrop>();
            ItemDrop original = source.GetComponent<ItemDrop>()
                ?? throw new InvalidOperationException("Attack item missing ItemDrop: " + source.name);
            // The item data is cloned so the new item does not share its ItemData object with the
            // donor.
            itemDrop.m_itemData = original.m_itemData.Clone();
            // MemberwiseClone, called by reflection, makes a shallow copy of SharedData. Damage
            // and range edits below then land on the copy, not on the donor's shared data.
            ItemDrop.ItemData.SharedData shared =
                (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone")
                    .Invoke(original.m_itemData.m_shared, null);
            // The shallow copy still points at the donor's Attack object, so it is cloned
            // separately before the reach and animation edits.
            shared.m_attack = shared.m_attack.Clone();
            Attack attack = shared.m_attack;
            itemDrop.m_itemData.m_shared = shared;
            // The drop prefab points at the clone itself rather than the donor item.
            itemDrop.m_itemData.m_dropPrefab = item;
            // Stala wartosc blunt za trafienie, chop i pickaxe w tej samej proporcji.
            HitData.DamageTypes baseDamages = shared.m_damages;
            float hit = ArmourHit * spec.Mult;
            // Chop and pickaxe keep their proportion to the donor's total character damage. If the
            // donor dealt 50 in total, the ratio is 99 / 50 = 1.98, so 10 chop becomes 19.8.
            // Max(1, …) keeps the divisor at least 1 when the donor deals nothing.
            float ratio = hit / Mathf.Max(1f, StoneSoldier.CharacterDamage(baseDamages));
            shared.m_damages = new HitData.DamageTypes
            {
                m_blunt = hit, m_chop = baseDamages.m_chop * ratio, m_pickaxe = baseDamages.m_pickaxe * ratio,
            };
            if (spec.Poison) shared.m_damages.m_poison = PoisonSeconds * PoisonPerTick;
            // Per-level damage is reset to its default, so level gains no longer add damage from
            // the donor's values.
            shared.m_damagesPerLevel = default;
            shared.m_aiAttackRange = spec.AiRange;
            shared.m_aiAttackRangeMin = spec.AiRangeMin;
            shared.m_aiAttackInterval = spec.AiInterval;
            // Range, height and ray width are multiplied by Reach. For example, the rage attack's
            // range grows by 1.8 times.
            attack.m_attackRange *= spec.Reach;
            attack.m_attackHeight *= spec.Reach;
            attack.m_attackRayWidth *= spec.Reach;
            if (spec.Animation != null)
            {
                attack.m_attackAnimation = spec.Animation;
                // The chain levels and origin joint are overridden together with the custom
                // animation, and the item's weapon mesh is swapped for emptyMesh.
                attack.m_attackChainLevels = 0;
                attack.m_attackOriginJoint = "";
                StoneSoldier.HideWeaponVisual(item, emptyMesh, 0f, 0f);
            }
            items.Add(item);

            lines.AppendLine("  " + item.name + ": blunt " + hit.ToString("0.0") +
                      (spec.Hits > 1 ? " x" + spec.Hits + " hits" : "") +
                      (spec.Poison ? " + poison " + PoisonPerTick.ToString("0") + "/s for " + PoisonSeconds.ToString("0") + " s" : "") +
                      " (" + source.name + "), ai range " + (spec.AiRangeMin > 0f ? spec.AiRangeMin + "-" : "") + spec.AiRange +
                      ", interval " + spec.AiInterval);
        }
        // The items are added to StoneSoldier's shared list, which RegisterItems later passes to
        // ObjectDB.
        StoneSoldier.itemPrefabs.AddRange(items);

        GameObject ragdoll = null;
        // Takes the first of the Troll's death effect prefabs that has a Ragdoll component. If
        // there is none, the creature gets no ragdoll.
        GameObject trollRagdoll = trollHumanoid.m_deathEffects.m_effectPrefabs
            .Select(e => e.m_prefab)
            .FirstOrDefault(p => p != null && p.GetComponent<Ragdoll>() != null);
        if (trollRagdoll != null)
        {
            try
            {
                ragdoll = UnityEngine.Object.Instantiate(trollRagdoll, holder.transform, false);
                ragdoll.name = PrefabName + "_Ragdoll";
                // LevelEffects and LODGroup are removed from the clone before reskinning.
                foreach (LevelEffects ragLe in ragdoll.GetComponentsInChildren<LevelEffects>(true))
                    UnityEngine.Object.DestroyImmediate(ragLe);
                foreach (LODGroup ragLod in ragdoll.GetComponentsInChildren<LODGroup>(true))
                    UnityEngine.Object.DestroyImmediate(ragLod);
                // The layout moves bones, so each joint's connected anchor is recomputed below to
                // match the new positions.
                ApplyLayout(ragdoll);
                foreach (Joint j in ragdoll.GetComponentsInChildren<Joint>(true))
                {
                    if (j.connectedBody == null) continue;
                    // Auto-configuration is turned off so the anchor written next stays as set. It
                    // is the world position of the joint's own anchor, expressed in the connected
                    // body's local space.
                    j.autoConfigureConnectedAnchor = false;
                    j.connectedAnchor = j.connectedBody.transform.InverseTransformPoint(
                        j.transform.TransformPoint(j.anchor));
                }
                SkinnedMeshRenderer ragModel =
                    StoneSoldier.ApplySkin(ragdoll, body, rock, owned, null, null);
                Ragdoll rag = ragdoll.GetComponent<Ragdoll>();
                rag.m_mainModel = ragModel;
                rag.m_dropItems = true;
                // The ragdoll is scaled like the prefab, and only after layout and skinning.
                ragdoll.transform.localScale = Vector3.one * StoneTroll.Scale;
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("Stone Troll ragdoll failed (it will crumble without one): " + e.Message);
                if (ragdoll != null) UnityEngine.Object.DestroyImmediate(ragdoll);
                ragdoll = null;
            }
        }
        else
        {
            BelbetraPlugin.Log.LogWarning("Troll ragdoll not found; Stone Troll will vanish on death.");
        }

        // The creature is a clone of the Troll prefab, parented under storage, with its fields
        // overridden below.
        GameObject prefab = UnityEngine.Object.Instantiate(troll, holder.transform, false);
        prefab.name = PrefabName;
        Humanoid h = prefab.GetComponent<Humanoid>();

        h.m_name = "Stone Troll";
        h.m_faction = StoneSoldier.CultistFaction(scene);
        h.m_health = health;
        // Damage modifiers and stagger factor are copied by assignment from SeekerBrute's
        // Character.
        h.m_damageModifiers = bruteCharacter.m_damageModifiers;
        h.m_staggerDamageFactor = bruteCharacter.m_staggerDamageFactor;
        h.m_defeatSetGlobalKey = "";
        h.m_tolerateFire = true;
        h.m_defaultItems = new GameObject[0];
        h.m_randomWeapon = new GameObject[0];
        h.m_randomArmor = new GameObject[0];
        h.m_randomShield = new GameObject[0];
        h.m_randomItems = new Humanoid.RandomItem[0];
        // All other item sources are emptied, leaving one random set that holds exactly the four
        // attack items.
        h.m_randomSets = new[] {new Humanoid.ItemSet { m_name = "Stone Fists", m_items = items.ToArray() }};

        Character golemCharacter = golem != null ? golem.GetComponent<Character>() : null;
        if (golemCharacter != null)
        {
            // Hit effects come from StoneGolem only when its prefab and Character exist. Otherwise
            // the Troll's own effects stay.
            h.m_hitEffects = golemCharacter.m_hitEffects;
        }
        h.m_deathEffects = StoneSoldier.BuildDeathEffects(null, ragdoll);

        BaseAI baseAi = prefab.GetComponent<BaseAI>();
        if (baseAi != null)
        {
            baseAi.m_avoidFire = false;
            baseAi.m_afraidOfFire = false;
        }
        MonsterAI monsterAI = prefab.GetComponent<MonsterAI>();
        if (monsterAI != null)
        {
            // Circling, circulating while charging and the minimum interval between attacks are
            // all zeroed on the monster AI. Each attack's own AiInterval still applies.
            monsterAI.m_circleTargetInterval = 0f;
            monsterAI.m_circulateWhileCharging = false;
            monsterAI.m_minAttackInterval = 0f;
        }
        CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
        if (drop != null)
        {
            // The Troll's drops are cleared and replaced with 16–24 Stone at full chance. If Stone
            // is missing, the creature drops nothing.
            drop.m_drops.Clear();
            if (stone != null) drop.m_drops.Add(new CharacterDrop.Drop {
                m_prefab = stone, m_amountMin = 16, m_amountMax = 24, m_chance = 1f,
            });
        }

        foreach (LevelEffects le in prefab.GetComponentsInChildren<LevelEffects>(true))
            UnityEngine.Object.DestroyImmediate(le);
        foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true))
            UnityEngine.Object.DestroyImmediate(lod);

        // The layout runs while the scale is still 1. Bone positions are stored before the donors
        // and scaling run, so BelbetraBoneLayout can reapply them.
        Dictionary<Transform, Vector3> bones = ApplyLayout(prefab);
        StoneSoldier.ApplySkin(prefab, body, rock, owned, null, null);
        // AlwaysAnimate keeps animators running even when their renderers are off-screen.
        foreach (Animator animator in prefab.GetComponentsInChildren<Animator>(true))
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        BelbetraBoneLayout layout = prefab.AddComponent<BelbetraBoneLayout>();
        // Dictionary Keys and Values enumerate in matching order, so Bones, Local and Vanilla are
        // parallel arrays indexed by bone.
        layout.Bones = bones.Keys.ToArray();
        layout.Local = bones.Values.ToArray();
        layout.Vanilla = bones.Keys.Select(k => BelbetraBoneLayout.VanillaOf(k)).ToArray();
        // The Last* values come from static state on BelbetraBoneLayout and must be read right after
        // ApplyLayout on this prefab.
        layout.LegRatio = BelbetraBoneLayout.LastRatio;
        layout.FootOld = BelbetraBoneLayout.LastFootOld;
        layout.FootNew = BelbetraBoneLayout.LastFootNew;
        BelbetraPlugin.Log.LogInfo("Stone Troll legs: length x" + layout.LegRatio.ToString("0.00") +
                               ", foot joint " + layout.FootOld.ToString("0.00") + " -> " + layout.FootNew.ToString("0.00"));

        // On duplicate transform names the first one found wins, and later ones are ignored.
        Dictionary<string, Transform> byName = new Dictionary<string, Transform>();
        foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
            if (!byName.ContainsKey(t.name)) byName[t.name] = t;

        // Each donor build is isolated. A failure is logged and registration continues with the
        // next step.
        try { BelbetraBeastDonor.Build(prefab, scene, "StoneGolem", byName, GolemMap, "Hip", "Root", "Spine0"); }
        catch (Exception e) { BelbetraPlugin.Log.LogError("Stone Golem donor failed (the Troll's own slam is used instead): " + e); }
        try { BelbetraBeastDonor.Build(prefab, scene, "GoblinBrute", byName, BruteMap, "Hip2", "Root", "Spine0"); }
        catch (Exception e) { BelbetraPlugin.Log.LogError("Berserker donor failed (the Troll's own slam is used instead): " + e); }

        // Scaling happens after layout and donors, matching the order the stored bone positions
        // assume.
        prefab.transform.localScale = Vector3.one * StoneTroll.Scale;
        prefab.AddComponent<BelbetraCreature>();
        prefab.AddComponent<BelbetraStoneTroll>();
        prefab.AddComponent<BelbetraLevelLock>();

        // Items are registered before the ragdoll and the prefab that reference them.
        // RegisterItems then pushes StoneSoldier's item list into ObjectDB.
        foreach (GameObject item in items) StoneSoldier.RegisterScene(scene, item);
        if (ragdoll != null) StoneSoldier.RegisterScene(scene, ragdoll);
        StoneSoldier.RegisterScene(scene, prefab);
        StoneSoldier.RegisterItems(ObjectDB.instance);
        // The report is stored only here, so an exception earlier in Register leaves the previous
        // report in place.
        report = lines.ToString().TrimEnd();
        BelbetraPlugin.Log.LogInfo(report);
    }

    /// <summary>
    /// Ustawia kosci wedlug TrollPose i zwraca ich pozycje lokalne.
    /// </summary>
    private static Dictionary<Transform, Vector3> ApplyLayout(GameObject root)
    {
        // Any TrollPose bone missing from the object throws an exception. For the ragdoll, that
        // exception is caught above. Apply also records the leg ratio and the vanilla positions
        // read after it.
        return BelbetraBoneLayout.Apply(root, TrollPose.Bones
            .Select(b => new KeyValuePair<string, Vector3>(b.Name, b.Rest)));
    }
}

/// <summary>
/// Has no members. Register adds it to the Stone Troll prefab, so its presence is all it carries.
/// </summary>
public sealed class BelbetraStoneTroll : MonoBehaviour
{
}
