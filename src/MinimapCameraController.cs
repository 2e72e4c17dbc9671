/*
 * Runs a minimap camera that the player pans with the primary movement input and zooms with two
 * keys while the character stands still. SetPlayer must supply the player transform, its
 * CharacterMovement and the InputManager before MinimapCameraActive is called. Activation centres
 * the camera on the player, applies the minimum zoom, pauses movement, turns rendering on and
 * starts a per-frame coroutine. That coroutine pans, clamps the camera to a box around the player
 * and polls the zoom keys until MinimapCameraInactive clears _following. Zoom is stored as the
 * PixelPerfectCamera's assets PPU, clamped between the configured minimum and maximum.
 */
using GallaTix.GarsaTo.Controls;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class MinimapCameraController : MonoBehaviour
{
    private Camera _minimapCamera;
    private PixelPerfectCamera _pixelPerfectCamera;
    /// <summary>
    /// The camera is looked up once and then cached, so reading this property is cheap after the
    /// first call.
    /// </summary>
    public Camera MinimapCamera => GetMinimapCamera();
    private Transform _player;
    private Transform _camera;
    private InputManager _inputManager;
    private CharacterMovement _characterMovement;
    // Key variables
    private KeyCode _zoomIn;
    private KeyCode _zoomOut;
    // minimap configuration
    private float _limitX;
    private float _limitY;
    private float _horizontalInput;
    private float _verticalInput;
    private float _speed;
    private float _cameraStepZoom;
    private float _maxCameraZoom;
    private float _minCameraZoom;
    private float _initialZoom;
    private float _zoom;
    private bool _following;

    private void Awake()
    {
        // Called for its side effect of assigning _camera, which the next line needs.
        GetMinimapCamera();
        _pixelPerfectCamera = _camera.GetComponent<PixelPerfectCamera>();
        // The PPU in place at Awake is kept as the starting zoom value for Initialize.
        _initialZoom = _pixelPerfectCamera.assetsPPU;
        _following = false;
        SetRenderingActive(false);
    }

    public void Initialize(MinimapSettingsSO settings)
    {
        _speed = settings.movementSpeed;

        _cameraStepZoom = settings.cameraStepZoom;
        _maxCameraZoom = settings.maxCameraZoom;
        _minCameraZoom = settings.minCameraZoom;
        _zoomIn = settings.minimapZoomIn;
        _zoomOut = settings.minimapZoomOut;

        _zoom = _initialZoom;

        _limitX = settings.limitX;
        _limitY = settings.limitY;
    }

    private Camera GetMinimapCamera()
    {
        // _camera is reassigned on every call, and Awake depends on that before anything else has
        // set it.
        _camera = transform;
        if (_minimapCamera == null)
        {
            _minimapCamera = _camera.GetComponent<Camera>();
        }
        return _minimapCamera;
    }

    public void MinimapCameraActive()
    {
        // Every activation resets to the minimum PPU, the widest view, whatever zoom the last
        // session ended on.
        _zoom = _minCameraZoom;
        PlayerPosition();
        SetMinimapZoom();
        // The same PrimaryMovement input that pans the camera also drives the character, so
        // movement is zeroed and paused first to stop the character walking while the map is open.
        _characterMovement.SetMovement(Vector2.zero);
        _characterMovement.SetPauseAbility(true);
        SetRenderingActive(true);
        MovingCamera();
    }


    public void MinimapCameraInactive()
    {
        SetRenderingActive(false);
        _following = false;
        // The null-conditional lets this run before SetPlayer has found a CharacterMovement.
        _characterMovement?.SetPauseAbility(false);
    }

    public void SetRenderingActive(bool active)
    {
        var cam = GetMinimapCamera();
        if(cam != null)
        {
            cam.enabled = active;
        }
    }

    private void MovingCamera()
    {
        // The flag stops a second coroutine from starting if activation is called again while one
        // is already running.
        if (!_following)
        {
            _following = true;
            StartCoroutine(SubMovingCamera());
        }
    }

    private void SetMinimapZoom()
    {
        // With min 8, max 32 and step 4, a _zoom of 30 plus 4 gives 34, which is clamped to 32.
        _zoom = Mathf.Clamp(_zoom, _minCameraZoom, _maxCameraZoom);
        // The cast truncates, so a _zoom of 10.5 gives a PPU of 10 while _zoom keeps its fraction
        // for the next step.
        _pixelPerfectCamera.assetsPPU = (int)_zoom;
    }

    private void ZoomIn()
    {
        // Zooming in raises the PPU, so the same value is added here as is subtracted when zooming
        // out.
        if (FuryInput.WasPressed(FuryInputAction.MinimapZoomIn, _zoomIn))
        {
            _zoom += _cameraStepZoom;
            SetMinimapZoom();
        }
    }

    private void ZoomOut()
    {
        if (FuryInput.WasPressed(FuryInputAction.MinimapZoomOut, _zoomOut))
        {
            _zoom -= _cameraStepZoom;
            SetMinimapZoom();
        }
    }

    private IEnumerator SubMovingCamera()
    {
        while (_following)
        {
            // get values from joystick
            _horizontalInput = _inputManager.PrimaryMovement.x;
            _verticalInput = _inputManager.PrimaryMovement.y;
            // calculate position for camera
            var horizontalOfset = _horizontalInput * Time.unscaledDeltaTime * _speed;
            var verticalOfset = _verticalInput * Time.unscaledDeltaTime * _speed;
            var cameraPos = _camera.position;
            cameraPos.x += horizontalOfset;
            cameraPos.y += verticalOfset;
            // limit camera to player position
            cameraPos.x = Mathf.Clamp(cameraPos.x, _player.position.x - _limitX, _player.position.x + _limitX);
            cameraPos.y = Mathf.Clamp(cameraPos.y, _player.position.y - _limitY, _player.position.y + _limitY);
            _camera.position = cameraPos;

            ZoomIn();

            ZoomOut();

            // The loop resumes next frame, so it stops on the first frame after _following becomes
            // false.
            yield return null;
        }
    }
    private void PlayerPosition() 
    {
        _camera.position = new Vector3(_player.position.x, _player.position.y, _camera.position.z);
    }

    public void SetPlayer(Transform characterIcon)
    {
        // Each reference is set only once, so a later call with a different icon keeps the first
        // transform.
        if (_player==null)
        {
            _player = characterIcon;
        }
        if (_characterMovement == null)
        {
            // The movement ability always comes from the first player in the LevelManager, not
            // from characterIcon.
            _characterMovement = LevelManager.Instance.Players[0].FindAbility<CharacterMovement>();
        }
        if (_inputManager == null)
        {
            _inputManager = MMSingleton<InputManager>.Instance;
        }
    }
}
