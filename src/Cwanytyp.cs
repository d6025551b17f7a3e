/*
 * Keeps a trophy-contract NPC circling the start temple altar while pulling a jointed physics
 * cart, and spawns or removes it as the local player comes and goes. Each peer derives his
 * position on the circle from network time, so the walk stays in step without syncing. Physics
 * steps move the kinematic walker and steer the cart, frame updates handle cart recovery and
 * proximity chat, and Interact or Complete read, advance and save the per-player contract state.
 * CwanyManager.Tick must be called repeatedly, and it is the only code here that creates or
 * destroys him.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

// Cwanytyp walks around the starting temple altar pulling a cart and hands out trophy
// contracts in three stages, paying rewards and sometimes sharing rumors.
public sealed class Cwanytyp : MonoBehaviour, Hoverable, Interactable
{
    private const string Title = "Cwanytyp";
    // Centre of the circle he walks around.
    internal Vector3 Center;
    /// <summary>
    /// Kinematic body moved only through MovePosition and MoveRotation; it is also the joint's
    /// connected body, so the cart is dragged along.
    /// </summary>
    private Rigidbody body;
    /// <summary>
    /// Rigidbody on a separate root object, so OnDestroy has to remove it by hand.
    /// </summary>
    private Rigidbody cart;
    /// <summary>
    /// Current position on the circle in radians, always kept within 0 to 2π.
    /// </summary>
    private float angle;
    /// <summary>
    /// Index of the last line spoken, shared across every text array so that Pick avoids an
    /// immediate repeat.
    /// </summary>
    private int lastLine = -1;
    private float pauseUntil, nextBanter, nextCartCheck;
    /// <summary>
    /// Stays false until Spawn finishes setting up, and FixedUpdate does nothing before that.
    /// </summary>
    private bool started;
    private bool greeted;
    /// <summary>
    /// Tongue tip in the cart's local space; the cart is placed and jointed so that this point
    /// meets Hitch.
    /// </summary>
    private static readonly Vector3 CartTip = new(0.026f, 0.392f, 1.04f);
    // Hitch point on the walker the cart tongue is jointed to.
    private static readonly Vector3 Hitch = new(0f, 0.392f, -0.5f);

    /// <summary>
    /// Builds the walker at the point on the circle that matches the current network time. If the
    /// walker model or cart fails to build, the half-built object is destroyed and the error is
    /// rethrown so that CwanyManager can back off.
    /// </summary>
    internal static Cwanytyp Spawn(Vector3 center)
    {
        GameObject go = new GameObject("BELBETRA_Cwanytyp");
        go.layer = LayerMask.NameToLayer("character");
        Cwanytyp n = go.AddComponent<Cwanytyp>();
        n.Center = center;
        n.angle = TargetAngle();
        n.started = true;
        // The circle's own y is only a fallback for when ground height can't be read.
        go.transform.position = n.PointOn(n.angle, center.y);
        go.transform.rotation = Quaternion.LookRotation(n.Forward(n.angle));
        n.body = go.AddComponent<Rigidbody>();
        n.body.isKinematic = true;
        n.body.interpolation = RigidbodyInterpolation.Interpolate;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.32f;
        capsule.height = 1.25f;
        capsule.center = new Vector3(0, 0.63f, 0);
        try
        {
            BelbetraAssets.AddWalker(go, "cwanytyp");
            n.BuildCart(capsule);
        }
        catch
        {
            UnityEngine.Object.Destroy(go);
            throw;
        }
        return n;
    }

    /// <summary>
    /// Creates the cart as its own object, places it behind the walker and joins it with a spring
    /// joint.
    /// </summary>
    private void BuildCart(Collider self)
    {
        GameObject cartObject = new GameObject("BELBETRA_CwanyCart");
        cartObject.layer = LayerMask.NameToLayer("vehicle");
        GameObject mesh = BelbetraAssets.AddStatic(cartObject.transform, "cart");
        mesh.transform.localRotation = Quaternion.Euler(0, 180, 0);
        // The imported up-axis turns the source tongue off centre.
        mesh.transform.localPosition = new Vector3(0.07f, 0, 0);

        // One low collider is much more stable on rolling terrain than separate floor legs.
        BoxCollider floor = cartObject.AddComponent<BoxCollider>();
        floor.center = new Vector3(0, 0.62f, -0.2f);
        floor.size = new Vector3(0.6f, 0.5f, 1f);
        // Frictionless wheels on either side.
        PhysicsMaterial wheelTerrain = new PhysicsMaterial("BELBETRA wheel")
        {
            dynamicFriction = 0, staticFriction = 0,
            frictionCombine = PhysicsMaterialCombine.Minimum
        };
        foreach (float x in new[] { -0.28f, 0.28f })
        {
            SphereCollider wheel = cartObject.AddComponent<SphereCollider>();
            wheel.radius = 0.38f;
            wheel.center = new Vector3(x, 0.38f, -0.267f);
            wheel.sharedMaterial = wheelTerrain;
        }
        GameObject cartPrefab = ZNetScene.instance.GetPrefab("Cart");
        Vagon cartStats = cartPrefab != null ? cartPrefab.GetComponent<Vagon>() : null;
        cartObject.transform.rotation = transform.rotation;
        // Subtracting the rotated CartTip puts the cart's tongue tip exactly on the walker's hitch
        // in world space.
        cartObject.transform.position = transform.TransformPoint(Hitch) - cartObject.transform.rotation * CartTip;
        cart = cartObject.AddComponent<Rigidbody>();
        // Use the stock cart's mass when it is available.
        cart.mass = (cartStats != null ? cartStats.m_baseMass : 20f);
        cart.linearDamping = 0.3f;
        cart.angularDamping = 2;
        cart.interpolation = RigidbodyInterpolation.Interpolate;
        cart.centerOfMass = new Vector3(0, 0.45f, -0.15f);
        cart.maxDepenetrationVelocity = 2;

        // Stops the walker's capsule and the cart's colliders from pushing each other apart
        // through the joint.
        foreach (Collider collider in cartObject.GetComponents<Collider>())
        {
            Physics.IgnoreCollision(self, collider);
        }
        // A springy limited joint keeps the cart following the walker.
        ConfigurableJoint joint = cartObject.AddComponent<ConfigurableJoint>();
        joint.autoConfigureConnectedAnchor = false;
        joint.anchor = CartTip;
        joint.connectedAnchor = Hitch;
        joint.xMotion = ConfigurableJointMotion.Limited;
        joint.yMotion = ConfigurableJointMotion.Limited;
        joint.zMotion = ConfigurableJointMotion.Limited;
        // The tiny limit combined with the spring lets the tongue stretch slightly and spring
        // back, instead of a rigid link jerking the cart.
        joint.linearLimit = new SoftJointLimit { limit = 0.001f };
        joint.linearLimitSpring = new SoftJointLimitSpring
        {
            spring = (cartStats != null ? cartStats.m_spring : 5000f),
            damper = (cartStats != null ? cartStats.m_springDamping : 1000f)
        };
        joint.zMotion = ConfigurableJointMotion.Locked;
        joint.connectedBody = body;
    }

    private void OnDestroy()
    {
        if (cart != null)
        {
            Destroy(cart.gameObject);
        }
        if (Chat.instance != null)
        {
            Chat.instance.ClearNpcText(gameObject);
        }
    }

    /// <summary>
    /// Angle is time × speed ÷ radius, wrapped to one turn. For example, speed 1, radius 10 and 100
    /// s give 10 rad, which wraps to about 3.72 rad.
    /// </summary>
    private static float TargetAngle()
    {
        return (float)(ZNet.instance.GetTimeSeconds() * BelbetraBunch.WalkSpeed.Value / BelbetraBunch.WalkRadius.Value % (Math.PI * 2));
    }

    /// <summary>
    /// Tangent of the circle for increasing angle (the derivative of cos, sin), so the walker faces
    /// his direction of travel.
    /// </summary>
    private Vector3 Forward(float a)
    {
        return new Vector3(-Mathf.Sin(a), 0, Mathf.Cos(a));
    }

    private Vector3 PointOn(float a, float fallbackHeight)
    {
        Vector3 p = Center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * BelbetraBunch.WalkRadius.Value;
        // Keeps the target at least 0.5 below water level when ground is found, and uses
        // fallbackHeight when it is not.
        p.y = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float ground)
            ? Mathf.Max(ground, ZoneSystem.instance.m_waterLevel - 0.5f) : fallbackHeight;
        return p;
    }

    private void FixedUpdate()
    {
        if (!started || ZNet.instance == null)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        // Stops while an interaction pause is active or any player is within 2.5 m.
        bool paused = Time.time < pauseUntil;
        if (!paused)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && Vector3.Distance(p.transform.position, transform.position) < 2.5f)
                {
                    paused = true;
                    break;
                }
            }
        }
        if (!paused)
        {
            // How far the synced target is ahead, wrapped to 0 to 2π. Under π he is behind and
            // walks 1.5×; above π the target is really behind him, so he slows to 0.9× and lets it
            // catch up. Target 1.0 with angle 0.5 gives 0.5, so he walks at 1.5×.
            float missed = Mathf.Repeat(TargetAngle() - angle, Mathf.PI * 2);
            float speed = missed < 0.01f ? 1 : (missed < Mathf.PI ? 1.5f : 0.9f);
            angle = Mathf.Repeat(angle + BelbetraBunch.WalkSpeed.Value * speed / BelbetraBunch.WalkRadius.Value * dt, Mathf.PI * 2);
        }
        Vector3 target = PointOn(angle, body.position.y);
        // Height changes at most 2 m/s, which smooths steps in the ground samples.
        target.y = Mathf.MoveTowards(body.position.y, target.y, dt * 2);
        body.MovePosition(target);
        body.MoveRotation(Quaternion.LookRotation(Forward(angle)));
        if (cart == null)
        {
            return;
        }
        // Damp the cart's sideways sliding.
        float lateral = Vector3.Dot(cart.linearVelocity, cart.transform.right);
        cart.AddForce(-cart.transform.right * lateral * 0.35f, ForceMode.VelocityChange);
    }

    /// <summary>
    /// Checks the cart once per second, then runs greeting, farewell and banter for the local
    /// player only.
    /// </summary>
    private void Update()
    {
        if (cart != null && Time.time > nextCartCheck)
        {
            nextCartCheck = Time.time + 1f;
            Vector3 hitch = transform.TransformPoint(Hitch);
            // Reset a tipped or detached cart back onto the hitch.
            if (cart.transform.up.y < 0.3f || Vector3.Distance(cart.transform.TransformPoint(CartTip), hitch) > 1.5f)
            {
                cart.transform.rotation = transform.rotation;
                cart.transform.position = hitch - transform.rotation * CartTip;
                cart.linearVelocity = Vector3.zero;
                cart.angularVelocity = Vector3.zero;
            }
        }
        Player local = Player.m_localPlayer;
        if (local == null || Chat.instance == null)
        {
            return;
        }
        float d = Vector3.Distance(local.transform.position, transform.position);
        // Beyond 12 m the greeting resets, and a farewell is said only if the player is still
        // within 20 m. Between 8 and 12 m nothing changes, which keeps the greeting from
        // flickering at the edge.
        if (d > 12)
        {
            if (greeted && d < 20)
            {
                Say(Pick(CwanyTexts.Farewell));
            }
            greeted = false;
            return;
        }
        if (d > 8)
        {
            return;
        }
        if (!greeted)
        {
            greeted = true;
            Say(Pick(CwanyTexts.Greeting));
            nextBanter = Time.time + UnityEngine.Random.Range(20f, 35f);
            return;
        }
        if (Time.time > nextBanter && !Chat.instance.IsDialogVisible(gameObject))
        {
            Say(Banter(0.25f));
            nextBanter = Time.time + UnityEngine.Random.Range(25f, 45f);
        }
    }

    /// <summary>
    /// lore is the chance of a lore line. Otherwise at night there is a 30% chance of a night line,
    /// and if neither applies an idle set is chosen at random and a line picked from it.
    /// </summary>
    private string Banter(float lore)
    {
        if (UnityEngine.Random.value < lore)
        {
            return Pick(CwanyTexts.Lore);
        }
        if (EnvMan.instance != null && EnvMan.IsNight() && UnityEngine.Random.value < 0.3f)
        {
            return Pick(CwanyTexts.Night);
        }
        return Pick(CwanyTexts.Idle[UnityEngine.Random.Range(0, CwanyTexts.Idle.Length)]);
    }

    /// <summary>
    /// If the random index equals lastLine it moves on by one, wrapping around. A one-line array
    /// still returns its only line.
    /// </summary>
    private string Pick(string[] lines)
    {
        int chosen = UnityEngine.Random.Range(0, lines.Length);
        if (chosen == lastLine)
        {
            chosen = (chosen + 1) % lines.Length;
        }
        lastLine = chosen;
        return lines[chosen];
    }

    private void Say(string text)
    {
        if (Chat.instance != null)
        {
            Chat.instance.SetNpcText(gameObject, Vector3.up * 1.9f, 20f, 8f, Title, text, false);
        }
    }

    public string GetHoverName()
    {
        return Title;
    }

    public float GetHoverOffset()
    {
        return 0;
    }

    /// <summary>
    /// Reloads the player's state on every hover. Progress is capped at the required count, so 7
    /// trophies held against 5 needed shows 5/5.
    /// </summary>
    public string GetHoverText()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return Title;
        }
        CwanyState state = CwanyState.Load(player);
        string help = "Cwanytyp\n[<color=yellow><b>$KEY_Use</b></color>] "
            + (state.Contract < 0 ? "Take a contract" : "Hand in the contract")
            + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Talk";
        if (state.Contract >= 0)
        {
            CwanyContracts.Contract contract = CwanyContracts.Pool[state.Tier][state.Contract];
            ItemDrop.ItemData.SharedData trophy = CwanyContracts.Shared(contract.Trophy);
            int have = trophy != null ? player.GetInventory().CountItems(trophy.m_name) : 0;
            help += "\nContract " + (state.Tier + 1) + "/3: "
                + CwanyContracts.Describe(state) + " (" + Mathf.Min(have, contract.Count)
                + "/" + contract.Count + ")";
        }
        return Localization.instance.Localize(help);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    /// <summary>
    /// Handles a press only from the local player and ignores held presses. A plain press takes or
    /// hands in a contract, and the alt press only chats.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || player == null || player != Player.m_localPlayer)
        {
            return false;
        }
        // Let the player look over the route without the walker sliding under the prompt.
        pauseUntil = Time.time + 6;
        nextBanter = Time.time + UnityEngine.Random.Range(30f, 55f);
        if (alt)
        {
            Say(Banter(0.45f));
            return true;
        }
        CwanyState state = CwanyState.Load(player);
        if (state.Contract < 0)
        {
            // Assign may leave Contract negative; the state is saved anyway, and the paper and
            // offer are given only when a contract was actually set.
            CwanyContracts.Assign(state);
            state.Save(player);
            if (state.Contract >= 0)
            {
                CwanyContracts.GivePaper(player, state);
                Say(string.Format(Pick(CwanyTexts.Offer), CwanyContracts.Describe(state)));
            }
            return true;
        }
        CwanyContracts.Contract contract = CwanyContracts.Pool[state.Tier][state.Contract];
        ItemDrop.ItemData.SharedData trophy = CwanyContracts.Shared(contract.Trophy);
        // If the trophy item can't be resolved, the contract is dropped so the player isn't stuck
        // with it.
        if (trophy == null)
        {
            state.Contract = -1;
            state.Save(player);
            return true;
        }
        if (player.GetInventory().CountItems(trophy.m_name) < contract.Count)
        {
            Say(Pick(CwanyTexts.Waiting));
            return true;
        }
        Complete(player, state, trophy.m_name, contract.Count);
        return true;
    }

    // Consume the trophies and pay the reward. After the third stage a rumor may be shared
    // and the stages start over in the next cycle.
    internal void Complete(Player player, CwanyState state, string trophyName, int count)
    {
        if (count > 0)
        {
            player.GetInventory().RemoveItem(trophyName, count);
        }
        CwanyContracts.RemovePaper(player, state);
        // Read before Pay and before the tier advances, so it is the stage number that was just
        // finished (1 to 3).
        int contractNumber = state.Tier + 1;
        List<string> payment = CwanyContracts.Pay(player, state);
        // True when Pay returns more entries than the stage number; this chooses the Part line
        // over the Done line.
        bool reward = payment.Count > contractNumber;
        // Must be evaluated before the tier wraps to 0 below, because only the third stage (Tier
        // 2) can share a rumor.
        bool sharesRumor = state.Tier == 2 && BelbetraRumors.Ask(player);
        bool rewardedWay = BelbetraCastle.Reveal(player);
        if (state.Tier == 2)
        {
            state.Tier = 0;
            state.Cycle++;
        }
        else
        {
            state.Tier++;
        }
        state.Contract = -1;
        state.Save(player);
        // A revealed location replaces the normal line and any rumor.
        Say(rewardedWay ? Pick(CwanyTexts.Way)
            : Pick(reward ? CwanyTexts.Part : CwanyTexts.Done) + (sharesRumor ? "\n" + Pick(CwanyTexts.Rumor) : ""));
        player.Message(MessageHud.MessageType.Center,
            rewardedWay ? "Cwany told you about Cult location, check map" : "Contract complete");
        BelbetraPlugin.Log.LogInfo("BELBETRA Cwanytyp: contract paid; cycle=" + (state.Cycle + 1)
            + " position=" + (state.Tier + 1) + " rewards=" + string.Join(", ", payment));
    }
}

// Spawns and despawns the walker near the starting temple altar.
internal static class CwanyManager
{
    /// <summary>
    /// The single live walker, or null; only Tick and Despawn set it.
    /// </summary>
    internal static Cwanytyp Npc;
    /// <summary>
    /// The world instance the cached altar and Forced belong to; a change of instance clears both.
    /// </summary>
    private static ZNet world;
    private static Vector3? altar;
    /// <summary>
    /// When set, skips the in-game day requirement for spawning.
    /// </summary>
    internal static bool Forced;
    private static float next;

    /// <summary>
    /// Runs its checks at most once per second. Despawn happens beyond 95 m but spawn needs 75 m,
    /// so a player near the boundary does not cause repeated respawns.
    /// </summary>
    internal static void Tick()
    {
        if (Time.time < next)
        {
            return;
        }
        next = Time.time + 1;
        if (ZNet.instance != world)
        {
            world = ZNet.instance;
            altar = null;
            Forced = false;
            Despawn();
        }
        Player player = Player.m_localPlayer;
        if (player == null || world == null || ZoneSystem.instance == null || EnvMan.instance == null || ZNetScene.instance == null)
        {
            Despawn();
            return;
        }
        if (!altar.HasValue)
        {
            altar = FindAltar();
        }
        if (!altar.HasValue)
        {
            return;
        }
        bool ready = Forced || EnvMan.instance.GetDay() > BelbetraBunch.SpawnAfterDays.Value;
        float distance = Vector3.Distance(player.transform.position, altar.Value);
        if (Npc != null)
        {
            if (!ready || distance > 95)
            {
                Despawn();
            }
            return;
        }
        // Also waits until the altar's zone is loaded, so the ground height and cart physics have
        // terrain to work with.
        if (!ready || distance > 75 || !ZoneSystem.instance.IsZoneLoaded(altar.Value))
        {
            return;
        }
        try
        {
            Npc = Cwanytyp.Spawn(altar.Value);
            BelbetraPlugin.Log.LogInfo("BELBETRA Cwanytyp: walking around the altar at " + altar.Value);
        }
        catch (Exception error)
        {
            // After a failed spawn the next attempt is delayed by 30 s instead of 1 s.
            next = Time.time + 30;
            BelbetraPlugin.Log.LogError("BELBETRA Cwanytyp spawn failed: " + error);
        }
    }

    internal static void Despawn()
    {
        if (Npc != null)
        {
            UnityEngine.Object.Destroy(Npc.gameObject);
        }
        Npc = null;
    }

    /// <summary>
    /// First searches for the StartTemple location nearest the world origin; if that fails, falls
    /// back to the known map location icons. Returns null when neither has it.
    /// </summary>
    internal static Vector3? FindAltar()
    {
        if (ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out ZoneSystem.LocationInstance startTemple))
        {
            return startTemple.m_position;
        }

        Dictionary<Vector3, string> known = new();
        ZoneSystem.instance.GetLocationIcons(known);
        foreach (KeyValuePair<Vector3, string> pair in known)
        {
            if (pair.Value == "StartTemple")
            {
                return pair.Key;
            }
        }
        return null;
    }
}
