/*
 * Editor-created asset holding a list of slogan strings for a store.
 */
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "StoreSlogans", menuName = "ScriptableObjects/Store/Slogans")]
public class StoreSlogansSO : ScriptableObject
{
    public List<string> slogans;
}
