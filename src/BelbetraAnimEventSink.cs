using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    /// <summary>
    /// Receives the character-animator key events the Verr animations raise on this critter; every
    /// handler is empty, so the events are swallowed without effect.
    /// </summary>
    public sealed class BelbetraAnimEventSink : MonoBehaviour
    {
        // The Verr's boss-attack animations raise character-animator key events
        // (SkyskarnBossAttack1A_Eff / 1A_attach / ...) that PSYS resolves through
        // Character.BroadcastMessage. On a custom critter there are no receivers,
        // so Unity logs "SendMessage ... has no receiver" on every fire. The Belbetra
        // animator reaches the Verr's through its overrides; this absorbs whatever
        // the override lands on.
        public void Effect(AnimationEvent e)
        {
        }

        public void Attach(AnimationEvent e)
        {
        }

        public void RemoveAttachments()
        {
        }
    }
}
