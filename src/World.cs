/*
 * Builds a trigger-collider portal that checks world keys and a nearby mechanism twice a second to
 * decide whether it is sealed. The state is shown by a thorn gate's glow or, when no thorn gate
 * could be made, by a dead frame plus a copied swirl effect. Interacting sends the local player
 * into the arena, or to a fixed return point for portals not bound for the arena. Update keeps
 * open, known and sealReason current, and the hover text and Interact read them. A second
 * component spins a gate core at a set rate and destroys the material it took from its renderer
 * when it is destroyed.
 */
using System.Linq;
using UnityEngine;

namespace ChildrenOfTheAncientHeart {
    /// BELBETRA's own portal plus a simple enter handler.
    public sealed class BelbetraPortal : MonoBehaviour, Hoverable, Interactable {
        // How far a mechanism may be from its portal and still count as its own.
        private const float MechanismRange = 80f;

        // The door's middle, above the ground it stands on.
        private const float Middle = 1.7f;

        /// <summary>
        /// The copied swirl effect, used only when there is no thorn gate.
        /// </summary>
        private GameObject swirl;
        /// <summary>
        /// The frame shown while sealed, used only when there is no thorn gate.
        /// </summary>
        private GameObject dead;
        private BelbetraGateGlow thorn;
        private bool open;
        /// <summary>
        /// Stays false until the first check, so that first check always applies its state, even
        /// when open keeps its default of false.
        /// </summary>
        private bool known;
        /// <summary>
        /// Time of the next seal check; Update skips every frame before it.
        /// </summary>
        private float next;

        /// <summary>
        /// toArena picks the destination: the arena when true, otherwise
        /// BelbetraDungeon.PortalReturn. The trigger box is centred at Middle, 2.4 wide, 3 high and
        /// 0.5 deep.
        /// </summary>
        internal static GameObject Make(Vector3 position, Quaternion rotation, bool toArena = true) {
            var go = new GameObject("BELBETRA portal");
            go.transform.SetPositionAndRotation(position, rotation);
            var col = go.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.center = new Vector3(0f, Middle, 0f);
            col.size = new Vector3(2.4f, 3f, 0.5f);
            var p = go.AddComponent<BelbetraPortal>();
            p.toArena = toArena;
            // The thorn gate where it can be made; otherwise a dead frame.
            p.thorn = BelbetraThornGate.Make(go.transform, Vector3.zero, 3.2f);
            // When the thorn gate is null, a dead frame of the same 3.2 size takes its place.
            if (p.thorn == null) { p.dead = BelbetraDungeon.DeadFrame(go.transform, 3.2f, Middle); }
            return go;
        }

        internal bool Open { get { return open; } }

        private void Update() {
            if (Time.time < next) { return; }
            next = Time.time + 0.5f;
            var unsealed = true;
            sealReason = "";
            // Only arena-bound portals can be sealed; a return portal always counts as open.
            if (toArena) {
                var zone = ZoneSystem.instance;
                var mech = BelbetraMechanism.Nearest(transform.position, MechanismRange);
                if (zone == null || !zone.GetGlobalKey("belbetra_colossus_awake")) {
                    unsealed = false;
                    sealReason = "The colossus has no heart.";
                } else if (!BelbetraHeartChamber.Kinds.All(k => zone.GetGlobalKey(BelbetraHeartChamber.BossGlobalKey(k.Key)))) {
                    unsealed = false;
                    sealReason = "The three guardians of the altars still live.";
                } else if (mech != null && !mech.IsWorking) {
                    unsealed = false;
                    sealReason = "The portal is dead. Something old must turn before it wakes.";
                }
            }
            // Nothing changes visually unless the state flips, apart from the first check.
            if (known && unsealed == open) { return; }
            var firstCheck = !known;
            known = true;
            open = unsealed;
            if (dead != null) { dead.SetActive(!open); }
            if (thorn != null) { thorn.Lit = open; }
            if (open) {
                if (swirl != null) { Destroy(swirl); }
                // A thorn gate shows the open state by glowing, so the swirl is made only without
                // one.
                swirl = thorn != null ? null : BelbetraPortal.Swirl(transform, 1.25f);
                if (swirl == null && thorn == null) {
                    BelbetraPlugin.Log.LogWarning("BELBETRA portal: portal_wood/_target_found_red not found, the open portal is invisible.");
                }
                // The spawn effects play only on a real change, so a portal that is already open
                // when first checked opens quietly.
                if (!firstCheck) {
                    BelbetraHeartChamber.Fx("vfx_spawn", transform.position + Vector3.up * 1.4f, false, 1.5f);
                    BelbetraHeartChamber.Fx("sfx_spawn", transform.position + Vector3.up * 1.4f, false, 1f);
                }
            } else if (swirl != null) {
                var fade = swirl.GetComponent<EffectFade>();
                if (fade != null) { fade.SetActive(false); }
                foreach (var a in swirl.GetComponentsInChildren<AudioSource>(true)) { a.Stop(); }
                // On the first check the swirl goes at once. Otherwise it gets 3 seconds to fade
                // out.
                Destroy(swirl, firstCheck ? 0f : 3f);
                swirl = null;
            }
        }

        /// The wooden portal's glowing ring with its swirl (portal_wood/_target_found_red),
        /// copied under the given parent and started up.
        internal static GameObject Swirl(Transform parent, float scale) {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("portal_wood") : null;
            var src = prefab != null ? prefab.transform.Find("_target_found_red") : null;
            // Returns null if the scene, the prefab or its child is missing; Update then logs a
            // warning.
            if (src == null) { return null; }
            var swirl = UnityEngine.Object.Instantiate(src.gameObject, parent, false);
            swirl.name = "swirl";
            swirl.transform.localScale = Vector3.one * scale;
            swirl.SetActive(true);
            var fade = swirl.GetComponent<EffectFade>();
            if (fade != null) {
                // Cycling the component's own enable switch makes its fade setup run once, here.
                fade.SetActive(false);
                fade.SetActive(true);
            }
            // Passing true includes inactive children, so every particle system is switched on and
            // played.
            foreach (var part in swirl.GetComponentsInChildren<ParticleSystem>(true)) {
                part.gameObject.SetActive(true);
                var emission = part.emission;
                emission.enabled = true;
                part.Play(false);
            }
            foreach (var a in swirl.GetComponentsInChildren<AudioSource>(true)) {
                a.loop = true;
                if (!a.isPlaying) { a.Play(); }
            }
            return swirl;
        }

        public string GetHoverName() { return "Portal"; }
        public float GetHoverOffset() { return 0f; }
        public string GetHoverText() {
            return Localization.instance.Localize(open
                ? "Portal\n[<color=yellow><b>$KEY_Use</b></color>] Enter"
                : "Portal\n<color=orange>Sealed</color>");
        }
        public bool Interact(Humanoid user, bool hold, bool alt) {
            // A held press is ignored. A sealed portal answers with its seal reason, or a default
            // line, and reports the interaction as handled.
            if (hold || user == null) { return false; }
            if (!open) {
                user.Message(MessageHud.MessageType.Center, sealReason.Length > 0 ? sealReason : "The portal is sealed.");
                return true;
            }
            var player = user as Player;
            // Only the local player is moved; any other humanoid gets false.
            if (player == null || player != Player.m_localPlayer) { return false; }
            if (toArena) { BelbetraArena.Enter(player); }
            else { player.TeleportTo(BelbetraDungeon.PortalReturn, Quaternion.Euler(0f, -90f, 0f), true); }
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        private bool toArena = true;
        private string sealReason = "";
    }

    /// Turns the gate core about its local z axis at Speed degrees a second.
    public sealed class BelbetraGateTurn : MonoBehaviour {
        public float Speed;
        private Material material;

        /// <summary>
        /// The material is taken once at Start, so OnDestroy can destroy it.
        /// </summary>
        private void Start() {
            var r = GetComponent<Renderer>();
            if (r != null) { material = r.sharedMaterial; }
        }

        private void Update() {
            // The angle is set from total time rather than added each frame. For example, with
            // Speed 30 at 2 seconds it is 60 degrees. The y angle stays fixed at 180.
            transform.localRotation = Quaternion.Euler(0f, 180f, Time.time * Speed);
        }

        private void OnDestroy() {
            if (material != null) { Destroy(material); }
        }
    }
}
