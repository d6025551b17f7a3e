using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

// Cwanytyp's rumours: asked, she marks a rumour on the player's map - a circle the size of a
// configured radius, roughly where some treasure chest or cargo is. Up to a configurable number
// of them at a time, kept per player on the character.
internal static class BelbetraRumors
{
	// One mark: the chest, and the circle painted around it - not centred on it, a little way
	// off, so the finder still has something to look for. Kind: 0 chest, 1 cargo,
	// 2/3/4 a cult/reliquary/ancient chest.
	private sealed class Rumor
	{
		public Vector3 Centre;
		public Vector3 Chest;
		public int Kind;
		public Minimap.PinData? Pin;
		public Minimap.PinData? Label;
		public int Misses;
	}

	private static BepInEx.Configuration.ConfigEntry<float> radius = null!;
	private static BepInEx.Configuration.ConfigEntry<int> most = null!;
	private static readonly List<Rumor> rumors = new();
	private static readonly HashSet<ZDOID> told = new();

	internal static void Init(ConfigFile config)
	{
		radius = config.Bind("Cwanytyp", "RumorRadius", 100f,
			"Radius [m] of the area Cwanytyp marks on the map; the chest or cargo is somewhere inside.");
		most = config.Bind("Cwanytyp", "RumorsAtOnce", 3,
			"How many marked areas a player can have at a time.");
	}

	// Kept per world on the character.
	private static string StoreKey => "belbetra.rumors." + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);

	private static void Save(Player player)
	{
		// The kind is stored too, so the label survives a reload.
		player.m_customData[StoreKey] = string.Join(";", rumors.Select(r => string.Join(",",
			new[] { r.Centre.x, r.Centre.z, r.Chest.x, r.Chest.y, r.Chest.z, r.Kind }
				.Select(v => v.ToString("0.0", CultureInfo.InvariantCulture)))));
	}

	private static void Load(Player player)
	{
		rumors.Clear();

		if (!player.m_customData.TryGetValue(StoreKey, out string? raw))
		{
			return;
		}

		foreach (string one in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
		{
			// A part that does not parse becomes 0 rather than failing the whole entry.
			float[] v = one.Split(',').Select(p => { float.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out float f); return f; }).ToArray();
			// Entries with any other number of fields are skipped silently.
			if (v.Length is 5 or 6)
			{
				float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
				// Six floats carry the kind; with five it is only guessed from the height
				// (at the water level cargo 1, else chest 0).
				int kind = v.Length == 6 ? (int)v[5] : (Mathf.Abs(v[3] - water) < 3f ? 1 : 0);
				// The centre is kept on the ground plane; only x and z are stored for it.
				rumors.Add(new Rumor { Centre = new Vector3(v[0], 0f, v[1]), Chest = new Vector3(v[2], v[3], v[4]), Kind = kind });
			}
		}
	}

	// Ask: every second ask by this player in this world is for cargo rather than a chest.
	internal static bool Ask(Player player)
	{
		// Refused while the player already has the most marks allowed, or with no RPC channel.
		// Then the count is not advanced.
		if (ZRoutedRpc.instance == null || rumors.Count >= most.Value)
		{
			return false;
		}

		string countKey = CountKey;
		int count = player.m_customData.TryGetValue(countKey, out string? raw)
			&& int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int counted) ? counted : 0;
		// The count before this ask decides: asks 1, 3, 5 are for chests and 2, 4, 6 for cargo.
		bool cargo = count % 2 == 1;
		player.m_customData[countKey] = (count + 1).ToString(CultureInfo.InvariantCulture);

		ZRoutedRpc.instance.InvokeRoutedRPC("BELBETRA_RumorKind", new object[] { player.transform.position, cargo ? 1 : 0 });
		return true;
	}

	private static string CountKey => "belbetra.rumorcount." + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);

	// Server: the nearest treasure not yet told about, and whether the tell is for cargo.
	// Reply: where, or nothing if there is none left to be found.
	private static void OnAsk(long sender, Vector3 from) => Answer(sender, from, false);

	private static void OnAskKind(long sender, Vector3 from, int kind) => Answer(sender, from, kind == 1);

	private static void Answer(long sender, Vector3 from, bool cargo)
	{
		if (ZNet.instance == null || !ZNet.instance.IsServer())
		{
			return;
		}

		// Cargo is asked for while fewer than three have been found; where there is none left,
		// a chest is looked for instead.
		cargo = cargo || BelbetraKeyClock.Found < 3;
		ZDO? chest = Nearest(from, cargo);
		if (chest == null && cargo)
		{
			chest = Nearest(from, false);
		}

		if (chest != null)
		{
			// The chest is remembered as told for the rest of the session, so no two asks get the
			// same one, even from different players.
			told.Add(chest.m_uid);
		}

		// Position, then the chest's kind.
		ZRoutedRpc.instance.InvokeRoutedRPC(sender, "BELBETRA_RumorReplyKind",
			new object[] { chest != null ? chest.GetPosition() : Vector3.zero, chest != null ? ChestKind(chest.GetPrefab()) : 0 });
	}

	// 0 chest, 1 cargo, 2/3/4 a cult/reliquary/ancient chest.
	private static int ChestKind(int prefab)
	{
		if (BelbetraTreasure.IsCargo(prefab))
		{
			return 1;
		}

		string[] order = { "cult", "reliquary", "ancient" };
		for (int i = 0; i < order.Length; i++)
		{
			// First throws if a listed id is missing from BelbetraTreasure.Kinds.
			if (BelbetraTreasure.Kinds.First(k => k.Id == order[i]).Prefab.GetStableHashCode() == prefab)
			{
				return 2 + i;
			}
		}

		return 0;
	}

	// Server only: the nearest treasure not yet rolled nor told about.
	private static ZDO? Nearest(Vector3 from, bool cargoOnly)
	{
		ZDO? best = null;
		float bestDistance = float.MaxValue;
		foreach (ZDO zdo in BelbetraHeartChamber.AllZdos())
		{
			int prefab = zdo.GetPrefab();
			bool cargo = BelbetraTreasure.IsCargo(prefab);
			// With a chest search, cargo and the plain wood chests (kind 0) are skipped, so only
			// the kinds 2 to 4 that the marks and their labels know are told.
			if (cargoOnly ? !cargo : (cargo || ChestKind(prefab) < 2))
			{
				continue;
			}

			if (zdo.GetInt("belbetra_treasure", 0) != 1 || zdo.GetBool("belbetra_t_keyroll", false)
				|| told.Contains(zdo.m_uid) || zdo.GetPosition().y > 3000f)
			{
				continue;
			}

			float distance = Utils.DistanceXZ(zdo.GetPosition(), from);
			if (distance < bestDistance)
			{
				bestDistance = distance;
				best = zdo;
			}
		}

		return best;
	}

	// Client: the mark - a circle on the map and a note of where.
	private static void OnReply(long sender, Vector3 chest)
	{
		float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
		OnReplyKind(sender, chest, Mathf.Abs(chest.y - water) < 3f ? 1 : 0);
	}

	private static void OnReplyKind(long sender, Vector3 chest, int kind)
	{
		Player? player = Player.m_localPlayer;
		if (player == null)
		{
			return;
		}

		if (chest == Vector3.zero)
		{
			player.Message(MessageHud.MessageType.Center, "Cwanytyp has heard of nothing new.");
			return;
		}

		// The circle's centre is moved off the chest by up to 60% of the radius, so the chest is
		// always inside the circle. With 100 m it is at most 60 m off.
		Vector2 drift = UnityEngine.Random.insideUnitCircle * radius.Value * 0.6f;
		rumors.Add(new Rumor { Centre = new Vector3(chest.x + drift.x, 0f, chest.z + drift.y), Chest = chest, Kind = kind });
		Save(player);
		pinsOn = null; // next tick paints them
		player.Message(MessageHud.MessageType.Center, "Cwanytyp marked something on your map");
	}

	// Each tick: paint the marks on the client's map, drop one only when the chest is no longer
	// there.
	private static Minimap? pinsOn;
	private static float next;
	private static ZRoutedRpc? registered;

	private static Player? loadedFor;

	internal static void Tick()
	{
		// Registration is redone for each new RPC instance, i.e. each session. The told set is
		// cleared with it.
		if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != registered)
		{
			registered = ZRoutedRpc.instance;
			told.Clear();
			// The plain variants without a kind are still registered beside the Kind ones.
			registered.Register<Vector3>("BELBETRA_Rumor", OnAsk);
			registered.Register<Vector3, int>("BELBETRA_RumorKind", OnAskKind);
			registered.Register<Vector3>("BELBETRA_RumorReply", OnReply);
			registered.Register<Vector3, int>("BELBETRA_RumorReplyKind", OnReplyKind);
		}

		if (Time.time < next)
		{
			return;
		}

		next = Time.time + 2f;

		Player? myPlayer = Player.m_localPlayer;
		if (myPlayer == null || ZNet.instance == null)
		{
			// Clearing this makes the next player object reload its world's marks.
			loadedFor = null; // left the world: the next one's marks are not this one's
			return;
		}

		try
		{
			if (myPlayer != loadedFor)
			{
				loadedFor = myPlayer;
				Load(myPlayer);
				pinsOn = null;
			}

			if (Minimap.instance != null && Minimap.instance != pinsOn)
			{
				pinsOn = Minimap.instance;
				foreach (Rumor rumor in rumors)
				{
					DropPins(rumor);
					rumor.Pin = Minimap.instance.AddPin(rumor.Centre, Minimap.PinType.EventArea, "", false, false);
					rumor.Pin.m_worldSize = radius.Value * 2f;
					rumor.Label = Minimap.instance.AddPin(rumor.Centre, Minimap.PinType.RandomEvent, LabelOf(rumor.Kind), false, false);
					rumor.Label.m_animate = true;
					rumor.Label.m_doubleSize = true;
				}
			}

			// A mark is only checked while the player is within 45 m of its chest and the zone
			// is loaded; three checks in a row without the chest drop it.
			foreach (Rumor rumor in rumors.ToList())
			{
				if (Utils.DistanceXZ(myPlayer.transform.position, rumor.Chest) > 45f || !ZoneSystem.instance.IsZoneLoaded(rumor.Chest))
				{
					// A zone that is far away or not loaded resets the count; only consecutive
					// close checks can remove a mark.
					rumor.Misses = 0;
					continue;
				}

				bool found = false;
				foreach (BelbetraTreasureChest treasure in UnityEngine.Object.FindObjectsByType<BelbetraTreasureChest>(FindObjectsSortMode.None))
				{
					if (treasure.Kind != "ancient" && treasure.Kind != "cult" && treasure.Kind != "reliquary" && treasure.Kind != "cargo")
					{
						continue;
					}

					// Cargo drifts on water, so it is matched within 90 m; buried chests only
					// within 6 m.
					if (Utils.DistanceXZ(treasure.transform.position, rumor.Chest) >= (treasure.Kind == "cargo" ? 90f : 6f))
					{
						continue;
					}

					ZNetView? view = treasure.GetComponent<ZNetView>();
					Container? container = treasure.GetComponent<Container>();
					if (view == null || !view.IsValid())
					{
						continue;
					}

					Inventory? inventory = container != null ? container.GetInventory() : null;
					// A chest counts as still there until it has been rolled and emptied.
					if (!view.GetZDO().GetBool("belbetra_t_keyroll", false) || inventory == null || inventory.NrOfItems() > 0)
					{
						found = true;
						break;
					}
				}

				// Cargo may be unloaded from the scene; the ZDOs near the spot are checked as
				// well.
				if (!found && rumor.Kind == 1 && CargoPending(rumor.Chest))
				{
					found = true;
				}

				if (found)
				{
					rumor.Misses = 0;
				}
				else if (++rumor.Misses >= 3)
				{
					DropPins(rumor);
					rumors.Remove(rumor);
					Save(myPlayer);
				}
			}
		}
		catch (Exception exception)
		{
			BelbetraPlugin.Log.LogError("BELBETRA rumours failed: " + exception);
			// After an error the tick waits 30 seconds, not 2, so the log is not flooded.
			next = Time.time + 30f;
		}
	}

	// Whether cargo near the spot is still unrolled or still holds items.
	private static bool CargoPending(Vector3 around)
	{
		ZDOMan man = ZDOMan.instance;
		if (man == null)
		{
			return false;
		}

		List<ZDO> found = new();
		man.FindSectorObjects(ZoneSystem.GetZone(around), new SimulationDistance(1, 0, true), found, null);
		foreach (ZDO zdo in found)
		{
			if (!zdo.IsValid() || !BelbetraTreasure.IsCargo(zdo.GetPrefab()) || Utils.DistanceXZ(zdo.GetPosition(), around) > 150f)
			{
				continue;
			}

			// Any saved item data counts as non-empty.
			if (!zdo.GetBool("belbetra_t_keyroll", false) || !string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_items, "")))
			{
				return true;
			}
		}

		return false;
	}

	private static string LabelOf(int kind)
	{
		switch (kind)
		{
			case 1:
				return "Rumour: a rare crate or barrel floating on the water";
			case 2:
				return "Rumour: a hoard hidden by the cult, buried underground";
			case 3:
				return "Rumour: a forgotten relic, buried underground";
			default:
				return "Rumour: a rare treasure of the ancients, buried deep";
		}
	}

	private static void DropPins(Rumor rumor)
	{
		if (Minimap.instance != null)
		{
			if (rumor.Pin != null)
			{
				Minimap.instance.RemovePin(rumor.Pin);
			}

			if (rumor.Label != null)
			{
				Minimap.instance.RemovePin(rumor.Label);
			}
		}

		rumor.Pin = null;
		rumor.Label = null;
	}

	// How many marks are out already, for the report line.
	internal static string Report()
	{
		return "Marked areas on your map: " + rumors.Count + "/" + most.Value + ".";
	}

	// Drops every mark and forgets it.
	internal static void Forget(Player player)
	{
		foreach (Rumor rumor in rumors)
		{
			DropPins(rumor);
		}

		rumors.Clear();
		Save(player);
	}
}
