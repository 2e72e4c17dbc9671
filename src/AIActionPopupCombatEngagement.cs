using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;

/// <summary>
/// Per-enemy runtime action that registers a popup-suppression interest only while the
/// brain is in a combat state (Moving/Attack/CoolDown/PlayerDetected).
///
/// The action is added only to the combat states, so leaving them
/// is how the brain knows to deregister.
/// </summary>
public sealed class AIActionPopupCombatEngagement : AIAction
{
	private Health _health;
	private bool _subscribedToHealth;

	public override void PerformAction()
	{
		// State-driven; nothing per-frame is needed.
	}

	public override void OnEnterState()
	{
		base.OnEnterState();
		RegisterIfAlive();
	}

	public override void OnExitState()
	{
		base.OnExitState();
		// Leaving any combat state always removes this enemy, whatever the reason for leaving.
		FinancialPopupSuppressionRegistry.UnregisterEnemy(this);
	}

	/// <summary>
	/// Called by <see cref="EnemyCombatPopupSuppressionInstaller"/> when it injects
	/// this action into a brain's combat states.
	/// </summary>
	public void Bind(AIBrain brain, Health health)
	{
		// Unsubscribing first means repeated Bind calls, one for each scene load that finds this
		// brain, never stack handlers on the same Health.
		UnsubscribeFromHealth();

		_brain = brain;
		_health = health;
		Label = "Popup Combat Engagement";
		// OnlyOnce stops later Initialization calls from the brain from running setup again.
		InitializationMode = InitializationModes.OnlyOnce;
		Initialization();

		SubscribeToHealth();

		// If the brain is already mid-combat at install time, register immediately.
		if (_brain != null && _brain.CurrentState != null
			&& EnemyCombatPopupSuppressionInstaller.IsCombatState(_brain.CurrentState.StateName))
		{
			RegisterIfAlive();
		}
	}

	private void OnEnable()
	{
		// Brain state may already be combat when this MonoBehaviour re-enables.
		if (_brain != null && _brain.CurrentState != null
			&& EnemyCombatPopupSuppressionInstaller.IsCombatState(_brain.CurrentState.StateName))
		{
			RegisterIfAlive();
		}
	}

	/// <summary>
	/// A disabled enemy must not keep suppressing popups; it registers again on enable if still in
	/// combat.
	/// </summary>
	private void OnDisable()
	{
		FinancialPopupSuppressionRegistry.UnregisterEnemy(this);
	}

	private void OnDestroy()
	{
		FinancialPopupSuppressionRegistry.UnregisterEnemy(this);
		UnsubscribeFromHealth();
	}

	private void RegisterIfAlive()
	{
		// Dead or inactive enemies never register, so a corpse left in a combat state does not
		// hold popups back.
		if (_health != null && _health.CurrentHealth > 0f && gameObject.activeInHierarchy)
		{
			FinancialPopupSuppressionRegistry.RegisterEnemy(this);
		}
	}

	private void SubscribeToHealth()
	{
		if (_health == null || _subscribedToHealth) return;
		_health.OnDeath += HandleDeath;
		_health.OnRevive += HandleRevive;
		_subscribedToHealth = true;
	}

	private void UnsubscribeFromHealth()
	{
		// Also resets the flag when Health was lost, so a new Health can be subscribed later.
		if (_health == null || !_subscribedToHealth)
		{
			_subscribedToHealth = false;
			return;
		}
		_health.OnDeath -= HandleDeath;
		_health.OnRevive -= HandleRevive;
		_subscribedToHealth = false;
	}

	private void HandleDeath()
	{
		// Stop suppressing the moment the character dies.
		FinancialPopupSuppressionRegistry.UnregisterEnemy(this);
	}

	/// <summary>
	/// A revived enemy resumes suppression only if its brain is still in a combat state.
	/// </summary>
	private void HandleRevive()
	{
		if (_brain != null && _brain.CurrentState != null
			&& EnemyCombatPopupSuppressionInstaller.IsCombatState(_brain.CurrentState.StateName))
		{
			RegisterIfAlive();
		}
	}
}

/// <summary>
/// Scene-load (and startup) installer that adds <see cref="AIActionPopupCombatEngagement"/>
/// to every enemy brain's combat states. Running once per scene load guarantees
/// later enemy spawns get the hook installed without per-prefab configuration.
/// </summary>
internal static class EnemyCombatPopupSuppressionInstaller
{
	/// <summary>
	/// Runs before any scene loads; removing before adding keeps exactly one handler when the
	/// domain is not reloaded.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetRuntimeState()
	{
		// Subscribe globally so any scene load gets the hook installed.
		SceneManager.sceneLoaded -= HandleSceneLoaded;
		SceneManager.sceneLoaded += HandleSceneLoaded;
	}

	/// <summary>
	/// The first scene may load before the sceneLoaded handler sees it, so every brain loaded at
	/// that point is covered here.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	private static void InstallAfterInitialSceneLoad()
	{
		InstallForAllLoadedBrains();
	}

	/// <summary>
	/// Exact, case-sensitive names; a state renamed in a brain stops being treated as combat.
	/// </summary>
	internal static bool IsCombatState(string stateName)
	{
		return stateName == "Moving"
			|| stateName == "Attack"
			|| stateName == "CoolDown"
			|| stateName == "PlayerDetected";
	}

	private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
	{
		InstallForScene(scene);
	}

	private static void InstallForAllLoadedBrains()
	{
		// Includes inactive objects so enemies enabled later are already set up.
		AIBrain[] allBrains = UnityEngine.Object.FindObjectsByType<AIBrain>(FindObjectsInactive.Include, FindObjectsSortMode.None);
		foreach (AIBrain brain in allBrains)
		{
			InstallForBrain(brain);
		}
	}

	private static void InstallForScene(Scene scene)
	{
		if (!scene.IsValid() || !scene.isLoaded) return;
		GameObject[] rootObjects = scene.GetRootGameObjects();
		foreach (GameObject root in rootObjects)
		{
			AIBrain[] brains = root.GetComponentsInChildren<AIBrain>(true);
			foreach (AIBrain brain in brains)
			{
				InstallForBrain(brain);
			}
		}
	}

	private static void InstallForBrain(AIBrain brain)
	{
		if (brain == null || brain.States == null) return;

		// Exclude bosses: their "CoolDown" state is not a post-attack cooldown.
		if (BossBattleActivity.IsBossInstance(brain)) return;

		// Character and Health may sit above or below the brain in the hierarchy, so both
		// directions are searched.
		Character character = brain.GetComponentInParent<Character>();
		if (character == null) character = brain.GetComponentInChildren<Character>(true);
		// Only AI characters qualify, which keeps player-side brains out.
		if (character == null || character.CharacterType != Character.CharacterTypes.AI) return;

		Health health = brain.GetComponentInParent<Health>();
		if (health == null) health = brain.GetComponentInChildren<Health>(true);
		if (health == null) return;

		// Only brains that actually have a Moving/Attack/etc. combat state are eligible.
		bool hasCombatState = false;
		for (int i = 0; i < brain.States.Count; i++)
		{
			AIState state = brain.States[i];
			if (state == null) continue;
			if (IsCombatState(state.StateName))
			{
				hasCombatState = true;
				break;
			}
		}
		if (!hasCombatState) return;

		// Idempotent: skip if a previous pass already installed the component on this brain.
		AIActionPopupCombatEngagement action = brain.GetComponent<AIActionPopupCombatEngagement>();
		if (action == null)
		{
			action = brain.gameObject.AddComponent<AIActionPopupCombatEngagement>();
		}
		action.Bind(brain, health);

		// Inject the action into every combat state's actions list. If already present, skip.
		for (int i = 0; i < brain.States.Count; i++)
		{
			AIState state = brain.States[i];
			if (state == null || state.Actions == null) continue;
			if (!IsCombatState(state.StateName)) continue;
			if (state.Actions.Contains(action)) continue;
			state.Actions.Add(action);
		}
	}
}
