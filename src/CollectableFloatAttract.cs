/*
 * Moves a collectable object every frame. It bobs up and down around a base position, and when a
 * player is within a scaled radius and the item fits in that player's inventory, it accelerates
 * toward the player. When the inventory is full, the item holds still and raises an expansion
 * tutorial request plus a rate-limited message. Player and inventory lookups are cached in static
 * fields shared by all instances and refreshed per frame. LockAttraction and LockMotion let other
 * code pause the magnet or all movement for a time.
 */
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using UnityEngine;

/// <summary>
/// Shared float + magnet behaviour for collectable world objects.
/// </summary>
[DisallowMultipleComponent]
public class CollectableFloatAttract : MonoBehaviour
{
    /// <summary>
    /// Shared by all instances, so many full items in range produce one message per cooldown rather
    /// than one each.
    /// </summary>
    private static float _nextInventoryFullAlertTime = float.NegativeInfinity;
    private static Transform _playerTransform;
    private static int _lastPlayerResolveFrame = -1;
    /// <summary>
    /// Keyed by (inventory name, player ID) and cleared by ResolveInventory on each new frame or
    /// when the registry list changes.
    /// </summary>
    private static readonly Dictionary<(string, string), Inventory> InventoryLookups = new Dictionary<(string, string), Inventory>();
    private static int _inventoryLookupFrame = -1;
    private static List<Inventory> _inventoryRegistry;
    private static int _inventoryRegistryCount;

    /// <summary>
    /// Runs at subsystem registration so cached players, inventories and cooldowns from a previous
    /// play session are not reused when the editor skips domain reload.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void InitializeStatics()
    {
        _playerTransform = null;
        _lastPlayerResolveFrame = -1;
        _nextInventoryFullAlertTime = float.NegativeInfinity;
        InventoryLookups.Clear();
        _inventoryLookupFrame = -1;
        _inventoryRegistry = null;
        _inventoryRegistryCount = 0;
    }

    [Header("Float")]
    [SerializeField] private bool floatEnabled = true;
    [SerializeField] private float floatAmplitude = 0.08f;
    [SerializeField] private float floatSpeed = 1.8f;

    [Header("Attract")]
    [SerializeField] private bool attractEnabled = true;
    [SerializeField] private float attractRadius = 1.5f;
    [SerializeField] private float attractSpeed = 3f;
    [SerializeField] private float attractAcceleration = 8f;
    [SerializeField] private bool requirePlayerCharacter = true;

    private Vector3 _basePosition;
    private float _floatOffset;
    /// <summary>
    /// Squared so Update can compare it with a squared distance and skip a square root.
    /// </summary>
    private float _worldAttractRadiusSqr;
    private float _currentAttractSpeed;
    private float _attractLockedUntil;
    private float _motionLockedUntil;
    private bool _initialized;
    private bool _wasAttracting;
    private ItemPicker _itemPicker;
    private Transform _inventoryPlayer;
    private Character _inventoryCharacter;
    private Collider2D[] _pickupColliders;
    private bool _inventoryFullAlertShown;

    private const float InventoryFullAlertCooldown = 5f;

    private void Awake()
    {
        Initialize();
    }

    private void OnEnable()
    {
        Initialize();

        // Items with an ItemPicker get all their 2D colliders forced to triggers on every enable.
        if (_itemPicker != null)
        {
            for (int i = 0; i < _pickupColliders.Length; i++)
            {
                if (_pickupColliders[i] != null)
                    _pickupColliders[i].isTrigger = true;
            }
        }

        // Re-anchors floating at the current position so a re-enabled or moved object does not
        // snap back.
        _basePosition = transform.position;
        _currentAttractSpeed = attractSpeed;
        _wasAttracting = false;
        _inventoryFullAlertShown = false;
        _inventoryPlayer = null;
        _inventoryCharacter = null;
        CacheWorldAttractRadius();
    }

    private void CacheWorldAttractRadius()
    {
        Vector3 lossyScale = transform.lossyScale;
        // Only x and y scale count. Example: attractRadius 1.5 with lossyScale (2, -3, 1) gives a
        // scale of 3, a world radius of 4.5 and a stored value of 20.25.
        float scale = Mathf.Max(Mathf.Abs(lossyScale.x), Mathf.Abs(lossyScale.y));
        float worldRadius = attractRadius * scale;
        _worldAttractRadiusSqr = worldRadius * worldRadius;
    }

    private void Update()
    {
        if (!_initialized) Initialize();
        // While motion is locked, other code may move the object; the base follows so floating
        // resumes from there without a jump.
        if (!CanMove)
        {
            _basePosition = transform.position;
            return;
        }

        Transform player = ResolvePlayer(requirePlayerCharacter);
        bool inventoryFull = false;
        // inventoryFull stays false when no player is found, so the full-inventory branch needs a
        // player.
        bool canCollect = player != null && CanPlayerCollect(player, out inventoryFull);
        // Distance is measured in the XY plane only.
        bool inMagnetRange = player != null &&
            ((Vector2)player.position - (Vector2)transform.position).sqrMagnitude <= _worldAttractRadiusSqr;

        if (inventoryFull)
        {
            _wasAttracting = false;
            _currentAttractSpeed = attractSpeed;
            // Subtracting the current sine offset keeps the object at its present height when
            // floating later resumes with the same phase.
            _basePosition = transform.position - Vector3.up * (Mathf.Sin(_floatOffset) * floatAmplitude);
            // The alert needs the player in range and attraction unlocked; leaving either resets
            // the per-instance flag so the alert can fire again on re-entry.
            if (inMagnetRange && CanAttract)
                ShowInventoryFullAlert(player);
            else
                _inventoryFullAlertShown = false;
            return;
        }
        _inventoryFullAlertShown = false;

        if (attractEnabled && CanAttract && inMagnetRange && canCollect)
        {
            Vector3 target = player.position;
            target.z = transform.position.z;

            // Speed grows by attractAcceleration per second: with speed 3 and acceleration 8, it
            // reaches 7 units/s after 0.5 s. MoveTowards never overshoots the player.
            _currentAttractSpeed += attractAcceleration * Time.deltaTime;
            transform.position = Vector3.MoveTowards(transform.position, target, _currentAttractSpeed * Time.deltaTime);
            _basePosition = transform.position;
            _wasAttracting = true;
            return;
        }

        // When attraction ends, the base and speed reset so floating restarts where the pull
        // stopped.
        if (_wasAttracting)
        {
            _wasAttracting = false;
            _basePosition = transform.position;
            _currentAttractSpeed = attractSpeed;
        }

        if (!floatEnabled) return;

        // The phase advances floatSpeed radians per second; with amplitude 0.08 the object swings
        // 0.08 units above and below the base.
        _floatOffset += Time.deltaTime * floatSpeed;
        Vector3 floatPosition = _basePosition;
        floatPosition.y += Mathf.Sin(_floatOffset) * floatAmplitude;
        transform.position = floatPosition;
    }

    /// <summary>
    /// With no ItemPicker the item is always collectable. An inactive picker, missing item, empty
    /// quantity or missing inventory returns false without marking the inventory full.
    /// </summary>
    private bool CanPlayerCollect(Transform player, out bool inventoryFull)
    {
        inventoryFull = false;
        if (_itemPicker == null) return true;

        InventoryItem item = _itemPicker.Item;
        if (!_itemPicker.isActiveAndEnabled || item == null || _itemPicker.RemainingQuantity <= 0) return false;

        Inventory destination = ResolveInventory(player, item.TargetInventoryName);
        InventoryItem[] content;
        if (destination == null || (content = destination.Content) == null) return false;

        if (item.ForceSlotIndex)
        {
            int index = item.TargetIndex;
            if (index < 0 || index >= content.Length) return false;

            InventoryItem current = content[index];
            // Example: the forced slot holds the same item at quantity 5 with MaximumStack 5, so
            // canAdd is false and the inventory counts as full.
            bool canAdd = item.MaximumStack > 0 &&
                (InventoryItem.IsNull(current) ||
                 (current.ItemID == item.ItemID && current.Quantity < item.MaximumStack));
            inventoryFull = !canAdd;
            return canAdd;
        }

        inventoryFull = destination.NumberOfStackableSlots(item.ItemID, item.MaximumStack) <= 0;
        return !inventoryFull;
    }

    private void ShowInventoryFullAlert(Transform player)
    {
        // The per-instance flag sends the tutorial request once per stay in range; the static time
        // below throttles the message across all instances.
        if (_inventoryFullAlertShown) return;

        InventoryExpansionTutorial.Request(
            _itemPicker.Item, ResolveInventory(player, _itemPicker.Item.TargetInventoryName));
        _inventoryFullAlertShown = true;

        // Unscaled time keeps the cooldown running while the game is paused or slowed.
        if (Time.unscaledTime < _nextInventoryFullAlertTime) return;

        _nextInventoryFullAlertTime = Time.unscaledTime + InventoryFullAlertCooldown;
        InvestmentMessageEvent.Trigger(
            "inventario lleno, no puedes recoger este item", _itemPicker.Item.Icon);
    }

    private Inventory ResolveInventory(Transform player, string inventoryName)
    {
        // The Character component is fetched again only when the player changes or the cached one
        // is gone.
        if (_inventoryPlayer != player || _inventoryCharacter == null)
        {
            _inventoryPlayer = player;
            _inventoryCharacter = player != null ? player.GetComponent<Character>() : null;
        }

        string playerID = _inventoryCharacter != null ? _inventoryCharacter.PlayerID : "Player1";
        var registry = Inventory.RegisteredInventories;
        int registryCount = registry?.Count ?? 0;
        if (_inventoryLookupFrame != Time.frameCount ||
            !ReferenceEquals(_inventoryRegistry, registry) ||
            _inventoryRegistryCount != registryCount)
        {
            InventoryLookups.Clear();
            _inventoryLookupFrame = Time.frameCount;
            _inventoryRegistry = registry;
            _inventoryRegistryCount = registryCount;
        }

        var cacheKey = (inventoryName, playerID);
        // A cached hit is reused only if it still exists, matches the player ID and is still
        // registered. Otherwise a fresh lookup runs, and its result, null included, is cached.
        if (InventoryLookups.TryGetValue(cacheKey, out Inventory inventory) &&
            inventory != null && inventory.PlayerID == playerID &&
            registry != null && registry.Contains(inventory))
        {
            return inventory;
        }

        inventory = Inventory.FindInventory(inventoryName, playerID);
        InventoryLookups[cacheKey] = inventory;
        return inventory;
    }

    private bool CanAttract => Time.time >= _attractLockedUntil;
    private bool CanMove => Time.time >= _motionLockedUntil;

    /// <summary>
    /// Non-positive durations are ignored, and a lock can only be extended: locked until 10, a call
    /// at time 8 with duration 1 leaves it at 10. The attraction speed also resets.
    /// </summary>
    public void LockAttraction(float duration)
    {
        if (duration <= 0f) return;

        _currentAttractSpeed = attractSpeed;
        _attractLockedUntil = Mathf.Max(_attractLockedUntil, Time.time + duration);
    }

    /// <summary>
    /// Same extend-only rule as LockAttraction, but it also stops floating because Update returns
    /// early.
    /// </summary>
    public void LockMotion(float duration)
    {
        if (duration <= 0f) return;

        _currentAttractSpeed = attractSpeed;
        _motionLockedUntil = Mathf.Max(_motionLockedUntil, Time.time + duration);
    }

    /// <summary>
    /// Idempotent, so Awake, OnEnable and Update can all call it. The random phase keeps several
    /// items from bobbing in step.
    /// </summary>
    private void Initialize()
    {
        if (_initialized) return;

        _itemPicker = GetComponent<ItemPicker>();
        _pickupColliders = GetComponents<Collider2D>();
        _basePosition = transform.position;
        _floatOffset = Random.value * Mathf.PI * 2f;
        _currentAttractSpeed = attractSpeed;
        _initialized = true;
    }

    private void OnValidate()
    {
        // Clamps inspector edits: the radius stays at least 0.05 and the other values stay
        // non-negative.
        attractRadius = Mathf.Max(0.05f, attractRadius);
        attractSpeed = Mathf.Max(0f, attractSpeed);
        attractAcceleration = Mathf.Max(0f, attractAcceleration);
        floatAmplitude = Mathf.Max(0f, floatAmplitude);
        floatSpeed = Mathf.Max(0f, floatSpeed);
        CacheWorldAttractRadius();
    }

    /// <summary>
    /// Resolves at most once per frame for all instances, so the first caller's
    /// requirePlayerCharacter flag decides the result for that frame. An active cached player is
    /// kept; otherwise it uses LevelManager's first player, then falls back to the "Player" tag
    /// only when a character is not required.
    /// </summary>
    private static Transform ResolvePlayer(bool requirePlayerCharacter)
    {
        if (Time.frameCount == _lastPlayerResolveFrame) return _playerTransform;
        _lastPlayerResolveFrame = Time.frameCount;

        if (_playerTransform != null && _playerTransform.gameObject.activeInHierarchy)
            return _playerTransform;

        _playerTransform = null;

        if (MMSingleton<LevelManager>.HasInstance && LevelManager.Instance.Players != null && LevelManager.Instance.Players.Count > 0 && LevelManager.Instance.Players[0] != null)
        {
            _playerTransform = LevelManager.Instance.Players[0].transform;
            return _playerTransform;
        }

        if (!requirePlayerCharacter)
        {
            GameObject playerTag = GameObject.FindGameObjectWithTag("Player");
            if (playerTag != null) _playerTransform = playerTag.transform;
        }

        return _playerTransform;
    }
}
