/*
 * Keeps castle posts stocked with monsters and boots a Valheim BepInEx plugin that registers
 * creatures, structures, items and recipes, applies Harmony patches, and serves the "belbetra"
 * console command. Each BelbetraCastleSpawner sits on a networked post, links its one monster
 * through the post's ZDO Spawned connection, and re-checks every few seconds whether to respawn
 * it. BelbetraPlugin.Awake applies every patch class, sets up the feature modules from the config,
 * and registers the command. Each frame, Update ticks those modules. RunCommand routes a section
 * word to a module, and handles "spawn" and "info" itself.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace ChildrenOfTheAncientHeart
{
    /// <summary>
    /// Keeps one monster alive at a castle post (same model as Donor's posts, but BELBETRA's own),
    /// and gives the post its marker in edit mode: a beacon with the post's name over it.
    /// </summary>
    public sealed class BelbetraCastleSpawner : MonoBehaviour
    {
        /// <summary>
        /// Registry of spawner components currently alive in the scene. Awake adds to it and
        /// OnDestroy removes from it, so a post is listed exactly as long as its component exists.
        /// </summary>
        internal static readonly List<BelbetraCastleSpawner> All = new List<BelbetraCastleSpawner>();
        private ZNetView nview;
        private GameObject marker;

        /// <summary>
        /// The kind name saved on the post's ZDO. It is empty when the view is missing or invalid,
        /// and BelbetraCastle.ResolvePrefab then decides what that means.
        /// </summary>
        internal string Kind
        {
            // The empty string here also covers posts whose ZDO never had the kind set, because
            // GetString falls back to "".
            get { return nview != null && nview.IsValid() ? nview.GetZDO().GetString(BelbetraCastle.KindHash, "") : ""; }
        }

        /// <summary>
        /// The ZDOID of the monster this post last spawned, or ZDOID.None when the view is unusable
        /// or nothing has been linked yet.
        /// </summary>
        internal ZDOID Spawned
        {
            // Reads the same Spawned connection that Check writes after each spawn, so callers see
            // the link as stored on the network object.
            get { return nview != null && nview.IsValid() ? nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) : ZDOID.None; }
        }

        /// <summary>
        /// World position of the post itself; the monster's actual spawn height can differ because
        /// Check snaps it to the floor below.
        /// </summary>
        internal Vector3 Post
        {
            get { return transform.position; }
        }

        private void Awake()
        {
            // The view is fetched before anything else because Kind, Spawned, Check and Remove all
            // read it.
            nview = GetComponent<ZNetView>();
            // The spawner is listed even when it has no ZDO, so All can hold posts that never run
            // Check.
            All.Add(this);
            if (nview != null && nview.GetZDO() != null)
            {
                // Only a post with a live ZDO starts the timer. The first Check fires after a
                // random 2 to 4 seconds, then every 4 seconds. The random start spreads many posts
                // that load together across different frames.
                InvokeRepeating("Check", UnityEngine.Random.Range(2f, 4f), 4f);
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        private void Check()
        {
            // Bails out when the view was lost or invalidated after Awake, for example while the
            // object is being destroyed.
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            // The marker runs before the owner and edit-mode tests, so every peer shows or hides
            // the beacon, not only the owner.
            ShowMarker(BelbetraCastle.EditMode);
            // Spawning is done only by the ZDO owner, outside edit mode, and while the game's
            // global no-spawn switch is off. This keeps two peers from both filling the same post.
            if (BelbetraCastle.EditMode || !nview.IsOwner() || SpawnSystem.m_nospawn)
            {
                return;
            }
            ZDO zdo = nview.GetZDO();
            ZDOConnection conn = zdo.GetConnection();
            // True only when the post's stored connection is specifically a Spawned link, meaning
            // a monster was spawned here at some point.
            bool hasConn = conn != null && conn.m_type == ZDOExtraData.ConnectionType.Spawned;
            ZDOID id = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
            // The console's refresh order: whatever is there goes, and the wave runs again.
            bool force = zdo.GetInt(BelbetraCastle.ForceHash, 0) == 1;
            // A linked monster whose ZDO still exists counts as alive. The post stamps the current
            // time as its alive time and does nothing else. That stamp is what the wave test below
            // compares against once the monster is gone.
            if (!force && !id.IsNone() && ZDOMan.instance.GetZDO(id) != null)
            {
                zdo.Set(ZDOVars.s_aliveTime, ZNet.instance.GetTime().Ticks);
                return;
            }

            // The monster is gone but one was spawned before. It is refilled only when a castle
            // wave started after it was last seen alive. Example: alive time 1000 ticks and
            // LastWave 900 means no respawn; LastWave 1200 means respawn. A LastWave of 0 means no
            // wave yet, so nothing respawns.
            if (hasConn && !force)
            {
                long lastWave = BelbetraCastle.LastWave;
                if (lastWave == 0L || zdo.GetLong(ZDOVars.s_aliveTime, 0L) >= lastWave)
                {
                    return;
                }
            }

            // A post that never spawned skips the wave test and fills as soon as a player comes
            // within 60 m. All spawns, including forced ones, wait for that range.
            if (!Player.IsPlayerInRange(transform.position, 60f))
            {
                return;
            }
            // When the kind resolves to no prefab, or the prefab is not registered in the scene,
            // the post stays empty and retries on the next check.
            string prefabName = BelbetraCastle.ResolvePrefab(Kind);
            GameObject prefab = prefabName != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                return;
            }

            Vector3 pos = transform.position;
            RaycastHit hit;
            // The ray starts 1 m above the post and reaches 3 m down, so only a floor between 1 m
            // above and 2 m below the post counts. With no floor hit, nothing spawns this round.
            if (!Physics.Raycast(pos + Vector3.up, Vector3.down, out hit, 3f, BelbetraLeash.FloorMask))
            {
                return;
            }
            // Only the height changes; x and z stay at the post, so the monster lands on the floor
            // directly beneath or just above it.
            pos.y = hit.point.y;

            // The force flag survives earlier returns, such as no player in range or no floor, so
            // a refresh order waits until a spawn can actually happen. Only then is the old
            // monster removed and the flag cleared.
            if (force)
            {
                ZDO old = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
                if (old != null)
                {
                    // When the monster is loaded on this peer, ownership is claimed first so the
                    // scene's destroy call is allowed to remove the networked object.
                    ZNetView ov = ZNetScene.instance.FindInstance(old);
                    if (ov != null)
                    {
                        ov.ClaimOwnership();
                        ZNetScene.instance.Destroy(ov.gameObject);
                    }
                    else
                    {
                        // The monster is not loaded here, so its ZDO is owned and destroyed
                        // directly.
                        old.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(old);
                    }
                }
                // Clearing the flag here, before the new instance exists, makes the next check
                // treat the post normally.
                zdo.Set(BelbetraCastle.ForceHash, 0);
            }

            // The new monster gets the post's rotation and the floor-snapped position.
            GameObject instance = UnityEngine.Object.Instantiate<GameObject>(prefab, pos, transform.rotation);
            BaseAI ai = instance.GetComponent<BaseAI>();
            if (ai != null)
            {
                // Sets the monster's patrol point at its spawn position. BelbetraLeash.SetHome keeps
                // it near the same floor point.
                ai.SetPatrolPoint();
            }
            // Home is set at the floor-snapped position, the same point used for the patrol point
            // above.
            BelbetraLeash.SetHome(instance, pos);
            // Links the post to the new monster's ZDO; the next checks read this id to tell
            // whether the monster still lives. The spawned prefab must carry a ZNetView with a ZDO
            // for this to work.
            zdo.SetConnection(ZDOExtraData.ConnectionType.Spawned, instance.GetComponent<ZNetView>().GetZDO().m_uid);
            // Stamping the spawn time counts as "seen alive", so a wave that started before this
            // moment will not trigger another refill.
            zdo.Set(ZDOVars.s_aliveTime, ZNet.instance.GetTime().Ticks);
        }

        /// <summary>
        /// Deletes the post together with its monster, claiming ownership of each before destroying
        /// it.
        /// </summary>
        internal void Remove()
        {
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            ZDOID id = nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
            // Looks up the monster only among instances loaded on this peer; when it is not
            // loaded, only the post is destroyed here.
            GameObject mob = id.IsNone() ? null : ZNetScene.instance.FindInstance(id);
            if (mob != null)
            {
                ZNetView mobView = mob.GetComponent<ZNetView>();
                if (mobView != null)
                {
                    mobView.ClaimOwnership();
                }
                ZNetScene.instance.Destroy(mob);
            }
            // The post's own ownership is claimed last, just before the object that holds this
            // component is destroyed.
            nview.ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>
        /// Called from every Check. It creates the beacon only once and then only renews the
        /// floating name.
        /// </summary>
        private void ShowMarker(bool show)
        {
            // Leaving edit mode destroys the beacon, and the null reset lets the next edit-mode
            // check build a fresh one.
            if (!show)
            {
                if (marker != null)
                {
                    UnityEngine.Object.Destroy(marker);
                    marker = null;
                }
                return;
            }
            if (marker == null)
            {
                marker = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // The collider is removed so the beacon never blocks movement, raycasts or the
                // floor test in Check.
                UnityEngine.Object.Destroy(marker.GetComponent<Collider>());
                marker.transform.SetParent(transform, false);
                // Unity's cylinder is 2 units tall, so a 1.2 vertical scale makes it 2.4 m high.
                // Centred at 1.2 m, it stands from the post's base up to 2.4 m.
                marker.transform.localPosition = new Vector3(0f, 1.2f, 0f);
                marker.transform.localScale = new Vector3(0.25f, 1.2f, 0.25f);
                // When the shader cannot be found, the primitive keeps its default material and
                // only loses the translucent red tint.
                Shader shader = Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    marker.GetComponent<Renderer>().material = new Material(shader) { color = new Color(1f, 0.15f, 0.1f, 0.85f) };
                }
            }
            // The base's own sign: the post answers to its placed name.
            if (Chat.instance != null)
            {
                // The name floats 2.8 m over the post, just above the 2.4 m beacon, and shows the
                // stored Kind, so a post with no kind shows empty text. Its 5 second lifetime is
                // longer than the 4 second check interval, so each check renews the text before it
                // fades.
                Chat.instance.SetNpcText(gameObject, Vector3.up * 2.8f, 40f, 5f, "", Kind, false);
            }
        }
    }

    /// <summary>
    /// Plugin entry point. BepInEx creates this component and calls Awake once at load.
    /// </summary>
    [BepInPlugin(Id, "Children of the Ancient Heart", Version)]
    public sealed class BelbetraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony instance id, so UnpatchSelf in OnDestroy removes only the
        /// patches made under this id.
        /// </summary>
        public const string Id = "welbevik.belbetra";
        public const string Version = "1.2.2";

        /// <summary>
        /// Assigned first in Awake, because the patch loop and the static patch classes log through
        /// it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static BelbetraPlugin Instance;
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            ObriNia.ModReport.RegisterCommand();
            Instance = this;
            harmony = new Harmony(Id);
            // Each listed class carries its own HarmonyPatch attributes; the list only decides
            // which are applied and in what order.
            Type[] patches = new Type[]
            {
                typeof(RegisterPatch),
                typeof(UnregisterPatch),
                typeof(ObjectDbAwakePatch),
                typeof(ObjectDbCopyPatch),
                typeof(GiveItemsPatch),
                typeof(DonorPatches.TriggerPatch),
                typeof(BelbetraTrollPoison.DamagePatch),
                typeof(BelbetraTrollPoison.AddDamagePatch),
                typeof(BelbetraEitrskarnPatches.CanUseAttackPatch),
                typeof(BelbetraLeash.HomePatch),
                typeof(BelbetraLeash.IdlePatch),
                typeof(BelbetraEitrskarnPatches.BurrowedPatch),
                typeof(ElitePatches.DamagePatch),
                typeof(ElitePatches.HudPatch),
                typeof(ElitePatches.FrostTimePatch),
                typeof(ElitePatches.FrostSlowPatch),
                typeof(ElitePatches.BurnPatch),
                typeof(CastlePatches.HeightPatch),
                typeof(CastlePatches.ClearAreaPatch),
                typeof(CastlePatches.NewWorldPatch),
                typeof(CastlePatches.WearPatch),
                typeof(CastlePatches.DamagePatch),
                typeof(CastlePatches.RemovePatch),
                typeof(CastlePatches.PriorityTargetPatch),
                typeof(CastlePatches.RandomTargetPatch),
                typeof(CastlePatches.NoBuildPatch),
                typeof(DungeonPatches.RoomsPatch),
                typeof(DungeonPatches.SeedPatch),
                typeof(DungeonPatches.NavTilePatch),
                typeof(RenrarelSkillPatches.SkillPatch),
                typeof(RenrarelSkillPatches.ChannelPatch),
                typeof(BelbetraLeash.SensePatch),
                typeof(BelbetraLeash.AlarmPatch),
                typeof(BelbetraLeash.HitNoisePatch),
                typeof(BelbetraLeash.HitNoiseMonsterPatch),
                typeof(DungeonPatches.CapturePatch),
                typeof(DungeonPatches.EnvPatch),
                typeof(DungeonPatches.NamePatch),
                typeof(CwanyContracts.TooltipPatch),
                typeof(BelbetraKeyClock.OpenPatch),
                typeof(BelbetraKeyClock.DestroyedPatch),
                typeof(RenrarelPaths.FindPatch),
                typeof(RenrarelPaths.HavePatch),
                typeof(TreasurePatches.DamagePatch),
                typeof(BelbetraLoot.DropPatch),
                typeof(BelbetraLoot.ReadPatch),
                typeof(BelbetraFeelPatches.AwakePatch),
                typeof(BelbetraHeartPortals.TakeInputPatch),
                typeof(BelbetraHeartPortals.VisiblePatch),
                typeof(BelbetraHeartPortals.MouseCapturePatch),
                typeof(BelbetraHeartPortals.EscapePatch),
                // 1.1.4 - Childrens' backpacks: the row placement, ownership, the
                // pocket door, and the Docks column
                typeof(BelbetraBackpacks.AddAtPatch),
                typeof(BelbetraBackpacks.AddPosPatch),
                typeof(BelbetraBackpacks.AddAnywherePatch),
                typeof(BelbetraBackpacks.CanAddPatch),
                typeof(BelbetraBackpacks.EmptySlotPatch),
                typeof(BelbetraBackpacks.FreeStackItemPatch),
                typeof(BelbetraBackpacks.FreeStackSpacePatch),
                typeof(BelbetraBackpacks.HaveEmptyPatch),
                typeof(BelbetraBackpacks.WeightPatch),
                typeof(BelbetraBackpacks.ShowPatch),
                typeof(BelbetraBackpacks.OwnerPatch),
                typeof(BelbetraBackpacks.InUsePatch),
                typeof(BelbetraBackpacks.StackAllPatch),
                typeof(BelbetraBackpacks.EquipPatch),
                typeof(BelbetraBackpacks.UnequipPatch),
                typeof(BelbetraBackpacks.DockPatch),
                typeof(BelbetraBackpacks.DockOffPatch),
                typeof(BelbetraBackpacks.CtrlDropPatch),
                typeof(BelbetraBackpacks.MovePatch),
                typeof(BelbetraBackpacks.SwapPatch),
                typeof(BelbetraBackpacks.CarryPatch),
                typeof(BelbetraBackpacks.CarryDonePatch),
                typeof(BelbetraBackpacks.CarryAddPatch),
                typeof(BelbetraRecipes.UnlockPatch),
                typeof(BelbetraDecorations.UnlockPatch),
                typeof(BelbetraRenrarelBurn.DamagePatch),
                typeof(BelbetraRenrarelBurn.BurnPatch),
                typeof(BelbetraRenrarelBurn.CapPatch),
                typeof(BelbetraHeartPortals.UnlockPatch),
                typeof(BelbetraHeartPortals.BeforeGamePairsPatch),
                typeof(BelbetraHeartPortals.KeepOurPairPatch),
                // 1.1.7 - the backpacks: the second page, saving and sending, the
                // tombstone, the page sizes, the weight test and the side room opens
                typeof(BelbetraBackpacks.GridPatch),
                typeof(BelbetraBackpacks.UpdatePatch),
                typeof(BelbetraBackpacks.SavePatch),
                typeof(BelbetraBackpacks.TombPatch),
                typeof(BelbetraBackpacks.SizePatch),
                typeof(BelbetraBackpacks.RowWeightPatch),
                typeof(BelbetraBackpacks.MaxCarryPatch),
                typeof(BelbetraBackpacks.DockCountPatch),
                typeof(BelbetraBackpacks.DockHavePatch),
                typeof(BelbetraBackpacks.DockTakePatch),
                typeof(BelbetraBackpacks.DockPickupPatch),
                typeof(BelbetraBackpacks.DockRoomPatch),
                typeof(BelbetraMultiplayer.ConnectErrorPatch)
            };
            // Each class is patched in its own try block. A class whose target method cannot be
            // found logs an error and is skipped, and the classes after it are still applied.
            foreach (Type patch in patches)
            {
                try
                {
                    harmony.CreateClassProcessor(patch).Patch();
                }
                catch (Exception error)
                {
                    Log.LogError("Patch " + patch.Name + " failed: " + error);
                }
            }
            // Module setup runs after the attribute patches, so every Init call reads its config
            // with those hooks already in place.
            DonorPatches.PatchEvents(harmony);
            BelbetraCastle.Init(Config);
            BelbetraLeash.Init(Config);
            BelbetraLoot.Init(Config);
            BelbetraBunch.Init(Config);
            BelbetraTreasure.Init(Config);
            BelbetraMultiplayer.Init(Config);
            BelbetraBackpacks.Init(Config);
            // One console command covers the whole mod. Its handler splits the work by the first
            // argument, as RunCommand shows.
            BelbetraCommands.Registered = new Terminal.ConsoleCommand("belbetra", "belbetra [what] [which / do] [how many / where] - \"belbetra\" alone lists everything", RunCommand, true);
            Log.LogInfo("BELBETRA " + Version + " loaded (build " + BelbetraMultiplayer.Build + ").");

            // Puts the mod into the hub listing, with CountContent as the callback that fills its
            // content table.
            ObriNia.HubMod.Register(this, "Children of the Ancient Heart", Log, CountContent);
        }

        // <1.1.1> What is really in the world
        private static void CountContent(ObriNia.HubMod.Table table)
        {
            // Every row reports how many expected entries were found out of how many were
            // expected. For example, 9 of the 10 creature prefabs registered gives 9 of 10.
            ZNetScene scene = ZNetScene.instance;
            ObjectDB db = ObjectDB.instance;
            Action<string, string[]> count = delegate(string label, string[] names)
            {
                // A name counts as present only when the scene returns a prefab for it, so a
                // registration failure logged by RegisterPatch shows up here as a shortfall.
                table.Count(label, names.Count(n => scene.GetPrefab(n) != null), names.Length);
            };
            count("Creatures", new string[] { "BELBETRA_StoneSoldier", "BELBETRA_StoneWarrior", "BELBETRA_StonePikeman", "BELBETRA_StoneStag", "BELBETRA_StoneGreyling", "BELBETRA_StoneTroll", "BELBETRA_Glodnir", "BELBETRA_Hrimvald", "IT_Eitrskarn", "BELBETRA_Renrarel" });
            count("Elites", BelbetraElites.Specs.Select(spec => BelbetraElites.PrefabName(spec)).ToArray());
            count("Structures", new string[] { BelbetraAltars.PrefabName("key"), BelbetraAltars.PrefabName("gem"), BelbetraAltars.PrefabName("shield"), "BELBETRA_Statue_Sentinels", "BELBETRA_Colossus", "BELBETRA_Heart", "BELBETRA_Mechanism", "BELBETRA_HeartPortal", "BELBETRA_Cargo", "BELBETRA_CargoBarrel" });
            string[] items = new string[] { "BELBETRA_EmberforgeKey", "BELBETRA_FrostpeakAegis", "BELBETRA_EmeraldCrystal", "BELBETRA_Emberheart", "BELBETRA_RenrarelHeart", "BELBETRA_Gear", "BELBETRA_Thread", "BELBETRA_LeatherScraps", "BELBETRA_PowderBlue", "BELBETRA_PowderGreen", "BELBETRA_PowderRed", "BELBETRA_Backpack1", "BELBETRA_Backpack2", "BELBETRA_Backpack3", "BELBETRA_Backpack4" };
            // Items are checked by object name in ObjectDB's item list rather than in the scene,
            // and null entries in that list are skipped.
            table.Count("Items", items.Count(n => db.m_items.Any(item => item != null && item.name == n)), items.Length);
            // BelbetraRecipes.Expected is the number of recipes expected. BelbetraRecipes.In reports
            // how many are present.
            table.Count("Recipes", BelbetraRecipes.In(db), BelbetraRecipes.Expected);
        }
        // </1.1.1>

        private void Start()
        {
            // Runs in Start, after every plugin's Awake, so the compatibility report sees the
            // other mods that have loaded.
            ObriNia.Compat.Report(Log, "BELBETRA");
        }

        private void OnDestroy()
        {
            // The null check covers a plugin destroyed before Awake created the Harmony instance.
            harmony?.UnpatchSelf();
            CwanyManager.Despawn();
        }

        private void Update()
        {
            // Each module ticks once per frame, in this fixed order.
            BelbetraCastle.Tick();
            CwanyManager.Tick();
            BelbetraTreasure.Tick();
            BelbetraRumors.Tick();
            BelbetraMultiplayer.Tick();
            BelbetraMechanism.ServerTick();
        }

        /// <summary>
        /// Lets other classes run the console handler with their own arguments without going
        /// through the registered command.
        /// </summary>
        internal static void Run(Terminal.ConsoleEventArgs args)
        {
            RunCommand(args);
        }

        private static void RunCommand(Terminal.ConsoleEventArgs args)
        {
            // The section word is lowercased, so "Castle" and "castle" match the same branch. With
            // no argument the section is empty, and unless Handle or Relay claims it the call ends
            // in the help listing.
            string section = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            if (section == "items")
            {
                // "items" is handled before BelbetraCommands.Handle and the multiplayer relay, so they
                // never see it.
                BelbetraGallery.Command(args);
                return;
            }
            // BelbetraCommands.Handle, then BelbetraMultiplayer.Relay, get the first say over every other
            // section. A section they claim never reaches the branches below.
            if (BelbetraCommands.Handle(args))
            {
                return;
            }
            if (BelbetraMultiplayer.Relay(args))
            {
                return;
            }
            if (section == "castle")
            {
                BelbetraCastle.Command(args);
                return;
            }
            // Two section words lead to the same altar handler, and likewise "cwany" and "mech"
            // below share the bunch handler.
            if (section == "altar" || section == "statue")
            {
                BelbetraAltars.Command(args);
                return;
            }
            if (section == "heart")
            {
                BelbetraHeartChamber.Command(args);
                return;
            }
            if (section == "cwany" || section == "mech")
            {
                BelbetraBunch.Command(args);
                return;
            }
            if (section == "arena")
            {
                BelbetraArena.Command(args);
                return;
            }
            if (section == "loot")
            {
                BelbetraLoot.Command(args);
                return;
            }
            if (section == "treasure")
            {
                BelbetraTreasure.Command(args);
                return;
            }
            if (section == "info")
            {
                // Prints one report block per creature type, plus one for all elites, in this
                // order.
                args.Context.AddString(StoneSoldier.Report());
                args.Context.AddString(StoneWarrior.Report());
                args.Context.AddString(StonePikeman.Report());
                args.Context.AddString(StoneStag.Report());
                args.Context.AddString(StoneGreyling.Report());
                args.Context.AddString(StoneTroll.Report());
                args.Context.AddString(BelbetraElites.Report());
                args.Context.AddString(Hrimvald.Report());
                args.Context.AddString(Glodnir.Report());
                args.Context.AddString(Eitrskarn.Report());
                args.Context.AddString(Renrarel.Report());
                return;
            }
            // Any section not matched above, or "spawn" without a creature word, prints the help
            // lines.
            if (section != "spawn" || args.Length < 3)
            {
                foreach (string line in BelbetraCommands.Help)
                {
                    args.Context.AddString(line);
                }
                return;
            }
            // The creature word is lowercased before lookup, because ResolveKind only matches
            // lowercase words.
            string kind = args[2].ToLowerInvariant();
            // null means the word is neither a base creature nor an elite that BelbetraElites.Resolve
            // knows.
            string prefab = ResolveKind(kind);
            if (prefab == null)
            {
                args.Context.AddString("Available: soldier, warrior, pikeman, stag, greyling, troll, glodnir, hrimvald, eitrskarn, glodnir_elite, hrimvald_elite, eitrskarn_elite");
                return;
            }
            Player player = Player.m_localPlayer;
            ZNetScene scene = ZNetScene.instance;
            if (player == null || scene == null)
            {
                args.Context.AddString("Enter a world first.");
                return;
            }
            // A word can resolve to a name whose prefab failed to register; that case sends the
            // player to the log, where RegisterPatch wrote the error.
            GameObject monster = scene.GetPrefab(prefab);
            if (monster == null)
            {
                args.Context.AddString("BELBETRA: that monster is not available - see BepInEx/LogOutput.log.");
                return;
            }
            // The optional third argument is the count, defaulting to 1 and held to 1 through 10,
            // so "spawn troll 50" makes 10.
            int count = Mathf.Clamp(args.TryParameterInt(3, 1), 1, 10);
            for (int i = 0; i < count; i++)
            {
                // Spacing grows with body size: 30 m for renrarel, 9 m for troll, 4 m for the
                // rest.
                float step = kind == "renrarel" ? 30f : kind == "troll" ? 9f : 4f;
                // Monsters fill rows of three in front of the player. The i modulo 3 picks left,
                // centre or right, and i divided by 3 picks the row. For a troll (step 9), i 0, 1
                // and 2 sit 12 m ahead at 9 m left, centre and 9 m right, and i 3 starts a new row
                // 21 m ahead.
                Vector3 position = player.transform.position + player.transform.forward * (3f + step + (i / 3) * step) + player.transform.right * ((i % 3 - 1) * step);
                if (ZoneSystem.instance != null)
                {
                    // Without a zone system the spawn keeps the player's own height; with one, it
                    // is placed 0.1 m above the ground.
                    position.y = ZoneSystem.instance.GetGroundHeight(position) + 0.1f;
                }
                // Each monster is turned to face back toward the player.
                UnityEngine.Object.Instantiate<GameObject>(monster, position, Quaternion.LookRotation(-player.transform.forward));
            }
            Character info = monster.GetComponent<Character>();
            // Reports the creature's m_name when the prefab has a Character component, and the
            // prefab name otherwise.
            args.Context.AddString("Przywolano: " + count + " x " + (info != null ? info.m_name : prefab));
        }

        /// <summary>
        /// Maps a console word to a prefab name. Words not listed here go to BelbetraElites.Resolve.
        /// </summary>
        internal static string ResolveKind(string kind)
        {
            // Exact matches only, tried in order. A word matching none of them is passed unchanged
            // to the elite resolver, whose null result RunCommand treats as unknown.
            return kind == "soldier" ? "BELBETRA_StoneSoldier"
                : kind == "warrior" ? "BELBETRA_StoneWarrior"
                : kind == "stag" ? "BELBETRA_StoneStag"
                : kind == "pikeman" ? "BELBETRA_StonePikeman"
                : kind == "greyling" ? "BELBETRA_StoneGreyling"
                : kind == "troll" ? "BELBETRA_StoneTroll"
                : kind == "glodnir" ? "BELBETRA_Glodnir"
                : kind == "hrimvald" ? "BELBETRA_Hrimvald"
                : kind == "eitrskarn" ? "IT_Eitrskarn"
                : kind == "renrarel" ? "BELBETRA_Renrarel"
                : BelbetraElites.Resolve(kind);
        }

        /// <summary>
        /// Runs after the scene has built its prefab table, so the registrations below can add to
        /// it.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RegisterPatch
        {
            /// <summary>
            /// Each registration has its own try block. A failure is logged with its name, and the
            /// registrations after it still run, in the order written.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                try
                {
                    StoneSoldier.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Stone Soldier registration failed: " + error);
                }
                try
                {
                    StoneWarrior.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Stone Warrior registration failed: " + error);
                }
                try
                {
                    StonePikeman.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Stone Pikeman registration failed: " + error);
                }
                try
                {
                    StoneStag.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Stone Stag registration failed: " + error);
                }
                try
                {
                    StoneGreyling.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Stone Greyling registration failed: " + error);
                }
                try
                {
                    StoneTroll.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Stone Troll registration failed: " + error);
                }
                try
                {
                    Hrimvald.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Hrimvald registration failed: " + error);
                }
                try
                {
                    Glodnir.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Glodnir registration failed: " + error);
                }
                try
                {
                    Eitrskarn.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Eitrskarn registration failed: " + error);
                }
                try
                {
                    BelbetraElites.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Elite registration failed: " + error);
                }
                try
                {
                    BelbetraCastle.RegisterPrefabs(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Castle registration failed: " + error);
                }
                try
                {
                    BelbetraHeartChamber.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Heart chamber registration failed: " + error);
                }
                // <1.1.1> The altars, which the old data never reached
                try
                {
                    BelbetraAltars.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Altar registration failed: " + error);
                }
                // </1.1.1>
                // <1.1.3> Bunch 1: the cargo hut, the barrel, the detour caves
                try
                {
                    BelbetraWorld.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Bunch 1 registration failed: " + error);
                }
                // </1.1.3>
                // <1.1.4> The chamber portals
                try
                {
                    BelbetraHeartPortals.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Heart portal registration failed: " + error);
                }
                // </1.1.4>
                // <1.1.4> The two parents' craftables - their own items and station effects
                try
                {
                    BelbetraCraftItems.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Craft items registration failed: " + error);
                }
                // </1.1.4>
                // <1.1.5.8> The colored powders
                try
                {
                    BelbetraLoot.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Loot registration failed: " + error);
                }
                // </1.1.5.8>
                // <1.1.7.16> The map piece, the maker and the sealed rooms
                try
                {
                    BelbetraTreasure.Register(__instance);
                }
                catch (Exception error)
                {
                    Log.LogError("Treasure registration failed: " + error);
                }
                // </1.1.7.16>
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class UnregisterPatch
        {
            /// <summary>
            /// Runs before the scene tears down; only the stone soldier side has cleanup here.
            /// </summary>
            private static void Prefix()
            {
                StoneSoldier.Unregister();
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDbAwakePatch
        {
            /// <summary>
            /// Items and recipes are added once the item database has finished its own setup.
            /// </summary>
            private static void Postfix(ObjectDB __instance)
            {
                StoneSoldier.RegisterItems(__instance);
                BelbetraRecipes.Register(__instance);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDbCopyPatch
        {
            /// <summary>
            /// The same two calls also follow CopyOtherDB, so a database filled by copying gets the
            /// mod's items and recipes as well.
            /// </summary>
            private static void Postfix(ObjectDB __instance)
            {
                StoneSoldier.RegisterItems(__instance);
                BelbetraRecipes.Register(__instance);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "GiveDefaultItems")]
        private static class GiveItemsPatch
        {
            // The hand weapon items must be registered before the hand is told to hold one.
            private static void Prefix(Humanoid __instance)
            {
                // Only creatures carrying the BelbetraCreature marker trigger this, so the game's
                // own humanoids skip it.
                if (__instance.GetComponent<BelbetraCreature>() != null)
                {
                    StoneSoldier.RegisterItems(ObjectDB.instance);
                }
            }
        }
    }

    // Marks this mod's own creatures.
    public sealed class BelbetraCreature : MonoBehaviour
    {
    }
}
