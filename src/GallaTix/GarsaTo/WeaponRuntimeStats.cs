/*
 * Holds a weapon's base damage and crit settings, plus a list of timed or permanent modifiers, and
 * computes the effective values from them on each read. Setters clamp their inputs, and
 * AddModifier replaces any modifier with the same source. Tick must be called with the elapsed
 * time to count down timed modifiers and drop expired ones.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo
{
    /// <summary>
    /// Bonus bundle used by WeaponRuntimeStats; AddModifier resets Remaining to Duration.
    /// </summary>
    public class CombatModifier
    {
        public string  Source;
        public float   DamageMultiplier = 1f;
        public float   DamageFlatBonus;
        public float   CritChanceBonus;
        public float   Duration;        // <= 0 means permanent until removed
        public float   Remaining;

        public bool HasExpiry => Duration > 0f;
    }

    public class WeaponRuntimeStats
    {
        public float BaseDamage  { get; private set; }
        public float Variance    { get; private set; }
        public float CritChance  { get; private set; }
        public float CritMultiplier { get; private set; } = 1f;

        readonly List<CombatModifier> _modifiers = new List<CombatModifier>();

        public void SetFullProfile(float baseDamage, float variance, float critChance, float critMultiplier)
        {
            BaseDamage     = Mathf.Max(0f, baseDamage);
            SetCritProfile(variance, critChance, critMultiplier);
        }

        public void SetBaseDamage(float baseDamage) => BaseDamage = Mathf.Max(0f, baseDamage);
        public void SetCritProfile(float variance, float critChance, float critMultiplier)
        {
            // Variance and crit chance are kept in 0–1 and the multiplier at 1 or more; for
            // example, a chance of 1.5 becomes 1.
            Variance        = Mathf.Clamp01(variance);
            CritChance      = Mathf.Clamp01(critChance);
            CritMultiplier  = Mathf.Max(1f, critMultiplier);
        }

        public void AddModifier(CombatModifier modifier)
        {
            if (modifier == null) return;
            // A null or empty source skips removal, so modifiers without a source build up.
            if (!string.IsNullOrEmpty(modifier.Source))
                RemoveModifier(modifier.Source); // stack-by-source, last wins

            modifier.Remaining = modifier.Duration;
            _modifiers.Add(modifier);
        }

        public void RemoveModifier(string source)
        {
            if (string.IsNullOrEmpty(source)) return;
            for (int i = _modifiers.Count - 1; i >= 0; i--)
                if (_modifiers[i].Source == source)
                    _modifiers.RemoveAt(i);
        }

        public void ClearModifiers() => _modifiers.Clear();

        public void Tick(float deltaTime)
        {
            // Walks backwards so RemoveAt skips no entries; permanent modifiers are never counted
            // down.
            for (int i = _modifiers.Count - 1; i >= 0; i--)
            {
                CombatModifier m = _modifiers[i];
                if (!m.HasExpiry) continue;

                m.Remaining -= deltaTime;
                if (m.Remaining <= 0f)
                    _modifiers.RemoveAt(i);
            }
        }

        // ---- Effective values ----

        public float EffectiveDamage
        {
            get
            {
                // Multipliers compound and flat bonuses are added after them. Example: base 10
                // with ×1.5, ×2 and +5 gives 35, floored at 0.
                float mult = 1f;
                float flat = 0f;
                for (int i = 0; i < _modifiers.Count; i++)
                {
                    mult *= _modifiers[i].DamageMultiplier;
                    flat += _modifiers[i].DamageFlatBonus;
                }
                return Mathf.Max(0f, BaseDamage * mult + flat);
            }
        }

        public float EffectiveVariance => Variance;

        public float EffectiveCritChance
        {
            get
            {
                float c = CritChance;
                for (int i = 0; i < _modifiers.Count; i++)
                    c += _modifiers[i].CritChanceBonus;
                // Bonuses add to the base chance and are then clamped; 0.9 plus 0.3 gives 1.
                return Mathf.Clamp01(c);
            }
        }

        public float EffectiveCritMultiplier => CritMultiplier;
    }
}
