using System.Collections.Generic;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

// Scales every light under the rig by one shared factor, keeping each light's
// own intensity as the basis. Lights under `except` are left alone.
public sealed class BelbetraArenaLights : MonoBehaviour {
    internal static float Share = 0.05f;

    readonly List<Light> lights = new List<Light>();
    readonly List<float> basis = new List<float>();

    /// <summary>
    /// Each call appends to the lists, so capturing twice would list the same lights twice.
    /// </summary>
    internal void Capture(GameObject except) {
        foreach (Light light in GetComponentsInChildren<Light>(true)) {
            if (light == null) continue;
            // Lights under `except`, including its own, get no basis entry and are never changed
            // by Apply.
            if (except != null && light.transform.IsChildOf(except.transform)) continue;
            lights.Add(light);
            basis.Add(light.intensity);
        }
        Apply();
    }

    internal void Apply() {
        for (int i = 0; i < lights.Count; i++) {
            // Always multiplies the captured basis, never the current intensity, so calling Apply
            // again after changing Share does not compound the dimming.
            if (lights[i] != null) lights[i].intensity = basis[i] * Share;
        }
    }
}

// Particle systems only run near the camera; the margin keeps them from
// flickering on and off at the edge of the radius.
public sealed class BelbetraArenaParticles : MonoBehaviour {
    internal static float Radius = 70f;
    const float Margin = 15f;

    readonly List<Item> items = new List<Item>();
    float next;

    sealed class Item {
        public ParticleSystem System;
        public Renderer Renderer;
        public bool On = true;
    }

    void Start() {
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) {
            if (ps != null)
                items.Add(new Item { System = ps, Renderer = ps.GetComponent<ParticleSystemRenderer>() });
        }
    }

    void Update() {
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.3f;
        Camera cam = Utils.GetMainCamera();
        Player player = Player.m_localPlayer;
        if (cam == null && player == null) return;
        // Falls back to the player's position while no main camera exists.
        Vector3 eye = cam != null ? cam.transform.position : player.transform.position;
        foreach (Item item in items) {
            if (item.System == null) continue;
            float dist = Vector3.Distance(eye, item.System.transform.position);
            // Hysteresis: a running system stays on until Radius + Margin (85 by default) and a
            // stopped one starts only inside Radius (70), so a camera near 75 does not toggle it
            // every check.
            bool on = item.On ? dist < Radius + Margin : dist < Radius;
            if (on == item.On) continue;
            item.On = on;
            if (item.Renderer != null) item.Renderer.enabled = on;
            if (on) item.System.Play(true);
            else item.System.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}

// Frame-rate sampling, a periodic perf log while inside the cave, and the
// slow pulse of the light shafts. Owns the materials and textures it made.
public sealed class BelbetraArenaGlow : MonoBehaviour {
    internal readonly List<Material> Materials = new List<Material>();
    internal readonly List<Material> Shafts = new List<Material>();
    internal readonly List<Texture2D> Textures = new List<Texture2D>();
    internal readonly List<float> ShaftAlpha = new List<float>();

    float frameTime;
    int frames;
    float logAt;

    void Update() {
        frames++;
        frameTime += Time.unscaledDeltaTime;
        if (frameTime >= 0.5f) {
            // Averaged over at least half a second of unscaled time, so pausing or slowing time
            // does not skew the reading.
            BelbetraArena.Fps = frames / frameTime;
            frames = 0;
            frameTime = 0f;
        }
        if (Time.unscaledTime >= logAt) {
            logAt = Time.unscaledTime + 10f;
            Player player = Player.m_localPlayer;
            if (player != null && BelbetraArena.Inside(player.transform.position)) {
                // A failure while building the report is swallowed so logging cannot break the
                // pulse update below.
                try { BelbetraPlugin.Log.LogInfo("BELBETRA perf in the cave: " + BelbetraArena.PerfReport()); } catch {}
            }
        }
        for (int i = 0; i < Shafts.Count && i < ShaftAlpha.Count; i++) {
            if (Shafts[i] == null) continue;
            Color c = Shafts[i].color;
            // Alpha swings between 0.55 and 1.05 of the stored base, and the per-index phase
            // offset of 0.45 radians makes neighbouring shafts pulse out of step.
            c.a = ShaftAlpha[i] * (0.8f + 0.25f * Mathf.Sin(Time.time * 0.9f - i * 0.45f));
            Shafts[i].color = c;
        }
    }

    void OnDestroy() {
        foreach (Material m in Materials) if (m != null) Destroy(m);
        foreach (Texture2D t in Textures) if (t != null) Destroy(t);
    }
}
