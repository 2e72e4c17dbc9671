/*
 * Editor-created asset holding the list of slogan strings for the orc store.
 */
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "OrcStoreSlogans", menuName = "ScriptableObjects/Store/OrcSlogans")]
public class OrcStoreSlogansSO : ScriptableObject
{
    public List<string> slogans;
}
