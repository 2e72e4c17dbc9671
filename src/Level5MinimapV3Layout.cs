/*
 * Places the minimap's interest markers by copying where each teleport button sits on the
 * teleporter UI's map image onto the minimap image. Awake turns off a Level1MinimapV3Layout on the
 * same object and looks up the controllers. It orders teleports by teleportID from the teleport
 * manager's settings, clones markers until there is one per teleport and assigns them in sibling
 * order. The configured sprite goes onto the minimap UI and onto a "LevelMap" SpriteRenderer,
 * which is scaled to a fixed width. Start and the "MinimapOpened" and "TeleportEntered" events
 * refresh and rewire the markers, then one frame later show the active ones and move them into
 * place.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.UI;

[DefaultExecutionOrder(-1900)]
public class Level5MinimapV3Layout : MonoBehaviour, MMEventListener<MMGameEvent>
{
    private const string TeleportMapName = "MinimapLevelImage";
    /// <summary>
    /// Target world width of LevelMap. The scale is 16.875 divided by the sprite's width, so a
    /// sprite 33.75 units wide gets a scale of 0.5.
    /// </summary>
    private const float MapWorldSize = 16.875f;

    [Header("Level 5 V3 Map")]
    [SerializeField] private Sprite mapSprite;

    private readonly List<TeleportNameSO> _orderedWaypoints = new();
    private MinimapUIController _minimapUIController;
    private TeleporterUIController _teleporterUIController;
    private TeleportManager _teleportManager;

    private void Awake()
    {
        // Once disabled here, Unity will not call its Start or Update afterwards.
        DisableInheritedLevel1Layout();
        ResolveReferences();
        ResolveOrderedWaypoints();
        EnsureInterestEntries();
        WireInterestReferences();
        ApplyMapSprite();
    }

    private void Start()
    {
        ResolveReferences();
        ApplyMapSprite();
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
        if (gameEvent.EventName == "MinimapOpened" || gameEvent.EventName == "TeleportEntered")
        {
            // Unlike Awake, no markers are cloned here; only the existing ones are reassigned.
            ResolveReferences();
            ResolveOrderedWaypoints();
            WireInterestReferences();
            ApplyMapSprite();
            StartCoroutine(ApplyInterestLayoutNextFrame());
        }
    }

    private void DisableInheritedLevel1Layout()
    {
        var level1Layout = GetComponent<Level1MinimapV3Layout>();
        if (level1Layout != null)
        {
            level1Layout.enabled = false;
        }
    }

    private void ResolveReferences()
    {
        if (_minimapUIController == null)
        {
            _minimapUIController = FindFirstObjectByType<MinimapUIController>(FindObjectsInactive.Include);
        }

        if (_teleporterUIController == null)
        {
            _teleporterUIController = FindFirstObjectByType<TeleporterUIController>(FindObjectsInactive.Include);
        }

        if (_teleportManager == null)
        {
            _teleportManager = FindFirstObjectByType<TeleportManager>(FindObjectsInactive.Include);
        }
    }

    private void ResolveOrderedWaypoints()
    {
        _orderedWaypoints.Clear();
        // Missing settings leave the list empty, so no markers are cloned or assigned.
        if (_teleportManager == null || _teleportManager.Settings == null || _teleportManager.Settings.teleportData == null)
        {
            return;
        }

        // Null entries and unnamed teleports are dropped, and the rest are sorted by teleportID.
        // Duplicate names are kept.
        _orderedWaypoints.AddRange(_teleportManager.Settings.teleportData
            .Where(data => data != null && data.teleportName != null)
            .OrderBy(data => data.teleportID)
            .Select(data => data.teleportName));
    }

    private void EnsureInterestEntries()
    {
        var existing = FindSceneComponents<MinimapInterestLocation>().ToArray();
        if (existing.Length == 0 || existing.Length >= _orderedWaypoints.Count)
        {
            return;
        }

        var template = existing.OrderBy(GetInterestSiblingIndex).First();
        var templateObject = template.transform.parent != null ? template.transform.parent.gameObject : template.gameObject;
        var parent = templateObject.transform.parent;

        for (var i = existing.Length; i < _orderedWaypoints.Count; i++)
        {
            var copy = Instantiate(templateObject, parent);
            copy.name = $"InterestPoint (Level5 Dynamic {i + 1})";
        }
    }

    private void WireInterestReferences()
    {
        var interestLocations = FindSceneComponents<MinimapInterestLocation>()
            .OrderBy(GetInterestSiblingIndex)
            .ToArray();

        var count = Mathf.Min(interestLocations.Length, _orderedWaypoints.Count);
        for (var i = 0; i < count; i++)
        {
            interestLocations[i].SetLocationSettings(_orderedWaypoints[i]);
        }
    }

    private void ApplyMapSprite()
    {
        if (mapSprite == null)
        {
            return;
        }

        if (_minimapUIController != null)
        {
            _minimapUIController.SetMapSprite(mapSprite);
        }

        // Takes the first SpriteRenderer named "LevelMap" in this scene, including inactive ones.
        var levelMap = FindSceneComponents<SpriteRenderer>().FirstOrDefault(renderer => renderer.name == "LevelMap");
        if (levelMap == null)
        {
            return;
        }

        levelMap.sprite = mapSprite;
        var mapSize = mapSprite.bounds.size.x;
        // Guards the division below against a sprite with zero width; the z scale is kept
        // unchanged.
        if (mapSize > Mathf.Epsilon)
        {
            var scale = MapWorldSize / mapSize;
            levelMap.transform.localScale = new Vector3(scale, scale, levelMap.transform.localScale.z);
        }
    }

    private IEnumerator ApplyInterestLayoutNextFrame()
    {
        // Reading rect sizes and button positions is delayed by one frame.
        yield return null;
        ApplyInterestLayout();
    }

    private void ApplyInterestLayout()
    {
        if (_minimapUIController == null || _minimapUIController.MinimapImage == null || _teleporterUIController == null)
        {
            return;
        }

        // The source map is found by name among the teleporter UI's images, including inactive
        // ones.
        var sourceTeleportMap = _teleporterUIController
            .GetComponentsInChildren<Image>(true)
            .FirstOrDefault(image => image.name == TeleportMapName);
        if (sourceTeleportMap == null)
        {
            return;
        }

        // Keeps one button per teleport; when several share one, the first found wins.
        var buttonsByTeleport = _teleporterUIController
            .GetComponentsInChildren<TeleportButton>(true)
            .Where(button => button.TeleportReference != null)
            .GroupBy(button => button.TeleportReference)
            .ToDictionary(group => group.Key, group => group.First());

        foreach (var location in FindSceneComponents<MinimapInterestLocation>())
        {
            var root = location.transform.parent as RectTransform;
            // Markers without a RectTransform parent, without settings, or without a matching
            // button are left untouched.
            if (root == null || location.LocationSettings == null || !buttonsByTeleport.TryGetValue(location.LocationSettings, out var button))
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

            root.position = RemapBetweenImages(sourceTeleportMap, _minimapUIController.MinimapImage, button.transform.position);
        }
    }

    private static Vector3 RemapBetweenImages(Image source, Image destination, Vector3 sourceWorldPosition)
    {
        var sourceRect = GetVisibleSpriteRect(source);
        var localPoint = source.rectTransform.InverseTransformPoint(sourceWorldPosition);
        // Both images share the same upward-y local space, so no flip is needed. InverseLerp
        // clamps, so a button outside the source map is pinned to its edge. A button halfway
        // across the source map lands at the centre of the destination.
        var normalizedX = Mathf.InverseLerp(sourceRect.xMin, sourceRect.xMax, localPoint.x);
        var normalizedY = Mathf.InverseLerp(sourceRect.yMin, sourceRect.yMax, localPoint.y);

        var destinationRect = GetVisibleSpriteRect(destination);
        var destinationLocalPoint = new Vector3(
            Mathf.Lerp(destinationRect.xMin, destinationRect.xMax, normalizedX),
            Mathf.Lerp(destinationRect.yMin, destinationRect.yMax, normalizedY),
            0f);
        return destination.rectTransform.TransformPoint(destinationLocalPoint);
    }

    private static Rect GetVisibleSpriteRect(Image image)
    {
        var rect = image.rectTransform.rect;
        // Without preserveAspect the sprite fills the whole rect. Otherwise the drawn area is
        // centred and shrunk along the axis where the rect is longer than the sprite's aspect
        // ratio.
        if (!image.preserveAspect || image.sprite == null || rect.width <= 0f || rect.height <= 0f)
        {
            return rect;
        }

        var spriteAspect = image.sprite.rect.width / image.sprite.rect.height;
        var rectAspect = rect.width / rect.height;
        if (rectAspect > spriteAspect)
        {
            var width = rect.height * spriteAspect;
            return new Rect(rect.center.x - width * 0.5f, rect.yMin, width, rect.height);
        }

        var height = rect.width / spriteAspect;
        return new Rect(rect.xMin, rect.center.y - height * 0.5f, rect.width, height);
    }

    private static int GetInterestSiblingIndex(MinimapInterestLocation location)
    {
        // Orders markers by their parent's sibling index, or by their own index when they have no
        // parent. This matches the object that gets cloned and moved.
        return location.transform.parent != null ? location.transform.parent.GetSiblingIndex() : location.transform.GetSiblingIndex();
    }

    private IEnumerable<T> FindSceneComponents<T>() where T : Component
    {
        // Searches only this object's scene, includes inactive objects, and is evaluated lazily.
        return gameObject.scene.GetRootGameObjects().SelectMany(root => root.GetComponentsInChildren<T>(true));
    }
}
