using UnityEngine;

/// <summary>
/// The NPC an investment belongs to; its name keys the investment in Lua calls, loans and saves.
/// </summary>
[CreateAssetMenu(fileName = "NPCInvest", menuName = "ScriptableObjects/Investment/NPCInvest")]
public class NPCInvestSO : ScriptableObject
{
    public string npcName;
}
