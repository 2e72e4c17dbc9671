/*
 * Fade parameters for quest moves; fadeID is matched against MMFadeOutEvent IDs to finish NPC
 * moves.
 */
using MoreMountains.Tools;
using UnityEngine;

[CreateAssetMenu(fileName = "SequenceSettings", menuName = "ScriptableObjects/Quest/Settings")]
public class QuestSequenceSettingsSO : ScriptableObject
{
    public bool ignoreTimeScale;
    public int fadeID;
    public float fadeInDuration;
    public float targetAlpha;
    public MMTweenType curve;
}
