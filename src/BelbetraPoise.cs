using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>
/// Marks a creature for poise handling.
/// </summary>
public sealed class BelbetraPoise : MonoBehaviour
{
}
