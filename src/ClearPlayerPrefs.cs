/*
 * Declares an empty class, so it adds no members or behavior.
 */
using UnityEngine;

public class ClearPlayerPrefs
{
}
