using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>
/// Per-instance timing for a guarding creature: the next time the block
/// can answer, and the next time the riposte can be dealt.
/// </summary>
public sealed class BelbetraGuard : MonoBehaviour
{
    /// <summary>
    /// Times compared against the game clock, one pair per creature.
    /// </summary>
    internal float nextBlock;
    internal float nextRiposte;
}
