/*
 * Shows floating damage numbers for hits that player-owned damage sources deal to enemies. One
 * spawner is kept through the static Instance: a bootstrap before the first scene creates a
 * persistent fallback when none is found, and a spawner placed in a scene replaces that fallback.
 * Destroying the scene spawner, unless the application is quitting, makes a new fallback. While
 * enabled it receives damage-taken events and filters them by source owner and target. It passes
 * accepted hits to Play, which projects the hit into a lazily built overlay canvas and starts a
 * pooled flyout, giving it ReturnFlyout so it can rejoin the queue.
 */
using System.Collections.Generic;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using TMPro;
using UnityEngine;

/// <summary>
/// Presents and pools player-to-enemy damage flyout numbers.
/// It has no gameplay ownership and does not touch AdventureItemsManager or ProgressTracker.
/// </summary>
public class DamagePopupSpawner : MonoBehaviour, MMEventListener<MMDamageTakenEvent>
{
	private const string DebugPrefix = "[DamagePopupTrace]";
	private const bool DebugLogging = true;
	private const string RuntimeFallbackName = "DamagePopupSpawner (Runtime)";

	[Header("Sorting")]
	[SerializeField] private int sortingOrder = 32750;

	[Header("Motion")]
	[SerializeField] private float flyDuration = 0.45f;
	/// <summary>
	/// Canvas-local rise of the end point; a crit adds critRiseDistanceBonus, so 20 becomes 28.
	/// </summary>
	[SerializeField] private float riseDistance = 20f;
	/// <summary>
	/// Each popup's end point shifts sideways by a random amount between minus and plus this value;
	/// the start point is not shifted.
	/// </summary>
	[SerializeField] private float horizontalJitter = 10f;
	[SerializeField] private float worldYOffset = 0.75f;
	/// <summary>
	/// Passed unchanged to every flyout's Play.
	/// </summary>
	[SerializeField] private float arcHeight;

	[Header("Normal Hit")]
	[SerializeField] private Color normalColor = new Color(1f, 0.38f, 0.22f);
	[SerializeField] private float normalFontSize = 28f;
	[SerializeField] private float normalPopScale = 1f;

	/// <summary>
	/// Crit values are picked only when Play receives isCrit true; the damage-event path always
	/// passes false.
	/// </summary>
	[Header("Critical Hit")]
	[SerializeField] private Color critColor = new Color(1f, 0.86f, 0.18f);
	[SerializeField] private float critFontSize = 42f;
	[SerializeField] private float critPopScale = 1.2f;
	[SerializeField] private float critRiseDistanceBonus = 8f;

	/// <summary>
	/// WarmPool fills the queue to this count, or to one when it is zero or negative; the pool
	/// still grows past it when more flyouts are in flight at once.
	/// </summary>
	[Header("Pool")]
	[SerializeField] private int poolSize = 12;
	[SerializeField] private TMP_FontAsset fontOverride;

	private readonly Queue<DamageNumberFlyout> _pool = new Queue<DamageNumberFlyout>();
	private static DamagePopupSpawner _instance;
	/// <summary>
	/// Static and only ever set to true, so once quitting starts Instance returns null instead of
	/// building a new fallback while objects are torn down.
	/// </summary>
	private static bool _applicationQuitting;
	private Canvas _canvas;
	private RectTransform _canvasRect;
	private Camera _worldCamera;
	private bool _poolWarmed;
	private bool _runtimeFallback;
	/// <summary>
	/// True only while Instance runs AddComponent; Awake runs inside that call, so this flag is how
	/// the new component knows it is a fallback.
	/// </summary>
	private static bool _creatingRuntimeFallback;

	/// <summary>
	/// Runs before the first scene loads, so reading Instance here creates the persistent fallback
	/// when no spawner can be found.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
	private static void Bootstrap()
	{
		Log("Bootstrap requested.");
		_ = Instance;
	}

	/// <summary>
	/// Resolves in order: null while quitting, the cached instance, any spawner in the loaded
	/// scenes, then a new host object whose Awake registers itself.
	/// </summary>
	public static DamagePopupSpawner Instance
	{
		get
		{
			if (_applicationQuitting)
			{
				return null;
			}

			if (_instance == null)
			{
				_instance = FindObjectOfType<DamagePopupSpawner>();
			}

			if (_instance == null)
			{
				var host = new GameObject(RuntimeFallbackName);
				try
				{
					_creatingRuntimeFallback = true;
					_instance = host.AddComponent<DamagePopupSpawner>();
				}
				finally
				{
					_creatingRuntimeFallback = false;
				}
				Log("Created runtime DamagePopupSpawner instance.");
			}
			return _instance;
		}
	}

	private void Awake()
	{
		_runtimeFallback = _creatingRuntimeFallback || name == RuntimeFallbackName;

		// A scene spawner beats a fallback, so a scene that brings its own spawner destroys the
		// bootstrap fallback; any other duplicate, such as a second scene spawner, destroys
		// itself.
		if (_instance != null && _instance != this)
		{
			if (_instance._runtimeFallback && !_runtimeFallback)
			{
				Log($"Scene DamagePopupSpawner '{name}' is replacing runtime fallback '{_instance.name}'.");
				Destroy(_instance.gameObject);
			}
			else
			{
				Log($"Duplicate DamagePopupSpawner '{name}' destroyed. Active instance='{_instance.name}'.");
				Destroy(gameObject);
				return;
			}
		}

		// Also removes fallbacks that _instance no longer points to, so a scene spawner never
		// receives events alongside one.
		if (!_runtimeFallback)
		{
			var fallbacks = FindObjectsOfType<DamagePopupSpawner>();
			for (var i = 0; i < fallbacks.Length; i++)
			{
				var existing = fallbacks[i];
				if (existing != null && existing != this && existing._runtimeFallback)
				{
					Log($"Scene DamagePopupSpawner '{name}' found and removed runtime fallback '{existing.name}'.");
					Destroy(existing.gameObject);
				}
			}
		}

		_instance = this;
		if (_runtimeFallback)
		{
			transform.SetParent(null);
			DontDestroyOnLoad(gameObject);
			Log($"Awake on runtime fallback '{name}'.");
		}
		else
		{
			Log($"Awake on scene DamagePopupSpawner '{name}'.");
		}
	}

	private void OnEnable()
	{
		EventRegister.MMEventStartListening(this);
		Log("Listening for MMDamageTakenEvent.");
	}

	private void OnDisable()
	{
		EventRegister.MMEventStopListening(this);
		Log("Stopped listening for MMDamageTakenEvent.");
	}

	private void OnApplicationQuit()
	{
		_applicationQuitting = true;
	}

	private void OnDestroy()
	{
		if (_instance == this)
		{
			_instance = null;
			// A scene spawner that goes away hands listening back to a runtime fallback, so
			// later scenes without their own spawner still show damage numbers.
			if (!_runtimeFallback && !_applicationQuitting)
			{
				_ = Instance;
			}
		}
	}

	public void Play(Vector3 worldPosition, int amount, bool isCrit)
	{
		Log($"Play requested. amount={amount}, isCrit={isCrit}, worldPosition={worldPosition}.");
		if (amount <= 0)
		{
			Log("Play aborted: amount <= 0.");
			return;
		}

		EnsureCanvas();
		var camera = ResolveWorldCamera();
		if (camera == null || _canvasRect == null)
		{
			Log($"Play aborted: camera='{GetObjectName(camera)}', canvasRect='{GetObjectName(_canvasRect)}'.");
			return;
		}

		var anchoredWorld = worldPosition + Vector3.up * worldYOffset;
		var screenPosition = (Vector2)camera.WorldToScreenPoint(anchoredWorld);
		// An overlay canvas takes a null camera for this conversion; the world camera served only
		// for the projection above. The result is relative to the canvas's centre pivot.
		if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, screenPosition, null, out var localPosition))
		{
			Log($"Play aborted: screen-to-canvas conversion failed. camera='{camera.name}', screenPosition={screenPosition}.");
			return;
		}

		// Example: with localPosition (100, 50), a jitter of 4 and a normal hit, the end point is
		// (104, 70); a crit ends at (104, 78).
		var startVariance = Random.Range(-horizontalJitter, horizontalJitter);
		var localRise = isCrit ? riseDistance + critRiseDistanceBonus : riseDistance;
		var endPosition = localPosition + new Vector2(startVariance, localRise);
		var color = isCrit ? critColor : normalColor;
		var fontSize = isCrit ? critFontSize : normalFontSize;
		var popScale = isCrit ? critPopScale : normalPopScale;
		var arc = arcHeight;

		var flyout = GetFlyout();
		flyout.Play(amount, localPosition, endPosition, color, fontSize, flyDuration, arc, popScale, ReturnFlyout);
		Log($"Flyout activated. flyout='{flyout.name}', start={localPosition}, target={endPosition}, camera='{camera.name}'.");
	}

	public void OnMMEvent(MMDamageTakenEvent damageTakenEvent)
	{
		Log($"Damage event received. health='{GetObjectName(damageTakenEvent.AffectedHealth)}', target='{GetObjectName(damageTakenEvent.AffectedHealth != null ? damageTakenEvent.AffectedHealth.gameObject : null)}', instigator='{GetObjectName(damageTakenEvent.Instigator)}', damage={damageTakenEvent.DamageCaused}, previous={damageTakenEvent.PreviousHealth}, current={damageTakenEvent.CurrentHealth}.");
		if (!ShouldDisplayTopDownDamage(damageTakenEvent, out var targetHealth))
		{
			return;
		}

		// RoundToInt rounds halves to even, so a small positive DamageCaused such as 0.3 becomes 0
		// and the health drop is used instead; previous 20 and current 18 give 2. If both round to
		// 0 the hit is ignored.
		var damageNumber = Mathf.RoundToInt(damageTakenEvent.DamageCaused);
		if (damageNumber <= 0)
		{
			damageNumber = Mathf.RoundToInt(damageTakenEvent.PreviousHealth - damageTakenEvent.CurrentHealth);
		}

		if (damageNumber <= 0)
		{
			Log($"Damage event ignored: computed actual damage <= 0. damage={damageTakenEvent.DamageCaused}, previous={damageTakenEvent.PreviousHealth}, current={damageTakenEvent.CurrentHealth}.");
			return;
		}

		Log($"Damage event accepted. target='{targetHealth.name}', actualDamage={damageNumber}.");
		// Event-driven popups always show as normal hits at the target's collider centre.
		Play(GetDamagePopupPosition(targetHealth.gameObject), damageNumber, false);
	}

	private void EnsureCanvas()
	{
		if (_canvas != null && _canvasRect != null)
		{
			_canvas.sortingOrder = sortingOrder;
			return;
		}

		// The canvas is a child of the spawner, stretched over the screen by full anchors and zero
		// offsets, and overrides sorting so it draws above overlay canvases with a lower order.
		var host = new GameObject("DamagePopupOverlayCanvas", typeof(RectTransform), typeof(Canvas));
		host.transform.SetParent(transform, false);
		_canvas = host.GetComponent<Canvas>();
		_canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		_canvas.overrideSorting = true;
		_canvas.sortingOrder = sortingOrder;
		_canvasRect = host.transform as RectTransform;
		_canvasRect.anchorMin = Vector2.zero;
		_canvasRect.anchorMax = Vector2.one;
		_canvasRect.pivot = new Vector2(0.5f, 0.5f);
		_canvasRect.offsetMin = Vector2.zero;
		_canvasRect.offsetMax = Vector2.zero;

		// Warming waits for the canvas because every flyout is parented under _canvasRect.
		if (!_poolWarmed)
		{
			WarmPool();
			_poolWarmed = true;
			Log($"Canvas created and pool warmed. poolSize={_pool.Count}, canvas='{_canvas.name}'.");
		}
	}

	private void WarmPool()
	{
		while (_pool.Count < Mathf.Max(1, poolSize))
		{
			_pool.Enqueue(CreateFlyout());
		}
	}

	private DamageNumberFlyout GetFlyout()
	{
		var flyout = _pool.Count > 0 ? _pool.Dequeue() : CreateFlyout();
		flyout.ApplyFont(ResolveFont(), null);
		return flyout;
	}

	private DamageNumberFlyout CreateFlyout()
	{
		var host = new GameObject("DamageNumberFlyout", typeof(RectTransform), typeof(CanvasGroup), typeof(TextMeshProUGUI), typeof(DamageNumberFlyout));
		var rect = host.transform as RectTransform;
		rect.SetParent(_canvasRect, false);
		rect.anchorMin = new Vector2(0.5f, 0.5f);
		rect.anchorMax = new Vector2(0.5f, 0.5f);
		rect.pivot = new Vector2(0.5f, 0.5f);
		// Centred anchors and pivot match the canvas centre that Play's local points are measured
		// from.
		rect.sizeDelta = new Vector2(160f, 48f);

		var flyout = host.GetComponent<DamageNumberFlyout>();
		flyout.ApplyFont(ResolveFont(), null);
		host.SetActive(false);
		return flyout;
	}

	private void ReturnFlyout(DamageNumberFlyout flyout)
	{
		if (flyout == null) return;
		flyout.gameObject.SetActive(false);
		_pool.Enqueue(flyout);
	}

	private TMP_FontAsset ResolveFont()
	{
		return fontOverride != null ? fontOverride : TMP_Settings.defaultFontAsset;
	}

	private Camera ResolveWorldCamera()
	{
		// Prefers the cached camera, then Camera.main, then the first usable camera in
		// Camera.allCameras, caching the pick; a null result aborts Play.
		if (IsUsableWorldCamera(_worldCamera)) return _worldCamera;
		if (IsUsableWorldCamera(Camera.main)) { _worldCamera = Camera.main; return _worldCamera; }

		var cameras = Camera.allCameras;
		for (var i = 0; i < cameras.Length; i++)
		{
			if (IsUsableWorldCamera(cameras[i]))
			{
				_worldCamera = cameras[i];
				return _worldCamera;
			}
		}
		return null;
	}

	private static bool IsUsableWorldCamera(Camera candidate)
	{
		if (candidate == null || !candidate.isActiveAndEnabled) return false;
		var lowerName = candidate.name.ToLowerInvariant();
		return !lowerName.Contains("ui") && !lowerName.Contains("mini");
	}

	/// <summary>
	/// Accepts only damage that actually reaches an enemy and whose source is player-owned.
	/// </summary>
	private static bool ShouldDisplayTopDownDamage(MMDamageTakenEvent damageTakenEvent, out Health targetHealth)
	{
		targetHealth = damageTakenEvent.AffectedHealth;
		if (targetHealth == null)
		{
			Log("Damage event ignored: AffectedHealth is null.");
			return false;
		}

		if (damageTakenEvent.Instigator == null)
		{
			Log($"Damage event ignored: instigator is null for target '{targetHealth.name}'.");
			return false;
		}

		if (damageTakenEvent.DamageCaused <= 0f)
		{
			Log($"Damage event ignored: DamageCaused <= 0 for target '{targetHealth.name}'.");
			return false;
		}

		// GetComponentInParent also checks the instigator itself, so both a damage object and a
		// child of it qualify.
		var damageSource = damageTakenEvent.Instigator.GetComponentInParent<DamageOnTouch>();
		if (damageSource == null)
		{
			Log($"Damage event ignored: instigator '{damageTakenEvent.Instigator.name}' has no parent DamageOnTouch.");
			return false;
		}

		if (!IsPlayerOwnedDamage(damageSource))
		{
			Log($"Damage event ignored: damage source '{damageSource.name}' is not player-owned. owner='{GetObjectName(damageSource.Owner)}'.");
			return false;
		}

		if (!IsEnemyTarget(targetHealth.gameObject))
		{
			Log($"Damage event ignored: target '{targetHealth.name}' is not recognized as an enemy. tag='{targetHealth.tag}', layer='{LayerMask.LayerToName(targetHealth.gameObject.layer)}'.");
			return false;
		}

		return true;
	}

	private static bool IsPlayerOwnedDamage(DamageOnTouch damageSource)
	{
		// Ownership comes from the DamageOnTouch Owner, or when that is unset from the owner of a
		// Weapon above the damage source; only a Player-type Character above that owner counts.
		var ownerObject = damageSource.Owner;
		if (ownerObject == null)
		{
			var weapon = damageSource.GetComponentInParent<Weapon>();
			ownerObject = weapon != null && weapon.Owner != null ? weapon.Owner.gameObject : null;
		}

		var ownerCharacter = ownerObject != null ? ownerObject.GetComponentInParent<Character>() : null;
		return ownerCharacter != null && ownerCharacter.CharacterType == Character.CharacterTypes.Player;
	}

	private static bool IsEnemyTarget(GameObject target)
	{
		if (target == null) return false;

		// Walks from the target up to the root; an Enemy tag or the Enemies layer anywhere on the
		// way marks an enemy. NameToLayer gives -1 for an undefined layer, which no object's layer
		// equals.
		for (var current = target.transform; current != null; current = current.parent)
		{
			if (current.CompareTag("Enemy") || current.gameObject.layer == LayerMask.NameToLayer("Enemies"))
			{
				return true;
			}
		}

		// Otherwise any Character above the target that is not of Player type counts as an enemy.
		var targetCharacter = target.GetComponentInParent<Character>();
		return targetCharacter != null && targetCharacter.CharacterType != Character.CharacterTypes.Player;
	}

	private static Vector3 GetDamagePopupPosition(GameObject target)
	{
		// Searches the target and its children, preferring a 2D collider's bounds centre, then a
		// 3D one, then the target's position.
		var collider2D = target != null ? target.GetComponentInChildren<Collider2D>() : null;
		if (collider2D != null) return collider2D.bounds.center;

		var collider3D = target != null ? target.GetComponentInChildren<Collider>() : null;
		if (collider3D != null) return collider3D.bounds.center;

		return target != null ? target.transform.position : Vector3.zero;
	}

	private static void Log(string message)
	{
	}

	private static string GetObjectName(Object target)
	{
		return target != null ? target.name : "null";
	}
}
