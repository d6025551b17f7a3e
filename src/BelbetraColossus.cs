/*
 * Reads a step file of "step", "socket", "beard" and "climb" records and builds the colossus from
 * it. It adds box-collider blocks under a "stones" child, and some of them get a borrowed rock
 * mesh or a plain cube as their look. It also adds a trigger socket, an optional trigger beard and
 * the core component. The parsed socket position, radius and climb points stay in static fields,
 * and the core, socket and beard components read those values later. The heart flag lives in the
 * colossus ZDO: inserting through the socket sends an RPC, and the owner handles it by setting the
 * flag and the global awake key and broadcasting a roar to every peer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    /// <summary>
    /// Dresses the colossus from its step file: collider blocks with rock looks, the heart
    /// socket and the beard climb.
    /// </summary>
    internal static class BelbetraColossus
    {
        /// <summary>
        /// Global key set by the owner when a heart goes in, and removed again by Reset.
        /// </summary>
        internal const string AwakeKey = "belbetra_colossus_awake";
        /// <summary>
        /// ZDO int key on the colossus where any nonzero value means the heart is in place; the
        /// core sets it to 1 and Reset sets it back to 0.
        /// </summary>
        internal static readonly int HeartHash = "belbetra_colossus_heart".GetStableHashCode();

        /// <summary>
        /// Tried in this order; the first prefab found in the scene whose children include a
        /// MeshFilter with a mesh and a MeshRenderer supplies the look of stone steps.
        /// </summary>
        private static readonly string[] RockPrefabs =
        {
            "rock3_mountain", "Rock_3", "rock1_mountain", "Rock_4", "rock2_mountain", "Rock_7"
        };

        /// <summary>
        /// Keeps 1.1 until a socket record overrides it; it sets both the trigger radius and the
        /// size of the heart the core shows.
        /// </summary>
        internal static float SocketRadius = 1.1f;

        /// <summary>
        /// Every call overwrites the static socket and climb values and adds a new set of children,
        /// so calling it twice on one colossus doubles the blocks, socket and beard.
        /// </summary>
        internal static void Dress(ZNetScene scene, GameObject colossus)
        {
            // Key is a step's local position; the value pairs its yaw in degrees with its box
            // size, at the same index as its stepIsStone flag.
            var steps = new List<KeyValuePair<Vector3, KeyValuePair<float, Vector3>>>();
            Vector3 beard = Vector3.zero, beardSize = Vector3.zero;
            var stepIsStone = new List<bool>();
            using (var file = new StreamReader(StoneSoldier.Resource("colossus_steps.txt")))
            {
                string line;
                while ((line = file.ReadLine()) != null)
                {
                    // Splits on spaces only and drops empty tokens; the first token names the
                    // record kind.
                    var f = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length == 0 || f[0].StartsWith("#")) continue;
                    // Every token after the kind must parse as an invariant-culture float, or
                    // Dress throws. A record with too few numbers throws when indexed, and unknown
                    // kinds are parsed and then ignored.
                    var n = f.Skip(1).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                    if (f[0] == "step")
                    {
                        steps.Add(new KeyValuePair<Vector3, KeyValuePair<float, Vector3>>(
                            new Vector3(n[0], n[1], n[2]), new KeyValuePair<float, Vector3>(n[3], new Vector3(n[4], n[5], n[6]))));
                        // The eighth number is optional, and a value above 0.5 makes the step a
                        // stone. For example, "step 0 2 5 90 4 1 3 1" gives position (0,2,5), yaw
                        // 90, size (4,1,3), and a stone.
                        stepIsStone.Add(n.Length > 7 && n[7] > 0.5f);
                    }
                    else if (f[0] == "socket")
                    {
                        // A later socket record replaces an earlier one; the same holds for beard
                        // and climb.
                        SocketPos = new Vector3(n[0], n[1], n[2]);
                        SocketRadius = n[3];
                    }
                    else if (f[0] == "beard")
                    {
                        beard = new Vector3(n[0], n[1], n[2]);
                        // If no beard record appears, beardSize stays zero and no beard is built.
                        beardSize = new Vector3(n[3], n[4], n[5]);
                    }
                    else if (f[0] == "climb")
                    {
                        ClimbFoot = new Vector3(n[0], n[1], n[2]);
                        ClimbX = n[3];
                        ClimbZ = n[4];
                        // ClimbX and ClimbZ fix the vertical climb column; ClimbFoot and ClimbTop
                        // are where the player steps on and off.
                        ClimbTop = new Vector3(n[5], n[6], n[7]);
                    }
                }
            }

            // A real boulder's mesh to dress the steps with, first one that actually is there.
            Mesh rockMesh = null;
            Material[] rockMaterials = null;
            foreach (var name in RockPrefabs)
            {
                var rock = scene.GetPrefab(name);
                // Searches inactive children too; a missing prefab or one with no suitable filter
                // moves on to the next name.
                var filter = rock != null ? rock.GetComponentsInChildren<MeshFilter>(true)
                    .FirstOrDefault(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null) : null;
                if (filter == null) continue;
                rockMesh = filter.sharedMesh;
                rockMaterials = filter.GetComponent<MeshRenderer>().sharedMaterials;
                break;
            }
            // Any renderer on the colossus lends its material to the plain cube looks used when no
            // rock mesh was found.
            var any = colossus.GetComponentInChildren<MeshRenderer>(true);
            // NameToLayer gives -1 for an unknown layer, in which case the blocks keep their
            // default layer.
            int solid = LayerMask.NameToLayer("static_solid");
            var stoneRoot = new GameObject("stones");
            stoneRoot.transform.SetParent(colossus.transform, false);
            // Fixed seed, so the random rock flips come out the same on every Dress.
            var rnd = new System.Random(7);
            // made indexes stepIsStone and numbers the blocks; stones only feeds the log line.
            int made = 0, stones = 0;
            foreach (var step in steps)
            {
                // stepIsStone is filled alongside steps, so the same index pairs a step with its flag.
                var isStone = stepIsStone[made++];
                var block = new GameObject("stone " + (made - 1));
                block.transform.SetParent(stoneRoot.transform, false);
                block.transform.localPosition = step.Key;
                // Only yaw is applied; the blocks stay level.
                block.transform.localRotation = Quaternion.Euler(0, step.Value.Key, 0);
                if (solid >= 0) block.layer = solid;
                Vector3 size = step.Value.Value;
                // Every step gets a collider to stand on, but only stones get a visible look, so
                // the other steps are invisible.
                block.AddComponent<BoxCollider>().size = size;
                if (isStone)
                {
                    stones++;
                    var look = new GameObject("look");
                    look.transform.SetParent(block.transform, false);
                    if (rockMesh != null)
                    {
                        // The rock's bounds scaled to the block, sunk a little into it.
                        var bounds = rockMesh.bounds;
                        // X and z are 8% wider than the block and y is 1.5 times its height. For
                        // example, a 4×1×3 block and rock bounds of 2×2×2 give fit (2.16, 0.75,
                        // 1.62).
                        Vector3 fit = new Vector3(size.x * 1.08f / bounds.size.x, size.y * 1.5f / bounds.size.y, size.z * 1.08f / bounds.size.z);
                        // rnd.Next(2) is 0 or 1, so the rock faces either way, 0 or 180 degrees.
                        look.transform.localRotation = Quaternion.Euler(0, rnd.Next(2) * 180f, 0);
                        look.transform.localScale = fit;
                        // Moves the scaled, rotated mesh centre onto the block centre, then lowers
                        // it by 26% of the block height. The rock spans 1.5 block heights, so its
                        // top lands at 0.75−0.26 = 0.49 of the height, just under the block's top
                        // at 0.5.
                        look.transform.localPosition = -(look.transform.localRotation * Vector3.Scale(bounds.center, fit)) + Vector3.down * size.y * 0.26f;
                        look.AddComponent<MeshFilter>().sharedMesh = rockMesh;
                        look.AddComponent<MeshRenderer>().sharedMaterials = rockMaterials;
                    }
                    else
                    {
                        // The built-in cube is one unit wide, so scaling it by size matches the
                        // collider exactly.
                        look.transform.localScale = size;
                        look.AddComponent<MeshFilter>().sharedMesh = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
                        look.AddComponent<MeshRenderer>().sharedMaterial = any != null ? any.sharedMaterial : null;
                    }
                }
            }

            // The socket the emberheart fits into.
            var chest = new GameObject("heart socket");
            chest.transform.SetParent(colossus.transform, false);
            chest.transform.localPosition = SocketPos;
            var collider = chest.AddComponent<SphereCollider>();
            // Being a trigger, the socket doesn't block movement but can still be hovered and
            // used.
            collider.isTrigger = true;
            collider.radius = SocketRadius;
            chest.AddComponent<BelbetraColossusSocket>();

            // The beard, climbed to get up and down the colossus.
            if (beardSize != Vector3.zero)
            {
                var beardRoot = new GameObject("beard");
                beardRoot.transform.SetParent(colossus.transform, false);
                beardRoot.transform.localPosition = beard;
                var box = beardRoot.AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.size = beardSize;
                // The climb component uses its parent, the colossus, as the frame for the static
                // climb points.
                beardRoot.AddComponent<BelbetraBeardClimb>();
            }
            // The core looks for the colossus' ZNetView in Awake and registers its RPCs there.
            colossus.AddComponent<BelbetraColossusCore>();
            BelbetraPlugin.Log.LogInfo("BELBETRA colossus: " + steps.Count + " steps to climb (" + stones + " of them stones)"
                + (rockMesh == null ? " (no rock mesh found, plain blocks)" : "") + ", heart socket at " + SocketPos.ToString("F1"));
        }

        /// <summary>
        /// Clears the awake key and the heart of every colossus; returns how many were cleared.
        /// </summary>
        internal static int Reset()
        {
            // Also removes the awake key when no colossus holds a heart.
            ZoneSystem.instance.RemoveGlobalKey(AwakeKey);
            int pulled = 0;
            // ToList takes a snapshot before any ZDO changes, and only ZDOs with a nonzero heart
            // value are counted.
            foreach (var zdo in BelbetraHeartChamber.AllZdos().Where(z => z.GetInt(HeartHash, 0) != 0).ToList())
            {
                // Each core's Update sees the flag drop and destroys its heart visual.
                zdo.Set(HeartHash, 0);
                pulled++;
            }
            return pulled;
        }

        /// <summary>
        /// Socket position in colossus-local space, used for the trigger, the heart visual and the
        /// roar's chest effect.
        /// </summary>
        internal static Vector3 SocketPos;
        internal static Vector3 ClimbFoot, ClimbTop;
        /// <summary>
        /// Local x and z of the vertical climb column.
        /// </summary>
        internal static float ClimbX, ClimbZ;
    }

    /// <summary>
    /// Keeps whether the colossus holds its heart, shows the heart pulsing in the chest, and
    /// sets the awake key with a roar when it is inserted.
    /// </summary>
    public sealed class BelbetraColossusCore : MonoBehaviour
    {
        private ZNetView nview;
        private GameObject heart;
        /// <summary>
        /// Base scale of the heart visual, which the pulse multiplies.
        /// </summary>
        private Vector3 heartScale;
        /// <summary>
        /// Starts at -1 so the first valid Update always calls Show.
        /// </summary>
        private int shown = -1;

        internal bool HasHeart => nview != null && nview.IsValid() && nview.GetZDO().GetInt(BelbetraColossus.HeartHash, 0) != 0;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            // With no ZDO, no RPCs are registered, and Insert would do nothing.
            if (nview == null || nview.GetZDO() == null) return;
            nview.Register("BELBETRA_ColossusHeart", new Action<long>(RPC_Heart));
            nview.Register("BELBETRA_ColossusRoar", new Action<long>(RPC_Roar));
        }

        /// <summary>
        /// Anyone may call this, but only the owner acts on it in RPC_Heart.
        /// </summary>
        internal void Insert() => nview.InvokeRPC("BELBETRA_ColossusHeart");

        private void RPC_Heart(long sender)
        {
            // Non-owners return here, as does a repeat insert, so the flag, key and roar happen
            // once.
            if (!nview.IsOwner() || HasHeart) return;
            nview.GetZDO().Set(BelbetraColossus.HeartHash, 1);
            ZoneSystem.instance.SetGlobalKey(BelbetraColossus.AwakeKey);
            // Sent to everybody, so each peer plays the effects and camera shake itself.
            nview.InvokeRPC(ZNetView.Everybody, "BELBETRA_ColossusRoar");
        }

        private void RPC_Roar(long sender)
        {
            bool play = nview.IsOwner();
            Vector3 chest = transform.TransformPoint(BelbetraColossus.SocketPos);
            // The roar sounds play 25 units above the colossus origin.
            Vector3 throat = transform.position + Vector3.up * 25f;
            BelbetraHeartChamber.Fx("vfx_spawn", chest, play, 2f);
            BelbetraHeartChamber.Fx("sfx_stonegolem_alerted", throat, play, 1f);
            BelbetraHeartChamber.Fx("sfx_gameltroll_idle", throat, play, 1f);
            BelbetraHeartChamber.Fx("sfx_fader_charredsummon_roar", throat, play, 1f);
            if (GameCamera.instance != null) GameCamera.instance.AddShake(chest, 80f, 3f);
        }

        /// <summary>
        /// Polls the ZDO flag each frame and only rebuilds the visual when the flag changes, so a
        /// flag set or cleared by any peer shows up.
        /// </summary>
        private void Update()
        {
            if (nview == null || !nview.IsValid()) return;
            int has = HasHeart ? 1 : 0;
            if (has != shown)
            {
                shown = has;
                Show(has == 1);
            }
            if (heart != null)
            {
                // Sine clipped at zero and raised to the 8th power gives a short beat of up to 6%
                // growth, once per 2π/3.1 ≈ 2.03 s.
                float pulse = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Time.time * 3.1f)), 8f) * 0.06f;
                heart.transform.localScale = heartScale * (1f + pulse);
            }
        }

        /// <summary>
        /// Builds the glowing heart in the chest from the emberheart prefab's mesh, or removes it.
        /// </summary>
        private void Show(bool on)
        {
            if (!on)
            {
                if (heart != null) UnityEngine.Object.Destroy(heart);
                heart = null;
                return;
            }
            if (heart != null) return;
            var prefab = ZNetScene.instance.GetPrefab("BELBETRA_Emberheart");
            var attach = prefab != null ? prefab.transform.Find("attach") : null;
            var source = attach != null ? attach.GetComponent<MeshFilter>() : null;
            // Without the prefab or its attach mesh, nothing is shown; shown is already updated,
            // so this isn't retried until the flag changes again.
            if (source == null) return;
            heart = new GameObject("BELBETRA stone heart");
            heart.transform.SetParent(transform, false);
            Bounds bounds = source.sharedMesh.bounds;
            float longest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // Scales the mesh's longest side to 1.9 socket radii. For example, radius 1.1 and a
            // longest side of 0.5 give a scale of 4.18; the 0.01 floor prevents division by zero.
            heartScale = Vector3.one * (BelbetraColossus.SocketRadius * 1.9f / Mathf.Max(longest, 0.01f));
            heart.transform.localScale = heartScale;
            heart.transform.localRotation = Quaternion.Euler(0, 180f, 0);
            // Offsets by the rotated, scaled bounds centre so the mesh's centre sits on the
            // socket.
            heart.transform.localPosition = BelbetraColossus.SocketPos - heart.transform.localRotation * Vector3.Scale(bounds.center, heartScale);
            var look = new GameObject("look");
            look.transform.SetParent(heart.transform, false);
            look.transform.localPosition = Vector3.zero;
            look.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
            look.AddComponent<MeshRenderer>().sharedMaterial = attach.GetComponent<MeshRenderer>().sharedMaterial;
            var lightObj = new GameObject("glow");
            lightObj.transform.SetParent(transform, false);
            lightObj.transform.localPosition = BelbetraColossus.SocketPos + Vector3.forward * 2f;
            // Placed in colossus space two units forward of the socket, then reparented keeping
            // its world position, so it follows the heart and is destroyed with it.
            lightObj.transform.SetParent(heart.transform, true);
            var light = lightObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.38f, 0.12f);
            light.range = 9f;
            light.intensity = 1.6f;
        }
    }

    /// <summary>
    /// The hollow in the colossus' chest; inserting an emberheart gives the colossus its heart.
    /// </summary>
    public sealed class BelbetraColossusSocket : MonoBehaviour, Hoverable, Interactable
    {
        private BelbetraColossusCore core;
        private void Awake() => core = GetComponentInParent<BelbetraColossusCore>();

        public string GetHoverName() => "The Colossus' empty chest";
        public float GetHoverOffset() => 2.5f;

        public string GetHoverText()
        {
            // Without a core, only the name is shown.
            if (core == null) return GetHoverName();
            return core.HasHeart
                ? "Heart of the Colossus\n<color=#9a9a9a>It beats in the stone chest.</color>"
                : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Insert: Emberheart");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing, and a colossus that already has its heart refuses
            // another.
            if (hold || core == null || user == null || core.HasHeart) return false;
            // Takes the first inventory item whose drop prefab is the emberheart.
            var heart = user.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "BELBETRA_Emberheart");
            if (heart == null)
            {
                user.Message(MessageHud.MessageType.Center, "A heart-shaped hollow gapes in the Colossus' chest.");
                return false;
            }
            return Insert(user, heart);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (core == null || item == null || core.HasHeart) return false;
            // A wrong item returns true after the message, so the use counts as handled.
            if (item.m_dropPrefab == null || item.m_dropPrefab.name != "BELBETRA_Emberheart")
            {
                user.Message(MessageHud.MessageType.Center, "That does not fit.");
                return true;
            }
            return Insert(user, item);
        }

        private bool Insert(Humanoid user, ItemDrop.ItemData item)
        {
            // The item is removed locally before the RPC; if removal fails, nothing is sent.
            if (!user.GetInventory().RemoveOneItem(item)) return false;
            user.Message(MessageHud.MessageType.Center, "The heart sinks into the stone chest...");
            core.Insert();
            return true;
        }
    }

    /// <summary>
    /// Moves the local player up or down the colossus along the climb column at the beard.
    /// </summary>
    public sealed class BelbetraBeardClimb : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Units per second along each leg of the climb path.
        /// </summary>
        private const float Speed = 3.2f;
        /// <summary>
        /// Set to the player's current height on every step, so the tracked highest air altitude
        /// never exceeds where the player is.
        /// </summary>
        private static readonly System.Reflection.FieldInfo AirAltitude = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
        /// <summary>
        /// Blocks a second climb on this beard while one is running.
        /// </summary>
        private bool climbing;

        public string GetHoverName() => "Beard of the Colossus";
        public float GetHoverOffset() => 1.5f;

        /// <summary>
        /// Compares the player's height in colossus space with the midpoint of foot and top; with
        /// foot y 0 and top y 40, anything above 20 counts as above.
        /// </summary>
        private bool Above(Player player) =>
            transform.parent.InverseTransformPoint(player.transform.position).y > (BelbetraColossus.ClimbFoot.y + BelbetraColossus.ClimbTop.y) * 0.5f;

        public string GetHoverText()
        {
            var player = Player.m_localPlayer;
            if (player == null || climbing) return GetHoverName();
            return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (Above(player) ? "Climb down" : "Climb up"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var player = user as Player;
            if (hold || climbing || player == null || player != Player.m_localPlayer) return false;
            bool down = Above(player);
            var parent = transform.parent;
            Vector3 position = player.transform.position;
            Vector3 foot = parent.TransformPoint(BelbetraColossus.ClimbFoot);
            Vector3 top = parent.TransformPoint(BelbetraColossus.ClimbTop);
            // The player must be within 6 units of the end they start from: the top when going
            // down, the foot when going up.
            if (Vector3.Distance(position, down ? top : foot) > 6f)
            {
                user.Message(MessageHud.MessageType.Center, "Too far to reach the beard.");
                return false;
            }
            // Column points 0.4 above the foot and 0.3 above the top, at ClimbX and ClimbZ.
            Vector3 low = parent.TransformPoint(new Vector3(BelbetraColossus.ClimbX, BelbetraColossus.ClimbFoot.y + 0.4f, BelbetraColossus.ClimbZ));
            Vector3 high = parent.TransformPoint(new Vector3(BelbetraColossus.ClimbX, BelbetraColossus.ClimbTop.y + 0.3f, BelbetraColossus.ClimbZ));
            // Path runs from where the player stands onto the column, along it, then off to the
            // far end 0.15 above it.
            var way = down
                ? new[] { position, high, low, foot + Vector3.up * 0.15f }
                : new[] { position, low, high, top + Vector3.up * 0.15f };
            StartCoroutine(Climb(player, way));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        private System.Collections.IEnumerator Climb(Player player, Vector3[] way)
        {
            climbing = true;
            var body = player.GetComponent<Rigidbody>();
            // Each leg runs from way[leg-1] to way[leg], and the climb stops early if the player
            // is gone or dead.
            for (int leg = 1; leg < way.Length && player != null && !player.IsDead(); leg++)
            {
                float length = Vector3.Distance(way[leg - 1], way[leg]);
                float done = 0f;
                while (done < length && player != null && !player.IsDead())
                {
                    // Advances one physics step at a time; at 3.2 and a 0.02 s step that is 0.064
                    // units, so a 40-unit leg takes 625 steps, about 12.5 s.
                    done += Speed * Time.fixedDeltaTime;
                    Vector3 at = Vector3.Lerp(way[leg - 1], way[leg], Mathf.Clamp01(done / Mathf.Max(length, 0.01f)));
                    // Body and transform are both set, and velocity zeroed, so physics doesn't
                    // pull the player off the path.
                    body.position = at;
                    player.transform.position = at;
                    body.linearVelocity = Vector3.zero;
                    AirAltitude.SetValue(player, at.y);
                    // Turns the player horizontally toward the colossus origin, skipped when
                    // almost directly above it.
                    Vector3 faceAt = transform.parent.position - at;
                    faceAt.y = 0f;
                    if (faceAt.sqrMagnitude > 0.01f) player.transform.rotation = Quaternion.LookRotation(faceAt);
                    yield return new WaitForFixedUpdate();
                }
            }
            if (player != null)
            {
                // Clears leftover velocity and air altitude where the climb ended.
                body.linearVelocity = Vector3.zero;
                AirAltitude.SetValue(player, player.transform.position.y);
            }
            climbing = false;
        }
    }
}
