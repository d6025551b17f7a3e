/*
 * Runs a standing portal piece whose name and destination are kept in its networked ZDO. A trigger
 * under the piece hands the local player to Enter. Enter checks a cooldown and the world's portal
 * restrictions, then teleports to a position, yaw and exit distance read from that same ZDO. Each
 * frame, Update reads whether a destination is set and fades a level value toward 1 or 0. That
 * level drives the membrane, the rune glow, the lamp, two counter-turning UV layers and their
 * alpha. A rising edge plays the wood portal's connected effect once, a falling edge removes the
 * near effect, renaming goes through a routed RPC, and choosing a destination opens a separate
 * window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    // The portal's trigger: the local player walking into it is sent through
    // the Heart Portal it belongs to.
    public sealed class BelbetraHeartPortalDoor : MonoBehaviour
    {
        private void OnTriggerEnter(Collider other)
        {
            // GetComponentInParent finds the Player even when the touching collider sits on a
            // child of the character; only the local player is sent, so each client moves its own
            // character.
            Player player = other.GetComponentInParent<Player>();
            if (player == null || player != Player.m_localPlayer) return;
            // The door sits below the piece in the hierarchy; without a piece above it the trigger
            // does nothing.
            BelbetraHeartPortalPiece piece = this.GetComponentInParent<BelbetraHeartPortalPiece>();
            if (piece != null) piece.Enter(player);
        }
    }

    // The Heart Portal: a standing portal with a name and a destination kept
    // in its ZDO. Its sheet swirls and glows only while it points somewhere.
    public sealed class BelbetraHeartPortalPiece : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        /// <summary>
        /// Base rune tint, scaled each frame by pulse and level.
        /// </summary>
        private static readonly Color Blue = new Color(0.35f, 0.75f, 1f);

        public MeshRenderer Runes;
        public GameObject Membrane;
        public Transform LayerA, LayerB;
        public Light Lamp;

        // The near effect: the game's portal effect, shown while the local
        // player stands close to a pointed portal.
        private const float NearRange = 5f;
        /// <summary>
        /// Local scale of the copied effect under the membrane.
        /// </summary>
        private const float NearScale = 1.5f;
        /// <summary>
        /// Multiplies the suck particles' emission rate: a rate of 10 becomes 40, and any rate
        /// below 1 counts as 1, giving 4.
        /// </summary>
        private const float SparkFactor = 4f;

        private ZNetView view;
        private Material runes;
        /// <summary>
        /// Fade value from 0 to 1, moved at 1.2 per second, so a full fade takes about 0.83
        /// seconds.
        /// </summary>
        private float level;
        /// <summary>
        /// Random offset from 0 to 10 added to time, so portals built side by side pulse out of
        /// step.
        /// </summary>
        private float seed;
        /// <summary>
        /// Time before which Enter ignores the trigger.
        /// </summary>
        private float nextEnter;
        private Mesh meshA, meshB;
        /// <summary>
        /// Original UVs; Turn always rotates from these rather than from the last frame's result.
        /// </summary>
        private Vector2[] baseA, baseB;
        private float angleA, angleB;
        private GameObject swirl;
        /// <summary>
        /// seen makes the first Update adopt the current state as wasOn, so a portal that loads
        /// already pointed plays no connected effect.
        /// </summary>
        private bool wasOn, seen;
        private GameObject near; // the near effect, built once
        private EffectFade nearFade;
        /// <summary>
        /// Near checks run at most every 0.4 seconds and wait 30 seconds after a failure.
        /// </summary>
        private float nextNear;
        /// <summary>
        /// Last state passed to EffectFade, so SetActive is called only when it changes.
        /// </summary>
        private bool nearOn;

        private void Awake()
        {
            if (LayerA != null)
            {
                MeshFilter filter = LayerA.GetComponent<MeshFilter>();
                // Turning writes UVs into this copy, so other portals using the same mesh asset
                // stay still.
                meshA = filter.mesh; // an instance per portal
                baseA = meshA.uv;
            }
            if (LayerB != null)
            {
                MeshFilter filter = LayerB.GetComponent<MeshFilter>();
                meshB = filter.mesh;
                baseB = meshB.uv;
            }
            view = this.GetComponent<ZNetView>();
            seed = UnityEngine.Random.value * 10f;
            // The material is taken per renderer as well, so emission changes stay on this portal.
            if (Runes != null) runes = Runes.material;
        }

        private ZDO Zdo
        {
            // Every getter below falls back to None or an empty string while this is null.
            get { return (view != null && view.IsValid()) ? view.GetZDO() : null; }
        }

        internal ZDOID Id
        {
            get { ZDO z = Zdo; return z == null ? ZDOID.None : z.m_uid; }
        }

        internal string PortalName
        {
            get { ZDO z = Zdo; return z == null ? "" : z.GetString("belbetra_hp_name", ""); }
        }

        internal ZDOID Target
        {
            get { ZDO z = Zdo; return z == null ? ZDOID.None : z.GetZDOID("belbetra_hp_target"); }
        }

        internal string TargetName
        {
            get { ZDO z = Zdo; return z == null ? "" : z.GetString("belbetra_hp_tname", ""); }
        }

        private void Update()
        {
            // The portal counts as pointed whenever a destination id is stored.
            bool on = !Target.IsNone();
            if (!seen)
            {
                seen = true;
                wasOn = on;
            }
            // A rising edge plays the connected effect once.
            if (on && !wasOn) Connected();
            else if (!on && wasOn && swirl != null)
            {
                UnityEngine.Object.Destroy(swirl);
                swirl = null;
            }
            wasOn = on;
            // Dropping the near effect here means the next destination rebuilds it through
            // MakeNear.
            if (!on && near != null)
            {
                UnityEngine.Object.Destroy(near); // the near effect goes with the destination
                near = null;
                nearFade = null;
                nearOn = false;
            }

            // At 60 frames a second each step is 0.02.
            level = Mathf.MoveTowards(level, on ? 1f : 0f, Time.deltaTime * 1.2f);
            // The membrane is toggled only when its state differs, and is hidden once level is at
            // or below 0.01.
            if (Membrane != null && Membrane.activeSelf != level > 0.01f)
                Membrane.SetActive(level > 0.01f);
            // Once faded out the runes go black, and turning, lamp, near checks and layer alpha
            // are all skipped.
            if (level <= 0.01f)
            {
                if (runes != null && runes.HasProperty("_EmissionColor"))
                    runes.SetColor("_EmissionColor", Color.black);
                return;
            }

            float t = Time.time + seed;
            // pulse stays between 0.54 and 1.10 (0.82 ± 0.2 ± 0.08).
            float pulse = 0.82f + 0.2f * Mathf.Sin(t * 2.3f) + 0.08f * Mathf.Sin(t * 6.1f + 1f);
            if (meshA != null)
            {
                // A turns at 14 degrees a second.
                angleA += 14f * Time.deltaTime;
                Turn(meshA, baseA, angleA);
            }
            if (meshB != null)
            {
                angleB -= 27f * Time.deltaTime; // B turns faster, the other way
                Turn(meshB, baseB, angleB);
            }
            if (runes != null && runes.HasProperty("_EmissionColor"))
            {
                runes.EnableKeyword("_EMISSION");
                // At pulse 1 and level 1 the emission is Blue times 1.25.
                runes.SetColor("_EmissionColor", Blue * (1.25f * pulse * level));
            }
            if (Lamp != null)
                Lamp.intensity = 1.8f * pulse * level;

            // Throttles the distance check to every 0.4 seconds.
            if (Time.time >= nextNear)
            {
                nextNear = Time.time + 0.4f;
                Near(on);
            }

            foreach (Transform layer in new Transform[] { LayerA, LayerB })
            {
                if (layer == null) continue;
                Renderer renderer = layer.GetComponent<Renderer>();
                Color color = renderer.material.color;
                // Layer A reaches full opacity at level 1 and B reaches 0.8; both fade with level.
                color.a = (layer == LayerA ? 1f : 0.8f) * level;
                renderer.material.color = color;
            }
        }

        // Shows the near effect while the local player is within range of the
        // membrane of a pointed portal, and hides it otherwise.
        private void Near(bool on)
        {
            // Any failure logs once and pushes the next try back 30 seconds instead of repeating
            // every 0.4 seconds.
            try
            {
                Player player = Player.m_localPlayer;
                // Distance is measured to the membrane's centre.
                bool shown = on && Membrane != null && player != null &&
                             Vector3.Distance(player.transform.position, Membrane.transform.position) < NearRange;
                // The effect is built lazily on first approach.
                if (shown && near == null) MakeNear();
                if (nearFade != null && nearOn != shown) { nearFade.SetActive(shown); nearOn = shown; }
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA heart portal: the near effect failed (" + e.Message + ")");
                nextNear = Time.time + 30f;
            }
        }

        // The wood portal's "_target_found_red" (or "_target_found") effect,
        // copied under the membrane, trimmed and turned blue.
        private void MakeNear()
        {
            ZNetScene scene = ZNetScene.instance;
            // The template is looked up on the wood portal prefab in the scene registry.
            GameObject portal = scene != null ? scene.GetPrefab("portal_wood") : null;
            Transform template = portal == null ? null
                : (portal.transform.Find("_target_found_red") ?? portal.transform.Find("_target_found"));
            if (template == null)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA heart portal: the game's portal effect was not found.");
                // With no template found, the build is retried after 30 seconds.
                nextNear = Time.time + 30f;
                return;
            }
            // Passing false keeps the copy's transform local to the membrane, so the values below
            // are relative to it.
            near = UnityEngine.Object.Instantiate(template.gameObject, Membrane.transform, false);
            near.name = "near";
            near.transform.localScale = Vector3.one * NearScale;
            near.transform.localRotation = Quaternion.identity;
            near.transform.localPosition = new Vector3(0f, -2.055f, 0f);

            // The dark vortex and the blue flames go.
            foreach (Transform child in new List<Transform>(near.GetComponentsInChildren<Transform>(true)))
            {
                // The root itself is skipped so the copy survives.
                if (child == null || child == near.transform) continue;
                if (child.name == "Black_suck" || child.name == "blue flames")
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
            }

            // The suck particles are emitted more densely, with room for more.
            foreach (ParticleSystem ps in near.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps.name != "suck particles") continue;
                var emission = ps.emission;
                // The curve becomes a constant: the old maximum, floored at 1, times SparkFactor.
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(Mathf.Max(emission.rateOverTime.constantMax, 1f) * SparkFactor);
                var main = ps.main;
                // At least 4000 particles, so the denser emission is not capped early.
                main.maxParticles = Mathf.Max(main.maxParticles, 4000);
            }

            nearFade = near.GetComponent<EffectFade>();
            nearOn = false;
            if (nearFade != null)
                AccessTools.Field(typeof(EffectFade), "m_particles").SetValue(nearFade, near.GetComponentsInChildren<ParticleSystem>());
            // The copy keeps the template's active state, so it is switched on here; visibility is
            // then left to EffectFade.
            near.SetActive(true);

            // A tint failure only logs; the effect stays with part of its colours.
            try { BelbetraBlue.Apply(near); }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA heart portal: the near effect keeps some of the game's colours (" + e.Message + ")");
            }
        }

        // The wood portal's connected effect, played once at the membrane when
        // a destination is set, turned blue.
        private void Connected()
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                GameObject portal = scene != null ? scene.GetPrefab("portal_wood") : null;
                if (portal == null || Membrane == null) return;
                TeleportWorld tw = portal.GetComponent<TeleportWorld>();
                if (tw == null || tw.m_connected == null) return;
                // The effect is spawned at the membrane's world position with the portal's
                // rotation, and every returned object is tinted.
                GameObject[] made = tw.m_connected.Create(Membrane.transform.position,
                    transform.rotation, null, 1f, -1, default(ZDOID));
                if (made != null)
                    foreach (GameObject obj in made)
                        if (obj != null) BelbetraBlue.Apply(obj);
            }
            catch (Exception e)
            {
                // Errors are only logged, so Update carries on.
                BelbetraPlugin.Log.LogWarning("BELBETRA heart portal: its connected effect could not be made (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Rotates each UV about the centre (0.5, 0.5); for example, (1, 0.5) turned by 90 degrees
        /// gives x = 0.5, y = 0 and becomes (0.5, 1).
        /// </summary>
        private static void Turn(Mesh mesh, Vector2[] baseUv, float degrees)
        {
            float c = Mathf.Cos(degrees * Mathf.Deg2Rad);
            float s = Mathf.Sin(degrees * Mathf.Deg2Rad);
            Vector2[] uv = new Vector2[baseUv.Length];
            for (int i = 0; i < uv.Length; i++)
            {
                float x = baseUv[i].x - 0.5f, y = baseUv[i].y - 0.5f;
                uv[i] = new Vector2(0.5f + x * c - y * s, 0.5f + x * s + y * c);
            }
            mesh.uv = uv;
        }

        public string GetHoverName()
        {
            return "Heart Portal";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            string name = this.PortalName;
            string target = this.TargetName;
            // A portal named North shows as Heart Portal "North" followed by its target.
            string label = name.Length > 0 ? "Heart Portal \"" + name + "\"" : "Heart Portal";
            string to = this.Target.IsNone() ? "<color=orange>(no destination)</color>" : "-> " + target;
            // Localize replaces $KEY_Use with the bound key's name.
            return Localization.instance.Localize(label + " " + to +
                                           "\n[<color=yellow><b>$KEY_Use</b></color>] Choose destination" +
                                           "\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Name");
        }

        public bool Interact(Humanoid human, bool hold, bool alt)
        {
            // Held presses are not handled.
            if (hold) return false;
            // Without access in a warded area, only a message shows.
            if (!PrivateArea.CheckAccess(this.transform.position, 0f, true, false))
            {
                human.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                return true;
            }
            // Shift + E names the portal, E chooses its destination.
            if (alt)
            {
                if (TextInput.instance != null)
                    TextInput.instance.RequestText(this, "Name", 40);
                return true;
            }
            BelbetraPortalWindow.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        // TextReceiver: the portal's name, changed through an RPC.
        public string GetText()
        {
            return this.PortalName;
        }

        public void SetText(string text)
        {
            // With no ZDO or no RPC instance, the rename is dropped without a message.
            if (this.Zdo == null || ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(this.Id);
            pkg.Write(text ?? "");
            // The package holds the id and then the text, and must be read in that order.
            ZRoutedRpc.instance.InvokeRoutedRPC("BELBETRA_PortalName", pkg);
        }

        // Walk through: to the stored position, facing the stored direction,
        // the stored exit distance ahead, with a two seconds' cooldown and the
        // world's portal restrictions.
        internal void Enter(Player player)
        {
            ZDO z = this.Zdo;
            // The cooldown starts before the checks, so a blocked attempt also waits 2 seconds and
            // its message does not repeat while the player stands in the trigger.
            if (z == null || this.Target.IsNone() || Time.time < nextEnter) return;
            nextEnter = Time.time + 2f;
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
                return;
            }
            float strength;
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortals))
            {
                // No travel while a boss event runs or a boss is active.
                if (RandEventSystem.instance.GetBossEvent() != null ||
                    (ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out strength) && strength > 0f))
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
                    return;
                }
            }
            if (!player.IsTeleportable(false))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return;
            }
            // Missing values default to the origin, yaw 0 and an exit distance of 1.
            Vector3 pos = z.GetVec3("belbetra_hp_pos", Vector3.zero);
            Quaternion rot = Quaternion.Euler(0f, z.GetFloat("belbetra_hp_yaw", 0f), 0f);
            float ahead = z.GetFloat("belbetra_hp_exit", 1f);
            // With yaw 90 and exit 1, the player lands 1 unit along +x from the stored position
            // and 1 unit up.
            player.TeleportTo(pos + rot * Vector3.forward * ahead + Vector3.up, rot, true);
        }
    }
}
