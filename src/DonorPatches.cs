using System;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    // Routes BELBETRA trigger names through the warrior's donor rig. "coaht_" triggers go to the
    // beast donors. Without a rig, a BELBETRA trigger falls back to its vanilla trigger.
    internal static class DonorPatches
    {
        // Prefix for CharacterAnimEvent. Returning false skips the event.
        internal static bool SkipKrigenEvent(CharacterAnimEvent __instance)
        {
            var warrior = __instance.GetComponentInParent<BelbetraDonorRig>();
            // While busy, vanilla's own clip events are dropped so damage and trails come only
            // once, from the donor's forwarded events.
            if (warrior != null) return !warrior.Busy; // the donor's events stand in while busy
            if (BelbetraBeastDonor.AnyBusy(__instance)) return false;
            return !BelbetraEitrskarnBrain.SuppressEvents(__instance);
        }
        internal static void PatchEvents(HarmonyLib.Harmony harmony)
        {
            // While the donor plays, the warrior's own animation events are skipped. The donor's
            // events reach the owner through BelbetraDonorEvents.
            var skip = new HarmonyMethod(typeof(DonorPatches), nameof(SkipKrigenEvent));
            // Each event is patched on its own, so one method missing or failing does not stop the
            // rest.
            foreach (var m in new[] { "Hit", "OnAttackTrigger", "TrailOn", "TrailOff", "Stop", "Speed" })
                try
                {
                    var method = AccessTools.Method(typeof(CharacterAnimEvent), m);
                    if (method != null) harmony.Patch(method, prefix: skip);
                }
                catch (Exception e) { BelbetraPlugin.Log.LogWarning($"Event patch {m} failed: {e.Message}"); }
        }

        [HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
        internal static class TriggerPatch
        {
            private static void Prefix(ZSyncAnimation __instance, ref string name)
            {
                if (name == null) return;
                // Beast donor triggers are checked first since their prefix also begins with
                // "belbetra".
                if (name.StartsWith("coaht_", StringComparison.Ordinal))
                {
                    name = BelbetraBeastDonor.Resolve(__instance, name);
                    return;
                }
                if (!name.StartsWith("belbetra_", StringComparison.Ordinal)) return;
                var rig = __instance.GetComponent<BelbetraDonorRig>();
                // Rewriting name before the RPC runs means vanilla fires the returned trigger in
                // place of the BELBETRA one.
                if (rig != null) { name = rig.Begin(name); return; }
                BelbetraDonorRig.Spec spec;
                // Triggers with no table entry and no rig pass through unchanged.
                if (BelbetraDonorRig.Specs.TryGetValue(name, out spec)) name = spec.Fallback;
            }
        }
    }
}
