/*
 * Holds a forge level, kept at 1 or above in the Inspector, and exposes it read-only.
 */
using UnityEngine;

public class BlacksmithForgeLevel : MonoBehaviour
{
    [Min(1)]
    [SerializeField] private int forgeLevel = 1;

    public int ForgeLevel => forgeLevel;
}
