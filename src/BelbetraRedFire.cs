/*
 * Turns a copied effect hierarchy red: Redden walks every Light, ParticleSystem and Renderer under
 * the root, inactive ones included, and passes each colour it finds through the Tone overloads. A
 * colour's brightest channel becomes its red level, green and blue are scaled down from it, and
 * alpha is kept. Renderer materials are swapped for fresh copies, which are recorded in
 * StoneSoldier.owned.
 */
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>Orange fire effects tinted red: each colour's brightness is kept
/// and its hue turned red.  Materials are copied before changing so nothing
/// shared with the vanilla assets is touched.</summary>
internal static class BelbetraRedFire
{
    internal static readonly Color Light = new(1f, 0.12f, 0.05f);
    private static readonly string[] MaterialColours = { "_Color", "_TintColor", "_EmissionColor" };

    internal static Color Tone(Color c)
    {
        // Brightness here is the largest channel, so an orange of (1, 0.5, 0.1) gives heat 1 and
        // becomes (1, 0.14, 0.05).
        var heat = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        return new Color(heat, heat * 0.14f, heat * 0.05f, c.a);
    }

    private static Gradient? Tone(Gradient? g)
    {
        if (g == null) return null;
        // The keys are recoloured and set on a new Gradient with the same mode and alpha keys, so
        // SetKeys is never called on the gradient passed in.
        var keys = g.colorKeys;
        for (var i = 0; i < keys.Length; i++) keys[i].color = Tone(keys[i].color);
        var red = new Gradient { mode = g.mode };
        red.SetKeys(keys, g.alphaKeys);
        return red;
    }

    /// <summary>
    /// The default arm covers the remaining modes; the gradient constructor sets Gradient mode, so
    /// the original mode (such as RandomColor) is put back afterwards.
    /// </summary>
    private static ParticleSystem.MinMaxGradient Tone(ParticleSystem.MinMaxGradient g) => g.mode switch
    {
        ParticleSystemGradientMode.Color => new ParticleSystem.MinMaxGradient(Tone(g.color)),
        ParticleSystemGradientMode.TwoColors => new ParticleSystem.MinMaxGradient(Tone(g.colorMin), Tone(g.colorMax)),
        ParticleSystemGradientMode.TwoGradients => new ParticleSystem.MinMaxGradient(Tone(g.gradientMin), Tone(g.gradientMax)),
        _ => new ParticleSystem.MinMaxGradient(Tone(g.gradient))
        {
            mode = g.mode,
        },
    };

    /// <summary>Recolour everything under a copy of an effect to the same red.
    /// Only the colours change.</summary>
    internal static void Redden(GameObject root)
    {
        foreach (var light in root.GetComponentsInChildren<Light>(true)) light.color = Light;

        foreach (var system in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = system.main;
            main.startColor = Tone(main.startColor);

            var over = system.colorOverLifetime;
            // A disabled colour-over-lifetime module is left as it is.
            if (over.enabled) over.color = Tone(over.color);

            var custom = system.customData;
            // Only custom streams in Color mode hold a colour; vector streams are skipped.
            if (custom.enabled)
                foreach (var stream in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
                    if (custom.GetMode(stream) == ParticleSystemCustomDataMode.Color)
                        custom.SetColor(stream, Tone(custom.GetColor(stream)));
        }

        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            // The array is edited in place and written back below; without that write the renderer
            // would keep its original materials.
            var mats = renderer.sharedMaterials;
            for (var i = 0; i < mats.Length; i++)
            {
                // Empty material slots stay empty.
                if (mats[i] == null) continue;
                var copy = new Material(mats[i]) { name = mats[i].name + " (BELBETRA red)" };
                foreach (var prop in MaterialColours)
                    if (copy.HasProperty(prop)) copy.SetColor(prop, Tone(copy.GetColor(prop)));
                mats[i] = copy;
                StoneSoldier.owned.Add(copy);
            }

            renderer.sharedMaterials = mats;
        }
    }
}
