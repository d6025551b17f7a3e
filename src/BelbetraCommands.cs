/*
 * Handles the "belbetra" console command and builds the mod's craft items. Handle prints the help,
 * maps the grouped words through Translate onto older command lines that BelbetraPlugin.Run
 * executes again, and serves goto, world refresh and the one-word usage echoes itself.
 * RefreshWorld adds the castle, the dungeon, its chests and the world's chests and cargo where
 * they are missing, in an order where each step needs the one before. BelbetraCraftItems makes
 * thread, scraps, four backpacks and three dusts from a copy of the Ruby prefab, then fills the
 * ObjectDB and the recipes. BelbetraBunch binds the Cwanytyp settings and serves the mech and
 * cwany subcommands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    internal static class BelbetraCommands
    {
        /// <summary>
        /// Passed on as the command object of every alias line that Handle runs; it stays null
        /// until it is assigned.
        /// </summary>
        internal static Terminal.ConsoleCommand? Registered;

        // the one help screen: the command, then what it can be and do
        internal static readonly string[] Help = {
            "belbetra spawn [monster] [1-10]            soldier warrior pikeman stag greyling troll glodnir hrimvald eitrskarn renrarel, [miniboss]_elite",
            "belbetra goto [place]                      castle dungeon heart arena trader chest cargo mechanism",
            "belbetra place [thing] [which]             altar key|gem|shield, statue, mechanism, chest wood|cult|reliquary|ancient [buried], cargo",
            "belbetra world refresh                     for a world played before the mod: adds what it lacks - the castle (with the dungeon and its monsters), the chests and cargo, the dungeon's chests; what is there stays",
            "belbetra castle [do]                       info create [here] destroy respawn edit add [monster] remove [nr] list save",
            "belbetra dungeon [do]                      create template gates entrance chests   (template: rebuild this world's dungeon as the saved one)",
            "belbetra heart [do]                        info place reset",
            "belbetra boss summon|renew                 call Renrarel in his cave now | bring him back, dead or alive, as new",
            "belbetra items [list|1-50]                 every item BELBETRA adds, into the inventory (for pictures)",
            "belbetra mechanism [do]                    save remove reset   (save: its place in every new world)",
            "belbetra chests [do]                       info generate clear castle dungeon",
            "belbetra keys [reset]                      the clock of the three altar keys",
            "belbetra rumor [clear]                     mark the nearest unopened find on the map",
            "belbetra trader [do]                       info show done reset   (Cwanytyp)",
            "belbetra loot   |   belbetra info              loot tables   |   the creatures' numbers"
        };

        // the same commands under their own words
        private static string? Translate(string[] w)
        {
            // Each word is lowercased, so "Dungeon Create" and "dungeon create" both translate.
            string sub = w.Length > 1 ? w[1].ToLowerInvariant() : "";
            string what = w.Length > 2 ? w[2].ToLowerInvariant() : "";
            // Words from the fourth onward are kept with a leading space. For example, "belbetra
            // place chest cult buried" gives tail " cult buried" and so becomes "belbetra treasure
            // cult buried".
            string tail = w.Length > 3 ? " " + string.Join(" ", w.Skip(3).ToArray()) : "";
            // None of the target words (castle, treasure, arena, mech, cwany, altar, statue) is
            // itself a case here, so a translated line is never translated a second time. A null
            // result means Handle goes on with its own checks.
            switch (sub)
            {
                case "dungeon":
                    if (what == "create") return "belbetra castle dungeon";
                    if (what == "gates" || what == "entrance" || what == "template") return "belbetra castle " + what;
                    if (what == "chests") return "belbetra treasure dungeon";
                    // A bare "dungeon" or an unknown action gives null, so Handle prints the
                    // dungeon usage line instead.
                    return null;
                case "boss":
                    return (what == "summon" || what == "renew") ? "belbetra arena " + what : null;
                case "place":
                    if (what == "altar") return "belbetra altar" + tail;
                    if (what == "statue") return "belbetra statue";
                    if (what == "mechanism" || what == "mech") return "belbetra mech place";
                    if (what == "cargo") return "belbetra treasure cargo";
                    if (what == "chest") return "belbetra treasure" + tail;
                    return null;
                case "mechanism":
                    return (what == "place" || what == "remove" || what == "reset" || what == "save") ? "belbetra mech " + what : null;
                case "chests":
                    if (what == "" || what == "info") return "belbetra treasure";
                    return (what == "generate" || what == "clear" || what == "castle" || what == "dungeon") ? "belbetra treasure " + what : null;
                case "keys":
                    // Never null: "keys" alone maps to "belbetra treasure keys", and any second
                    // word is passed on.
                    return "belbetra treasure keys" + (what.Length > 0 ? " " + what : "");
                case "rumor":
                    return "belbetra treasure rumor" + (what.Length > 0 ? " " + what : "");
                case "trader":
                    // "info" is dropped like an empty action, so "belbetra trader info" becomes
                    // plain "belbetra cwany", which shows the status.
                    return "belbetra cwany" + (what.Length > 0 && what != "info" ? " " + what : "");
                case "goto":
                    if (what == "castle") return "belbetra castle tp";
                    if (what == "arena") return "belbetra arena tp";
                    // The other goto places give null here and are served by Goto in Handle.
                    return null;
            }
            return null;
        }

        /// <summary>
        /// Returns true when the line was answered here and false when the subcommand is none of
        /// its own, leaving it to the caller.
        /// </summary>
        internal static bool Handle(Terminal.ConsoleEventArgs args)
        {
            // Copies the console words into a plain array so Translate can index and Skip over
            // them.
            var w = new string[args.Length];
            for (int i = 0; i < args.Length; i++) w[i] = args[i];
            string sub = w.Length > 1 ? w[1].ToLowerInvariant() : "";
            if (sub == "" || sub == "help")
            {
                foreach (var line in Help) args.Context.AddString(line);
                return true;
            }

            // the same commands under their Valheim-named grouping
            string? alias = Translate(w);
            // An alias always wins over the checks below. This is why "goto castle" runs "belbetra
            // castle tp" while "goto dungeon" reaches Goto.
            if (alias != null)
            {
                // The alias is run as a new command line through BelbetraPlugin.Run, with the same
                // context and Registered. Registered must therefore be set before an alias is
                // used.
                BelbetraPlugin.Run(new Terminal.ConsoleEventArgs(alias, args.Context, Registered));
                return true;
            }

            if (sub == "goto")
            {
                Goto(args, w.Length > 2 ? w[2].ToLowerInvariant() : "");
                return true;
            }

            if (sub == "world")
            {
                if (w.Length > 2 && w[2].ToLowerInvariant() == "refresh")
                {
                    // A client connected to a server with the routed RPC up asks the server. A
                    // host or single player runs the refresh directly, and RefreshWorld then
                    // refuses on its own if this is not the server.
                    if (ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
                    {
                        // a dedicated server is not a player; it runs its own console
                        BelbetraMultiplayer.AskServer("world refresh");
                        args.Context.AddString("BELBETRA: asked the server (admins only); its answer follows here.");
                    }
                    else args.Context.AddString(BelbetraCommands.RefreshWorld());
                }
                else
                    args.Context.AddString("belbetra world refresh");   // without it, no-one creates anything
                // Both branches report the command as handled, so a mistyped "world" word only
                // echoes the usage.
                return true;
            }

            // one word that names the subject and needs its action as well:
            // echo the directions for that subject
            if (sub == "dungeon") { args.Context.AddString("belbetra dungeon create | template | gates | entrance | chests"); return true; }
            if (sub == "boss") { args.Context.AddString("belbetra boss summon"); return true; }
            if (sub == "place") { args.Context.AddString("belbetra place altar key|gem|shield | statue | mechanism | chest wood|cult|reliquary|ancient [buried] | cargo"); return true; }
            if (sub == "mechanism") { args.Context.AddString("belbetra mechanism save | remove | reset      (belbetra place mechanism puts one down)"); return true; }
            if (sub == "chests") { args.Context.AddString("belbetra chests info | generate | clear | castle | dungeon"); return true; }

            // Only false result: the subcommand is none of those handled or translated here.
            return false;
        }

        // the castle, the dungeon and its chests where a world lacks them, the chests of
        // the world and the cargo where there are none; what is there stays - for a
        // world played before the mod had them
        internal static string RefreshWorld()
        {
            // Runs only on the server or host; clients go through BelbetraMultiplayer.AskServer in
            // Handle.
            if (ZNet.instance == null || ZoneSystem.instance == null || !ZNet.instance.IsServer())
                return "BELBETRA: server / host of the world only.";
            // Needs the world generator, the generated locations and the scene, which exist only
            // once a world has been entered.
            if (WorldGenerator.instance == null || !ZoneSystem.instance.LocationsGenerated || ZNetScene.instance == null)
                return "BELBETRA: the world is not ready yet - enter it first.";

            // Collects one status text per step; they are joined with " | " into the single reply.
            var bits = new List<string>();
            try
            {
                // The castle comes first: a dungeon is added only where a castle site exists, and
                // the dungeon chests only where a dungeon exists.
                if (!BelbetraCastle.Enabled)
                {
                    bits.Add("Castle: switched off in the config.");
                }
                else if (BelbetraCastle.HasSite)
                {
                    bits.Add("Castle: stands at " + BelbetraCastle.ToWorld(Vector3.zero).ToString("F0") + " already (left as it is).");
                }
                else
                {
                    // grows its dungeon with it if there is none yet
                    bits.Add(BelbetraCastle.Create(null));
                }

                // an old castle has one without it (and belbetra dungeon create builds only it)
                if (BelbetraCastle.HasSite && !BelbetraDungeon.Exists)
                    bits.Add(BelbetraDungeon.Create());

                // The global key belbetra_treasure_dungeon4 marks dungeon chests as already
                // placed, so running refresh again does not place them twice.
                if (BelbetraDungeon.Exists)
                {
                    bits.Add(ZoneSystem.instance.GetGlobalKey("belbetra_treasure_dungeon4")
                        ? "Dungeon chests: in place already."
                        : BelbetraTreasure.PlaceDungeon());
                }

                // World chests and cargo are generated only when the treasure module is on and
                // WorldGenerated is false. Existing ones, opened or not, are left alone.
                if (!BelbetraTreasure.Enabled)
                {
                    bits.Add("Chests: switched off in the config.");
                }
                else if (BelbetraTreasure.WorldGenerated)
                {
                    bits.Add("Chests and cargo: in the world already (left as they are; belbetra chests generate makes them anew, opened ones too).");
                }
                else
                {
                    bits.Add(BelbetraTreasure.Generate());
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining steps, but the texts already collected stay in
                // the reply.
                BelbetraPlugin.Log.LogError("BELBETRA world refresh failed: " + ex);
                bits.Add("Failed: " + ex.Message + " (see the log).");
            }

            // Day 0 is shown when EnvMan has no instance.
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            // Always added, even after a failure. The start day is SpawnAfterDays + 1, so the
            // default 20 reads "from day 21".
            bits.Add("Cwanytyp: nothing to place - he walks round the start altar by himself from day "
                + (BelbetraBunch.SpawnAfterDays.Value + 1) + " (it is day " + day + "); belbetra trader show brings him now.");

            string result = string.Join(" | ", bits.ToArray());
            BelbetraPlugin.Log.LogInfo("BELBETRA world refresh: " + result);
            return result;
        }

        /// <summary>
        /// Teleports the local player to a mod place; castle and arena never get here, because
        /// Translate has already turned them into their own tp commands.
        /// </summary>
        private static void Goto(Terminal.ConsoleEventArgs args, string place)
        {
            var player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || ZoneSystem.instance == null)
            {
                args.Context.AddString("Enter a world first.");
                return;
            }

            // Stays null only on paths that return early; every case that breaks sets it, so
            // target.Value below has a value.
            Vector3? target = null;
            string desc = place;
            switch (place)
            {
                case "dungeon":
                    if (!BelbetraDungeon.Exists) { args.Context.AddString("This world has no dungeon."); return; }
                    // Lands 1.5 m above the entrance centre so the player does not end up inside
                    // the floor.
                    target = BelbetraDungeon.EntranceCentre + Vector3.up * 1.5f;
                    break;
                case "heart":
                    if (!BelbetraDungeon.Exists) { args.Context.AddString("This world has no dungeon."); return; }
                    target = BelbetraDungeon.PortalReturn;
                    desc = "the heart chamber";
                    break;
                case "trader":
                    Vector3? altarPos = CwanyManager.FindAltar();
                    if (!altarPos.HasValue) { args.Context.AddString("The start altar is not known yet."); return; }
                    // 4 m along x and 2 m up from the altar, beside it rather than on it.
                    target = altarPos.Value + new Vector3(4f, 2f, 0f);
                    desc = "Cwanytyp's altar";
                    break;
                case "chest":
                case "cargo":
                case "mechanism":
                case "mech":
                {
                    // the nearest one of what is being dug for, here or on a server before
                    // the players - destroyed ones known to the server as well
                    int want = "BELBETRA_Mechanism".GetStableHashCode();
                    var bases = new HashSet<int>(BelbetraTreasure.Kinds.Select(k => k.Prefab.GetStableHashCode()));
                    ZDO? nearestZdo = null;
                    float nearest = float.MaxValue;
                    // This walks every ZDO in BelbetraHeartChamber.AllZdos, not only the loaded
                    // objects, so destroyed or far-off finds the server knows can still be
                    // reached. A client sees only the ZDOs near it, which is why the not-found
                    // text differs on a client.
                    foreach (var z in BelbetraHeartChamber.AllZdos())
                    {
                        int prefab = z.GetPrefab();
                        // A chest counts only when its prefab is one of the treasure kinds and it
                        // lies below a height of 3000.
                        bool hit = place == "cargo" ? BelbetraTreasure.IsCargo(prefab)
                            : place == "chest" ? bases.Contains(prefab) && z.GetPosition().y < 3000f
                            : prefab == want;
                        // Chests that carry the belbetra_t_keyroll flag are left out for chests and
                        // cargo, but a mechanism counts whatever that flag says.
                        if (!hit || place != "mechanism" && place != "mech" && z.GetBool("belbetra_t_keyroll", false)) continue;
                        float d = Vector3.Distance(z.GetPosition(), player.transform.position);
                        // Finds within 3 m are skipped, so the command moves the player on to the
                        // next one instead of the one at their feet.
                        if (d > 3f && d < nearest) { nearest = d; nearestZdo = z; }
                    }
                    if (nearestZdo == null)
                    {
                        // On a server the search saw every ZDO, so "none" is final there; a client
                        // gets the hint about its limited view.
                        args.Context.AddString("None known here" + (ZNet.instance.IsServer() ? "." : " (on a server a client only knows what is near him)."));
                        return;
                    }
                    Vector3 spot = nearestZdo.GetPosition();
                    // A find below the ground height there is raised to the ground before the 2.5
                    // m lift; finds at 3000 or higher keep their y.
                    if (spot.y < 3000f && ZoneSystem.instance.GetGroundHeight(spot, out float h)) spot.y = Mathf.Max(spot.y, h);
                    target = spot + Vector3.up * 2.5f;
                    // Distance rounded to whole metres, e.g. 12.6 shows as "13 m away"; "mech" is
                    // written out as "mechanism".
                    desc = "the nearest " + (place == "mech" ? "mechanism" : place) + ", " + nearest.ToString("0") + " m away";
                    break;
                }
                // An unknown or empty place prints the list of places and teleports no one.
                default:
                    args.Context.AddString("belbetra goto castle | dungeon | heart | arena | trader | chest | cargo | mechanism");
                    return;
            }

            player.TeleportTo(target.Value, player.transform.rotation, true);
            args.Context.AddString("To " + desc + ".");
        }
    }

    /// <summary>The craft materials, the backpacks and the magic dusts, built on Ruby's item body.</summary>
    internal static class BelbetraCraftItems
    {
        /// <summary>
        /// Scale of the "attach" model child, also used to size the box collider; 2 unless a call
        /// passes another value.
        /// </summary>
        internal const float GroundScale = 2f;       // the wide items on the ground
        internal const float SmallGroundScale = 4f;  // thread and scraps on the ground
        internal const string Thread = "BELBETRA_Thread";
        internal const string Scraps = "BELBETRA_LeatherScraps";
        internal const string PackPrefix = "BELBETRA_Backpack";
        internal const string PowderBlue = "BELBETRA_PowderBlue";
        internal const string PowderGreen = "BELBETRA_PowderGreen";
        internal const string PowderRed = "BELBETRA_PowderRed";

        /// <summary>
        /// Needs StoneSoldier.storage as the parent of the new prefabs and throws without it. The
        /// order matters: items first, then the ObjectDB, then the recipes that use them.
        /// </summary>
        internal static void Register(ZNetScene scene)
        {
            var storage = StoneSoldier.storage ?? throw new InvalidOperationException("BELBETRA storage missing.");

            // Thread and scraps stack to 50 and are drawn at SmallGroundScale, twice the default
            // size.
            AddItem(scene, storage, Thread, "thread.bin", "thread.jpg", "thread_n.jpg", "item_thread_icon.png",
                "Midnight Thread", "Dark, fine thread that holds a knot like a vow. Sewn into leather it does not rot and does not fray.",
                0.1f, 50, null, false, SmallGroundScale);
            AddItem(scene, storage, Scraps, "scraps.bin", "scraps.jpg", "scraps_n.jpg", "item_scraps_icon.png",
                "Leather Scraps", "Offcuts of hide, too small to make anything of - but a good many together, and thread, make a bag.",
                0.2f, 50, null, false, SmallGroundScale);

            string[] names = { "Basic Backpack", "Enhanced Backpack", "Superior Backpack", "Masterwork Backpack" };
            string[] descriptions = {
                "A leather flap over a sack of dark stone-cloth, a wooden frame and a small stone heart on a strap. Worn like a charm, it makes the last row of your inventory 20% lighter and adds 50 to what you can carry.",
                "Wider straps, two side pockets and the heart on a leather cross. The last row of your inventory 20% lighter, 75 more to carry, and a small dock of three slots made for the materials of a portal.",
                "A bedroll on top, runed stones and a plate on the front; the heart has begun to glow. One added row; it and the row above it are 20% lighter. 100 more to carry. And the portal slots.",
                "Iron fittings, thorned branches around a heart with cracks of embers. One added row; it and the row above it are 25% lighter. 150 more to carry. And slots for the materials of two portals and of a ship."
            };
            // Emptied before the loop so a second Register call does not list the backpacks twice.
            BelbetraBackpacks.Prefabs.Clear();
            // Index i gives prefab BELBETRA_Backpack1 to 4, mesh and icon pack_0 to 3, and a glow
            // texture only for i 2 and 3. Every pack weighs 1, stacks to 1 and uses the default
            // ground scale.
            for (int i = 0; i < 4; i++)
            {
                AddItem(scene, storage, PackPrefix + (i + 1), "pack_" + i + ".bin", "pack_" + i + ".jpg", "pack_n.jpg",
                    "item_pack" + i + "_icon.png", names[i], descriptions[i], 1f, 1, i >= 2 ? "pack_" + i + "_e.jpg" : null, true);
            }

            // magic dust for upgrading a backpack: one blue, one green, one red
            AddItem(scene, storage, PowderBlue, "powder.bin", "powder_blue.jpg", "powder_n.jpg", "item_powder_blue_icon.png",
                "Sack of Frost Dust", "The Frostpeak Aegis, ground to a fine blue dust that glitters like frost and never melts. Magic dust for upgrading a backpack.",
                0.5f, 20, null, false, 1f);
            // The three dusts share one mesh and normal map and differ only in colour texture,
            // name and text; they stack to 20 at scale 1.
            AddItem(scene, storage, PowderGreen, "powder.bin", "powder_green.jpg", "powder_n.jpg", "item_powder_green_icon.png",
                "Sack of Emerald Dust", "The Emerald Crystal Cluster, ground to a green dust with a faint smell of eitr. Magic dust for upgrading a backpack.",
                0.5f, 20, null, false, 1f);
            AddItem(scene, storage, PowderRed, "powder.bin", "powder_red.jpg", "powder_n.jpg", "item_powder_red_icon.png",
                "Sack of Ember Dust", "The Emberforge Key, ground to a red dust that is warm to the touch. Magic dust for upgrading a backpack.",
                0.5f, 20, null, false, 1f);

            // Runs after every AddItem, so each item added above is in itemPrefabs before the
            // ObjectDB is filled.
            StoneSoldier.RegisterItems(ObjectDB.instance);

            // Recipes are built only after every item is registered, because they look the items
            // up in the scene.
            BelbetraRecipes.Build(scene);
            BelbetraRecipes.Register(ObjectDB.instance);
        }

        /// <summary>
        /// One item: Ruby's item body with its mesh, material, collider and item data
        /// exchanged for the mod's own, registered with the scene.
        /// </summary>
        private static void AddItem(ZNetScene scene, GameObject storage, string prefabName, string meshRes,
            string colour, string normal, string iconRes, string name, string description,
            float weight, int stack, string? glow, bool backpack = false, float ground = GroundScale)
        {
            // A failure is logged and ends only this item: it is not added to itemPrefabs, the
            // scene or the backpack list, and the later calls still run.
            try
            {
                var ruby = StoneSoldier.Need(scene, "Ruby");
                // The copy is parented to storage with worldPositionStays false, so it keeps
                // Ruby's local transform under that parent.
                var go = UnityEngine.Object.Instantiate(ruby, storage.transform, false);
                // Children are destroyed from the last index down, because DestroyImmediate shifts
                // the indices of the ones after it.
                go.name = prefabName;
                // Ruby's children go, and its own renderers, filters, colliders and LODs
                for (int i = go.transform.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
                // DestroyImmediate removes Ruby's own components at once, before the new collider
                // is added to the same object.
                foreach (var mr in go.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(mr);
                foreach (var mf in go.GetComponents<MeshFilter>()) UnityEngine.Object.DestroyImmediate(mf);
                foreach (var c in go.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
                foreach (var lod in go.GetComponents<LODGroup>()) UnityEngine.Object.DestroyImmediate(lod);

                // Only the first mesh of the resource is used; the second out value is discarded.
                BelbetraAltars.ReadMeshes(meshRes, out Mesh mesh, out _);
                var attach = new GameObject("attach");
                attach.transform.SetParent(go.transform, false);
                attach.AddComponent<MeshFilter>().sharedMesh = mesh;
                // The emission strength is 1.5 when a glow texture is given and 0 otherwise; in
                // this file only backpacks 3 and 4 pass one.
                var mat = BelbetraHeartChamber.Surface(colour, normal, glow, glow != null ? 1.5f : 0f);
                // Low gloss and no metal for every item, whichever of these shader properties the
                // material has.
                foreach (var p in new[] { "_Glossiness", "_MetalGloss" }) if (mat.HasProperty(p)) mat.SetFloat(p, 0.15f);
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
                attach.AddComponent<MeshRenderer>().sharedMaterial = mat;
                attach.transform.localScale = Vector3.one * ground;

                // The collider is on the root while the mesh sits on the scaled child, so the mesh
                // bounds are multiplied by ground here.
                var coll = go.AddComponent<BoxCollider>();
                coll.center = mesh.bounds.center * ground;
                // Each side has a floor of 0.06 by 0.04 by 0.06. For example, a mesh 0.02 wide at
                // scale 2 measures 0.04, which is raised to 0.06.
                coll.size = Vector3.Max(mesh.bounds.size * ground, new Vector3(0.06f, 0.04f, 0.06f));

                var drop = go.GetComponent<ItemDrop>();
                var rubyDrop = ruby.GetComponent<ItemDrop>();
                // The item data is cloned first so the new item does not share Ruby's instance.
                drop.m_itemData = rubyDrop.m_itemData.Clone();
                // Object.MemberwiseClone, reached by reflection, makes a shallow copy of Ruby's
                // shared data. The changes below then apply only to this item, while arrays it
                // does not replace are still shared with Ruby.
                var shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(rubyDrop.m_itemData.m_shared, null);
                shared.m_name = name;
                shared.m_description = description;
                shared.m_icons = new[] { BelbetraAltars.LoadIcon(iconRes) };
                shared.m_weight = weight;
                shared.m_maxStackSize = stack;
                shared.m_value = 0;
                // Backpacks take BelbetraBackpacks.SlotType and everything else is a material; a
                // backpack also gets quality 1, no armour and a one-second equip time.
                shared.m_itemType = backpack ? BelbetraBackpacks.SlotType : ItemDrop.ItemData.ItemType.Material;
                if (backpack) { shared.m_maxQuality = 1; shared.m_armor = 0f; shared.m_equipDuration = 1f; }
                shared.m_teleportable = true;
                drop.m_itemData.m_shared = shared;
                // Points the drop prefab back at this object, so a dropped item spawns the new
                // prefab and not Ruby.
                drop.m_itemData.m_dropPrefab = go;

                // Added only after every step above succeeded, so the ObjectDB later gets complete
                // items only.
                StoneSoldier.itemPrefabs.Add(go);
                StoneSoldier.RegisterScene(scene, go);
                if (backpack) BelbetraBackpacks.Prefabs.Add(go);
            }
            catch (Exception ex) { BelbetraPlugin.Log.LogError("BELBETRA item " + prefabName + " failed: " + ex); }
        }
    }
    /// <summary>Cwanytyp, the clocks of the altars and the finds without a mark, and the admin's commands: belbetra cwany, belbetra mech.</summary>
    internal static class BelbetraBunch
    {
        /// <summary>
        /// Assigned in Init; read by RefreshWorld and Cwany to print the first day Cwanytyp
        /// appears.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<int> SpawnAfterDays = null!;
        internal static BepInEx.Configuration.ConfigEntry<float> WalkRadius = null!, WalkSpeed = null!;
        internal static BepInEx.Configuration.ConfigEntry<float> KeyChance3 = null!;

        /// <summary>
        /// Must run before the commands use these entries; the key clock and the rumours bind their
        /// own settings after these.
        /// </summary>
        internal static void Init(BepInEx.Configuration.ConfigFile config)
        {
            SpawnAfterDays = config.Bind("Cwanytyp", "SpawnAfterDays", 20,
                "Cwanytyp appears once this many game days have passed (a world starts on day 1, so 20 = from day 21).");
            // A stored value of exactly 14 is written back as 20 in the config entry; any other
            // value is kept.
            if (SpawnAfterDays.Value == 14) SpawnAfterDays.Value = 20;   // the manual build's default
            WalkRadius = config.Bind("Cwanytyp", "WalkRadius", 16f,
                "Radius of his circle around the start altar [m].");
            WalkSpeed = config.Bind("Cwanytyp", "WalkSpeed", 1.2f,
                "Walking speed [m/s].");
            KeyChance3 = config.Bind("Cwanytyp", "AltarKeyChancePosition3", 12f,
                "Chance [%] of an altar insignia (any of the three, also one the world already has) for a position 3 contract, once Moder is dead (the first three are certain after 3, 6 and 9 rounds, see CwanyContracts.KeyRounds).");
            // A stored 3, 5 or 10 is rewritten to 12; any other chance is kept.
            if (KeyChance3.Value == 3f || KeyChance3.Value == 10f || KeyChance3.Value == 5f) KeyChance3.Value = 12f;
            BelbetraKeyClock.Init(config);
            BelbetraRumors.Init(config);
        }

        /// <summary>
        /// Reached with args[1] as "mech" or any other word; everything that is not "mech" goes to
        /// the Cwanytyp commands.
        /// </summary>
        internal static void Command(Terminal.ConsoleEventArgs args)
        {
            var player = Player.m_localPlayer;
            var scene = ZNetScene.instance;
            if (player == null || scene == null || ZNet.instance == null) { args.Context.AddString("Enter a world first."); return; }
            // The action is the third word lowercased, or empty when there is none.
            if (args[1].ToLowerInvariant() == "mech") { Mechanism(args, player, scene, args.Length >= 3 ? args[2].ToLowerInvariant() : ""); return; }
            Cwany(args, player, args.Length >= 3 ? args[2].ToLowerInvariant() : "");
        }

        private static void Mechanism(Terminal.ConsoleEventArgs args, Player player, ZNetScene scene, string action)
        {
            // "place" is the only action that needs no mechanism nearby; the others act on the
            // nearest one within 10 m.
            if (action == "place")
            {
                var prefab = scene.GetPrefab("BELBETRA_Mechanism");
                if (prefab == null) { args.Context.AddString("BELBETRA: mechanism unavailable. See BepInEx/LogOutput.log."); return; }
                // 2.5 m in front of the player along their facing.
                Vector3 spot = player.transform.position + player.transform.forward * 2.5f;
                // lift it onto the ground
                Physics.Raycast(spot + Vector3.up * 2f, Vector3.down, out var hit, 12f,
                    LayerMask.GetMask(new[] { "Default", "static_solid", "terrain", "piece" }));
                // The ray starts 2 m above that spot and reaches 12 m down. When it hits nothing,
                // the player's own height is used.
                spot.y = hit.collider ? hit.point.y : player.transform.position.y;
                // The rotation turns the mechanism's front back towards the player.
                UnityEngine.Object.Instantiate(prefab, spot, Quaternion.LookRotation(-player.transform.forward));
                args.Context.AddString("Mechanism placed: " + spot.ToString("F1"));
                return;
            }
            if (action != "remove" && action != "reset" && action != "save") { args.Context.AddString("belbetra place mechanism  |  belbetra mechanism save|remove|reset  |  belbetra goto mechanism"); return; }
            // Only a mechanism within 10 m of the player is used; further ones give the message
            // below.
            var m = BelbetraMechanism.Nearest(player.transform.position, 10f);
            if (m == null) { args.Context.AddString("No mechanism within 10 m."); return; }
            if (action == "save") { args.Context.AddString(m.SaveSpot()); return; }
            if (action == "remove") { m.Remove(); args.Context.AddString("Mechanism removed."); return; }
            // Reached only for "reset", the one action left after place, save and remove.
            m.Test(3);
            args.Context.AddString("Mechanism broken again (cogwheel removed).");
        }

        private static void Cwany(Terminal.ConsoleEventArgs args, Player player, string action)
        {
            // The state is loaded for every action, reset included, because the status line and
            // "done" read it.
            var state = CwanyState.Load(player);
            // Sets CwanyManager.Forced and nothing else; the message says it lasts until the
            // player leaves the world.
            if (action == "show") { CwanyManager.Forced = true; args.Context.AddString("Cwanytyp will appear at the start altar without waiting for day " + (SpawnAfterDays.Value + 1) + " (until you leave the world)."); return; }
            if (action == "reset") { CwanyState.Reset(player); args.Context.AddString("Cwanytyp's contracts reset for this character in this world."); return; }
            if (action == "done")
            {
                if (CwanyManager.Npc == null) { args.Context.AddString("Cwanytyp is not loaded (walk to the start altar, or: belbetra cwany show)."); return; }
                // A character without a contract (Contract below 0) is first given one, so "done"
                // always has a contract to complete.
                if (state.Contract < 0) CwanyContracts.Assign(state);
                // Completes the contract with an empty string and 0 as the last two arguments, so
                // no trophies are handed in.
                CwanyManager.Npc.Complete(player, state, "", 0);
                args.Context.AddString("Contract completed without trophies.");
                return;
            }
            // Cycle and tier are stored from zero and shown from one, so Tier 0 reads "position
            // 1/3".
            args.Context.AddString("Cycle " + (state.Cycle + 1) + ", position " + (state.Tier + 1) + "/3, contract: " + (state.Contract < 0 ? "none" : CwanyContracts.Describe(state)) + ". Commands: belbetra trader show|done|reset  |  belbetra goto trader");
        }
    }
}
