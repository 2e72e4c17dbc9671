/*
 * Lets Dialogue System Lua scripts move quest NPCs and the player to configured story points. An
 * NPC move has two phases: MoveNPCCharacter checks the target, records one active operation with a
 * new token, starts a timeout, subscribes to fade-out events and plays the fade feedback. The NPC
 * is repositioned only when an MMFadeOutEvent carrying the settings' fade ID arrives; otherwise
 * the timeout clears the operation. A player move passes the target to a TeleporterHandler, then
 * re-targets the room and camera for a short real-time window. All lookups go through a lazily
 * built map keyed by DialogueActor name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;

/// <summary>
/// Quest sequence character (NPC) movement and character teleport functionality using lua functions.
/// </summary>
[Serializable]
public class QuestSequenceData
{
    /// <summary>
    /// Moved by NPC operations, and also the source of the lookup key: the map uses the actor name
    /// of a DialogueActor on this transform or its children.
    /// </summary>
    public Transform npcTransform;
    /// <summary>
    /// Indexed directly by the Lua referencePoint argument, so reference point 2 selects the third
    /// element.
    /// </summary>
    public TeleporterExtended[] npcStoryPoints;
    /// <summary>
    /// Read by MovePlayer under the same NPC-name key, so player destinations are grouped per NPC
    /// entry.
    /// </summary>
    public TeleporterExtended[] playerStoryPoints;
}

public class QuestSequenceCharacterMovement : MonoBehaviour, MMEventListener<MMFadeOutEvent>
{
    /// <summary>
    /// Measured with unscaled delta time, so the camera refresh window still runs for this long
    /// when the time scale is zero.
    /// </summary>
    private const float PlayerMoveCameraRefreshDuration = 1.25f;

    /// <summary>
    /// Entries with no transform, no DialogueActor name, or an actor name already mapped are
    /// skipped when the map is built.
    /// </summary>
    [Header("Dependencies")] [SerializeField]
    private List<QuestSequenceData> npcStoryPoints;

    [SerializeField] private MMF_Player fadeFeedbacks;

    [Header("Settings")] [SerializeField] private QuestSequenceSettingsSO settings;
    [SerializeField] private bool debugLogging;
    /// <summary>
    /// Real-time seconds to wait for the matching fade event before the move is abandoned; zero or
    /// negative values wait only one frame.
    /// </summary>
    [SerializeField] private float movementFadeTimeout = 5f;

    // NPC movement reference
    private Dictionary<string, QuestSequenceData> _npcStoryPointMap;
    /// <summary>
    /// Target NPC and destination of the active operation; ClearMovementOperation nulls both, so
    /// they are non-null only while a move is pending.
    /// </summary>
    private Transform _npcToMove;
    private Transform _npcPoint;

    // Character teleport
    private Character _character;
    private TeleporterExtended _currentTeleporter;
    private TeleporterExtended _characterTeleporterTarget;
    private TeleporterHandler _teleporterHandler;
    private Coroutine _movementTimeoutCoroutine;
    private Coroutine _playerCameraRefreshCoroutine;
    private bool _movementOperationActive;
    /// <summary>
    /// Incremented for each new operation, so a timeout coroutine started for an earlier operation
    /// can tell it has been superseded.
    /// </summary>
    private int _movementOperationToken;
    private string _movementOperationNpcName;
    private int _movementOperationReferencePoint;


    #region Unity Methods

    private void Awake()
    {
        // Created with new rather than fetched as a component; it carries the current teleporter
        // and player target between calls.
        _teleporterHandler = new TeleporterHandler();
    }

    private void Start()
    {
        CreateDictionary();
    }

    /// <summary>
    /// Lua numbers arrive as double; the int cast truncates toward zero, so 2.9 selects point 2 and
    /// -0.5 selects point 0.
    /// </summary>
    public void MoveNPCCharacter(string npcName, double referencePoint)
    {
        GetCharacterReference();

        _npcToMove = GetCharacterToMove(npcName);
        _currentTeleporter = GetPointToGo(npcName, (int)referencePoint);

        // Any missing piece aborts before an operation starts, leaving any earlier pending move
        // untouched apart from the two fields just assigned.
        if (_npcToMove == null || _currentTeleporter == null || fadeFeedbacks == null || settings == null)
        {
            Debug.LogWarning(
                $"[QuestSequenceCharacterMovement] Could not move NPC '{npcName}' to story point {(int)referencePoint}. " +
                $"NPC assigned: {_npcToMove != null}, point assigned: {_currentTeleporter != null}, " +
                $"fade feedback assigned: {fadeFeedbacks != null}, settings assigned: {settings != null}.",
                this);
            return;
        }

        // ClearMovementOperation nulls _npcToMove and _currentTeleporter, so the newly resolved
        // values are kept in locals and restored after the old operation's timeout and listener
        // are torn down.
        if (_movementOperationActive)
        {
            Debug.LogWarning(
                $"[QuestSequenceCharacterMovement] Replacing active NPC movement '{_movementOperationNpcName}' " +
                $"story point {_movementOperationReferencePoint} with '{npcName}' story point {(int)referencePoint}.",
                this);
            Transform npcToMove = _npcToMove;
            TeleporterExtended teleporter = _currentTeleporter;
            ClearMovementOperation();
            _npcToMove = npcToMove;
            _currentTeleporter = teleporter;
        }

        // Set the NPC character and the target point reference for teleportation
        _teleporterHandler.SetCurrentTeleport(_currentTeleporter);
        // Cached so TeleportNPC reads the destination position at fade time rather than now.
        _npcPoint = _currentTeleporter.transform;

        // Starts the timeout and bumps the token before the listener is added, so the operation
        // state is in place when a fade event comes in.
        StartMovementOperation(npcName, (int)referencePoint);

        // Listen for fade-complete, then start fade-out (covers NPC)
        EventRegister.MMEventStartListening<MMFadeOutEvent>(this);
        // The listener is registered before the feedback plays, so a fade-out event raised right
        // away is not missed; the feedback is given the NPC's current position.
        fadeFeedbacks.PlayFeedbacks(_npcToMove.position);
    }

    /// Lua: MoveNPCCharacterRandom("Juan", 0, 4)
    /// Teleports the NPC to a uniformly random story point (inclusive bounds).
    public void MoveNPCCharacterRandom(string npcName, double minReferencePoint, double maxReferencePoint)
    {
        // Rounds rather than truncating as MoveNPCCharacter does; for example 3.6 becomes 4.
        int min = Mathf.RoundToInt((float)minReferencePoint);
        int max = Mathf.RoundToInt((float)maxReferencePoint);

        // Guard against a reversed or degenerate range.
        if (max < min)
        {
            int swap = min;
            min = max;
            max = swap;
        }

        // Example: bounds 0 and 4 call Range(0, 5) and yield 0 to 4; a result outside the
        // configured points is rejected by GetPointToGo with a warning.
        int chosen = UnityEngine.Random.Range(min, max + 1); // Range(int, int) is inclusive min, exclusive max
        MoveNPCCharacter(npcName, chosen);
    }

    /// <summary>
    /// Move player character using lua functions.
    /// </summary>
    /// <param name="referencePoint">Story point reference</param>
    public void MovePlayer(string npcName, double referencePoint)
    {
        // npcName picks which entry's playerStoryPoints array supplies the destination.
        GetCharacterReference();

        // Get current room teleporter reference
        _characterTeleporterTarget = GetPointToGo(npcName, (int)referencePoint, true);

        if (_character == null || _characterTeleporterTarget == null)
        {
            Debug.LogWarning(
                $"[QuestSequenceCharacterMovement] Could not move player using '{npcName}' story point {(int)referencePoint}. " +
                $"Player assigned: {_character != null}, point assigned: {_characterTeleporterTarget != null}.",
                this);
            return;
        }

        // The camera refresh starts only after the target is handed over, so it follows the player
        // from the new position.
        _teleporterHandler.SetTeleportTarget(_characterTeleporterTarget, _character.gameObject);
        StartPlayerCameraRefresh();
    }

    #endregion


    #region NPC Movement

    /// <summary>
    /// Reached only from OnMMEvent after a fade with the configured ID; the position is set
    /// directly, and the operation is cleared whether or not it succeeds.
    /// </summary>
    private void TeleportNPC()
    {
        if (_npcToMove == null || _npcPoint == null)
        {
            Debug.LogWarning(
                "[QuestSequenceCharacterMovement] Fade event received without an NPC and point ready to teleport.",
                this);
            // Clearing here also removes the fade listener, so later fades do not retry a move
            // that cannot complete.
            ClearMovementOperation();
            return;
        }

        _npcToMove.transform.position = _npcPoint.position;
        Log($"Completed NPC movement '{_movementOperationNpcName}' story point {_movementOperationReferencePoint}.");
        ClearMovementOperation();
    }

    private void StartMovementOperation(string npcName, int referencePoint)
    {
        _movementOperationActive = true;
        _movementOperationNpcName = npcName;
        _movementOperationReferencePoint = referencePoint;
        _movementOperationToken++;

        // Only one timeout runs at a time; the previous operation's coroutine is stopped before a
        // new one starts.
        if (_movementTimeoutCoroutine != null)
        {
            StopCoroutine(_movementTimeoutCoroutine);
        }

        _movementTimeoutCoroutine = StartCoroutine(MovementTimeoutCoroutine(_movementOperationToken));
        Log($"Started NPC movement '{npcName}' story point {referencePoint} with fade ID '{settings.fadeID}'.");
    }

    /// <summary>
    /// Keeps the listener bounded if a scene or fade feedback fails to emit the expected completion event.
    /// </summary>
    private IEnumerator MovementTimeoutCoroutine(int operationToken)
    {
        // Negative timeouts are treated as zero.
        float timeout = Mathf.Max(0f, movementFadeTimeout);
        if (timeout > 0f)
        {
            yield return new WaitForSecondsRealtime(timeout);
        }
        else
        {
            // With no timeout, one frame still passes before the check below.
            yield return null;
        }

        // Example: the timeout for operation 3 firing after operation 4 began sees token 3 against
        // 4 and exits without touching the newer move.
        if (!_movementOperationActive || operationToken != _movementOperationToken)
        {
            yield break;
        }

        Debug.LogWarning(
            $"[QuestSequenceCharacterMovement] Timed out waiting for fade event '{settings.fadeID}' " +
            $"while moving NPC '{_movementOperationNpcName}' to story point {_movementOperationReferencePoint}.",
            this);
        // Nulled before clearing so ClearMovementOperation does not call StopCoroutine on this
        // coroutine while it is still running.
        _movementTimeoutCoroutine = null;
        ClearMovementOperation();
    }

    /// <summary>
    /// Completes or cancels one non-reentrant NPC operation.
    /// </summary>
    private void ClearMovementOperation()
    {
        if (_movementTimeoutCoroutine != null)
        {
            StopCoroutine(_movementTimeoutCoroutine);
            _movementTimeoutCoroutine = null;
        }

        // Every completion path, whether success, failure, timeout, replacement or disable, goes
        // through here, so the fade listener is always dropped.
        EventRegister.MMEventStopListening<MMFadeOutEvent>(this);
        _movementOperationActive = false;
        _movementOperationNpcName = null;
        _movementOperationReferencePoint = 0;
        _npcToMove = null;
        _npcPoint = null;
        _currentTeleporter = null;
    }

    #endregion


    #region Tools

    /// <summary>
    /// A second player move restarts the window rather than running two refresh loops together.
    /// </summary>
    private void StartPlayerCameraRefresh()
    {
        if (_playerCameraRefreshCoroutine != null)
        {
            StopCoroutine(_playerCameraRefreshCoroutine);
        }

        _playerCameraRefreshCoroutine = StartCoroutine(PlayerCameraRefreshCoroutine());
    }

    private IEnumerator PlayerCameraRefreshCoroutine()
    {
        float elapsed = 0f;

        // Runs once per frame; at 60 frames per second that is about 75 passes, followed by one
        // final refresh.
        while (elapsed < PlayerMoveCameraRefreshDuration)
        {
            RefreshCameraForMovedPlayer();
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        RefreshCameraForMovedPlayer();
        _playerCameraRefreshCoroutine = null;
    }

    private void RefreshCameraForMovedPlayer()
    {
        if (_character == null)
        {
            GetCharacterReference();
        }

        if (_character == null)
        {
            return;
        }

        // Updates the active room for the new position first, then tells the camera to target,
        // follow, reposition and refocus on the player.
        Room.RefreshActiveRoom(_character.transform.position);
        MMCameraEvent.Trigger(MMCameraEventTypes.SetTargetCharacter, _character);
        MMCameraEvent.Trigger(MMCameraEventTypes.StartFollowing, _character);
        MMCameraEvent.Trigger(MMCameraEventTypes.RefreshPosition, _character);
        MMCameraEvent.Trigger(MMCameraEventTypes.RefreshAutoFocus, _character);
    }

    #endregion


    #region Getters

    private Transform GetCharacterToMove(string npcName)
    {
        // The map is built on demand, so the getters work even if a Lua call arrives before Start.
        CreateDictionary();

        if (_npcStoryPointMap.TryGetValue(npcName, out var data))
        {
            return data.npcTransform;
        }

        Debug.LogWarning($"[QuestSequenceCharacterMovement] NPC '{npcName}' is not configured in the quest sequence story points.", this);
        return null;
    }

    private TeleporterExtended GetPointToGo(string npcName, int referencePoint, bool playerPoint = false)
    {
        CreateDictionary();

        if (!_npcStoryPointMap.TryGetValue(npcName, out var data))
        {
            Debug.LogWarning($"[QuestSequenceCharacterMovement] NPC '{npcName}' is not configured in the quest sequence story points.", this);
            return null;
        }

        TeleporterExtended[] pointsToMove = playerPoint ? data.playerStoryPoints : data.npcStoryPoints;
        string pointType = playerPoint ? "player" : "NPC";

        // Rejects a missing array or an index outside 0 to Length-1; for example, index 3 on a
        // three-element array logs a warning and returns null.
        if (pointsToMove == null || referencePoint < 0 || referencePoint >= pointsToMove.Length)
        {
            Debug.LogWarning(
                $"[QuestSequenceCharacterMovement] {pointType} story point {referencePoint} for '{npcName}' is outside the configured range.",
                this);
            return null;
        }

        // An unassigned slot is logged but still returned as null, and callers treat it as a
        // missing point.
        if (pointsToMove[referencePoint] == null)
        {
            Debug.LogWarning(
                $"[QuestSequenceCharacterMovement] {pointType} story point {referencePoint} for '{npcName}' is not assigned.",
                this);
        }

        return pointsToMove[referencePoint];
    }

    #endregion


    #region Helpers

    /// <summary>
    /// Create a dictionary to store NPCs that can move, with a reference of their story points. O(n) time.
    /// </summary>
    private void CreateDictionary()
    {
        // The map is built only once, so later edits to npcStoryPoints are not picked up.
        if (_npcStoryPointMap == null)
        {
            _npcStoryPointMap = new Dictionary<string, QuestSequenceData>();

            foreach (var data in npcStoryPoints)
            {
                if (data == null || data.npcTransform == null)
                {
                    Debug.LogWarning("[QuestSequenceCharacterMovement] Ignoring an empty quest sequence story point entry.", this);
                    continue;
                }

                var actor = data.npcTransform.GetComponentInChildren<DialogueActor>();

                if (actor == null || string.IsNullOrWhiteSpace(actor.actor))
                {
                    Debug.LogWarning(
                        $"[QuestSequenceCharacterMovement] '{data.npcTransform.name}' has no DialogueActor actor name.",
                        this);
                    continue;
                }

                // When actor names repeat, the first entry is kept and later ones are ignored.
                if (_npcStoryPointMap.ContainsKey(actor.actor))
                {
                    Debug.LogWarning(
                        $"[QuestSequenceCharacterMovement] Duplicate story point entry for actor '{actor.actor}' ignored.",
                        this);
                    continue;
                }

                _npcStoryPointMap.Add(actor.actor, data);
            }
        }
    }

    /// <summary>
    /// Get character current reference.
    /// </summary>
    private void GetCharacterReference()
    {
        // Cached after the first lookup; the first entry of LevelManager's player list is treated
        // as the player.
        if (_character == null)
        {
            if (LevelManager.Instance == null || LevelManager.Instance.Players == null ||
                LevelManager.Instance.Players.Count == 0)
            {
                Debug.LogWarning("[QuestSequenceCharacterMovement] Could not resolve the current player.", this);
                return;
            }

            _character = LevelManager.Instance.Players[0];
        }
    }

    /// <summary>
    /// Registers the three public methods as Lua functions under their own names; each lambda only
    /// tells GetMethodInfo which method to register.
    /// </summary>
    private void OnEnable()
    {
        PixelCrushers.DialogueSystem.Lua.RegisterFunction(
            "MoveNPCCharacter",
            this,
            SymbolExtensions.GetMethodInfo(() => MoveNPCCharacter(string.Empty, 0)));

        PixelCrushers.DialogueSystem.Lua.RegisterFunction(
            "MoveNPCCharacterRandom",
            this,
            SymbolExtensions.GetMethodInfo(() => MoveNPCCharacterRandom(string.Empty, 0, 0)));

        PixelCrushers.DialogueSystem.Lua.RegisterFunction(
            "MovePlayer",
            this,
            SymbolExtensions.GetMethodInfo(() => MovePlayer(string.Empty, 0)));
    }

    /// <summary>
    /// Unregisters the Lua functions, stops any camera refresh and cancels a pending NPC move, so
    /// no work continues while disabled.
    /// </summary>
    private void OnDisable()
    {
        PixelCrushers.DialogueSystem.Lua.UnregisterFunction("MoveNPCCharacter");
        PixelCrushers.DialogueSystem.Lua.UnregisterFunction("MoveNPCCharacterRandom");
        PixelCrushers.DialogueSystem.Lua.UnregisterFunction("MovePlayer");

        if (_playerCameraRefreshCoroutine != null)
        {
            StopCoroutine(_playerCameraRefreshCoroutine);
            _playerCameraRefreshCoroutine = null;
        }

        ClearMovementOperation();
    }

    #endregion


    #region Events

    /// <summary>
    /// Fades seen with no active operation are ignored; fades with a different ID are only logged,
    /// and the move keeps waiting until the timeout.
    /// </summary>
    public void OnMMEvent(MMFadeOutEvent eventType)
    {
        if (!_movementOperationActive || settings == null)
        {
            return;
        }

        if (eventType.ID == settings.fadeID)
        {
            TeleportNPC();
            return;
        }

        Log($"Ignored fade event '{eventType.ID}' while waiting for '{settings.fadeID}'.");
    }

    /// <summary>
    /// Adds the frame count and unscaled time to each message, which helps match fade events
    /// against timeouts.
    /// </summary>
    private void Log(string message)
    {
        if (!debugLogging)
        {
            return;
        }

        Debug.Log(
            $"[QuestSequenceCharacterMovement] frame={Time.frameCount} t={Time.unscaledTime:F2} {message}",
            this);
    }

    #endregion
}
