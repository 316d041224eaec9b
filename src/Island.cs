using UnityEngine;

/// <summary>
/// Marks a floating island; IslandManager finds it as a respawn target.
/// </summary>
public class Island : MonoBehaviour
{
}
