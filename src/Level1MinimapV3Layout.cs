/*
 * Retargets Level 1's world-space map, room markers, quest markers and the fast-travel and minimap
 * UI to the 1254-pixel source art by turning hand-entered pixel coordinates into positions. When
 * the component is enabled, Awake runs ApplyWorldLayout, which swaps and scales the map sprite,
 * moves room markers and nearby quest markers, and places the camera reference and the character
 * icon. Start then reskins the teleport map image and, one frame later, moves the minimap interest
 * points; the MMGameEvent listener reruns those two UI passes on "TeleportEntered" and
 * "MinimapOpened". World positions come from PixelToMapLocal, and UI positions come from
 * MapPixelToWorld over the sprite's visible letterboxed rect.
 */
using System.Collections.Generic;
using System.Linq;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps Level 1's map, minimap markers, and fast-travel UI aligned with the
/// 1254px V3 source art. Marker positions are pixel coordinates in the
/// source image.
/// </summary>
[DefaultExecutionOrder(-1000)]
public class Level1MinimapV3Layout : MonoBehaviour, MMEventListener<MMGameEvent>
{
    /// <summary>
    /// Both pixel axes are divided by this one value, so the source image is treated as square.
    /// </summary>
    private const float SourcePixelSize = 1254f;
    /// <summary>
    /// Width in world units that the map sprite is scaled to, and the span that PixelToMapLocal
    /// maps 0 to 1254 pixels onto.
    /// </summary>
    private const float MapWorldSize = 16.875f;

    [Header("Level 1 V3 Map")]
    [SerializeField] private Sprite mapSprite;
    /// <summary>
    /// When useAuthoredFastTravelLayout is true, ApplyTeleporterLayout only swaps the sprite and
    /// leaves the image rect and all button positions as authored.
    /// </summary>
    [Header("Fast Travel Layout")]
    [Tooltip("Keep enabled when waypoint positions are authored directly in TeleportUIController.prefab.")]
    [SerializeField] private bool useAuthoredFastTravelLayout = true;

    private Transform _levelMap;
    private Transform _cameraReference;
    private Transform _characterIcon;

    /// <summary>
    /// Filled in ApplyWorldLayout with the children of MinimapLocations whose names are keys of
    /// RoomPixels; Room1's entry also gives the character icon its start.
    /// </summary>
    private readonly Dictionary<string, Transform> _roomMarkers = new Dictionary<string, Transform>();

    /// <summary>
    /// Pixel positions in the source image, with y counted downward from the top edge; keys must
    /// match marker object names exactly or the marker is left alone.
    /// </summary>
    private static readonly Dictionary<string, Vector2> RoomPixels = new Dictionary<string, Vector2>
    {
        { "Room1", new Vector2(900f, 190f) }, { "Room2", new Vector2(840f, 430f) },
        { "Room3", new Vector2(760f, 730f) }, { "Room4", new Vector2(760f, 1000f) },
        { "Room5", new Vector2(1030f, 1000f) }, { "Room6", new Vector2(1020f, 730f) },
        { "Room7", new Vector2(1000f, 475f) }, { "Room8", new Vector2(1130f, 490f) },
        { "Room9", new Vector2(720f, 450f) }, { "Room10", new Vector2(430f, 180f) },
        { "Room11", new Vector2(600f, 365f) }, { "Room12", new Vector2(450f, 730f) },
        { "Room13", new Vector2(470f, 1010f) }, { "Room14", new Vector2(220f, 980f) },
        { "Room15", new Vector2(200f, 730f) }, { "Room16", new Vector2(300f, 420f) },
        { "Room17", new Vector2(120f, 470f) }, { "Room18", new Vector2(100f, 205f) },
        { "Room19", new Vector2(610f, 190f) }, { "Room20", new Vector2(190f, 150f) }
    };

    /// <summary>
    /// Maps a teleport's teleportName to the room whose pixel positions its fast-travel button and
    /// minimap interest point; teleports not listed here are skipped.
    /// </summary>
    private static readonly Dictionary<string, string> TeleportRooms = new Dictionary<string, string>
    {
        { "Casa de Cash", "Room1" },
        { "Tienda de Diomer", "Room2" },
        { "Viñedo de Pier", "Room10" },
        { "Naufragio", "Room7" },
        { "Castillo", "Room20" }
    };

    private void Awake()
    {
        // Awake runs even on a disabled component; the Level 5 layout disables this one first.
        if (!enabled) return;
        ApplyWorldLayout();
    }

    private void Start()
    {
        ApplyTeleporterLayout();
        StartCoroutine(ApplyInterestLayoutNextFrame());
    }

    private void OnEnable() => this.MMEventStartListening<MMGameEvent>();

    private void OnDisable() => this.MMEventStopListening<MMGameEvent>();

    private void ApplyWorldLayout()
    {
        // FindChild also searches inactive descendants, so these resolve even when the objects
        // start disabled.
        _levelMap = FindChild("LevelMap");
        _cameraReference = FindChild("CameraReference");
        _characterIcon = FindChild("CharacterMinimapIcon");
        var markerRoot = FindChild("MinimapLocations");

        // The camera reference and character icon are optional; only the map, the marker root and
        // the sprite are required.
        if (_levelMap == null || markerRoot == null || mapSprite == null)
        {
            Debug.LogWarning(
                "Level1MinimapV3Layout on " + name + " is missing its map, markers, or V3 sprite.",
                this);
            return;
        }

        var spriteRenderer = _levelMap.GetComponent<SpriteRenderer>();
        if (spriteRenderer != null)
        {
            spriteRenderer.sprite = mapSprite;
            // bounds is in world units at scale 1, so the scale 16.875 / width makes the rendered
            // map exactly MapWorldSize wide; the check below avoids dividing by a zero width.
            var sourceWidth = mapSprite.bounds.size.x;
            if (sourceWidth > Mathf.Epsilon)
            {
                var scale = MapWorldSize / sourceWidth;
                _levelMap.localScale = new Vector3(scale, scale, _levelMap.localScale.z);
            }
        }

        // Old positions are captured before anything moves because RepositionAuthoredQuestMarkers
        // measures each quest marker against its room's pre-layout position.
        var previousRoomPositions = new Dictionary<string, Vector3>();

        foreach (Transform marker in markerRoot)
        {
            if (!RoomPixels.ContainsKey(marker.name))
            {
                continue;
            }

            _roomMarkers[marker.name] = marker;
            previousRoomPositions[marker.name] = marker.localPosition;
        }

        // Must run before the loop below overwrites the room marker positions it reads through the
        // snapshot.
        RepositionAuthoredQuestMarkers(previousRoomPositions);

        foreach (var room in RoomPixels)
        {
            if (!_roomMarkers.TryGetValue(room.Key, out var marker))
            {
                continue;
            }

            // Example with the map at local (0,0): Room1 at (900,190) gives x = (0.7177 - 0.5) *
            // 16.875 ≈ 3.67 and y = (0.5 - 0.1515) * 16.875 ≈ 5.88; the marker keeps its own z.
            var position = PixelToMapLocal(room.Value);
            marker.localPosition = new Vector3(position.x, position.y, marker.localPosition.z);
        }

        if (_cameraReference != null)
        {
            // Centers the camera reference on the map while keeping its own depth.
            _cameraReference.localPosition = new Vector3(
                _levelMap.localPosition.x,
                _levelMap.localPosition.y,
                _cameraReference.localPosition.z
            );
        }

        if (_characterIcon != null && _roomMarkers.TryGetValue("Room1", out var startMarker))
        {
            // World position is copied, so the icon lands on Room1 whatever its parent is.
            _characterIcon.position = startMarker.position;
        }
    }

    private void RepositionAuthoredQuestMarkers(Dictionary<string, Vector3> previousRoomPositions)
    {
        var questMarkerRoot = FindChild("MinimapQuestLocations");

        // With no matched room markers there is nothing to anchor quest markers to.
        if (questMarkerRoot == null || previousRoomPositions.Count == 0)
        {
            return;
        }

        foreach (Transform questMarker in questMarkerRoot)
        {
            // Only quest markers whose local y is -155 or lower are moved; the rest keep their
            // authored spot.
            if (questMarker.localPosition.y > -155f)
            {
                continue;
            }

            // The owning room is the one whose old marker position is nearest in x and y by
            // squared distance.
            var owningRoom = previousRoomPositions
                .OrderBy(room => Vector2.SqrMagnitude(new Vector2(
                    questMarker.localPosition.x - room.Value.x,
                    questMarker.localPosition.y - room.Value.y
                )))
                .First();

            if (!RoomPixels.TryGetValue(owningRoom.Key, out var pixel))
            {
                continue;
            }

            var newRoomPosition = PixelToMapLocal(pixel);
            // The offset from the room is halved, so a quest marker 2 units right of its room's
            // old spot ends up 1 unit right of the room's new spot.
            var oldOffset = questMarker.localPosition - owningRoom.Value;

            questMarker.localPosition = new Vector3(
                newRoomPosition.x + oldOffset.x * 0.5f,
                newRoomPosition.y + oldOffset.y * 0.5f,
                questMarker.localPosition.z
            );
        }
    }

    private void ApplyTeleporterLayout()
    {
        // Searches every object in this scene, inactive ones included, and takes the first Image
        // named MinimapLevelImage.
        var mapImage = FindSceneComponents<Image>().FirstOrDefault(image => image.name == "MinimapLevelImage");
        if (mapImage == null || mapSprite == null)
        {
            return;
        }

        mapImage.sprite = mapSprite;
        // preserveAspect makes GetVisibleSpriteRect letterbox the sprite, which MapPixelToWorld
        // relies on to hit the right pixel.
        mapImage.preserveAspect = true;

        if (useAuthoredFastTravelLayout)
        {
            return;
        }

        var rectTransform = mapImage.rectTransform;
        if (rectTransform.parent is RectTransform parentRect)
        {
            // The image becomes a square fitting 78% of the parent width or 86% of its height,
            // whichever is smaller; a 1920×1080 parent gives min(1497.6, 928.8) = 928.8.
            var size = Mathf.Min(parentRect.rect.width * 0.78f, parentRect.rect.height * 0.86f);
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = Vector2.zero;
            rectTransform.sizeDelta = new Vector2(size, size);
        }

        // A button is moved only when it has a teleport reference, that name is in TeleportRooms,
        // the room has a pixel and the button and its parent are RectTransforms.
        foreach (var teleportButton in FindSceneComponents<TeleportButton>())
        {
            if (teleportButton.TeleportReference == null)
            {
                continue;
            }

            if (!TeleportRooms.TryGetValue(teleportButton.TeleportReference.teleportName, out var roomName))
            {
                continue;
            }

            if (!RoomPixels.TryGetValue(roomName, out var pixel))
            {
                continue;
            }

            var buttonRect = teleportButton.transform as RectTransform;
            var buttonParentRect = buttonRect != null ? buttonRect.parent as RectTransform : null;
            if (buttonRect == null || buttonParentRect == null)
            {
                continue;
            }

            // Sets the world position, so the button sits over the pixel whatever its parent's
            // layout.
            buttonRect.position = MapPixelToWorld(mapImage, pixel);
        }
    }

    private System.Collections.IEnumerator ApplyInterestLayoutNextFrame()
    {
        // Initialization order between this layout script and MinimapUIController
        // is not reliable. Applying once on Start can otherwise race and leave
        // the minimap pointing at stale pre-V3 data.
        yield return null;
        ApplyInterestLayout();
    }

    public void OnMMEvent(MMGameEvent gameEvent)
    {
        // Each teleporter entry reapplies the sprite and, if not using the authored layout, the
        // button positions.
        if (gameEvent.EventName == "TeleportEntered")
        {
            ApplyTeleporterLayout();
        }
        else if (gameEvent.EventName == "MinimapOpened")
        {
            // Deferred again so the minimap has finished its own setup before the interest points
            // are moved.
            StartCoroutine(ApplyInterestLayoutNextFrame());
        }
    }

    private void ApplyInterestLayout()
    {
        // The interest layout is skipped silently when no Image named Minimap exists in the scene.
        var minimapImage = FindSceneComponents<Image>().FirstOrDefault(image => image.name == "Minimap");
        if (minimapImage == null)
        {
            return;
        }

        foreach (var interest in FindSceneComponents<MinimapInterestLocation>())
        {
            if (interest.LocationSettings == null || !TeleportRooms.TryGetValue(interest.LocationSettings.teleportName, out var roomName))
            {
                continue;
            }

            if (!RoomPixels.TryGetValue(roomName, out var pixel))
            {
                continue;
            }

            // The interest's parent rect is what gets moved, not the interest object itself.
            var interestRect = interest.transform.parent as RectTransform;
            if (interestRect == null)
            {
                continue;
            }

            interestRect.position = MapPixelToWorld(minimapImage, pixel);
        }
    }

    private Vector3 PixelToMapLocal(Vector2 pixel)
    {
        // The result shares _levelMap's local space; pixel (627,627) maps to the map's own
        // position, and y is flipped because pixel y grows downward.
        var origin = _levelMap.localPosition;
        return new Vector3(
            origin.x + ((pixel.x / SourcePixelSize) - 0.5f) * MapWorldSize,
            origin.y + (0.5f - (pixel.y / SourcePixelSize)) * MapWorldSize,
            0f
        );
    }

    private static Vector3 MapPixelToWorld(Image mapImage, Vector2 pixel)
    {
        var rectTransform = mapImage.rectTransform;
        var visibleRect = GetVisibleSpriteRect(mapImage);
        // Lerping y from yMax to yMin flips the downward pixel axis into UI space, so pixel (0,0)
        // maps to the visible rect's top-left corner.
        var localPosition = new Vector3(
            Mathf.Lerp(visibleRect.xMin, visibleRect.xMax, pixel.x / SourcePixelSize),
            Mathf.Lerp(visibleRect.yMax, visibleRect.yMin, pixel.y / SourcePixelSize),
            0f
        );

        return rectTransform.TransformPoint(localPosition);
    }

    private static Rect GetVisibleSpriteRect(Image image)
    {
        var containerRect = image.rectTransform.rect;
        // Falls back to the full rect when the aspect is not preserved, there is no sprite or the
        // rect has no area.
        if (!image.preserveAspect || image.sprite == null || containerRect.width <= 0f || containerRect.height <= 0f)
        {
            return containerRect;
        }

        var spriteAspect = image.sprite.rect.width / image.sprite.rect.height;
        var containerAspect = containerRect.width / containerRect.height;

        // A wider container keeps the full height and centers a narrower width; an 800×400
        // container with a square sprite gives a 400-wide rect in the middle.
        if (containerAspect > spriteAspect)
        {
            var width = containerRect.height * spriteAspect;
            return new Rect(containerRect.center.x - (width * 0.5f), containerRect.yMin, width, containerRect.height);
        }

        // Otherwise the full width is kept and the height is centered; a 400×800 container with a
        // square sprite gives a 400-high band.
        var height = containerRect.width / spriteAspect;
        return new Rect(containerRect.xMin, containerRect.center.y - (height * 0.5f), containerRect.width, height);
    }

    private Transform FindChild(string childName)
    {
        // Includes inactive objects and this object itself, and returns the first name match in
        // hierarchy order.
        return GetComponentsInChildren<Transform>(true).FirstOrDefault(child => child.name == childName);
    }

    private IEnumerable<T> FindSceneComponents<T>() where T : Component
    {
        // Covers only this object's own scene, inactive objects included.
        return gameObject.scene.GetRootGameObjects()
            .SelectMany(root => root.GetComponentsInChildren<T>(true));
    }
}
