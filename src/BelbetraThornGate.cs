using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    // The gate membrane model, scaled so its top matches the opening height.
    // The material is cloned per gate so each gate glows on its own, and a short-range
    // point light sits in front of the membrane.
    internal static class BelbetraThornGate
    {
        /// <summary>
        /// Example: an opening of 2.91 divided by 0.97 gives a scale of 3.
        /// </summary>
        private const float MembraneTop = 0.97f;   // model height of the membrane top
        private static Mesh mesh;
        private static Material material;

        // localFloor is the floor of the opening the gate stands on.
        internal static BelbetraGateGlow Make(Transform parent, Vector3 localFloor, float opening)
        {
            try
            {
                // The mesh and base material are built once and shared by every gate.
                if (mesh == null) BelbetraAltars.ReadMeshes("portal_gate.bin", out mesh, out _);
                if (material == null)
                {
                    material = BelbetraHeartChamber.Surface(
                        "portal_gate.jpg", "portal_gate_n.jpg", "portal_gate_e.jpg", 0f);
                    material.name = "BELBETRA thorn gate";
                    // Dull, non-metallic surface.
                    foreach (string key in new[] { "_Glossiness", "_MetalGloss" })
                        if (material.HasProperty(key)) material.SetFloat(key, 0.25f);
                    if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                }
                float scale = opening / MembraneTop;
                var gate = new GameObject("thorn gate");
                gate.transform.SetParent(parent, false);
                gate.transform.localPosition = localFloor;
                gate.transform.localScale = Vector3.one * scale;

                gate.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = gate.AddComponent<MeshRenderer>();
                // Each gate gets its own copy so emission changes stay on that gate; BelbetraGateGlow
                // destroys it.
                var own = new Material(material);   // one per gate
                mr.sharedMaterial = own;

                // Short-range light in front of the membrane, starting dark.
                var lampGo = new GameObject("membrane light");
                var lamp = lampGo.AddComponent<Light>();
                lampGo.transform.SetParent(gate.transform, false);
                // 0.485 is half the membrane top, so the light sits at mid-height and scales with
                // the gate.
                lampGo.transform.localPosition = new Vector3(0f, .485f, .35f);
                lamp.type = LightType.Point;
                lamp.color = new Color(1f, .62f, .25f);
                // Light range is not affected by transform scale, so it is derived from the
                // opening itself.
                lamp.range = opening * 3f;
                lamp.intensity = 0f;
                lamp.shadows = LightShadows.None;
                var comp = gate.AddComponent<BelbetraGateGlow>();
                comp.Material = own;
                comp.Lamp = lamp;
                return comp;
            }
            catch (System.Exception e)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA thorn gate: the model could not be made (" + e.Message + "), the old look is used.");
                return null;
            }
        }
    }

    // Fades the gate's emission and light in while Lit and out otherwise, pulsing with
    // three sines of different periods.
    public sealed class BelbetraGateGlow : MonoBehaviour
    {
        private static readonly Color Orange = new Color(1f, .6f, .22f);
        internal Material Material;
        internal Light Lamp;
        internal bool Lit;
        private float level;
        private float seed;

        /// <summary>
        /// A random phase keeps neighbouring gates from pulsing in step.
        /// </summary>
        private void Awake() { seed = Random.value * 10f; }

        private void Update()
        {
            // At 1.2 per second, a full fade in or out takes about 0.83 s.
            level = Mathf.MoveTowards(level, Lit ? 1f : 0f, Time.deltaTime * 1.2f);
            float t = Time.time + seed;
            // The pulse stays between 0.32 and 1.24, so a lit gate never goes fully dark.
            float p = .78f + .3f * Mathf.Sin(t * 2.1f) + .1f * Mathf.Sin(t * 5.3f + 1f) + .06f * Mathf.Sin(t * 11.7f);
            if (Material != null && Material.HasProperty("_EmissionColor"))
            {
                // The emission keyword is only ever enabled, never disabled; at level zero the
                // emission colour is black.
                if (level > 0f) Material.EnableKeyword("_EMISSION");
                Material.SetColor("_EmissionColor", Orange * (2.6f * p * level));
            }
            if (Lamp != null)
            {
                // The light is switched off below 0.01 rather than left running at near-zero
                // intensity.
                Lamp.enabled = level > .01f;
                Lamp.intensity = 1.7f * p * level;
            }
        }

        private void OnDestroy() { if (Material != null) Destroy(Material); }
    }
}
