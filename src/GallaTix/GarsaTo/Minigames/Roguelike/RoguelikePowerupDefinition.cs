/*
 * Describes one powerup asset: an identity used for display and de-duplication, the effect kind,
 * and its tuning numbers. Getters clamp duration and radius to zero or more, and fall back to the
 * asset name for a blank id or display name. Value is returned raw, and the effect code treats
 * zero or less as a full heal or a full-health hit.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Roguelike
{
    [CreateAssetMenu(fileName = "RoguelikePowerup", menuName = "ScriptableObjects/Roguelike/Powerup")]
    public sealed class RoguelikePowerupDefinition : ScriptableObject
    {
        [Header("Identity")]
        [SerializeField] private string powerupId = "powerup";
        [SerializeField] private string displayName = "Potenciador";
        [SerializeField] private Sprite icon;
        [SerializeField] private RoguelikePowerupEffectType effectType;

        [Header("Effect")]
        [SerializeField] private float duration;
        [SerializeField] private float value = 1f;
        [SerializeField] private float radius = 3f;
        /// <summary>
        /// ~0 sets every layer bit, so by default a blast reaches all layers.
        /// </summary>
        [SerializeField] private LayerMask affectedLayers = ~0;
        [SerializeField] private bool affectsDestructibles;

        /// <summary>
        /// A blank or whitespace-only id falls back to the asset name. This id is the key that
        /// makes a reapplied timed powerup replace its earlier copy.
        /// </summary>
        public string PowerupId => string.IsNullOrWhiteSpace(powerupId) ? name : powerupId;
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? name : displayName;
        public Sprite Icon => icon;
        public RoguelikePowerupEffectType EffectType => effectType;
        public float Duration => Mathf.Max(0f, duration);
        public float Value => value;
        public float Radius => Mathf.Max(0f, radius);
        public LayerMask AffectedLayers => affectedLayers;
        public bool AffectsDestructibles => affectsDestructibles;
    }
}
