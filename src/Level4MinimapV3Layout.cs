/*
 * Places the minimap's interest markers on a fixed level map by converting teleporter world
 * positions to pixel coordinates on that map. Awake looks up the minimap and teleport controllers
 * and collects teleporters found under objects named "TeleportPoints", in a fixed name order. It
 * then clones marker entries until there is one per waypoint and assigns each marker a teleport by
 * sibling order. Start, and the "MinimapOpened" and "TeleportEntered" game events, refresh the
 * waypoints and sprite. One frame later they show only the markers whose teleport is active and
 * move those onto the minimap image.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// At order -1900, Awake and Start run before those of scripts with the default order of 0.
/// </summary>
[DefaultExecutionOrder(-1900)]
public class Level4MinimapV3Layout : MonoBehaviour, MMEventListener<MMGameEvent>
{
    /// <summary>
    /// Map pixels are divided by this in MapPixelToWorld, so 0 to 1254 spans the visible sprite;
    /// pixel 627 lands in its middle.
    /// </summary>
    public const float SourcePixelSize = 1254f;

    [Header("Level 4 V3 Map")]
    [SerializeField] private Sprite mapSprite;

    /// <summary>
    /// The world rectangle x -110..205, y -120..130 is mapped onto pixels 55..1199 on both axes.
    /// For example, world x 47.5 gives (47.5+110)/315 = 0.5, which becomes pixel 627.
    /// </summary>
    private static readonly Vector2 WorldMin = new(-110f, -120f);
    private static readonly Vector2 WorldMax = new(205f, 130f);
    private static readonly Vector2 MapPixelMin = new(55f, 55f);
    private static readonly Vector2 MapPixelMax = new(1199f, 1199f);
    /// <summary>
    /// A name's position in this list sets its index in _orderedWaypoints, and that index pairs it
    /// with the marker of the same sibling rank. Names that are not found are skipped, so the names
    /// after them move up.
    /// </summary>
    private static readonly string[] WaypointAuthoringOrder =
    {
        "City-Center",
        "OrcLab",
        "Ashroute_Room2",
        "HideOut",
        "PropertyFastTravel_ParadorRutaCeniza",
        "PropertyFastTravel_FundicionTrajesTermicos",
        "PropertyFastTravel_MinaGeotermicaVetaRoja",
        "PropertyFastTravel_TorreHeliostaticaFiloSolar"
    };

    /// <summary>
    /// Maps each teleport asset to its teleporter's transform, which ApplyInterestLayout reads to
    /// get a world position.
    /// </summary>
    private readonly Dictionary<TeleportNameSO, Transform> _waypointTransforms = new();
    private readonly List<TeleportNameSO> _orderedWaypoints = new();
    private MinimapUIController _minimapUIController;
    private TeleportManager _teleportManager;

    private void Awake()
    {
        // The order matters: EnsureInterestEntries counts the waypoints, and
        // WireInterestReferences needs the cloned entries to exist.
        ResolveReferences();
        ResolveWaypoints();
        EnsureInterestEntries();
        WireInterestReferences();
        ApplyMapSprite();
    }

    private void Start()
    {
        // ResolveReferences only searches for fields that are still null, so this retries anything
        // not found in Awake.
        ResolveReferences();
        ApplyMapSprite();
        // Reading rect sizes and positions is delayed by one frame.
        StartCoroutine(ApplyInterestLayoutNextFrame());
    }

    private void OnEnable()
    {
        this.MMEventStartListening();
    }

    private void OnDisable()
    {
        this.MMEventStopListening();
    }

    public void Configure(Sprite sprite)
    {
        mapSprite = sprite;
    }

    public void OnMMEvent(MMGameEvent gameEvent)
    {
        // This path neither clones nor rewires markers; it only rebuilds the waypoint map and
        // redoes the layout.
        if (gameEvent.EventName == "MinimapOpened" || gameEvent.EventName == "TeleportEntered")
        {
            ResolveReferences();
            ResolveWaypoints();
            ApplyMapSprite();
            StartCoroutine(ApplyInterestLayoutNextFrame());
        }
    }

    public static Vector2 WorldToMapPixel(Vector3 worldPosition)
    {
        // InverseLerp clamps, so positions outside the world rectangle are pinned to the edge
        // pixels.
        var normalizedX = Mathf.InverseLerp(WorldMin.x, WorldMax.x, worldPosition.x);
        // The bounds are reversed so that world y 130 gives pixel 55: pixel rows count downward.
        var normalizedY = Mathf.InverseLerp(WorldMax.y, WorldMin.y, worldPosition.y);
        return new Vector2(
            Mathf.Lerp(MapPixelMin.x, MapPixelMax.x, normalizedX),
            Mathf.Lerp(MapPixelMin.y, MapPixelMax.y, normalizedY));
    }

    public static Vector3 MapPixelToWorld(Image mapImage, Vector2 pixel)
    {
        var rect = mapImage.rectTransform;
        // Only the sprite's drawn area is used, so letterbox margins from preserveAspect are
        // excluded.
        var sourceRect = GetVisibleSpriteRect(mapImage);
        // y runs from yMax to yMin, turning downward pixel rows back into local UI space where y
        // points up.
        var localPoint = new Vector3(
            Mathf.Lerp(sourceRect.xMin, sourceRect.xMax, pixel.x / SourcePixelSize),
            Mathf.Lerp(sourceRect.yMax, sourceRect.yMin, pixel.y / SourcePixelSize),
            0f);
        // Converts the local point to world space so callers can assign it to a RectTransform's
        // position.
        return rect.TransformPoint(localPoint);
    }

    private void ResolveReferences()
    {
        if (_minimapUIController == null)
        {
            // The search includes inactive objects, so a closed minimap is still found.
            _minimapUIController = FindFirstObjectByType<MinimapUIController>(FindObjectsInactive.Include);
        }

        if (_teleportManager == null)
        {
            _teleportManager = FindFirstObjectByType<TeleportManager>(FindObjectsInactive.Include);
        }
    }

    private void ResolveWaypoints()
    {
        _waypointTransforms.Clear();
        _orderedWaypoints.Clear();

        // Teleporters outside a "TeleportPoints" parent get an empty name and are dropped. When
        // two share a name, GroupBy keeps the first one found.
        var teleportersByName = FindSceneComponents<TeleporterOnLevelsExtended>()
            .Select(teleporter => new { Teleporter = teleporter, AuthoringName = GetAuthoringName(teleporter.transform) })
            .Where(entry => !string.IsNullOrEmpty(entry.AuthoringName))
            .GroupBy(entry => entry.AuthoringName)
            .ToDictionary(group => group.Key, group => group.First().Teleporter);

        foreach (var authoringName in WaypointAuthoringOrder)
        {
            // Skips names that are missing from the scene or have no teleport asset.
            if (!teleportersByName.TryGetValue(authoringName, out var teleporter) || teleporter.TeleportReference == null)
            {
                continue;
            }

            _waypointTransforms[teleporter.TeleportReference] = teleporter.transform;
            _orderedWaypoints.Add(teleporter.TeleportReference);
        }
    }

    private void EnsureInterestEntries()
    {
        var existing = FindSceneComponents<MinimapInterestLocation>().ToArray();
        // With no markers there is nothing to clone from, and with enough markers nothing is
        // needed.
        if (existing.Length == 0 || existing.Length >= _orderedWaypoints.Count)
        {
            return;
        }

        // The template is the marker whose parent, or the marker itself if it has no parent, has
        // the lowest sibling index.
        var template = existing.OrderBy(location => location.transform.parent != null
            ? location.transform.parent.GetSiblingIndex()
            : location.transform.GetSiblingIndex()).First();

        // The parent is cloned because layout shows, hides and moves the parent rather than the
        // marker itself.
        var templateObject = template.transform.parent != null ? template.transform.parent.gameObject : template.gameObject;
        var parent = templateObject.transform.parent;

        // For example, 3 markers and 8 waypoints produce 5 copies named 4 to 8, appended under the
        // same parent.
        for (var i = existing.Length; i < _orderedWaypoints.Count; i++)
        {
            var copy = Instantiate(templateObject, parent);
            copy.name = $"InterestPoint (Level4 Dynamic {i + 1})";
        }
    }

    private void WireInterestReferences()
    {
        var interestLocations = FindSceneComponents<MinimapInterestLocation>()
            .OrderBy(location => location.transform.parent != null
                ? location.transform.parent.GetSiblingIndex()
                : location.transform.GetSiblingIndex())
            .ToArray();

        // Markers beyond the waypoint count keep whatever settings they already had.
        var count = Mathf.Min(interestLocations.Length, _orderedWaypoints.Count);
        for (var i = 0; i < count; i++)
        {
            interestLocations[i].SetLocationSettings(_orderedWaypoints[i]);
        }
    }

    private void ApplyMapSprite()
    {
        if (_minimapUIController != null && mapSprite != null)
        {
            _minimapUIController.SetMapSprite(mapSprite);
        }
    }

    private IEnumerator ApplyInterestLayoutNextFrame()
    {
        yield return null;
        ApplyInterestLayout();
    }

    private void ApplyInterestLayout()
    {
        if (_minimapUIController == null || _minimapUIController.MinimapImage == null)
        {
            return;
        }

        var mapImage = _minimapUIController.MinimapImage;
        var locations = FindSceneComponents<MinimapInterestLocation>();
        foreach (var location in locations)
        {
            // Markers whose teleport was not collected are left exactly as they are.
            if (location.LocationSettings == null || !_waypointTransforms.TryGetValue(location.LocationSettings, out var waypoint))
            {
                continue;
            }

            var root = location.transform.parent as RectTransform;
            if (root == null)
            {
                continue;
            }

            // Without a teleport manager, every matched marker is hidden.
            var isOpen = _teleportManager != null && _teleportManager.IsTeleportActive(location.LocationSettings);
            root.gameObject.SetActive(isOpen);

            if (!isOpen)
            {
                continue;
            }

            var pixel = WorldToMapPixel(waypoint.position);
            root.position = MapPixelToWorld(mapImage, pixel);
        }
    }

    private static string GetAuthoringName(Transform teleporter)
    {
        var current = teleporter;
        // Walks up until the parent is named "TeleportPoints" and returns the name of that direct
        // child; TeleportPoints/OrcLab/Pad gives "OrcLab". If no such parent exists, the walk
        // stops at the root and returns an empty string.
        while (current != null && current.parent != null && current.parent.name != "TeleportPoints")
        {
            current = current.parent;
        }

        if (current != null && current.parent != null && current.parent.name == "TeleportPoints")
        {
            return current.name;
        }

        return string.Empty;
    }

    private IEnumerable<T> FindSceneComponents<T>() where T : Component
    {
        // Searches only this object's scene and includes inactive objects. The result is lazy, so
        // it reflects the scene each time it is enumerated.
        return gameObject.scene.GetRootGameObjects().SelectMany(root => root.GetComponentsInChildren<T>(true));
    }

    private static Rect GetVisibleSpriteRect(Image image)
    {
        var rect = image.rectTransform.rect;
        // Without preserveAspect the sprite fills the whole rect.
        if (!image.preserveAspect || image.sprite == null || rect.width <= 0f || rect.height <= 0f)
        {
            return rect;
        }

        var spriteAspect = image.sprite.rect.width / image.sprite.rect.height;
        var rectAspect = rect.width / rect.height;
        // A rect 400 wide and 300 high holding a square sprite is wider than the sprite, so the
        // drawn width becomes 300, centred horizontally. Otherwise the height shrinks to width /
        // spriteAspect, centred vertically.
        if (rectAspect > spriteAspect)
        {
            var width = rect.height * spriteAspect;
            return new Rect(rect.center.x - width * 0.5f, rect.yMin, width, rect.height);
        }

        var height = rect.width / spriteAspect;
        return new Rect(rect.xMin, rect.center.y - height * 0.5f, rect.width, height);
    }
}
