/*
 * While the player is in the attached TopDown Engine Room, pushes a fixed ambient color (and
 * optionally intensity) and forces timed lights on, then undoes both when the player leaves. Entry
 * and exit come from the Room's UnityEvents subscribed in OnEnable, plus checks in OnEnable and
 * Start for a player already inside and an Update poll that clears the override once the room
 * stops being current. ApplyOverride and ClearOverride are guarded by _applied, so repeated events
 * do nothing. With a time-of-day handler the override is registered with it under this component;
 * the global Light2D is written directly only when the handler does not control it, and its prior
 * values are cached for restoring. Player-owned timed lights are gathered lazily and the lookup is
 * retried until players exist.
 */
using System.Collections;
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using MMSingleton = MoreMountains.Tools.MMSingleton<MoreMountains.TopDownEngine.LevelManager>;

namespace GallaTix.GarsaTo.Gameplay.Level3
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Room))]
    public class Level3RoomLightOverride : MonoBehaviour
    {
        [Header("Dependencies")]
        [SerializeField] private bool autoFindHandler = true;
        [SerializeField] private Handlers.TimeOfDayHandler timeOfDayHandler;
        [SerializeField] private Light2D globalLight;

        [Header("Local Timed Lights")]
        [Tooltip("When enabled, LightTimeElement components are discovered once in Awake and then cached.")]
        [SerializeField] private bool autoFindLightTimeElements = true;
        [Tooltip("Optional hierarchy root to scan. Defaults to this room and includes inactive children.")]
        [SerializeField] private Transform lightTimeElementSearchRoot;
        [SerializeField] private LightTimeElement[] lightTimeElements;
        [Tooltip("Also includes timed lights beneath the active TopDown Engine player character.")]
        [SerializeField] private bool includePlayerLightTimeElements = true;

        [Header("Override")]
        [SerializeField] private Color overrideColor = Color.white;
        [SerializeField] private bool overrideIntensity = true;
        [SerializeField] private float intensity = 1f;

        private Room _room;
        /// <summary>
        /// True from a completed ApplyOverride until the next ClearOverride; both methods return
        /// early on the wrong value of this flag.
        /// </summary>
        private bool _applied;
        /// <summary>
        /// True only while the two cached fields hold the global light's values from before the
        /// override; reset after restoring so the next apply takes a fresh snapshot.
        /// </summary>
        private bool _hasCachedLightState;
        private Color _cachedLightColor;
        private float _cachedLightIntensity;
        private readonly List<LightTimeElement> _playerLightTimeElements = new();
        /// <summary>
        /// Set only once players were found or the player option is off, so a lookup that found
        /// nobody is tried again later.
        /// </summary>
        private bool _playerLightTimeElementsCached;

        private void Reset()
        {
            _room = GetComponent<Room>();
            // Fills the serialized array when the component is reset in the editor, so the
            // Inspector shows the discovered lights.
            CacheLightTimeElements();
        }

        private void Awake()
        {
            _room = GetComponent<Room>();

            if (autoFindHandler && timeOfDayHandler == null)
                timeOfDayHandler = FindObjectOfType<Handlers.TimeOfDayHandler>();

            CacheLightTimeElements();
        }

        private void Update()
        {
            // Clears the override when the room is no longer current even if no exit event reached
            // this component.
            if (_applied && _room != null && !_room.CurrentRoom)
                ClearOverride();
        }

        private void OnEnable()
        {
            AddRoomListeners();

            // If the player is already inside when this is enabled, the entry events have already
            // fired, so the override is applied here.
            if (_room != null && _room.CurrentRoom)
                ApplyOverride();
        }

        private void OnDisable()
        {
            RemoveRoomListeners();
            ClearOverride();
        }

        private IEnumerator Start()
        {
            // Waits one frame before the player lookup, so it runs after other objects have had
            // their first frame to start.
            yield return null;
            TryCachePlayerLightTimeElements();

            if (_room != null && _room.CurrentRoom)
            {
                // If OnEnable already applied the override before players could be found, only the
                // newly found player lights still need forcing on.
                if (!_applied)
                    ApplyOverride();
                else
                    SetPlayerLightTimeElementsForcedOn();
            }
        }

        private void HandleRoomEntered()
        {
            ApplyOverride();
        }

        private void HandleRoomExited()
        {
            ClearOverride();
        }

        private void AddRoomListeners()
        {
            if (_room == null)
                _room = GetComponent<Room>();

            if (_room == null)
                return;

            // First-time and repeat entry both route to the same handler; the _applied guard makes
            // a double call harmless.
            _room.OnPlayerEntersRoomForTheFirstTime.AddListener(HandleRoomEntered);
            _room.OnPlayerEntersRoom.AddListener(HandleRoomEntered);
            _room.OnPlayerExitsRoom.AddListener(HandleRoomExited);
        }

        private void RemoveRoomListeners()
        {
            if (_room == null)
                return;

            _room.OnPlayerEntersRoomForTheFirstTime.RemoveListener(HandleRoomEntered);
            _room.OnPlayerEntersRoom.RemoveListener(HandleRoomEntered);
            _room.OnPlayerExitsRoom.RemoveListener(HandleRoomExited);
        }

        private void ApplyOverride()
        {
            if (_applied) return;

            // The snapshot is taken before anything is changed so ClearOverride can restore the
            // original values.
            CacheLightState();
            TryCachePlayerLightTimeElements();

            // With overrideIntensity off, the overload without an intensity is used, so only the
            // color is overridden.
            if (timeOfDayHandler != null && overrideIntensity)
            {
                timeOfDayHandler.SetAmbientLightOverride(this, overrideColor, intensity);
            }
            else if (timeOfDayHandler != null)
            {
                timeOfDayHandler.SetAmbientLightOverride(this, overrideColor);
            }

            // The array is non-null here because Awake, which runs before OnEnable, always assigns
            // one.
            for (int i = 0; i < lightTimeElements.Length; i++)
                if (lightTimeElements[i] != null)
                    lightTimeElements[i].SetForcedOn(this);

            SetPlayerLightTimeElementsForcedOn();

            _applied = true;

            if (globalLight == null)
                return;

            // When the handler controls this light, the direct write is skipped and the handler's
            // override applies instead.
            if (timeOfDayHandler != null && timeOfDayHandler.ControlsAmbientLight(globalLight))
                return;

            globalLight.color = overrideColor;

            if (overrideIntensity)
                globalLight.intensity = intensity;
        }

        private void ClearOverride()
        {
            if (!_applied) return;

            if (timeOfDayHandler != null)
                timeOfDayHandler.ClearAmbientLightOverride(this);

            for (int i = 0; i < lightTimeElements.Length; i++)
                if (lightTimeElements[i] != null)
                    lightTimeElements[i].ClearForcedOn(this);

            for (int i = 0; i < _playerLightTimeElements.Count; i++)
                if (_playerLightTimeElements[i] != null)
                    _playerLightTimeElements[i].ClearForcedOn(this);

            _applied = false;

            // When the handler controls the light, the snapshot is discarded instead of written
            // back, leaving the light to the handler.
            if (timeOfDayHandler != null && timeOfDayHandler.ControlsAmbientLight(globalLight))
            {
                _hasCachedLightState = false;
                return;
            }

            if (globalLight == null || !_hasCachedLightState)
                return;

            globalLight.color = _cachedLightColor;
            globalLight.intensity = _cachedLightIntensity;
            _hasCachedLightState = false;
        }

        private void CacheLightTimeElements()
        {
            if (!autoFindLightTimeElements)
            {
                if (lightTimeElements == null)
                    lightTimeElements = System.Array.Empty<LightTimeElement>();

                return;
            }

            var searchRoot = lightTimeElementSearchRoot != null ? lightTimeElementSearchRoot : transform;
            // Includes inactive children and replaces any array assigned in the Inspector.
            lightTimeElements = searchRoot.GetComponentsInChildren<LightTimeElement>(true);
        }

        private bool TryCachePlayerLightTimeElements()
        {
            if (_playerLightTimeElementsCached)
                return true;

            if (!includePlayerLightTimeElements)
            {
                _playerLightTimeElementsCached = true;
                return true;
            }

            // Returns false without marking the cache, so later calls from ApplyOverride or Start
            // retry the lookup.
            if (!MMSingleton.HasInstance || MMSingleton.Instance.Players == null || MMSingleton.Instance.Players.Count == 0)
                return false;

            _playerLightTimeElements.Clear();
            var found = false;

            for (int i = 0; i < MMSingleton.Instance.Players.Count; i++)
            {
                var character = MMSingleton.Instance.Players[i];

                if (character == null)
                    continue;

                found = true;

                foreach (var lightTimeElement in character.GetComponentsInChildren<LightTimeElement>(true))
                {
                    // The Contains check keeps a light listed once even if it appears under more
                    // than one player.
                    if (lightTimeElement != null && !_playerLightTimeElements.Contains(lightTimeElement))
                        _playerLightTimeElements.Add(lightTimeElement);
                }
            }

            // Stays uncached when every player entry was null, so a later call looks again.
            _playerLightTimeElementsCached = found;
            return found;
        }

        private void SetPlayerLightTimeElementsForcedOn()
        {
            for (int i = 0; i < _playerLightTimeElements.Count; i++)
                if (_playerLightTimeElements[i] != null)
                    _playerLightTimeElements[i].SetForcedOn(this);
        }

        private void CacheLightState()
        {
            // An existing snapshot is kept so pre-override values are never replaced by overridden
            // ones.
            if (_hasCachedLightState || globalLight == null) return;

            _cachedLightColor = globalLight.color;
            _cachedLightIntensity = globalLight.intensity;
            _hasCachedLightState = true;
        }
    }
}
