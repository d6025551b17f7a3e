/*
 * Begin stores the circle's centre, the rock spots, the character the hits are credited to and the
 * owner flag, then starts one coroutine that runs the event on a timer. The rocks and the seething
 * ground come on the next frame, the fissure one second later, and the flames four seconds after
 * that. Six seconds of burning follow, with a damage check about once a second. The flames and
 * ground effects are then removed, and the object goes 1.5 seconds later with its rocks. Visuals
 * are copies of templates built once, kept in static fields under a shared inactive holder and
 * reused by every floor; a missing prefab only skips its visual.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>
/// Renrarel' fire floor. Rocks come up at the given places, the ground seethes
/// and cracks open, and then the whole circle burns for a few seconds. Every
/// second, the local player takes fire damage unless they are standing on top of
/// one of the rocks. The sounds and effects are vanilla prefabs, stripped of
/// their scripts and colliders and dyed red.
/// </summary>
public sealed class BelbetraFireFloor : MonoBehaviour
{
    internal const int RocksEach = 2;
    internal const int MostRocks = 16;
    /// <summary>
    /// Warn matches the five seconds Run waits between the rocks and the flames, one second and
    /// then four.
    /// </summary>
    internal const float Warn = 5f;
    /// <summary>
    /// Length of the damage loop; with the first tick 0.3 seconds in and one per second after, it
    /// gives six ticks.
    /// </summary>
    internal const float Burn = 6f;

    /// <summary>
    /// Bounds the damage zone horizontally, the effect grids, the light ring and, with 30 added,
    /// the warning's reach.
    /// </summary>
    internal const float Radius = 36f;
    private const float Rise = 4f;
    private const float Spacing = 24f;
    /// <summary>
    /// Fire damage of one tick, before anything the damage call does with it; six ticks add up to
    /// 1440.
    /// </summary>
    private const float Damage = 240f;
    /// <summary>
    /// RockSize is the side of the square footprint; RockHeight is the top of the rock's box above
    /// its spot, 0.25 + 1.7 / 2 = 1.10, which Scorch uses to tell standing on a rock from standing
    /// beside it.
    /// </summary>
    private const float RockSize = 3.2f;
    private const float RockHeight = 1.10f;

    /// <summary>
    /// Shared by every floor; if the holder is destroyed these compare equal to null under Unity's
    /// check and are built again.
    /// </summary>
    private static GameObject rockTemplate;
    private static GameObject fireTemplate;
    private static GameObject fissureTemplate;
    private static GameObject seetheTemplate;
    private static GameObject templates;

    private Vector3 centre;
    /// <summary>
    /// Holds the caller's list itself, and Scorch reads it on every tick.
    /// </summary>
    private List<Vector3> rocks;
    /// <summary>
    /// May be null, and then the hits name no source character.
    /// </summary>
    private Character attacker;
    private bool owner;

    internal void Begin(Vector3 middle, List<Vector3> places, Character by, bool isOwner)
    {
        centre = middle;
        rocks = places;
        attacker = by;
        owner = isOwner;
        transform.position = middle;
        StartCoroutine(Run());
    }

    private IEnumerator Run()
    {
        // The first step waits one frame, so nothing is built inside the Begin call.
        yield return null;

        // the rocks come up first, each with its own crash
        foreach (Vector3 place in rocks)
        {
            // Each stage is wrapped so a failed visual is logged and the timeline, with its
            // damage, still runs.
            try
            {
                MakeRock(place);
            }
            catch (System.Exception ex)
            {
                BelbetraPlugin.Log.LogWarning("Renrarel rock failed: " + ex.Message);
            }

            // The crash effects play at the spot and half a unit up even when building the rock
            // failed.
            BelbetraHeartChamber.Fx("vfx_troll_rock_destroyed", place + Vector3.up * 0.5f, owner, 1.0f);
            BelbetraHeartChamber.Fx("sfx_rock_destroyed", place, owner, 1.0f);
        }

        Player local = Player.m_localPlayer;

        // The warning reaches 66 units horizontally, 30 beyond the circle, so players walking in
        // see it too.
        if (local != null && Utils.DistanceXZ(local.transform.position, centre) < Radius + 30.0f)
        {
            local.Message(MessageHud.MessageType.Center, "The floor is about to burn - get up on the rocks!");
        }

        // Seethe and fissure copies share one parent so a single Destroy removes both when the
        // burn ends.
        GameObject ground = new GameObject("ground");
        ground.transform.SetParent(transform, false);

        try
        {
            Scatter(Seethe(), ground.transform, 13.0f);
        }
        catch (System.Exception ex)
        {
            BelbetraPlugin.Log.LogWarning("Renrarel ground failed: " + ex.Message);
        }

        // The fissure opens at one second; the wait at the next stage puts the flames at five, the
        // same as Warn.
        yield return new WaitForSeconds(1.0f);

        // the fissure opens a second in, and the fire catches four seconds after that
        try
        {
            Scatter(Fissure(), ground.transform, 18.0f);
        }
        catch (System.Exception ex)
        {
            BelbetraPlugin.Log.LogWarning("Renrarel fissure failed: " + ex.Message);
        }

        BelbetraHeartChamber.Fx("sfx_fader_fissure", centre, owner, 1.0f);

        yield return new WaitForSeconds(4.0f);

        // Holds the fire copies and the five lights, so all of them go with one Destroy.
        GameObject flames = new GameObject("flames");
        flames.transform.SetParent(transform, false);

        try
        {
            Ignite(flames.transform);
            flames.AddComponent<BelbetraArenaParticles>();
        }
        catch (System.Exception ex)
        {
            BelbetraPlugin.Log.LogWarning("Renrarel fire failed: " + ex.Message);
        }

        BelbetraHeartChamber.Fx("sfx_fader_firewall_fireburst", centre, owner, 1.0f);
        BelbetraHeartChamber.Fx("sfx_fader_fissure_fire", centre, owner, 1.0f);

        // Ticks are scheduled by adding one second to next, not from the current time, so they
        // don't drift: with Burn at 6 they fall at 0.3, 1.3 up to 5.3 seconds, six in all. A frame
        // longer than a second leaves next behind, and the missed ticks then come one per frame.
        float end = Time.time + Burn;
        float next = Time.time + 0.3f;

        while (Time.time < end)
        {
            if (Time.time >= next)
            {
                next += 1.0f;
                Scorch();
            }

            yield return null;
        }

        // Fire and ground go when the burn ends; the rocks stay 1.5 seconds more and go with the
        // object itself.
        Destroy(flames);
        Destroy(ground);

        yield return new WaitForSeconds(1.5f);
        Destroy(gameObject);
    }

    // one burn tick on the local player, unless they are outside the circle or
    // standing on top of a rock
    private void Scorch()
    {
        Player player = Player.m_localPlayer;

        if (player == null || player.IsDead())
        {
            return;
        }

        Vector3 at = player.transform.position;

        // The zone is a cylinder: within 36 horizontally and from 6 below to 8 above the centre,
        // so a player far above or below is spared.
        if (Utils.DistanceXZ(at, centre) > Radius || at.y > centre.y + 8.0f || at.y < centre.y - 6.0f)
        {
            return;
        }

        foreach (Vector3 place in rocks)
        {
            // Safe when within 1.9 of a rock's spot on both x and z (half the 3.2 box plus 0.3 of
            // slack) and more than 0.75 above it. The box top is at 1.10, so feet on top pass,
            // while a player beside the rock at ground level does not.
            if (Mathf.Abs(at.x - place.x) < RockSize * 0.5f + 0.3f && Mathf.Abs(at.z - place.z) < RockSize * 0.5f + 0.3f && at.y > place.y + RockHeight - 0.35f)
            {
                return;
            }
        }

        HitData hit = new HitData();
        hit.m_damage.m_fire = Damage;
        hit.m_point = player.GetCenterPoint();
        // Neither blocking nor dodging avoids the tick; only the rocks do.
        hit.m_blockable = false;
        hit.m_dodgeable = false;

        if (attacker != null)
        {
            hit.SetAttacker(attacker);
        }

        player.Damage(hit);
    }

    private static Transform Templates
    {
        get
        {
            if (templates == null)
            {
                // Kept inactive so copies parented here are neither drawn nor woken; a copy made
                // from one under an active parent comes out active.
                templates = new GameObject("BELBETRA Renrarel templates");
                templates.SetActive(false);
            }

            return templates.transform;
        }
    }

    // an inactive copy of a vanilla prefab with every script, collider and body removed
    private static GameObject Scenery(string prefabName)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;

        if (prefab == null)
        {
            return null;
        }

        // Made under the inactive holder, so the copy's scripts never wake before they are
        // stripped.
        GameObject copy = Object.Instantiate(prefab, Templates, false);
        copy.name = "BELBETRA " + prefabName;

        // scripts can depend on each other, so removal is tried over several passes
        for (int pass = 0; pass < 4; pass++)
        {
            // Components are queried afresh on each pass, so one that could not go while another
            // needed it is tried again; any left after four passes stay.
            foreach (MonoBehaviour component in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (component != null)
                {
                    try { Object.DestroyImmediate(component); } catch { }
                }
            }
        }

        // Without colliders and bodies the copies block nothing and never fall; each rock gets its
        // own box instead.
        foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
        {
            Object.DestroyImmediate(collider);
        }

        foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true))
        {
            Object.DestroyImmediate(body);
        }

        return copy;
    }

    // One vanilla rock, with only its finest level of detail kept, scaled to the
    // rock's size from the bounds of its remaining meshes and set to stand on the
    // ground.
    private static GameObject RockTemplate()
    {
        if (rockTemplate != null)
        {
            return rockTemplate;
        }

        // Candidates are tried in order, and the first that yields measurable meshes is kept.
        foreach (string candidate in new[] { "Rock_3", "Rock_4", "rock4_coast", "rock1_mountain" })
        {
            GameObject found = Scenery(candidate);

            if (found == null)
            {
                continue;
            }

            LODGroup lod = found.GetComponentInChildren<LODGroup>(true);

            if (lod != null)
            {
                LOD[] levels = lod.GetLODs();
                // Only the first, finest level's renderers stay. Objects holding any other level's
                // renderers are destroyed, and removing the group stops distance from hiding the
                // kept level.
                HashSet<Renderer> keep = new HashSet<Renderer>(levels.Length > 0 ? levels[0].renderers : new Renderer[0]);

                foreach (LOD level in levels)
                {
                    foreach (Renderer render in level.renderers)
                    {
                        // The null check also skips renderers already gone with an earlier
                        // destroyed object.
                        if (render != null && !keep.Contains(render))
                        {
                            Object.DestroyImmediate(render.gameObject);
                        }
                    }
                }

                Object.DestroyImmediate(lod);
            }

            MeshFilter[] filters = found.GetComponentsInChildren<MeshFilter>(true)
                .Where(filter => filter.sharedMesh != null && filter.GetComponent<MeshRenderer>() != null)
                .ToArray();

            // With no mesh that has a renderer left, this candidate is dropped and the next one
            // tried.
            if (filters.Length == 0)
            {
                Object.DestroyImmediate(found);
                continue;
            }

            // Reset first so the bounds below are measured in the rock's own untransformed space.
            found.transform.localPosition = Vector3.zero;
            found.transform.localRotation = Quaternion.identity;
            found.transform.localScale = Vector3.one;

            bool first = true;
            Bounds bounds = default;

            foreach (MeshFilter filter in filters)
            {
                Bounds local = filter.sharedMesh.bounds;

                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner pick the minus or plus extent on x, y and z,
                    // giving all eight box corners; mapped into the rock's space they also bound
                    // children that are moved or turned.
                    Vector3 point = local.center + Vector3.Scale(local.extents, new Vector3((corner & 1) == 0 ? -1.0f : 1.0f, (corner & 2) == 0 ? -1.0f : 1.0f, (corner & 4) == 0 ? -1.0f : 1.0f));
                    Vector3 mapped = found.transform.InverseTransformPoint(filter.transform.TransformPoint(point));

                    if (first)
                    {
                        bounds = new Bounds(mapped, Vector3.zero);
                        first = false;
                    }
                    else
                    {
                        bounds.Encapsulate(mapped);
                    }
                }
            }

            // A flat or empty measure would blow up the scale division below, so the candidate is
            // skipped.
            if (bounds.size.x < 0.01f || bounds.size.y < 0.01f || bounds.size.z < 0.01f)
            {
                Object.DestroyImmediate(found);
                continue;
            }

            GameObject look = new GameObject("BELBETRA rock look");
            look.transform.SetParent(Templates, false);

            // Scales to 3.52 across (RockSize times 1.1) and 1.7 tall; bounds of 7 by 3.4 by 7
            // give a scale of about 0.503, 0.5, 0.503.
            Vector3 form = new Vector3(RockSize * 1.1f / bounds.size.x, 1.7f / bounds.size.y, RockSize * 1.1f / bounds.size.z);

            // centred on the pivot, with its top just above the collider's
            found.transform.SetParent(look.transform, false);
            found.transform.localScale = form;
            // Puts the bounds centre on the pivot in x and z and the top at 1.13, just above the
            // box top at 1.10; with max.y 3 and a y scale of 0.5, y is 1.13 - 1.5 = -0.37.
            found.transform.localPosition = new Vector3(-bounds.center.x * form.x, 1.13f - bounds.max.y * form.y, -bounds.center.z * form.z);

            rockTemplate = look;
            return rockTemplate;
        }

        // Null here sends MakeRock to its plain cube.
        return null;
    }

    // a solid box to stand on, dressed in the rock look at a random quarter turn,
    // or in a plain cube when no rock could be built
    private void MakeRock(Vector3 place)
    {
        GameObject rock = new GameObject("BELBETRA rock");
        rock.transform.SetParent(transform, false);
        rock.transform.position = place;

        // NameToLayer gives -1 for an unknown name, and the rock then keeps the default layer.
        int layer = LayerMask.NameToLayer("static_solid");

        if (layer >= 0)
        {
            rock.layer = layer;
        }

        BoxCollider box = rock.AddComponent<BoxCollider>();
        // The box spans from 0.6 below the spot to 1.10 above it, partly sunk into the ground;
        // Scorch's height test depends on that top.
        box.size = new Vector3(RockSize, 1.7f, RockSize);
        box.center = new Vector3(0f, 0.25f, 0f);

        GameObject template = RockTemplate();

        if (template != null)
        {
            GameObject look = Object.Instantiate(template, rock.transform, false);
            look.transform.localPosition = Vector3.zero;
            // The int overload excludes 4, so the turn is 0, 90, 180 or 270 degrees, which keeps
            // the look's equal x and z sizes over the unturned box.
            look.transform.localRotation = Quaternion.Euler(0f, Random.Range(0, 4) * 90f, 0f);
            return;
        }

        GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The cube's own collider is removed so only the box collides, and the cube is sized and
        // placed to match the box exactly.
        Object.DestroyImmediate(cube.GetComponent<Collider>());
        cube.transform.SetParent(rock.transform, false);
        cube.transform.localPosition = box.center;
        cube.transform.localScale = box.size;
    }

    // the vanilla wall of fire, without its lights or child emitters, thinned out,
    // looping and dyed red, flattened and spread wider
    private static GameObject FireTemplate()
    {
        if (fireTemplate != null)
        {
            return fireTemplate;
        }

        GameObject bed = Scenery("Fader_WallOfFire_AOE");

        if (bed == null)
        {
            return null;
        }

        foreach (Light retired in bed.GetComponentsInChildren<Light>(true))
        {
            Object.DestroyImmediate(retired.gameObject);
        }

        foreach (ParticleSystem system in bed.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (system == null)
            {
                continue;
            }

            // Only systems directly under the prefab root stay; deeper ones go with their objects,
            // and the null check skips systems already destroyed with them.
            if (system.transform.parent != bed.transform)
            {
                Object.DestroyImmediate(system.gameObject);
                continue;
            }

            ParticleSystem.MainModule main = system.main;
            // Hierarchy scaling lets the root's 2.3, 0.6, 2.3 scale reach the particles.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // Particle count is capped at 45 and emission cut to 40 percent, so a rate of 50 per
            // second becomes 20.
            main.maxParticles = Mathf.Min(main.maxParticles, 45);

            ParticleSystem.EmissionModule emitted = system.emission;
            if (emitted.enabled)
            {
                emitted.rateOverTimeMultiplier *= 0.4f;
            }

            // Looping keeps the fire going for the whole burn.
            main.loop = true;
        }

        BelbetraRedFire.Redden(bed);
        bed.transform.localPosition = Vector3.zero;
        bed.transform.localRotation = Quaternion.identity;
        bed.transform.localScale = new Vector3(2.3f, 0.6f, 2.3f);

        fireTemplate = bed;
        return fireTemplate;
    }

    // a vanilla effect without its lights, its sounds and its distortion ring, dyed red
    private static GameObject Effect(string prefabName)
    {
        GameObject prefab = Scenery(prefabName);

        if (prefab == null)
        {
            return null;
        }

        foreach (Light retired in prefab.GetComponentsInChildren<Light>(true))
        {
            Object.DestroyImmediate(retired.gameObject);
        }

        foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
        {
            Object.DestroyImmediate(source.gameObject);
        }

        foreach (ParticleSystem system in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (system.name == "Distortion Shockwave")
            {
                Object.DestroyImmediate(system.gameObject);
            }
        }

        BelbetraRedFire.Redden(prefab);
        prefab.transform.localPosition = Vector3.zero;
        prefab.transform.localRotation = Quaternion.identity;
        return prefab;
    }

    private static GameObject Seethe()
    {
        // A null result is not cached, so a missing prefab is looked up again on the next call.
        if (seetheTemplate == null)
        {
            seetheTemplate = Effect("fx_Fader_Fissure_Prespawn");
        }

        return seetheTemplate;
    }

    private static GameObject Fissure()
    {
        if (fissureTemplate == null)
        {
            fissureTemplate = Effect("Fader_Fissure_AOE");
        }

        return fissureTemplate;
    }

    // copies of the template on a staggered grid over the circle, each nudged and
    // turned at random
    private void Scatter(GameObject template, Transform parent, float spacing)
    {
        if (template == null)
        {
            return;
        }

        int row = 0;

        // Rows step by spacing times 0.866, about the sine of 60 degrees, and odd rows shift by
        // half a spacing, giving a triangular grid. For fire at 24, z takes -36, -15.2, 5.6 and
        // 26.4, and the circle test keeps 0, 3, 2 and 3 points: eight copies.
        for (float z = -Radius; z <= Radius; z += spacing * 0.866f)
        {
            for (float x = -Radius + row % 2 * spacing * 0.5f; x <= Radius; x += spacing)
            {
                // The test uses the grid point before the jitter, so a copy can land up to about
                // 1.4 outside the circle.
                if (x * x + z * z > Radius * Radius)
                {
                    continue;
                }

                GameObject copy = Object.Instantiate(template, parent, false);
                // Every copy sits 0.1 above the centre's height, whatever the ground under it.
                copy.transform.position = centre + new Vector3(x + Random.Range(-1f, 1f), 0.1f, z + Random.Range(-1f, 1f));
                copy.transform.rotation = Quaternion.Euler(0f, Random.value * 360f, 0f);
            }

            row++;
        }
    }

    // the fire over the circle, and five red point lights: four around it and one
    // in the middle
    private void Ignite(Transform parent)
    {
        Scatter(FireTemplate(), parent, Spacing);

        for (int index = 0; index < 5; index++)
        {
            // Angles step in quarter turns, so the first four lights sit 21.6 out (0.6 of the
            // radius) on four sides; the fifth, at distance zero, is the one in the middle.
            float angle = index * Mathf.PI * 2f / 4f;
            float distance = index == 4 ? 0f : Radius * 0.6f;

            Light light = new GameObject("fire light").AddComponent<Light>();
            light.transform.SetParent(parent, false);
            light.transform.position = centre + new Vector3(Mathf.Sin(angle) * distance, 3f, Mathf.Cos(angle) * distance);
            light.type = LightType.Point;
            light.color = BelbetraRedFire.Light;
            light.range = 32f;
            light.intensity = 2.6f;
            light.shadows = LightShadows.None;
        }
    }
}
