/*
 * Places and stocks loot containers across a world. On the server, Tick waits until locations
 * exist, then runs Generate once: it scans the world on a seeded grid for land spots and
 * deep-ocean spots and creates each chest or cargo as a persistent ZDO, whose inventory Prefill
 * rolls right away through Fill. Init binds the settings that drive all of this: roll strings per
 * kind and category, item pools per category and biome, and weights per kind. Register must have
 * cloned the game prefabs before any ZDO is made, which KindsRegistered checks. Castle chests take
 * a round trip: a client lingering near the castle measures floor spots with raycasts and sends
 * them by routed RPC, and OnCastleChests on the server creates them once, guarded by a global key,
 * while PlaceDungeon and Command handle the dungeon and the console.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>
/// Buried loot chests in every world, plus lost cargo crates and abandoned barrels
/// on the ocean.
/// The server draws the places (away from locations, on ground that is flat enough
/// to dig), buries them as ZDOs and fills them with loot rolled from the biome's
/// pools. Castle and dungeon chests are placed separately.
/// </summary>
internal static class BelbetraTreasure
{
    /// <summary>
    /// Id keys the roll configs, the weight lists and the chest component; Prefab is the name of
    /// the registered clone and the source of its ZDO hash; Source is the game prefab it is cloned
    /// from; Name becomes the container's display name. Tint multiplies material colours only when
    /// it differs from white, and Sigil adds the emblem quads.
    /// </summary>
    internal sealed class Kind { public string Id, Prefab, Source, Name; public bool Sigil; public Color Tint = Color.white; }
    /// <summary>
    /// One parsed roll string: an inclusive Min..Max amount and a Chance in percent.
    /// </summary>
    private struct Roll { public int Min; public int Max; public float Chance; }
    /// <summary>
    /// Order matters: RollKind walks this list cumulatively, Deck fills it in reverse, Prefill
    /// finds a kind here by prefab name, and the first entry is the fallback whenever the weights
    /// give nothing.
    /// </summary>
    internal static readonly Kind[] Kinds = {
        new Kind { Id = "wood", Prefab = "BELBETRA_Chest_Wood",
            Source = "TreasureChest_meadows", Name = "Wooden Chest" },
        new Kind { Id = "cult", Prefab = "BELBETRA_Chest_Cult",
            Source = "piece_chest", Name = "Iron-bound Cult Chest",
            Tint = new Color(0.62f, 0.5f, 0.5f), Sigil = true },
        new Kind { Id = "reliquary", Prefab = "BELBETRA_Chest_Reliquary",
            Source = "TreasureChest_plains_stone", Name = "Stone Reliquary" },
        new Kind { Id = "ancient", Prefab = "BELBETRA_Chest_Ancient",
            Source = "TreasureChest_morkhalla", Name = "Ancient Chest" }
    };

    // loot tables -------------------------------------------------------------

    private static readonly string[] Categories = {
        "Gold", "Potions", "Torches", "Basics", "Arrows", "Ore", "Valuables", "Trinket", "Idol"
    };
    /// <summary>
    /// Pool names per biome. All but Dungeon match Heightmap.Biome names, so BiomeName keeps an
    /// enum name only when it appears here. The index also scales FillFallback's coins.
    /// </summary>
    private static readonly string[] Biomes = {
        "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "DeepNorth",
        "Ocean", "Dungeon"
    };
    /// <summary>
    /// Categories that draw item names from a biome pool; Gold and Torches map to fixed items in
    /// AddCategory and have no pool.
    /// </summary>
    private static readonly string[] PoolCategories = { "Ore", "Basics", "Arrows", "Valuables", "Potions", "Trinket", "Idol" };

    /// <summary>
    /// Bound in Init and null until then. Tick treats a null enabled entry as off, while the
    /// Enabled property treats it as on.
    /// </summary>
    private static ConfigEntry<int> total, cargoMax, dungeonPerFloorMin, dungeonPerFloorMax, castleChests, cargoExtras;
    private static ConfigEntry<float> worldSpacing, cargoSpacing, buryDepth;
    private static ConfigEntry<float> beaconRange;
    private static ConfigEntry<bool> enabled;
    /// <summary>
    /// Comma lists of id:weight read by Weights; unknown ids, bad numbers and entries without
    /// exactly one colon are skipped.
    /// </summary>
    private static ConfigEntry<string> worldChances, dungeonChances;
    /// <summary>
    /// Keyed "kind.Category", e.g. "cult.Gold", for each of the four chest ids plus "cargo" across
    /// all nine categories, so 45 entries after Init.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<string>> rolls = new Dictionary<string, ConfigEntry<string>>();
    /// <summary>
    /// Keyed "Category.Biome", e.g. "Ore.Swamp": seven pool categories times nine biomes, 63
    /// entries.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<string>> pools = new Dictionary<string, ConfigEntry<string>>();

    /// <summary>
    /// Default roll strings in the form "min-max@chance"; for example "wood.Torches" 1-1@70 gives
    /// one torch in 70% of wooden chests. Pairs absent here are bound as "0-0@0", which Amount
    /// turns into nothing.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultRolls = new Dictionary<string, string>
    {
        { "wood.Gold", "5-30@100" },       { "wood.Potions", "0-2@100" },     { "wood.Torches", "1-1@70" },
        { "wood.Basics", "4-12@100" },     { "wood.Arrows", "10-30@80" },
        { "cult.Ore", "2-5@100" },         { "cult.Gold", "50-200@100" },    { "cult.Potions", "1-3@100" },
        { "cult.Torches", "1-1@60" },      { "cult.Basics", "8-20@100" },    { "cult.Arrows", "20-50@100" },
        { "reliquary.Trinket", "1-1@35" }, { "reliquary.Valuables", "2-6@100" }, { "reliquary.Idol", "1-1@50" },
        { "reliquary.Ore", "2-10@100" },   { "reliquary.Arrows", "20-100@100" }, { "reliquary.Gold", "100-500@100" },
        { "ancient.Idol", "1-1@100" },     { "ancient.Valuables", "3-8@100" } ,  { "ancient.Arrows", "20-100@100" },
                                           { "ancient.Gold", "100-500@100" },    { "ancient.Ore", "2-10@100" },
        { "cargo.Gold", "30-150@100" },    { "cargo.Potions", "1-3@100" },   { "cargo.Basics", "8-20@100" },
        { "cargo.Arrows", "20-60@100" },   { "cargo.Ore", "2-6@100" },       { "cargo.Valuables", "1-4@100" }
    };
    /// <summary>
    /// Default pools. An empty string is bound as it is and gives an empty list; Pick then returns
    /// null, so Add places nothing.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultPools = new Dictionary<string, string>
    {
        { "Ore.Meadows", "" },             { "Ore.BlackForest", "CopperOre,TinOre" },
        { "Ore.Swamp", "IronScrap" },      { "Ore.Mountain", "SilverOre" },
        { "Ore.Plains", "BlackMetalScrap" }, { "Ore.Mistlands", "BlackMetalScrap,IronScrap" },
        { "Ore.DeepNorth", "SilverOre" },  { "Ore.Ocean", "CopperOre,TinOre,IronScrap" },
        { "Ore.Dungeon", "CopperOre,TinOre,IronScrap,SilverOre" },

        { "Basics.Meadows", "Wood,Stone,Flint,Resin,LeatherScraps" },
        { "Basics.BlackForest", "RoundLog,Coal,Resin,BoneFragments,TrollHide" },
        { "Basics.Swamp", "ElderBark,Guck,WitheredBone,Coal,Bloodbag" },
        { "Basics.Mountain", "Obsidian,WolfPelt,FreezeGland,Crystal" },
        { "Basics.Plains", "Barley,Flax,Needle,Tar" },
        { "Basics.Mistlands", "Sap,YggdrasilWood,BlackMarble,Softtissue" },
        { "Basics.DeepNorth", "Obsidian,WolfPelt,FreezeGland,Crystal" },
        { "Basics.Ocean", "FineWood,Chitin,LeatherScraps,Coal" },
        { "Basics.Dungeon", "Coal,BoneFragments,Obsidian,ElderBark,Crystal" },

        { "Arrows.Meadows", "ArrowWood,ArrowFlint" }, { "Arrows.BlackForest", "ArrowFire,ArrowBronze" },
        { "Arrows.Swamp", "ArrowIron,ArrowPoison" }, { "Arrows.Mountain", "ArrowObsidian,ArrowFrost,ArrowSilver" },
        { "Arrows.Plains", "ArrowNeedle" },
        { "Arrows.Mistlands", "ArrowCarapace,BoltBlackmetal" },
        { "Arrows.DeepNorth", "ArrowObsidian,ArrowFrost,ArrowSilver" },
        { "Arrows.Ocean", "ArrowFlint,ArrowBronze,ArrowIron" },
        { "Arrows.Dungeon", "ArrowIron,ArrowObsidian,ArrowPoison,ArrowFrost,ArrowSilver" },

        { "Valuables.Meadows", "Amber" }, { "Valuables.BlackForest", "Amber,AmberPearl" },
        { "Valuables.Swamp", "AmberPearl,Ruby" },
        { "Valuables.Mountain", "Ruby,SilverNecklace" },
        { "Valuables.Plains", "Ruby,SilverNecklace,GemstoneGreen" },
        { "Valuables.Mistlands", "SilverNecklace,GemstoneGreen,GemstoneBlue" },
        { "Valuables.DeepNorth", "Ruby,SilverNecklace,GemstoneBlue" },
        { "Valuables.Ocean", "AmberPearl,Ruby" }, { "Valuables.Dungeon", "Ruby,SilverNecklace" },

        { "Potions.Meadows", "MeadHealthMinor" },
        { "Potions.BlackForest", "MeadHealthMinor,MeadStaminaMinor" },
        { "Potions.Swamp", "MeadHealthMedium,MeadStaminaMinor" },
        { "Potions.Mountain", "MeadHealthMedium,MeadStaminaMedium" },
        { "Potions.Plains", "MeadHealthMedium,MeadStaminaMedium,MeadEitrMinor" },
        { "Potions.Mistlands", "MeadHealthMajor,MeadEitrMinor" },
        { "Potions.DeepNorth", "MeadHealthMajor,MeadEitrMinor" },
        { "Potions.Ocean", "MeadHealthMinor,MeadHealthMedium" },
        { "Potions.Dungeon", "MeadHealthMedium" },

        { "Trinket.Meadows", "TrinketBronzeHealth,TrinketBronzeStamina" },
        { "Trinket.BlackForest", "TrinketBronzeHealth,TrinketBronzeStamina" },
        { "Trinket.Swamp", "TrinketIronHealth,TrinketIronStamina,TrinketChitinSwim" },
        { "Trinket.Mountain", "TrinketSilverDamage,TrinketSilverResist" },
        { "Trinket.Plains", "TrinketBlackStamina,TrinketBlackDamageHealth" },
        { "Trinket.Mistlands", "TrinketCarapaceEitr,TrinketBlackStamina" },
        { "Trinket.DeepNorth", "TrinketSilverDamage,TrinketSilverResist" },
        { "Trinket.Ocean", "TrinketChitinSwim" },
        { "Trinket.Dungeon", "TrinketSilverDamage,TrinketSilverResist,TrinketIronHealth,TrinketIronStamina" },

        { "Idol.Meadows", "Upgrader0Weapon,Upgrader0Armor" }, { "Idol.BlackForest", "Upgrader1Weapon,Upgrader1Armor" },
        { "Idol.Swamp", "Upgrader2Weapon,Upgrader2Armor" },   { "Idol.Mountain", "Upgrader3Weapon,Upgrader3Armor" },
        { "Idol.Plains", "Upgrader4Weapon,Upgrader4Armor" },  { "Idol.Mistlands", "Upgrader5Weapon,Upgrader5Armor" },
        { "Idol.DeepNorth", "Upgrader7Weapon,Upgrader7Armor" }, { "Idol.Ocean", "" },
        { "Idol.Dungeon", "Upgrader3Weapon,Upgrader3Armor" }
    };

    /// <summary>
    /// Cache for ChestHeight, keyed by prefab name.
    /// </summary>
    private static readonly Dictionary<string, float> chestHeights = new Dictionary<string, float>();

    /// <summary>
    /// ZDO keys. Flag marks every record NewZdo creates, and Clear and the status count select on
    /// it. BiomeKey holds the biome number, FilledKey is set once loot is written, and KeyIndexKey
    /// holds the key index.
    /// </summary>
    internal const string Flag = "belbetra_treasure";
    internal const string BiomeKey = "belbetra_t_biome";
    internal const string FilledKey = "belbetra_t_filled";
    internal const string KeyIndexKey = "belbetra_t_key";
    /// <summary>Marks a chest that lies buried rather than in the open.</summary>
    internal const string BuriedKey = "belbetra_t_buried";

    /// <summary>
    /// World global keys that make generation, castle placement and dungeon placement one-shot;
    /// Clear removes all three.
    /// </summary>
    private const string GeneratedKey = "belbetra_treasure_gen";
    private const string CastleKey = "belbetra_treasure_castle";
    internal const string DungeonKey = "belbetra_treasure_dungeon4";
    /// <summary>Biome number stored with dungeon chests.</summary>
    internal const int DungeonBiome = -1;

    /// <summary>
    /// Prefab names of the two cargo clones; IsCargo matches on their stable hashes.
    /// </summary>
    internal const string CargoName = "BELBETRA_Cargo";
    internal const string BarrelName = "BELBETRA_CargoBarrel";
    /// <summary>
    /// Chance that a cargo spot gets the barrel instead of the crate when the barrel prefab exists,
    /// about 40 in 100.
    /// </summary>
    private const float BarrelShare = 0.4f;

    // placed on the server ----------------------------------------------------

    private static float nextTick;
    /// <summary>
    /// Time.time at which the local player came within 45 m of the castle, or -1 while away.
    /// </summary>
    private static float nearCastleSince = -1f;
    /// <summary>
    /// Random extra wait of 0-12 s, fixed for the process and added to the 8 s the player must
    /// linger before the castle is measured, so the wait differs between clients.
    /// </summary>
    private static readonly float stagger = UnityEngine.Random.Range(0f, 12f);

    /// <summary>
    /// Layers that count as solid for every raycast and box check here; the mask is rebuilt on each
    /// read.
    /// </summary>
    private static int SolidMask => LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

    /// <summary>Spots under the stairs of the dungeon, relative to its centre: x, floor height, z and the yaw of the chest.</summary>
    private static readonly Vector4[] UnderStairs =
    {
        new Vector4(-27.75f, -4.5f, -27.75f, 0f), new Vector4(-27.75f, -4.5f, 27.75f, 90f),
        new Vector4(27.75f, -14.5f, -27.75f, 270f), new Vector4(27.75f, -14.5f, 27.75f, 180f),
        new Vector4(-27.75f, -24.5f, -27.75f, 0f), new Vector4(27.75f, -34.5f, -27.75f, 270f),
        new Vector4(-27.75f, -54.5f, 27.75f, 90f), new Vector4(27.75f, -64.5f, 27.75f, 180f),
        new Vector4(-27.75f, -84.5f, 27.75f, 90f), new Vector4(-27.75f, -104.5f, 27.75f, 90f),
        new Vector4(27.75f, -104.5f, 27.75f, 180f), new Vector4(27.75f, -104.5f, -27.75f, 270f),
        new Vector4(-27.75f, -104.5f, -27.75f, 0f)
    };

    /// <summary>
    /// True for both the crate clone and the barrel clone; ZDOs store the prefab as the stable hash
    /// of its name.
    /// </summary>
    internal static bool IsCargo(int prefab)
    {
        return prefab == CargoName.GetStableHashCode() || prefab == BarrelName.GetStableHashCode();
    }

    /// <summary>
    /// Binds all settings. It must run before Register and Generate, which read the entries
    /// directly.
    /// </summary>
    internal static void Init(ConfigFile config)
    {
        enabled = config.Bind("Treasure", "Enabled", true, "Generate treasure chests and lost cargo in every world (once; the server does it).");
        total = config.Bind("Treasure", "TotalChests", 400,
            "Upper limit of chests in the open world, the castle and the dungeon together.");
        worldSpacing = config.Bind("Treasure", "WorldSpacing", 615f, "Open world: one buried chest per square of this size [m] (on valid land). 615 gives about 320 chests on a whole map (one per 25-30 minutes of exploring with the Wishbone), 700 about 250.");
        buryDepth = config.Bind("Treasure", "BuryDepth", 1f, "How deep below the ground an open-world chest lies [m] (dug out with a pickaxe).");
        beaconRange = config.Bind("Treasure", "WishboneRange", 40f, "Range at which the Wishbone starts to ping on a chest [m].");
        castleChests = config.Bind("Treasure", "CastleChests", 4, "Chests placed at random spots in the castle.");
        dungeonPerFloorMin = config.Bind("Treasure", "DungeonChestsPerFloorMin", 2,
            "Dungeon: fewest chests per floor (under the stairs where there is room).");
        dungeonPerFloorMax = config.Bind("Treasure", "DungeonChestsPerFloorMax", 3, "Dungeon: most chests per floor.");
        worldChances = config.Bind("Treasure", "WorldChances", "wood:55,cult:28,reliquary:13,ancient:4", "Open world: weight of every kind of chest.");
        dungeonChances = config.Bind("Treasure", "DungeonChances", "wood:50.42,cult:25.67,reliquary:11.91,ancient:12", "Castle and dungeon: weight of every kind of chest.");
        cargoSpacing = config.Bind("Treasure", "CargoSpacing", 720f, "Ocean: one lost cargo crate or barrel per square of this size [m] of deep water. 720 gives a little over 300 on a whole map, 1200 about 115.");
        cargoMax = config.Bind("Treasure", "CargoMax", 300, "Upper limit of cargo crates and barrels on the ocean.");
        cargoExtras = config.Bind("Treasure", "CargoExtraItems", 3, "Cargo: how many other kinds of loot besides the key.");
        // configs that still hold an older default are moved to the current one
        if (worldSpacing.Value == 1750f || worldSpacing.Value == 700f)
        {
            // Only exact earlier defaults are replaced; any other chosen value, e.g. 800, stays.
            worldSpacing.Value = 615f;
        }
        if (cargoSpacing.Value == 2000f || cargoSpacing.Value == 1200f)
        {
            cargoSpacing.Value = 720f;
        }
        if (cargoMax.Value == 60 || cargoMax.Value == 120)
        {
            cargoMax.Value = 300;
        }
        if (beaconRange.Value == 30f)
        {
            beaconRange.Value = 40f;
        }
        // The kind ids plus "cargo" form the config sections Treasure.Loot.<kind>, with one key
        // per category.
        foreach (var kind in Kinds.Select(k => k.Id).Concat(new[] { "cargo" }))
        {
            foreach (var c in Categories)
            {
                string fallback;
                if (!DefaultRolls.TryGetValue(kind + "." + c, out fallback))
                {
                    // A category this kind does not use is bound as one that never drops.
                    fallback = "0-0@0";
                }

                rolls[kind + "." + c] = config.Bind("Treasure.Loot." + kind, c, fallback, "min-max@chance%");
            }
        }

        // An old torch default of 3-10 is moved to a single torch, keeping its chance.
        foreach (var key in new[] { "wood.Torches", "cult.Torches" })
        {
            ConfigEntry<string> entry;

            // Spaces are stripped before the prefix test, so "3 - 10@60" also matches. The chance
            // after '@' is kept, giving e.g. "1-1@60".
            if (rolls.TryGetValue(key, out entry) && entry.Value.Replace(" ", "").StartsWith("3-10@", StringComparison.Ordinal))
            {
                entry.Value = "1-1@" + entry.Value.Split('@')[1].Trim();
            }
        }

        foreach (var c in PoolCategories)
        {
            foreach (var biome in Biomes)
            {
                string fallback;
                if (!DefaultPools.TryGetValue(c + "." + biome, out fallback))
                {
                    fallback = "";
                }

                // Item names are checked against ObjectDB only when loot is rolled, in Existing.
                pools[c + "." + biome] = config.Bind("Treasure.Pools." + c, biome, fallback, "Item prefabs, comma separated; names the game does not have are skipped.");
            }
        }

        // Dungeon pools that shipped before (different default, never changed by
        // the admin) are moved onto the slimmer defaults of the new pools.
        MigratePool("Valuables.Dungeon", "Ruby,SilverNecklace,GemstoneGreen,GemstoneRed");
        MigratePool("Potions.Dungeon", "MeadHealthMedium,MeadHealthMajor,MeadEitrMinor");
    }

    /// <summary>
    /// Replaces a pool value with its current default only when, once spaces are removed, it equals
    /// the old default exactly; pools that were edited stay as they are.
    /// </summary>
    private static void MigratePool(string key, string was)
    {
        ConfigEntry<string> entry;
        string fallback;
        if (pools.TryGetValue(key, out entry) && DefaultPools.TryGetValue(key, out fallback) && entry.Value.Replace(" ", "") == was)
        {
            entry.Value = fallback;
        }
    }

    // prefabs, registered like the children -----------------------------------

    internal static void Register(ZNetScene scene)
    {
        // The clones live under StoneSoldier's storage object. Without it nothing can be
        // registered, so this throws out of Register.
        GameObject parent = StoneSoldier.storage ?? throw new InvalidOperationException("BELBETRA storage missing.");

        // Each kind registers in its own try block, so one missing source prefab loses only that
        // chest kind.
        foreach (var kind in Kinds)
        {
            try
            {
                // Need looks up the game prefab by Source. Passing false for worldPositionStays
                // keeps the prefab's local transform under storage.
                GameObject go = UnityEngine.Object.Instantiate(StoneSoldier.Need(scene, kind.Source), parent.transform, false);
                go.name = kind.Prefab;
                Container container = go.GetComponent<Container>();
                if (container is null)
                {
                    throw new InvalidOperationException(kind.Source + " has no Container.");
                }

                container.m_name = kind.Name;
                // A 5 x 3 grid of 15 slots. Prefill sizes its scratch inventory from these values,
                // so when the grid is full, the categories Fill adds last are cut off.
                container.m_width = 5;
                container.m_height = 3;
                container.m_defaultItems = new DropTable();                 // the loot is rolled by this mod

                // Any RandomSpawn component is removed from the clone, including those on inactive
                // children.
                foreach (RandomSpawn spawn in go.GetComponentsInChildren<RandomSpawn>(true))
                {
                    UnityEngine.Object.DestroyImmediate(spawn);
                }

                // The chest takes hits as a Destructible instead of a WearNTear piece,
                // with the piece's damage modifiers and effects.
                WearNTear wearNTear = go.GetComponent<WearNTear>();
                // Reuses a Destructible the source may already have, or adds one; 50 health is how
                // much damage it takes before it breaks.
                Destructible destructible = go.GetComponent<Destructible>() ?? go.AddComponent<Destructible>();
                destructible.m_health = 50f;

                if (wearNTear != null)
                {
                    // Damage modifiers and effects are copied here, while the WearNTear still
                    // exists; the loop below destroys it immediately afterwards.
                    destructible.m_damages = wearNTear.m_damages;
                    destructible.m_destroyedEffect = wearNTear.m_destroyedEffect;
                    destructible.m_hitEffect = wearNTear.m_hitEffect;
                }
                foreach (WearNTear w in go.GetComponents<WearNTear>())
                {
                    UnityEngine.Object.DestroyImmediate(w);
                }
                foreach (Piece piece in go.GetComponents<Piece>())
                {
                    UnityEngine.Object.DestroyImmediate(piece);                                             // not a buildable piece
                }

                // The range is read once, here: a later change of WishboneRange affects only
                // prefabs registered afterwards.
                Beacon beacon = go.GetComponent<Beacon>() ?? go.AddComponent<Beacon>();
                beacon.m_range = beaconRange.Value;

                // Only tinted kinds (the cult chest) get their own material copies; the others
                // keep the game's shared materials untouched.
                if (kind.Tint != Color.white)
                {
                    foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        Material[] mats = r.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++)
                        {
                            if (mats[i] != null && mats[i].HasProperty("_Color"))
                            {
                                // A copy of the material is tinted so the source prefab's shared
                                // material stays unchanged; e.g. a white base times the cult tint
                                // gives (0.62, 0.5, 0.5). The copy is added to StoneSoldier.owned.
                                mats[i] = new Material(mats[i]) { color = mats[i].color * kind.Tint };
                                StoneSoldier.owned.Add(mats[i]);
                            }
                        }
                        // sharedMaterials returns a copy of the array, so the edited array must be
                        // assigned back.
                        r.sharedMaterials = mats;
                    }
                }

                if (kind.Sigil)
                {
                    // A failing sigil only logs a warning; the chest still registers.
                    try
                    {
                        AddSigil(go);
                    }
                    catch (Exception exception)
                    {
                        BelbetraPlugin.Log.LogWarning("Cult sigil skipped: " + exception.Message);
                    }
                }

                // The chest component carries the kind id used for loot. Registering makes the
                // prefab findable by name for GetPrefab and NewZdo.
                go.AddComponent<BelbetraTreasureChest>().Kind = kind.Id;
                StoneSoldier.RegisterScene(scene, go);
            }
            catch (Exception exception)
            {
                BelbetraPlugin.Log.LogError("BELBETRA chest " + kind.Prefab + " registration failed: " + exception);
            }
        }

        try
        {
            // The cargo clone keeps the game crate's own grid size, which Prefill reads for its
            // scratch inventory.
            GameObject cargo = UnityEngine.Object.Instantiate(StoneSoldier.Need(scene, "CargoCrate"), parent.transform, false);
            cargo.name = CargoName;
            Container crate = cargo.GetComponent<Container>();
            crate.m_name = "Lost Cargo";
            // Turns off the game's automatic removal of an empty container for this crate.
            crate.m_autoDestroyEmpty = false;
            cargo.AddComponent<BelbetraTreasureChest>().Kind = "cargo";
            StoneSoldier.RegisterScene(scene, cargo);

            // A second cargo prefab: the crate with the game's barrel mesh, material,
            // scale and collider size, so part of the drifting cargo is a barrel with
            // the same loot.
            GameObject barrel = scene.GetPrefab("barrell");
            // Each step tolerates a missing part. Any null leads to the else branch, and all cargo
            // then uses the crate.
            MeshFilter barrelMesh = barrel != null ? barrel.GetComponentInChildren<MeshFilter>(true) : null;
            MeshRenderer barrelRenderer = barrelMesh != null ? barrelMesh.GetComponent<MeshRenderer>() : null;

            if (barrelMesh != null && barrelMesh.sharedMesh != null && barrelRenderer != null)
            {
                // The barrel is cloned from the finished crate, so it already has the Container,
                // name and BelbetraTreasureChest with kind "cargo".
                GameObject barrelGo = UnityEngine.Object.Instantiate(cargo, parent.transform, false);
                barrelGo.name = BarrelName;
                // Every mesh with a renderer takes the barrel's first mesh, its materials and its
                // scale; a box collider on the same object is resized to that mesh's bounds.
                foreach (MeshFilter mf in barrelGo.GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                    if (mr == null)
                    {
                        continue;
                    }

                    mf.sharedMesh = barrelMesh.sharedMesh;
                    mr.sharedMaterials = barrelRenderer.sharedMaterials;
                    mf.transform.localScale = barrelMesh.transform.localScale;
                    BoxCollider bc = mf.GetComponent<BoxCollider>();
                    if (bc != null)
                    {
                        bc.center = barrelMesh.sharedMesh.bounds.center;
                        bc.size = barrelMesh.sharedMesh.bounds.size;
                    }
                }

                StoneSoldier.RegisterScene(scene, barrelGo);
            }
            else
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA cargo: the game has no barrel to copy - all cargo are crates.");
            }
        }
        catch (Exception exception)
        {
            BelbetraPlugin.Log.LogError("BELBETRA cargo registration failed: " + exception);
        }
    }

    /// <summary>
    /// Puts the emblem on the front and back of the chest, sized from the combined mesh bounds in
    /// chest space.
    /// </summary>
    private static void AddSigil(GameObject chest)
    {
        // Bounds of all rendered meshes of the chest, in the chest's own space.
        Bounds bounds = default;
        bool has = false;
        // The 8 corners of every rendered mesh's local bounds go to world space and back into
        // chest space, so child offsets, rotations and scales count. Bits 0, 1 and 2 of c choose
        // the sign on x, y and z.
        foreach (MeshFilter mf in chest.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.sharedMesh == null || mf.GetComponent<MeshRenderer>() == null)
            {
                continue;
            }

            Bounds b = mf.sharedMesh.bounds;
            for (int c = 0; c < 8; c++)
            {
                Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                Vector3 p = chest.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                if (!has)
                {
                    // The first corner seeds the bounds; starting from the default would wrongly
                    // include the origin.
                    bounds = new Bounds(p, Vector3.zero);
                    has = true;
                }
                else
                {
                    bounds.Encapsulate(p);
                }
            }
        }

        // skip only obviously wrong shapes
        if (!has || bounds.size.y > 3f)
        {
            return;
        }

        Texture2D sigil = BelbetraAltars.LoadTexture("cult_sigil.png");
        // Half the smaller of width and height; e.g. a chest 1.2 m wide and 0.8 m tall gets 0.4 m
        // emblems.
        float size = Mathf.Min(bounds.size.x, bounds.size.y) * 0.5f;
        float centreY = bounds.min.y + bounds.size.y * 0.36f;       // belt plate on the side panels

        // one quad just outside the front face and one just outside the back face
        foreach (float d in new float[] { -1f, 1f })
        {
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "BELBETRA sigil";
            // The primitive's collider is removed so the emblem does not block hits or rays.
            UnityEngine.Object.DestroyImmediate(quad.GetComponent<Collider>());
            quad.transform.SetParent(chest.transform, false);
            // Set 0.012 m outside the face, so the quad sits in front of the surface without
            // visibly floating.
            quad.transform.localPosition = new Vector3(
                bounds.center.x,
                centreY,
                d > 0 ? bounds.max.z + 0.012f : bounds.min.z - 0.012f);
            // A Unity quad is seen from its -Z side, so the quad at max z turns 180 degrees and
            // both face away from the chest.
            quad.transform.localRotation = Quaternion.Euler(0f, d > 0 ? 180f : 0f, 0f);
            quad.transform.localScale = new Vector3(size, size, 1f);
            // Each quad gets its own red-tinted material on the Sprites/Default shader, tracked in
            // StoneSoldier.owned.
            Material material = new Material(Shader.Find("Sprites/Default")) { mainTexture = sigil, color = new Color(0.75f, 0.12f, 0.1f, 1f) };
            StoneSoldier.owned.Add(material);
            quad.GetComponent<Renderer>().sharedMaterial = material;
        }
    }

    // loot --------------------------------------------------------------------

    private static Roll Get(string kind, string category)
    {
        ConfigEntry<string> entry;
        Roll roll = default;
        // Parses "min-max@chance": e.g. "20-50@80" gives Min 20, Max 50 and Chance 80. A missing
        // key returns all zeros, which Amount treats as nothing.
        if (!rolls.TryGetValue(kind + "." + category, out entry))
        {
            return roll;
        }

        string[] parts = entry.Value.Split('@');
        string[] range = parts[0].Split('-');
        // A bad min stays 0 from TryParse; a missing or bad max copies min, so "3" means exactly
        // 3.
        int.TryParse(range[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out roll.Min);
        if (range.Length < 2 || !int.TryParse(range[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out roll.Max))
        {
            roll.Max = roll.Min;
        }

        // A trailing % is allowed. Without an '@' part, or when the chance does not parse, it is
        // 100.
        if (parts.Length < 2 || !float.TryParse(parts[1].Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out roll.Chance))
        {
            roll.Chance = 100f;
        }

        return roll;
    }

    private static int Amount(Roll roll)
    {
        // Zero when Max is 0 or the chance roll fails. Otherwise it is uniform in [min(Min, Max),
        // Max], because the int Range excludes its upper bound. E.g. 5-30@100 gives 5..30, 0-2@100
        // can still give 0, and a reversed 9-4 always gives 4.
        return roll.Max > 0 && UnityEngine.Random.value * 100f < roll.Chance ? UnityEngine.Random.Range(Mathf.Min(roll.Min, roll.Max), roll.Max + 1) : 0;
    }

    /// <summary>
    /// Splits a comma list, trims the names and keeps only those ObjectDB knows; it needs
    /// ObjectDB.instance to exist.
    /// </summary>
    private static List<string> Existing(string list)
    {
        List<string> names = new List<string>();
        foreach (string raw in list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string name = raw.Trim();
            if (ObjectDB.instance.GetItemPrefab(name) != null)
            {
                names.Add(name);
            }
        }

        return names;
    }

    /// <summary>
    /// Reads the pool anew on each call, so the caller may remove entries from the list without
    /// touching the config.
    /// </summary>
    private static List<string> Pool(string category, string biome)
    {
        ConfigEntry<string> entry;
        return pools.TryGetValue(category + "." + biome, out entry) ? Existing(entry.Value) : new List<string>();
    }

    private static string Pick(List<string> list)
    {
        // Returns null on an empty list; Add then does nothing.
        return list.Count > 0 ? list[UnityEngine.Random.Range(0, list.Count)] : null;
    }

    /// <summary>
    /// Adds the amount as full stacks plus a remainder and stops quietly as soon as a stack does
    /// not fit. If the max stack were 50, 120 becomes 50 + 50 + 20; with oneStack, only the first
    /// 50.
    /// </summary>
    private static void Add(Inventory inventory, string prefabName, int amount, bool oneStack = false)
    {
        GameObject prefab = prefabName is null ? null : ObjectDB.instance.GetItemPrefab(prefabName);
        if (prefab == null || amount <= 0)
        {
            return;
        }

        // A max stack of 0 is read as 1, so the loop always makes progress.
        int max = Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        if (oneStack)
        {
            amount = Mathf.Min(amount, max);
        }
        while (amount > 0)
        {
            int stack = Mathf.Min(max, amount);
            if (!inventory.CanAddItem(prefab, stack))
            {
                return;                                                 // grid full
            }

            inventory.AddItem(prefab, stack);
            amount -= stack;
        }
    }

    /// <summary>
    /// -1 is the dungeon. Other numbers are cast to Heightmap.Biome and kept only if the name is in
    /// Biomes, so AshLands or a combined value falls back to the Meadows pools.
    /// </summary>
    internal static string BiomeName(int biome)
    {
        if (biome == DungeonBiome)
        {
            return "Dungeon";
        }
        string name = ((Heightmap.Biome)biome).ToString();
        return Array.IndexOf(Biomes, name) < 0 ? "Meadows" : name;
    }

    private static void AddCategory(Inventory inventory, string kind, string category, string biome, int keyIndex, bool oneStack)
    {
        int amount = Amount(Get(kind, category));
        if (amount <= 0)
        {
            return;
        }

        // Stack categories put the whole amount on one item. Potions, Trinket and Idol draw a
        // fresh pick for each unit, so 3 potions can be three kinds.
        switch (category)
        {
            case "Gold":
                Add(inventory, "Coins", amount, oneStack);
                break;
            case "Torches":
                Add(inventory, "Torch", amount, oneStack);
                break;
            case "Potions":
                List<string> potions = Pool("Potions", biome);
                for (int i = 0; i < amount; i++)
                {
                    Add(inventory, Pick(potions), 1);
                }
                break;
            case "Basics":
                List<string> basics = Pool("Basics", biome);
                // Up to two distinct basic items, or one for cargo. The first takes the rolled
                // amount; the second takes a fresh roll of the same entry, at least 1. With
                // 4-12@100, a wooden chest might get 9 Wood and 5 Flint.
                for (int i = 0; i < (oneStack ? 1 : 2) && basics.Count > 0; i++)
                {
                    string item = Pick(basics);
                    basics.Remove(item);                                // never the same item twice
                    Add(inventory, item, i == 0 ? amount : Mathf.Max(1, Amount(Get(kind, category))), oneStack);
                }
                break;
            case "Arrows":
                Add(inventory, Pick(Pool("Arrows", biome)), amount, oneStack);
                break;
            case "Ore":
                Add(inventory, Pick(Pool("Ore", biome)), amount, oneStack);
                break;
            case "Valuables":
                Add(inventory, Pick(Pool("Valuables", biome)), amount, oneStack);
                break;
            case "Trinket":
                List<string> trinkets = Pool("Trinket", biome);
                for (int i = 0; i < amount; i++)
                {
                    Add(inventory, Pick(trinkets), 1);
                }
                break;
            case "Idol":
                List<string> idols = Pool("Idol", biome);
                for (int i = 0; i < amount; i++)
                {
                    Add(inventory, Pick(idols), 1);
                }
                break;
        }
    }

    /// <summary>
    /// Fills a chest with its rolled loot from the pools of its biome. Cargo gets
    /// a few randomly chosen kinds of loot, one stack each.
    /// </summary>
    internal static void Fill(Inventory inventory, string kind, int biome, int keyIndex)
    {
        // Chest kinds roll every category in this fixed order, so idols, trinkets and valuables
        // take grid slots before the bulk categories, which Add cuts off when the 15 slots are
        // full.
        string name = BiomeName(biome);
        if (kind != "cargo")
        {
            foreach (string category in new[] { "Idol", "Trinket", "Valuables", "Gold", "Ore", "Potions", "Arrows", "Torches", "Basics" })
            {
                AddCategory(inventory, kind, category, name, keyIndex, false);
            }
            return;
        }

        // cargo: a few random kinds of loot, one stack each
        List<string> extras = Categories.Where(c => Get(kind, c).Max > 0 && (c != "Ore" || Pool("Ore", name).Count > 0)).ToList();
        for (int i = 0; i < cargoExtras.Value && extras.Count > 0; i++)
        {
            // Each pick is removed so no category repeats; fewer candidates than cargoExtras
            // simply ends the loop early.
            string category = extras[UnityEngine.Random.Range(0, extras.Count)];
            extras.Remove(category);
            AddCategory(inventory, kind, category, name, keyIndex, true);
        }
    }

    // drawing places ----------------------------------------------------------

    /// <summary>
    /// Every kind with a weight gets at least one place; the rest are shared by
    /// weight, then the deck is shuffled.
    /// </summary>
    private static List<Kind> Deck(int count, System.Random rng)
    {
        Dictionary<string, float> weights = Weights(false);
        var all = weights.Sum(w => w.Value);
        var deck = new List<Kind>();
        if (all > 0)
        {
            // Kinds go last to first, so with the default weights the rarest shares are placed
            // before the deck fills up. With 320 spots and 55/28/13/4: ancient round(12.8) = 13,
            // reliquary round(41.6) = 42, cult round(89.6) = 90, and wood round(176) = 176,
            // stopped at 175 by the count.
            foreach (var kind in Kinds.Reverse())
            {
                // A kind with positive weight gets at least one slot, even when its share rounds
                // to 0.
                int n = weights[kind.Id] <= 0 ? 0 : Mathf.Max(1, Mathf.RoundToInt(count * weights[kind.Id] / all));
                for (int i = 0; i < n && deck.Count < count; i++)
                {
                    deck.Add(kind);
                }
            }
        }

        // Rounding can leave the deck short, or all weights may be zero; wood fills the rest.
        while (deck.Count < count)
        {
            deck.Add(Kinds[0]);
        }

        // A Fisher-Yates shuffle with the seeded rng, so a given seed and config give the same
        // order.
        for (int i = deck.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            Kind tmp = deck[i];
            deck[i] = deck[j];
            deck[j] = tmp;
        }

        return deck;
    }

    private static Dictionary<string, float> Weights(bool dungeon)
    {
        // Every kind starts at 0, so a kind left out of the list gets no chests. Negative weights
        // are raised to 0, and ids are matched case-insensitively after trimming.
        Dictionary<string, float> result = Kinds.ToDictionary(k => k.Id, k => 0f);
        string list = (dungeon ? dungeonChances : worldChances).Value;
        foreach (string raw in list.Split(','))
        {
            string[] kv = raw.Split(':');
            float value;
            if (kv.Length != 2 || !result.ContainsKey(kv[0].Trim().ToLowerInvariant())
                || !float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                continue;
            }

            result[kv[0].Trim().ToLowerInvariant()] = Mathf.Max(0f, value);
        }

        return result;
    }

    private static Kind RollKind(bool dungeon, System.Random rng)
    {
        Dictionary<string, float> weights = Weights(dungeon);
        float all = Kinds.Sum(k => weights.TryGetValue(k.Id, out float v) ? v : 0f);
        if (all <= 0f)
        {
            return Kinds[0];
        }

        // A cumulative pick over the order of Kinds. With the dungeon weights 50.42/25.67/11.91/12
        // and a roll of 60, wood's 50.42 is passed and the remaining 9.58 falls in cult. A null
        // rng uses UnityEngine.Random, as the castle and dungeon callers do.
        double roll = (rng is null ? UnityEngine.Random.value : rng.NextDouble()) * all;
        foreach (var kind in Kinds)
        {
            float w = weights.TryGetValue(kind.Id, out float v) ? v : 0f;
            if (roll < w)
            {
                return kind;
            }

            roll -= w;
        }

        // Reached only through float rounding at the very top of the range.
        return Kinds[0];
    }

    // NewZdo throws on a kind whose prefab is missing, so every placement waits until all are
    // registered rather than stopping half way.
    internal static bool KindsRegistered() => Kinds.All(k => ZNetScene.instance.GetPrefab(k.Prefab) != null);

    /// <summary>
    /// Creates a persistent chest record with the type and distance of the
    /// prefab's ZNetView, marks it as ours and fills it.
    /// </summary>
    private static ZDO NewZdo(string prefabName, Vector3 position, Quaternion rotation, int biome, int keyIndex, bool buried)
    {
        // Throws when the prefab is not registered, which ends the caller's loop at this chest.
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName)
            ?? throw new InvalidOperationException(prefabName + " is not registered.");
        ZNetView view = prefab.GetComponent<ZNetView>();
        int hash = prefabName.GetStableHashCode();
        // The ZDO is created directly, without spawning an object. Type and Distant are copied
        // from the prefab's ZNetView, so the record carries the same network type and distance
        // flag as the prefab's view.
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, hash);
        zdo.Persistent = true;
        zdo.Type = view.m_type;
        zdo.Distant = view.m_distant;
        zdo.SetPrefab(hash);
        zdo.SetRotation(rotation);
        // Flag, biome, key index and buried state are written before the loot, so a failure in
        // Prefill still leaves a marked chest.
        zdo.Set(Flag, 1);
        zdo.Set(BiomeKey, biome);
        zdo.Set(KeyIndexKey, keyIndex);
        zdo.Set(BuriedKey, buried ? 1 : 0);

        Prefill(zdo, prefab, prefabName, biome, keyIndex);
        return zdo;
    }

    /// <summary>
    /// The loot is rolled right here, on the server, and written to the ZDO as the
    /// container's saved inventory. If the item database is not ready yet, the
    /// chest is filled when it is first loaded instead.
    /// </summary>
    private static void Prefill(ZDO zdo, GameObject prefab, string prefabName, int biome, int keyIndex)
    {
        try
        {
            if (ObjectDB.instance == null)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA treasure: the item database was not ready, " + prefabName
                    + " is filled when it is first loaded.");
                return;
            }

            // Cargo is recognised by its hash, other chests by their prefab name in Kinds. An
            // unknown name leaves kind null and the ZDO without loot.
            string kind = IsCargo(prefabName.GetStableHashCode())
                ? "cargo"
                : Kinds.Where(k => k.Prefab == prefabName).Select(k => k.Id).FirstOrDefault();
            Container container = prefab.GetComponent<Container>();
            if (kind is null || container == null)
            {
                return;
            }

            // A scratch inventory of the prefab's grid size, used only to build the saved item
            // list.
            Inventory inventory = new Inventory("BELBETRA", null, container.m_width, container.m_height);
            Fill(inventory, kind, biome, keyIndex);
            if (inventory.NrOfItems() == 0)
            {
                FillFallback(inventory, kind, biome);
            }

            // The inventory is serialized to base64 under the game's items key and
            // s_addedDefaultItems is set true; FilledKey also marks the chest for the status
            // count.
            ZPackage pkg = new ZPackage();
            inventory.Save(pkg);
            zdo.Set(ZDOVars.s_items, pkg.GetBase64());
            zdo.Set(ZDOVars.s_addedDefaultItems, true);
            zdo.Set(FilledKey, true);
        }
        catch (Exception exception)
        {
            BelbetraPlugin.Log.LogWarning("BELBETRA treasure: a chest could not be filled by the server (" + prefabName + "): " + exception.Message);
        }
    }

    /// <summary>
    /// The height of a chest prefab above its root, from its meshes, clamped to
    /// 0.3-3 m (1 m when unknown) and cached.
    /// </summary>
    internal static float ChestHeight(string prefabName)
    {
        float height;
        if (chestHeights.TryGetValue(prefabName, out height))
        {
            return height;
        }

        // 1 m when the prefab is not found or has no meshes; the result, including this default,
        // is cached for the name.
        height = 1f;
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (go != null)
        {
            float top = float.MinValue;
            // Corners go through each mesh's world matrix and then the root's inverse, so the top
            // is measured in the root's own frame wherever the prefab sits.
            Matrix4x4 toRoot = go.transform.worldToLocalMatrix;
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null)
                {
                    continue;
                }

                Bounds b = mf.sharedMesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                    top = Mathf.Max(top, toRoot.MultiplyPoint3x4(mf.transform.TransformPoint(corner)).y);
                }
            }

            if (top > float.MinValue)
            {
                // E.g. a mesh top of 0.1 m becomes 0.3 m, and 4 m becomes 3 m.
                height = Mathf.Clamp(top, 0.3f, 3f);
            }
        }

        chestHeights[prefabName] = height;
        return height;
    }

    internal static float DepthFor(string prefabName)
    {
        // The chest's root goes at least its height plus 0.45 m below the spot, so its top stays
        // under the ground; e.g. a height of 0.8 m and BuryDepth 1 m give max(1, 1.25) = 1.25 m.
        return Mathf.Max(buryDepth.Value, ChestHeight(prefabName) + 0.45f);
    }

    /// <summary>
    /// Last resort when a chest could not be filled anywhere: never let somebody
    /// open an empty chest of ours. Coins and a few common items, enough to be
    /// worth the dig and to show that the chest had a job to do.
    /// </summary>
    internal static void FillFallback(Inventory inventory, string kind, int biome)
    {
        try
        {
            string name = BiomeName(biome);
            // The biome's index in Biomes scales the coins to 30 + 25 * index plus 0-30: Meadows
            // gets 30-60, Mountain 105-135 and Dungeon 230-260. A name not found counts as index
            // 0.
            int index = Mathf.Max(0, Array.IndexOf(Biomes, name));
            Add(inventory, "Coins", 30 + 25 * index + UnityEngine.Random.Range(0, 31));
            // Also 3-8 of one basic item from the biome's pool, if the pool has any.
            Add(inventory, Pick(Pool("Basics", name)), UnityEngine.Random.Range(3, 9));
            BelbetraPlugin.Log.LogWarning("BELBETRA treasure: a " + kind + " chest came out empty (" + name + "), coins and a common item were put in.");
        }
        catch (Exception exception)
        {
            BelbetraPlugin.Log.LogWarning("BELBETRA treasure: the fallback fill failed (" + exception.Message + ")");
        }
    }

    private static bool NearLocation(Vector3 point)
    {
        foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.m_locationInstances.Values)
        {
            // Uses the larger of the location's two radii plus a 12 m margin, over horizontal
            // distance only; e.g. a location of radius 20 rejects points within 32 m.
            float radius = Mathf.Max(instance.m_location.m_exteriorRadius, instance.m_location.m_interiorRadius) + 12f;
            float dx = instance.m_position.x - point.x, dz = instance.m_position.z - point.z;
            if (dx * dx + dz * dz < radius * radius)
            {
                return true;
            }
        }

        return false;
    }

    internal static string Generate()
    {
        WorldGenerator wg = WorldGenerator.instance;
        ZoneSystem zs = ZoneSystem.instance;
        // Seeded from the world seed, so with the same config the same world gets the same spots,
        // kinds and rotations.
        System.Random rng = new System.Random(wg.GetSeed() ^ 376996);
        float water = zs.m_waterLevel;
        // UnderStairs holds the dungeon's 13 spots, so this reserves the most the dungeon can take
        // at the highest per-floor count, plus the castle. With the defaults, 4 + 13 * 3 = 43 of
        // 400 are held back.
        int reserved = castleChests.Value + UnderStairs.Length * dungeonPerFloorMax.Value;
        List<KeyValuePair<Vector3, Heightmap.Biome>> spots = new List<KeyValuePair<Vector3, Heightmap.Biome>>();

        // At least 200 m. The loops cover -10000..10000 on both axes, so 615 m gives 33 columns
        // and 33 rows.
        float spacing = Mathf.Max(200f, worldSpacing.Value);
        for (float bz = -10000f; bz < 10000f; bz += spacing)
        {
            for (float bx = -10000f; bx < 10000f; bx += spacing)
            {
                // Up to 8 tries per cell. The first valid point wins, and a cell with none gets no
                // chest.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    // Jitter stays in the middle 70% of the cell, so chests of neighbouring cells
                    // lie at least 0.3 * spacing apart along the axis where the cells differ,
                    // about 185 m at 615 m.
                    float px = bx + spacing * (0.15f + 0.7f * (float)rng.NextDouble());
                    float pz = bz + spacing * (0.15f + 0.7f * (float)rng.NextDouble());
                    // A squared-distance test: points beyond 9700 m from the centre (9700 squared
                    // is 9.409e7) are skipped.
                    if (px * px + pz * pz > 9.409e7f)               // too close to the edge of the world
                    {
                        continue;
                    }

                    Heightmap.Biome biome = wg.GetBiome(px, pz);
                    // no chests in the ocean, the Ashlands or where there is no biome
                    if (biome == Heightmap.Biome.Ocean || biome == Heightmap.Biome.AshLands
                        || biome == Heightmap.Biome.None)
                    {
                        continue;
                    }
                    // The spot must be at least 1.5 m above sea level, and the ground 2 m away on
                    // each of the four sides must be within 0.9 m of it.
                    float ground = wg.GetHeight(px, pz);
                    // above the water and on ground flat enough to dig the chest out
                    if (ground < water + 1.5f || Mathf.Abs(wg.GetHeight(px + 2, pz) - ground) > 0.9f || Mathf.Abs(wg.GetHeight(px - 2, pz) - ground) > 0.9f
                        || Mathf.Abs(wg.GetHeight(px, pz + 2) - ground) > 0.9f || Mathf.Abs(wg.GetHeight(px, pz - 2) - ground) > 0.9f)
                    {
                        continue;
                    }

                    // The burial depth is measured down from the highest of the point and its four
                    // neighbours 1 m away.
                    float top = Mathf.Max(ground, Mathf.Max(Mathf.Max(wg.GetHeight(px + 1, pz), wg.GetHeight(px - 1, pz)),
                        Mathf.Max(wg.GetHeight(px, pz + 1), wg.GetHeight(px, pz - 1))));
                    Vector3 position = new Vector3(px, top, pz);
                    // A point within a location's radius counts as a failed try, and the next
                    // attempt in the same cell follows.
                    if (!NearLocation(position))
                    {
                        spots.Add(new KeyValuePair<Vector3, Heightmap.Biome>(position, biome));
                        break;
                    }
                }
            }
        }

        // World chests get what TotalChests leaves after the reserve; surplus spots are dropped at
        // random, not by position.
        int openSlots = Mathf.Max(0, total.Value - reserved);
        while (spots.Count > openSlots)
        {
            spots.RemoveAt(rng.Next(spots.Count));
        }

        Dictionary<string, int> counts = new Dictionary<string, int>();
        // Ancient chests get consecutive key indices starting at a seeded 0, 1 or 2; cargo later
        // continues the same counter.
        int ancient = rng.Next(3);
        List<Kind> decks = Deck(spots.Count, rng);
        for (int i = 0; i < spots.Count; i++)
        {
            KeyValuePair<Vector3, Heightmap.Biome> spot = spots[i];
            Kind kind = decks[i];
            // The spot's y is the top of the ground; the chest sinks by DepthFor of its own kind,
            // so taller chests lie deeper.
            Vector3 position = new Vector3(spot.Key.x, spot.Key.y - DepthFor(kind.Prefab), spot.Key.z);
            Quaternion rotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
            Heightmap.Biome biome = spot.Value;
            int keyIndex = kind.Id == "ancient" ? ancient++ : -1;
            // every open-world chest is buried; only dungeon and castle chests lie open.
            NewZdo(kind.Prefab, position, rotation, (int)biome, keyIndex, true);
            int n;
            counts.TryGetValue(kind.Id, out n);
            counts[kind.Id] = n + 1;
            // Counts per kind id and per "biome X" feed the summary line.
            counts.TryGetValue("biome " + spot.Value, out n);
            counts["biome " + spot.Value] = n + 1;
        }

        List<Vector3> cargo = new List<Vector3>();
        // A cargo grid of at least 300 m; 720 m gives 28 cells per axis.
        float grid = Mathf.Max(300f, cargoSpacing.Value);
        for (float bz = -10000f; bz < 10000f; bz += grid)
        {
            for (float bx = -10000f; bx < 10000f; bx += grid)
            {
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    // No jitter margin here: cargo may fall anywhere in its cell, so crates in
                    // neighbouring cells can be close together.
                    float px = bx + grid * (float)rng.NextDouble(), pz = bz + grid * (float)rng.NextDouble();
                    // Points beyond 9500 m from the centre (9500 squared is 9.025e7) are skipped.
                    if (px * px + pz * pz > 9.025e7f)                       // too close to the edge of the world
                    {
                        continue;
                    }

                    Heightmap.Biome biome = wg.GetBiome(px, pz);
                    // Only ocean where the seabed lies more than 6 m under the surface is used;
                    // the crate is set at water level.
                    if (biome != Heightmap.Biome.Ocean || wg.GetHeight(px, pz) > water - 6f)
                    {
                        continue; // deep ocean only
                    }

                    cargo.Add(new Vector3(px, water, pz));
                    break;
                }
            }
        }

        // Trimmed at random down to CargoMax.
        while (cargo.Count > cargoMax.Value)
        {
            cargo.RemoveAt(rng.Next(cargo.Count));
        }

        // Without the barrel clone, every spot is a crate and the barrel roll is skipped, so fewer
        // rng values are drawn than in a world with barrels.
        bool barrels = ZNetScene.instance.GetPrefab(BarrelName) != null;
        foreach (Vector3 position in cargo)
        {
            bool barrel = barrels && rng.NextDouble() < BarrelShare;
            // Cargo stores biome number 256, lies open, and takes the next key indices after the
            // ancient chests.
            NewZdo(barrel ? BarrelName : CargoName, position, Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f), 256, ancient++, false);
        }

        // Set only after both passes. An exception before this point leaves the key unset, so Tick
        // tries again.
        zs.SetGlobalKey(GeneratedKey);
        return "BELBETRA treasure: " + spots.Count + " buried chests (" + string.Join(", ", counts.OrderBy(c => c.Key).Select(c => c.Key + " " + c.Value).ToArray()) + "), " + cargo.Count + " cargo crates; " + reserved + " of " + total.Value + " kept for the castle and the dungeon. Spacing " + spacing.ToString("0") + " m / cargo " + grid.ToString("0") + " m.";
    }

    // populating the existing buildings ----------------------------------------

    internal static bool Enabled
    {
        // Treats an unbound config as enabled; Tick, by contrast, needs the entry bound and true.
        get => enabled is null || enabled.Value;
    }

    internal static bool WorldGenerated
    {
        get
        {
            // True once Generate has run in this world, read from the global key.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GeneratedKey);
        }
    }

    internal static int Clear()
    {
        int n = 0;
        // Every record carrying Flag, whether a world, castle or dungeon chest or cargo. The list
        // is materialised before anything is destroyed.
        foreach (ZDO zdo in BelbetraHeartChamber.AllZdos().Where(z => z.GetInt(Flag, 0) == 1).ToList())
        {
            zdo.SetOwner(ZDOMan.GetSessionID());                                // take ownership before destroying
            ZDOMan.instance.DestroyZDO(zdo);
            n++;
        }

        // Removing the three keys lets the server's Tick run Generate again and reopens castle and
        // dungeon placement; castleDone is reset for the same reason.
        foreach (string key in new[] { GeneratedKey, DungeonKey, CastleKey })
        {
            ZoneSystem.instance.RemoveGlobalKey(key);
        }
        castleDone = null;
        return n;
    }

    /// <summary>
    /// Once a second: the server places the buried chests once the world's
    /// locations exist, and a player lingering near the castle measures places
    /// for its chests and sends them to the server.
    /// </summary>
    internal static void Tick()
    {
        if (Time.time < nextTick)
        {
            return;
        }

        // Runs at most once per second of game time.
        nextTick = Time.time + 1f;
        if (enabled is null || !enabled.Value || ZNet.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null)
        {
            return;
        }

        try
        {
            // Server side: waits until locations exist, since NearLocation reads them, and until
            // all chest prefabs are registered. The global key makes this once per world.
            if (ZNet.instance.IsServer() && ZoneSystem.instance.LocationsGenerated && WorldGenerator.instance is not null
                && !ZoneSystem.instance.GetGlobalKey(GeneratedKey) && KindsRegistered())
            {
                BelbetraPlugin.Log.LogInfo(Generate());
            }

            // Everything below watches the local player near the castle; a peer with no local
            // player stops here.
            Player local = Player.m_localPlayer;
            if (local == null)
            {
                nearCastleSince = -1f;
                return;
            }

            bool inDungeon = BelbetraDungeon.Exists && BelbetraDungeon.Inside(local.transform.position);
            // Being inside the dungeon never counts as being near the castle, even within 45 m of
            // its centre.
            bool nearCastle = BelbetraCastle.HasSite && !inDungeon && Vector3.Distance(local.transform.position, BelbetraCastle.ToWorld(Vector3.zero)) < 45f;

            // Keeps the arrival time while the player stays near; leaving resets it to -1.
            nearCastleSince = nearCastle ? (nearCastleSince < 0f ? Time.time : nearCastleSince) : -1f;
            // E.g. with a stagger of 5 s, the castle is measured after 13 s nearby. If the server
            // still lacks the key, it is measured again 25 s later, because the start time is
            // pushed 12 s into the future.
            if (nearCastle && Time.time - nearCastleSince > 8f + stagger && !ZoneSystem.instance.GetGlobalKey(CastleKey))
            {
                int sent = PlaceCastle();
                nearCastleSince = Time.time + 12f;
                if (sent > 0)
                {
                    BelbetraPlugin.Log.LogInfo("BELBETRA treasure: " + sent + " places for the castle's chests sent to the server.");
                }
            }
        }
        catch (Exception exception)
        {
            BelbetraPlugin.Log.LogError("BELBETRA treasure tick failed: " + exception);
            // After an error, the next attempt waits 30 s.
            nextTick = Time.time + 30f;
        }
    }

    /// <summary>
    /// Finds a level floor with room for a chest below a point: the hit must lie within depth, with
    /// a normal within about 18 degrees of up (y at least 0.95).
    /// </summary>
    private static bool Floor(Vector3 from, float depth, out Vector3 spot, out bool lowCeiling)
    {
        spot = Vector3.zero;
        lowCeiling = false;
        if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, depth, SolidMask) || hit.normal.y < 0.95f)
        {
            return false;
        }

        spot = hit.point;
        // The box spans 0.25-1.25 m above the floor and is 1.5 m wide, so the floor itself does
        // not count, but anything at chest height does.
        if (Physics.CheckBox(spot + Vector3.up * 0.75f, new Vector3(0.75f, 0.5f, 0.75f), Quaternion.identity, SolidMask))
        {
            return false;                                               // no room for the chest
        }

        foreach (Vector3 direction in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
        {
            // Each side is probed 0.7 m out, from 0.5 m up, for 1.2 m, so it needs a surface no
            // more than 0.7 m below the floor.
            if (!Physics.Raycast(spot + direction * 0.7f + Vector3.up * 0.5f, Vector3.down, 1.2f, SolidMask))
            {
                return false;                                           // a void right beside the chest
            }
        }

        // Reports solid matter between 1.3 and 3.7 m above the floor; FindCastleSpots discards
        // this value and tests its own roof ray.
        lowCeiling = Physics.Raycast(spot + Vector3.up * 1.3f, Vector3.up, 2.4f, SolidMask);
        return true;
    }

    /// <summary>
    /// Admin only: places a few chests on every floor of the dungeon, under the
    /// stairs, and removes any earlier dungeon chests first.
    /// Returns a line for the console.
    /// </summary>
    internal static string PlaceDungeon()
    {
        if (!ZNet.instance.IsServer())
        {
            return "BELBETRA treasure: the dungeon's chests are placed by the server / the host of the world.";
        }

        if (!BelbetraDungeon.Exists)
        {
            return "BELBETRA treasure: this world has no dungeon.";
        }

        Vector3 centre = BelbetraDungeon.Centre();
        // Only records with a chest kind's prefab hash, Flag and a position inside the dungeon are
        // removed; castle and world chests stay.
        HashSet<int> known = new HashSet<int>(Kinds.Select(k => k.Prefab.GetStableHashCode()));

        int removed = 0;
        foreach (ZDO zdo in BelbetraHeartChamber.AllZdos().Where(z => known.Contains(z.GetPrefab()) && z.GetInt(Flag, 0) == 1 && BelbetraDungeon.Inside(z.GetPosition())).ToList())
        {
            zdo.SetOwner(ZDOMan.GetSessionID());                                                // take ownership before destroying
            ZDOMan.instance.DestroyZDO(zdo);
            removed++;
        }

        int placed = 0;
        // Spots are grouped by floor height. The 13 spots form 8 floors: seven have one or two
        // spots, and the lowest, at -104.5 m, has four.
        foreach (var group in UnderStairs.GroupBy(s => s.y))
        {
            // A random count in [min, max], at least 1. Take caps it at the floor's spots, so with
            // 2-3 a one-spot floor gets one chest and the four-spot floor two or three.
            int n = Mathf.Max(1, UnityEngine.Random.Range(dungeonPerFloorMin.Value, dungeonPerFloorMax.Value + 1));
            foreach (Vector4 spot in group.OrderBy(_ => UnityEngine.Random.value).Take(n))
            {
                // The kind is rolled with the dungeon weights by UnityEngine.Random, not by the
                // world seed. The chests lie open with biome -1, and BelbetraDungeon.FlagHash is
                // also set on the record.
                NewZdo(RollKind(true, null).Prefab, centre + new Vector3(spot.x, spot.y, spot.z),
                    Quaternion.Euler(0f, spot.w, 0f), DungeonBiome, -1, false).Set(BelbetraDungeon.FlagHash, 1, false);
                placed++;
            }
        }

        // The key is set even when nothing was placed.
        ZoneSystem.instance.SetGlobalKey(DungeonKey);
        return "BELBETRA treasure: " + placed + " chests under the stairs of the dungeon" + (removed > 0 ? " (" + removed + " earlier ones removed)." : ".");
    }

    private static ZDOMan castleDone;   // the world filled, so the next world of the session gets its chests too

    internal static int PlaceCastle()
    {
        List<Vector3> spots = FindCastleSpots();
        // Nothing is sent when no spot was found or routed RPC is not up.
        if (spots.Count == 0 || ZRoutedRpc.instance is null)
        {
            return 0;
        }

        // Payload: a count followed by that many positions, read in the same order by
        // OnCastleChests.
        ZPackage package = new ZPackage();
        package.Write(spots.Count);
        foreach (Vector3 spot in spots)
        {
            package.Write(spot);
        }

        // OnCastleChests acts only on the server.
        ZRoutedRpc.instance.InvokeRoutedRPC("BELBETRA_CastleChests", package);
        return spots.Count;
    }

    internal static void OnCastleChests(long sender, ZPackage pkg)
    {
        // Server only; the CastleKey global key keeps the placement one-shot.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null || !BelbetraCastle.HasSite)
        {
            return;
        }
        // castleDone matches the ZDOMan instance of a world already filled in this session; the
        // global key covers later sessions.
        if (ReferenceEquals(castleDone, ZDOMan.instance) || ZoneSystem.instance.GetGlobalKey(CastleKey)
            || !KindsRegistered())
        {
            return;
        }

        try
        {
            // At most CastleChests positions are read, whatever count was sent; any further
            // positions stay unread in the package.
            int count = Mathf.Min(pkg.ReadInt(), castleChests.Value);
            int placed = 0;
            Vector3 centre = BelbetraCastle.ToWorld(Vector3.zero);

            for (int i = 0; i < count; i++)
            {
                Vector3 position = pkg.ReadVector3();
                // Positions more than 80 m from the castle centre are ignored.
                if (Vector3.Distance(position, centre) > 80f)
                {
                    continue;
                }

                // Castle chests lie open with biome -1 (the dungeon pools), turned in 90 degree
                // steps.
                NewZdo(RollKind(true, null).Prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 4) * 90f, 0f), DungeonBiome, -1, false);
                placed++;
            }

            // With nothing placed no key is set, so a later send can still fill the castle.
            if (placed == 0)
            {
                return;
            }

            castleDone = ZDOMan.instance;
            ZoneSystem.instance.SetGlobalKey(CastleKey);
            BelbetraPlugin.Log.LogInfo("BELBETRA treasure: " + placed + " chests in the castle (made by the server).");
        }
        catch (Exception exception)
        {
            BelbetraPlugin.Log.LogError("BELBETRA treasure (castle chests) failed: " + exception);
        }
    }

    /// <summary>
    /// Measures the castle on the client, where its pieces are loaded: random
    /// probes that land on a level piece floor with room for a chest, split into
    /// spots with a roof above them and open ones.
    /// </summary>
    private static List<Vector3> FindCastleSpots()
    {
        Vector3 centre = BelbetraCastle.ToWorld(Vector3.zero);
        int pieceLayer = LayerMask.NameToLayer("piece");
        int pieceMask = LayerMask.GetMask("piece");
        List<Vector3> roofed = new List<Vector3>();
        List<Vector3> open = new List<Vector3>();

        // Up to 2500 probes in a 68 x 44 x 68 m box around the centre, from 12 m below to 32 m
        // above it. It stops early once four roofed spots per wanted chest are found, e.g. 16 for
        // 4 chests.
        for (int i = 0; i < 2500 && roofed.Count < castleChests.Value * 4; i++)
        {
            Vector3 probe = new Vector3(centre.x + UnityEngine.Random.Range(-34f, 34f), centre.y + UnityEngine.Random.Range(-12f, 32f), centre.z + UnityEngine.Random.Range(-34f, 34f));
            RaycastHit piece;
            // The first surface within 10 m below must be on the piece layer, so terrain and rocks
            // are not used; Floor then repeats the cast with its own checks.
            if (!Physics.Raycast(probe, Vector3.down, out piece, 10f, SolidMask) || piece.collider.gameObject.layer != pieceLayer
                || !Floor(probe, 10f, out Vector3 spot, out _))
            {
                continue;
            }

            (Physics.Raycast(spot + Vector3.up * 1.3f, Vector3.up, 25f, pieceMask) ? roofed : open).Add(spot);
        }

        // Roofed spots first, then open ones, at least 8 m apart.
        const float minGap = 8f;
        // A greedy pick in probe order, roofed spots first, skipping any spot within 8 m of one
        // already taken, until CastleChests are chosen.
        List<Vector3> placed = new List<Vector3>();
        foreach (Vector3 spot in roofed.Concat(open))
        {
            if (placed.Count >= castleChests.Value)
            {
                break;
            }

            if (placed.Any(p => Vector3.Distance(p, spot) < minGap))
            {
                continue;
            }

            placed.Add(spot);
        }

        return placed;
    }

    // /belbetra treasure -----------------------------------------------------------

    internal static void Command(Terminal.ConsoleEventArgs args)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null || ZoneSystem.instance == null)
        {
            args.Context.AddString("Enter a world first.");
            return;
        }

        // args[0] and args[1] are the command words; the action is the third token, lowercased, or
        // empty when absent.
        string action = args.Length >= 3 ? args[2].ToLowerInvariant() : "";

        // An action equal to a kind id places that chest for testing.
        Kind kind = Kinds.FirstOrDefault(k => k.Id == action);
        if (kind is not null)
        {
            // Manual test placement beside the player.
            bool buried = args.Length >= 4 && args[3].ToLowerInvariant() == "buried";
            Vector3 spot = player.transform.position + player.transform.forward * 2.5f;
            // The ground is found by a ray cast from 2 m above the spot down 12 m; failing that,
            // the player's height is used.
            spot.y = Physics.Raycast(spot + Vector3.up * 2f, Vector3.down, out RaycastHit ground, 12f, SolidMask)
                ? ground.point.y : player.transform.position.y;
            if (buried)
            {
                spot.y -= DepthFor(kind.Prefab);
            }

            // Instantiated as a live networked object, not through NewZdo, so only BuriedKey is
            // written. Flag, biome and key index are not set, and the status count, which filters
            // on Flag, leaves this chest out.
            GameObject chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(kind.Prefab), spot, Quaternion.LookRotation(-player.transform.forward));
            chest.GetComponent<ZNetView>().GetZDO().Set(BuriedKey, buried ? 1 : 0);
            args.Context.AddString(kind.Name + (buried ? " buried" : " placed") + " at " + spot.ToString("F1") + " (loot of the biome it stands in).");
            return;
        }

        if (action == "cargo" || action == "barrel")
        {
            Vector3 spot = player.transform.position + player.transform.forward * 6f;
            // Half a metre above the higher of the water level and the player.
            spot.y = Mathf.Max(ZoneSystem.instance.m_waterLevel, player.transform.position.y) + 0.5f;
            // "barrel" falls back to the crate when the barrel clone was not registered.
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(action == "barrel" && ZNetScene.instance.GetPrefab(BarrelName) != null ? BarrelName : CargoName), spot, Quaternion.identity);
            args.Context.AddString("Lost cargo dropped at " + spot.ToString("F1") + ".");
            return;
        }

        if (action == "keys")
        {
            if (args.Length >= 4 && args[3].ToLowerInvariant() == "reset")
            {
                BelbetraKeyClock.Reset();
                BelbetraGearClock.Reset();
                args.Context.AddString("Key and cogwheel clocks reset: the world has found no altar key and no cogwheel.");
                return;
            }

            args.Context.AddString(BelbetraKeyClock.Report());
            args.Context.AddString(BelbetraGearClock.Report());
            return;
        }

        if (action == "rumor")
        {
            if (args.Length >= 4 && args[3].ToLowerInvariant() == "clear")
            {
                BelbetraRumors.Forget(player);
                args.Context.AddString("Marked areas removed.");
                return;
            }

            args.Context.AddString(BelbetraRumors.Ask(player) ? "Asked for a rumour: the area appears on the map in a moment." : BelbetraRumors.Report());
            return;
        }

        // Clients forward dungeon, generate and clear to the server; the answer arrives later in
        // the console.
        if (action == "dungeon")
        {
            if (ZNet.instance.IsServer())
            {
                args.Context.AddString(PlaceDungeon());
            }
            else
            {
                BelbetraMultiplayer.AskServer("treasure dungeon");
                args.Context.AddString("Asked the server (admins only); its answer follows here.");
            }

            return;
        }

        if (action == "castle")
        {
            if (!BelbetraCastle.HasSite)
            {
                args.Context.AddString("This world has no castle.");
                return;
            }

            // Works on any peer: it measures locally and sends, and the server makes the chests
            // only once per world.
            int sent = PlaceCastle();
            args.Context.AddString(sent + " places measured and sent to the server (it makes the chests once, if the castle has none).");
            return;
        }

        if (action == "generate" || action == "clear")
        {
            if (!ZNet.instance.IsServer())
            {
                BelbetraMultiplayer.AskServer("treasure " + action);
                args.Context.AddString("Asked the server (admins only); its answer follows here.");
                return;
            }

            // generate clears first, so it removes every chest and crate, castle and dungeon ones
            // included, before generating the world anew; the castle and dungeon are refilled
            // later by their own paths.
            int removed = Clear();
            args.Context.AddString(removed + " chests and crates removed." + (action == "generate" ? " " + Generate() : ""));
            return;
        }

        // By default, reports the status of all flagged records this peer knows through AllZdos:
        // counts per kind, cargo, the filled count and the nearest one.
        List<ZDO> all = BelbetraHeartChamber.AllZdos().Where(z => z.GetInt(Flag, 0) == 1).ToList();
        StringBuilder sb = new StringBuilder("BELBETRA treasure known here: " + all.Count + " (");
        // Kinds are counted by prefab hash, cargo by either of the cargo hashes.
        sb.Append(string.Join(", ", Kinds.Select(k => k.Id + " " + all.Count(z => z.GetPrefab() == k.Prefab.GetStableHashCode())).ToArray()));
        sb.Append(", cargo " + all.Count(z => IsCargo(z.GetPrefab())) + "), opened or filled: " + all.Count(z => z.GetBool(FilledKey, false)) + ".");
        ZDO nearest = all.OrderBy(z => Vector3.Distance(z.GetPosition(), player.transform.position)).FirstOrDefault();
        if (nearest != null)
        {
            sb.Append(" Nearest: " + nearest.GetPosition().ToString("F0") + ", " + Vector3.Distance(nearest.GetPosition(), player.transform.position).ToString("0") + " m.");
        }

        args.Context.AddString(sb.ToString());
        args.Context.AddString(BelbetraKeyClock.Report() + " " + BelbetraRumors.Report());
        args.Context.AddString("belbetra place chest wood|cult|reliquary|ancient [buried]  |  belbetra place cargo  |  belbetra chests generate|clear|castle|dungeon  |  belbetra keys [reset]  |  belbetra rumor [clear]  |  belbetra goto chest|cargo");
    }
}
