// Stand-in for the game's own content, its data: the names, rigs, attacks and parts of the placeholder prefabs the plug-in looks up (own code, written from the plug-in's lookups).
public static partial class GameContent
{
    // Rig parts: "bone parent x y z" separated by ';' ("." = the Visual child). "<a|b>" makes a left bone (a, x negated) and a right one (b).
    static readonly string[][] Rigs =
    {
        new[] { "human", "Hips . 0 1 0; Spine Hips 0 1.1 0; Spine1 Spine 0 1.25 0; Spine2 Spine1 0 1.4 0; Neck Spine2 0 1.55 0; Head Neck 0 1.68 0.05;" +
            "<Left|Right>Shoulder Spine2 0.08 1.5 0; <Left|Right>Arm <Left|Right>Shoulder 0.2 1.48 0; <Left|Right>ForeArm <Left|Right>Arm 0.48 1.47 0;" +
            "<Left|Right>Hand <Left|Right>ForeArm 0.74 1.46 0; <LeftHand_Attach|RightHand_Attach> <Left|Right>Hand 0.82 1.46 0.02" },
        new[] { "legs", "<Left|Right>UpLeg Hips 0.1 0.95 0; <Left|Right>Leg <Left|Right>UpLeg 0.1 0.52 0.02; <Left|Right>Foot <Left|Right>Leg 0.1 0.08 0" },
        new[] { "fenlegs", "<Left|Right>UpLeg Hips 0.1 0.95 0; <Left|Right>midleg <Left|Right>UpLeg 0.1 0.66 0.08; <Left|Right>LowLeg <Left|Right>midleg 0.1 0.36 -0.1;" +
            "<Left|Right>Foot <Left|Right>LowLeg 0.1 0.06 0" },
        new[] { "dverger", "hip . 0 0.64 0; spine1 hip 0 0.679 -0.012; spine2 spine1 0 0.761 -0.018; spine3 spine2 0 0.844 0; neck spine3 0 0.944 0.053;" +
            "head neck 0 0.986 0.089; <l|r>.shoulder spine3 0.05 0.92 0.03; <l|r>.upperarm <l|r>.shoulder 0.13 0.938 0; <l|r>.lowerarm <l|r>.upperarm 0.327 0.949 -0.011;" +
            "<l|r>.hand <l|r>.lowerarm 0.492 0.956 -0.003; <l|r>.upperleg hip 0.065 0.608 0; <l|r>.lowerleg <l|r>.upperleg 0.073 0.363 0.037; <l|r>.foot <l|r>.lowerleg 0.073 0.09 -0.022" },
        new[] { "troll", "Root . 0 2.9 0; Spine0 Root 0 3.4 0; Spine1 Spine0 0 4.2 0; Spine2 Spine1 0 5 0; Neck Spine2 0.1 5.7 0.4; Head Neck 0.29 6.22 0.73;" +
            "<Left|Right>Shoulder Spine2 1 5.6 -0.2; <Left|Right>Arm <Left|Right>Shoulder 1.95 5.73 -0.3; <Left|Right>ForeArm <Left|Right>Arm 3.6 4.87 -0.5;" +
            "<Left|Right>Hand <Left|Right>ForeArm 5.2 4 -0.4; <Left|Right>Hip Root 0.55 2.95 0; <Left|Right>UpLeg <Left|Right>Hip 1.02 2.9 -0.04;" +
            "<Left|Right>Leg <Left|Right>UpLeg 1.09 1.87 0.06; <Left|Right>Foot <Left|Right>Leg 1.03 0.3 -0.07" },
        new[] { "golem", "Hip . 0 2.4 0; Spine0 Hip 0 2.9 0; Spine1 Spine0 0 3.5 0; Spine2 Spine1 0 4.1 0; Head Spine2 0 4.7 0.4; Shoulder.<l|r> Spine2 0.7 4.3 0;" +
            "Upperarm.<l|r> Shoulder.<l|r> 1.3 4.2 0; Underarm.<l|r> Upperarm.<l|r> 1.6 3.1 0.1; Wrist.<l|r> Underarm.<l|r> 1.7 2.1 0.2; UpperLeg.<l|r> Hip 0.6 2.3 0;" +
            "LowerLeg.<l|r> UpperLeg.<l|r> 0.6 1.3 0.1; Foot.<l|r> LowerLeg.<l|r> 0.6 0.2 0" },
        new[] { "brute", "Hip2 . 0 1.2 0; Spine1 Hip2 0 1.4 0; Spine2 Spine1 0 1.7 0; Spine3 Spine2 0 2 0; Head Spine3 0 2.4 0.2; Clavicle.<l|r> Spine3 0.25 2.1 0;" +
            "Upperarm.<l|r> Clavicle.<l|r> 0.55 2.05 0; Lowerarm.<l|r> Upperarm.<l|r> 0.9 1.75 0.05; Hand.<l|r> Lowerarm.<l|r> 1.2 1.45 0.1; uppoerleg.<l|r> Hip2 0.25 1.1 0;" +
            "lowerleg.<l|r> uppoerleg.<l|r> 0.27 0.6 0.05; foot.<l|r> lowerleg.<l|r> 0.27 0.1 0" },
        new[] { "greyling", "root . 0 0.5 0; spine1 root 0 0.6 0; spine2 spine1 0 0.72 0.02; spine3 spine2 0 0.85 0.04; head spine3 0 1 0.1; <l|r>_shoulder spine3 0.06 0.84 0.03;" +
            "<l|r>_arm1 <l|r>_shoulder 0.15 0.82 0; <l|r>_arm2 <l|r>_arm1 0.3 0.65 0.05; <l|r>_hand <l|r>_arm2 0.4 0.5 0.1; <l|r>_hip root 0.06 0.48 0;" +
            "<l|r>_leg1 <l|r>_hip 0.12 0.44 0; <l|r>_leg2 <l|r>_leg1 0.12 0.25 0.04; <l|r>_foot <l|r>_leg2 0.12 0.05 0" },
        new[] { "moose", "DEF-spine.001 . 0 1.5 -0.7; DEF-spine.003 DEF-spine.001 0 1.55 -0.1; DEF-spine.006 DEF-spine.003 0 1.6 0.5; DEF-neck.001 DEF-spine.006 0 1.8 0.75;" +
            "DEF-neck.004 DEF-neck.001 0 2.2 1; DEF-head DEF-neck.004 0 2.4 1.2; DEF-thigh.<L|R> DEF-spine.001 0.2 1.35 -0.75; DEF-lower_leg.<L|R> DEF-thigh.<L|R> 0.2 0.8 -0.7;" +
            "DEF-hind_foot.<L|R> DEF-lower_leg.<L|R> 0.2 0.2 -0.8; DEF-upper_arm.<L|R> DEF-spine.006 0.2 1.35 0.5; DEF-forearm.<L|R> DEF-upper_arm.<L|R> 0.2 0.75 0.55" },
        new[] { "beast", "Root . 0 0.6 0; Spine Root 0 0.8 0.2; Head Spine 0 1 0.5; <Left|Right>Leg Root 0.25 0.4 0; <Left|Right>Foot <Left|Right>Leg 0.25 0.05 0" },
    };

    // Creatures: name, rig parts, health, faction, default items, random sets ("set:item,item|set:..."), body renderer name, capsule radius.
    static readonly (string Name, string Rig, float Hp, Character.Faction Faction, string Items, string Sets, string Body, float Radius)[] Creatures =
    {
        ("JotunWarrior", "human legs", 800, Character.Faction.MountainMonsters, "",
            "2HSword:JotunWarrior_2HSword_attack_slash,JotunWarrior_2HSword_attack_cleave,JotunWarrior_2HSword_attack_charge,JotunWarrior_2HSword_attack_dodge|" +
            "2HAxe:JotunWarrior_2HAxe_attack_slash,JotunWarrior_2HAxe_attack_cleave,JotunWarrior_2HAxe_attack_charge", "bodymale", 0.5f),
        ("SeekerBrute", "beast", 1800, Character.Faction.PlainsMonsters, "SeekerBrute_attack_claw,SeekerBrute_groundslam,SeekerBrute_taunt", "", "body", 1.2f),
        ("Seeker", "beast", 1000, Character.Faction.PlainsMonsters, "seeker_pincers,seeker_groundslam,seeker_claw_left", "", "body", 0.8f),
        ("Moose", "moose", 500, Character.Faction.PlainsMonsters, "Moose_attack_sweep,Moose_attack_hooves,Moose_attack_antlers", "", "body", 0.6f),
        ("Greyling", "greyling", 20, Character.Faction.ForestMonsters, "Greyling_attack", "", "body", 0.3f),
        ("Troll", "troll", 600, Character.Faction.ForestMonsters, "troll_punch,troll_throw,troll_groundslam", "", "body", 1f),
        ("TrollFrost", "troll", 1200, Character.Faction.MountainMonsters, "trollsnow_punch,trollsnow_punch_r,trollsnow_groundslam,trollsnow_groundslam_r,trollsnow_throw", "", "body", 1f),
        ("GoblinBrute", "brute", 800, Character.Faction.PlainsMonsters, "GoblinBrute_Attack,GoblinBrute_RageAttack", "", "body", 0.7f),
        ("StoneGolem", "golem", 2000, Character.Faction.MountainMonsters, "stonegolem_attack1_spike,stonegolem_attack2_left_groundslam", "", "body", 1.2f),
        ("Fenring_Cultist", "human fenlegs", 800, Character.Faction.MountainMonsters, "Fenring_attack_flames,Fenring_attack_claw", "", "body", 0.5f),
        ("Fenring_Cultist_Hildir", "human fenlegs", 1600, Character.Faction.MountainMonsters, "Fenring_attack_iceclaw,Fenring_attack_iceclaw_double,Fenring_attack_IceNova", "", "body", 0.5f),
        ("DvergerMageFire", "dverger", 200, Character.Faction.Demon, "Dverger_melee,DvergerStaffFire_fireball,DvergerStaffFire_clusterbomb", "", "body", 0.4f),
        ("DvergerMageIce", "dverger", 200, Character.Faction.Demon, "Dverger_melee,DvergerStaffIce_icebolt", "", "body", 0.4f),
        ("Hatchling", "beast", 100, Character.Faction.MountainMonsters, "hatchling_spit_cold", "", "body", 0.5f),
        ("Elaking", "beast", 1000, Character.Faction.MountainMonsters, "Elaking_AttackJump", "", "body", 0.8f),
        ("GoblinShaman", "human legs", 100, Character.Faction.PlainsMonsters, "GoblinShaman_attack_fireball,GoblinShaman_attack_protect", "", "body", 0.4f),
        ("BlobTar", "beast", 150, Character.Faction.Undead, "blobtar_attack", "", "body", 0.5f),
    };

    // Attack items: "name animation key=value ..." (t type, b s p f c po ch pk damages, r range, ai/min/int the AI's use, proj projectile, se status effect).
    static readonly string[] Attacks =
    {
        "JotunWarrior_2HSword_attack_slash attack_slash s=90 ch=40 pk=20 r=3 ai=3", "JotunWarrior_2HSword_attack_cleave attack_cleave s=110 ch=40 pk=20 r=3.2 ai=3 int=6",
        "JotunWarrior_2HSword_attack_charge attack_charge s=120 ch=40 pk=20 r=3 ai=8 min=3 int=10", "JotunWarrior_2HSword_attack_dodge attack_slash s=80 r=3 ai=3 int=8",
        "JotunWarrior_2HAxe_attack_slash attack_slash s=95 ch=50 pk=20 r=3 ai=3", "JotunWarrior_2HAxe_attack_cleave attack_cleave s=115 ch=50 pk=20 r=3.2 ai=3 int=6",
        "JotunWarrior_2HAxe_attack_charge attack_charge s=125 ch=50 pk=20 r=3 ai=8 min=3 int=10",
        "SeekerBrute_attack_claw attack_claw s=70 r=3 ai=3 int=3", "SeekerBrute_groundslam attack_groundslam b=90 r=4 ai=4 int=8", "SeekerBrute_taunt taunt r=1 ai=10 int=20",
        "seeker_pincers attack_pincers s=60 r=2.5 ai=2.5", "seeker_groundslam attack_groundslam b=70 r=3 ai=3 int=6", "seeker_claw_left attack_claw s=55 r=2.5 ai=2.5 int=3",
        "Moose_attack_sweep attack_sweep b=60 r=3 ai=3 int=4", "Moose_attack_hooves attack_hooves b=70 r=2.5 ai=2.5 int=6", "Moose_attack_antlers attack_antlers p=65 r=3 ai=3 int=3",
        "Greyling_attack attack s=5 r=1.5 ai=1.5",
        "troll_punch attack b=70 ch=40 pk=40 r=3 ai=3 int=4", "troll_throw throw b=60 r=2 ai=24 min=9 int=10 proj=troll_throw_projectile",
        "troll_groundslam attack_groundslam b=80 ch=40 pk=40 r=4 ai=4 int=10",
        "trollsnow_punch attack b=90 ch=50 pk=50 r=3 ai=3 int=4", "trollsnow_punch_r attack_r b=90 ch=50 pk=50 r=3 ai=3 int=4",
        "trollsnow_groundslam attack_groundslam b=110 c=20 ch=50 pk=50 r=4 ai=4 int=10", "trollsnow_groundslam_r attack_groundslam_r b=110 c=20 ch=50 pk=50 r=4 ai=4 int=10",
        "trollsnow_throw throw b=80 c=20 r=2 ai=24 min=9 int=10 proj=troll_throw_projectile",
        "GoblinBrute_Attack attack b=80 r=3 ai=3 int=3", "GoblinBrute_RageAttack rageattack b=100 r=4 ai=4 int=15",
        "stonegolem_attack1_spike attack1 p=100 ch=50 pk=50 r=3.5 ai=3.5 int=4", "stonegolem_attack2_left_groundslam attack2 b=120 ch=50 pk=50 r=4 ai=4 int=8",
        "Fenring_attack_flames attack_flames f=60 r=6 ai=6 min=1 int=8", "Fenring_attack_claw attack_claw s=60 r=2 ai=2",
        "Fenring_attack_iceclaw attack_claw s=80 c=40 r=2.5 ai=8 min=3 int=6", "Fenring_attack_iceclaw_double attack_claw_double s=90 c=40 r=2.5 ai=2.5 int=4",
        "Fenring_attack_IceNova attack_nova c=100 r=6 ai=5 int=12",
        "Dverger_melee attack_melee t=1h b=45 r=2 ai=2 int=2", "DvergerStaffFire_fireball attack_fireball f=110 r=2 ai=20 min=3 int=4 proj=DvergerStaffFire_fireball_projectile",
        "DvergerStaffFire_clusterbomb attack_clusterbomb f=80 r=2 ai=25 min=5 int=15 proj=DvergerStaffFire_clusterbomb_projectile",
        "DvergerStaffIce_icebolt attack_icebolt c=100 r=2 ai=20 min=3 int=4 proj=DvergerStaffIce_icebolt_projectile",
        "hatchling_spit_cold attack_spit c=60 r=2 ai=15 min=2 int=4 proj=hatchling_cold_projectile",
        "Elaking_AttackJump attack_jump b=105 r=4 ai=12 min=4 int=10",
        "GoblinShaman_attack_fireball attack_fireball f=60 r=2 ai=20 min=3 int=4 proj=DvergerStaffFire_fireball_projectile",
        "GoblinShaman_attack_protect attack_protect r=1 ai=20 int=20 se=GoblinShaman_shield",
        "blobtar_attack attack b=20 r=1.5 ai=1.5 se=Tared",
        "Fader_Fissure attack_fissure f=100 r=2 ai=15 int=12 proj=Fader_Fissure_AOE", "GoblinKing_Meteors attack_meteors f=100 r=2 ai=30 int=15 proj=spawn_meteors",
        "GoblinKing_Nova attack_nova f=80 r=8 ai=6 int=12", "SeekerQueen_Teleport attack_teleport r=1 ai=30 int=20",
    };

    // Plain items, all materials: name, or name=type (trophy, valuable, torch, tool, potion, trinket, ammo, misc).
    static readonly string Materials =
        "Wood Stone Flint Resin LeatherScraps RoundLog FineWood ElderBark YggdrasilWood Coal BoneFragments TrollHide Guck WitheredBone Bloodbag Obsidian " +
        "WolfPelt FreezeGland Crystal Barley Flax Needle Tar Sap BlackMarble Softtissue Chitin DeerHide GreydwarfEye SurtlingCore Thistle JuteRed " +
        "CeramicPlate IronNails BronzeNails CopperOre TinOre IronScrap SilverOre BlackMetalScrap DvergrKey Cogwheel " +
        "Coins=valuable Amber=valuable AmberPearl=valuable Ruby=valuable SilverNecklace=valuable GemstoneGreen=valuable GemstoneBlue=valuable " +
        "ArrowWood=ammo ArrowFlint=ammo ArrowFire=ammo ArrowBronze=ammo ArrowIron=ammo ArrowPoison=ammo ArrowObsidian=ammo ArrowFrost=ammo ArrowSilver=ammo " +
        "ArrowNeedle=ammo ArrowCarapace=ammo BoltBlackmetal=ammo " +
        "MeadHealthMinor=potion MeadHealthMedium=potion MeadHealthMajor=potion MeadStaminaMinor=potion MeadStaminaMedium=potion MeadEitrMinor=potion " +
        "TrinketBronzeHealth=trinket TrinketBronzeStamina=trinket TrinketIronHealth=trinket TrinketIronStamina=trinket TrinketChitinSwim=trinket " +
        "TrinketSilverDamage=trinket TrinketSilverResist=trinket TrinketBlackStamina=trinket TrinketBlackDamageHealth=trinket TrinketCarapaceEitr=trinket " +
        "Upgrader0Weapon Upgrader0Armor Upgrader1Weapon Upgrader1Armor Upgrader2Weapon Upgrader2Armor Upgrader3Weapon Upgrader3Armor Upgrader4Weapon " +
        "Upgrader4Armor Upgrader5Weapon Upgrader5Armor Upgrader7Weapon Upgrader7Armor " +
        "TrophyDeer=trophy TrophyBoar=trophy TrophyNeck=trophy TrophyGreydwarf=trophy TrophySkeleton=trophy TrophyGreydwarfBrute=trophy TrophyGreydwarfShaman=trophy " +
        "TrophyFrostTroll=trophy TrophyBjorn=trophy TrophyHare=trophy TrophyDraugr=trophy TrophyBlob=trophy TrophyLeech=trophy TrophySurtling=trophy " +
        "TrophyBjornUndead=trophy TrophyWolf=trophy TrophyHatchling=trophy TrophyFenring=trophy TrophyGoblin=trophy TrophyLox=trophy TrophyDeathsquito=trophy " +
        "TrophySeeker=trophy TrophyGjall=trophy TrophySeekerBrute=trophy TrophyTick=trophy " +
        "Torch=torch Hammer=tool";

    // Effects: name, or name/child/child... for the children src/ copies by path.
    static readonly string Effects =
        "vfx_spawn sfx_spawn sfx_eikthyr_spawn vfx_prespawn sfx_prespawn vfx_BombBlob_explode_lava fx_blobLava_explosion sfx_blobLava_explosion " +
        "sfx_unstablerock_explosion sfx_stonegolem_alerted sfx_gameltroll_idle sfx_fader_charredsummon_roar vfx_Place_workbench vfx_Place_digg " +
        "vfx_troll_groundslam sfx_rock_destroyed sfx_troll_rock_destroyed sfx_fader_fissure_pillar sfx_stonegolem_attack_wosh sfx_gdking_stomp " +
        "fx_Queen_BurrowDown fx_Queen_BurrowUp vfx_GoblinShield vfx_sledge_iron_hit/waves vfx_Poison/smoke_world fx_tar_bubbles/bubbles vfx_gdking_stomp " +
        "vfx_troll_rock_destroyed sfx_fader_fissure sfx_fader_firewall_fireburst sfx_fader_fissure_fire fx_Fader_Fissure_Prespawn fx_footstep_stone_land " +
        "sfx_gui_button vfx_HitSparks sfx_hit";

    // Pieces: name, kind, box size and centre (x y z x y z), layer.
    static readonly (string Name, string Kind, string Box, string Layer)[] Pieces =
    {
        ("stone_floor_2x2", "piece", "2 0.5 2 0 -0.25 0", "piece"), ("stone_wall_1x1", "piece", "1 1 0.3 0 0.5 0", "piece"),
        ("wood_door", "piece", "1 2 0.2 0 1 0", "piece"), ("stone_stair", "piece", "2 1.5 2 0 0.75 0", "piece"),
        ("piece_workbench", "station", "1.5 1 1 0 0.5 0", "piece"), ("portal_wood", "portal", "2 3 0.3 0 1.5 0", "piece"),
        ("piece_throne02", "piece", "1 2 1 0 1 0", "piece"), ("piece_chest", "chest piece", "1.2 0.8 0.8 0 0.4 0", "piece"),
        ("TreasureChest_meadows", "chest", "1 0.7 0.6 0 0.35 0", "piece"), ("TreasureChest_plains_stone", "chest", "1 0.7 0.6 0 0.35 0", "piece"),
        ("TreasureChest_morkhalla", "chest", "1 0.7 0.6 0 0.35 0", "piece"), ("CargoCrate", "crate", "1 1 1 0 0.5 0", "piece"),
        ("barrell", "barrel", "0.8 1.1 0.8 0 0.55 0", "piece"), ("Cart", "cart", "1.6 1.2 2.6 0 0.6 0", "vehicle"),
        ("Spawner_Skeleton", "spawner", "", ""),
        ("Morkhalla_Floor", "static", "8 0.5 8 0 -0.25 0", "static_solid"), ("Morkhalla_Wall", "static", "8 4 0.5 0 2 0", "static_solid"),
        ("Morkhalla_Stairs", "static", "8 2 2 0 1 0", "static_solid"), ("Morkhalla_GateDoor", "gate", "4 4 0.4 0 2 0", "static_solid"),
        ("Morkhalla_WoodBoards", "gate", "4 4 0.2 0 2 0", "static_solid"), ("Morkhalla_Block", "static", "2 2 2 0 1 0", "static_solid"),
        ("Morkhalla_BoundingWall", "static", "8 8 0.5 0 4 0", "static_solid"), ("Morkhalla_Chain", "static", "", ""),
        ("Morkhalla_Drawbridge", "static", "4 0.3 8 0 0 0", "static_solid"), ("Morkhalla_MetalBar", "static", "0.2 4 0.2 0 2 0", "static_solid"),
        ("Morkhalla_MetalPillar", "static", "0.5 6 0.5 0 3 0", "static_solid"), ("Morkhalla_StonePillar", "static", "1 6 1 0 3 0", "static_solid"),
        ("Morkhalla_WallChain", "static", "", ""), ("Morkhalla_balcony", "static", "4 0.5 2 0 -0.25 0", "static_solid"),
        ("Morkhalla_bridge", "static", "2 0.5 8 0 -0.25 0", "static_solid"), ("Morkhalla_giant_railing", "static", "8 1 0.3 0 0.5 0", "static_solid"),
        ("rock3_mountain", "rock", "4 3 4 0 1.5 0", "static_solid"), ("Rock_3", "rock", "2 1.5 2 0 0.75 0", "static_solid"),
        ("Rock_4", "rock", "2.5 2 2.5 0 1 0", "static_solid"), ("Rock_7", "rock", "3 2 3 0 1 0", "static_solid"),
        ("rock1_mountain", "rock", "4 3 4 0 1.5 0", "static_solid"), ("rock2_mountain", "rock", "4 3 4 0 1.5 0", "static_solid"),
        ("rock4_coast", "rock", "3 2 3 0 1 0", "static_solid"),
    };

    // Projectiles and areas the attacks throw: name, kind (proj, aoe, spawn), radius or what they spawn.
    static readonly string[] Projectiles =
    {
        "troll_throw_projectile proj", "DvergerStaffFire_fireball_projectile proj", "DvergerStaffFire_clusterbomb_projectile proj",
        "DvergerStaffIce_icebolt_projectile proj", "hatchling_cold_projectile proj", "projectile_meteor proj",
        "DvergerStaffFire_fire_aoe aoe", "DvergerStaffFire_clusterbomb_aoe aoe", "Fader_Fissure_AOE aoe", "Fader_WallOfFire_AOE aoe",
        "spawn_meteors spawn",
    };

    static readonly string[] Rooms = { "morkhalla_entrance02", "morkhalla_floor04", "morkhalla_floor01", "morkhalla_floor02", "morkhalla_floor03", "morkhalla_floor05", "morkhalla_floor06_tall", "morkhalla_endcap02" };

    /// <summary>
    /// Only three environments exist in this stub, while the game defines many more.
    /// </summary>
    static readonly string[] Environments = { "Clear", "Morkhalla", "Caves" };

    // Triggers and bools the Player's animator answers to (the donor rig's attacks).
    static readonly string PlayerTriggers = "battleaxe_attack0 battleaxe_attack1 battleaxe_attack2 swing_sledge atgeir_secondary mace_secondary atgeir_attack0 atgeir_attack1 atgeir_attack2";
}
