using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>Renrarel's heartbeat: his body's red glow and his heart light
/// pulse in a double beat, quicker while he is alerted, and go dark when he
/// dies.</summary>
public sealed class BelbetraRenrarelPulse : MonoBehaviour
{
    private static readonly int Emission = Shader.PropertyToID("_EmissionColor");

    public SkinnedMeshRenderer Body;
    public Light? Heart;
    public Character? Owner;
    public bool Glows;

    private MaterialPropertyBlock? block;
    private float phase;

    internal const float Rest = 0.9f;

    /// <summary>
    /// Alpha is always 1; red dominates at 1.25x, so at the resting glow of 0.9 the colour is about
    /// (1.13, 0.14, 0.07).
    /// </summary>
    internal static Color Red(float glow) => new(glow * 1.25f, glow * 0.16f, glow * 0.08f, 1f);

    private void Update()
    {
        if (Body == null) return;

        var dying = Owner != null && Owner.IsDead();
        var engaged = Owner != null && Owner.GetBaseAI() != null && Owner.GetBaseAI().IsAlerted();
        // Phase wraps in [0,1): one beat every 1.33 s when alerted (1.5 cycles/s), every 2.67 s
        // otherwise.
        phase = Mathf.Repeat(phase + Time.deltaTime * (engaged ? 1.5f : 0.75f), 1f);

        // a sharp beat at the start of each cycle, a smaller answer soon after,
        // then quiet until the next beat
        var primary = Mathf.Exp(-phase * 9f);
        // The answer beat starts at phase 0.22, peaking at 0.6; at phase 0.32 it is 0.6*e^-1.1,
        // about 0.2.
        var answer = phase > 0.22f ? 0.6f * Mathf.Exp(-(phase - 0.22f) * 11f) : 0f;
        var beat = dying ? 0f : primary + answer;
        // At phase 0 the beat is 1, so glow peaks at 0.9 + 1.8 = 2.7; dying holds it at a dim 0.1.
        var glow = dying ? 0.1f : Rest + beat * 1.8f;

        if (Glows)
        {
            // One block is reused every frame; reading the renderer's block first keeps any other
            // overrides already set on it.
            block ??= new MaterialPropertyBlock();
            Body.GetPropertyBlock(block);
            block.SetColor(Emission, Red(glow));
            Body.SetPropertyBlock(block);
        }

        // Light intensity runs from 1.2 at rest to about 3.4 on the main beat, and is zero once
        // dead.
        if (Heart != null) Heart.intensity = dying ? 0f : 1.2f + beat * 2.2f;
    }
}
