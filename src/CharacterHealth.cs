/*
 * Reduces incoming damage by flat armor and then a capped percentage before the base Health
 * applies it. It shows a popup with the health actually lost. When the player dies, it keeps the
 * model visible and extends the destruction delay to the longest death clip. It then plays the
 * first named death state it finds after the base kill has run.
 */
using UnityEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;

public class CharacterHealth : Health
{
    /// <summary>
    /// Lower bound in seconds for the player's destruction delay, used even when no death clip is
    /// found.
    /// </summary>
    private const float MinimumPlayerDeathAnimationDuration = 1.25f;

    /// <summary>
    /// Tried in order by PlayDeathAnimation; the first name present on layer 0, by short name or by
    /// "Base Layer." path, is played and the rest are skipped.
    /// </summary>
    private static readonly string[] PlayerDeathStateNames =
    {
        "Dead",
        "Death_PJ",
        "DeathFemNEW_",
        "Death_PJ_Fem",
        "Death"
    };

    public float Armor { get; private set; }
    public float PermanentDamageReduction { get; private set; }
    
    /// <summary>
    /// Never negative: Armor 2 with penalty 5 and bonus 1 gives max(0, -2) = 0.
    /// </summary>
    public float EffectiveArmor => Mathf.Max(0f, Armor - TemporaryArmorPenalty + TemporaryArmorBonus);
    
    protected override void Start()
    {
        base.Start();
    }
    
    protected override void Awake()
    {
        base.Awake();
    } 

    public override void Damage(float damage, GameObject instigator, float flickerDuration, float invincibilityDuration, Vector3 damageDirection, System.Collections.Generic.List<TypedDamage> typedDamages = null)
    {
        // Debug invulnerability covers only the player; other characters still take damage.
        if (DebugGodModeController.IsPlayerInvulnerabilityActive && IsPlayerCharacter()) return;

        // Armor (with temporary boosts) is subtracted flat before the percentage cut, so damage 10
        // with Armor 4 and reduction 0.25 gives (10 - 4) * 0.75 = 4.5. Armor above the hit gives 0.
        damage = Mathf.Max(0f, damage - EffectiveArmor);
        // SetPermanentDamageReduction clamps the reduction to 0..0.9, so this factor always keeps
        // at least 10% of the post-armor damage.
        damage *= (1f - PermanentDamageReduction);

        float previousHealth = CurrentHealth;
        base.Damage(damage, instigator, flickerDuration, invincibilityDuration, damageDirection, typedDamages);
        // Measured after base.Damage, so the popup shows only what the base call really removed;
        // 4.6 lost rounds to 5, and a hit the base ignores gives 0.
        int damageTaken = Mathf.RoundToInt(previousHealth - CurrentHealth);

        if (damageTaken > 0)
        {
            DamagePopupSpawner.Instance?.Play(transform.position, damageTaken, false);
        }
    }

    public override void Kill()
    {
        Animator playerDeathAnimator = null;
        float deathAnimationDuration = MinimumPlayerDeathAnimationDuration;

        // Keep the player visible long enough to play the Dying animation before the scene flow destroys it.
        if (IsPlayerCharacter())
        {
            playerDeathAnimator = GetPlayerDeathAnimator();
            deathAnimationDuration = Mathf.Max(
                MinimumPlayerDeathAnimationDuration,
                GetDeathAnimationDuration(playerDeathAnimator));

            // Keeps the model shown while the death clip plays.
            DisableModelOnDeath = false;
            // Only lengthens the delay: a configured 3 s with a 1.6 s clip stays 3 s.
            DelayBeforeDestruction = Mathf.Max(DelayBeforeDestruction, deathAnimationDuration);
            // Cleared so base.Kill runs without a target animator; it is restored below and then
            // driven directly.
            TargetAnimator = null;
        }

        base.Kill();

        // Null for non-players, and for a player with no Animator found.
        if (playerDeathAnimator != null)
        {
            TargetAnimator = playerDeathAnimator;
            PlayDeathAnimation(playerDeathAnimator);
        }
    }

    public void ChangeArmorValue(float newArmor)
    {
        Armor = newArmor;
    }

    public void SetPermanentDamageReduction(float reduction)
    {
        // 1.2 becomes 0.9 and -0.5 becomes 0.
        PermanentDamageReduction = Mathf.Clamp(reduction, 0f, 0.9f);
    }

    private bool IsPlayerCharacter()
    {
        // Returns false when _character is unset, so such objects are treated as non-players.
        return _character != null && _character.CharacterType == Character.CharacterTypes.Player;
    }

    private Animator GetPlayerDeathAnimator()
    {
        if (_character != null && _character.CharacterAnimator != null)
        {
            return _character.CharacterAnimator;
        }

        // Falls back to the first Animator among the children, including inactive ones.
        return GetComponentInChildren<Animator>(true);
    }

    /// <summary>
    /// Returns the longest matching clip, or 0 when there is none; clips "Death" 0.8 s and "Dead_F"
    /// 1.6 s give 1.6, which Kill keeps over the 1.25 minimum.
    /// </summary>
    private float GetDeathAnimationDuration(Animator animator)
    {
        if (animator == null || animator.runtimeAnimatorController == null)
        {
            return 0f;
        }

        AnimationClip[] clips = animator.runtimeAnimatorController.animationClips;
        float longestDeathClip = 0f;

        for (int i = 0; i < clips.Length; i++)
        {
            AnimationClip clip = clips[i];

            if (clip != null && IsDeathClip(clip))
            {
                longestDeathClip = Mathf.Max(longestDeathClip, clip.length);
            }
        }

        return longestDeathClip;
    }

    private static bool IsDeathClip(AnimationClip clip)
    {
        // Case-insensitive substring match, so "PlayerDEATH_02" counts.
        return clip.name.IndexOf("Death", System.StringComparison.OrdinalIgnoreCase) >= 0
            || clip.name.IndexOf("Dead", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void PlayDeathAnimation(Animator animator)
    {
        if (animator.runtimeAnimatorController == null)
        {
            return;
        }

        // Reactivated so the state can play even if the object or component was switched off.
        animator.gameObject.SetActive(true);
        animator.enabled = true;

        for (int i = 0; i < PlayerDeathStateNames.Length; i++)
        {
            if (TryPlayDeathState(animator, PlayerDeathStateNames[i]))
            {
                return;
            }
        }
    }

    private bool TryPlayDeathState(Animator animator, string stateName)
    {
        int stateHash = Animator.StringToHash(stateName);

        if (animator.HasState(0, stateHash))
        {
            animator.Play(stateHash, 0, 0f);
            // Update(0) applies the state at once instead of waiting for the next animator tick.
            animator.Update(0f);
            return true;
        }

        // Retried with the full path for controllers that only resolve the qualified name.
        int fullStateHash = Animator.StringToHash("Base Layer." + stateName);

        if (animator.HasState(0, fullStateHash))
        {
            animator.Play(fullStateHash, 0, 0f);
            animator.Update(0f);
            return true;
        }

        return false;
    }
}
