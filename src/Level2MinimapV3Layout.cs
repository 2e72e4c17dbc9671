/*
 * Connects Level 2's minimap interest points to fast-travel waypoints sorted by teleport ID, and
 * places each active point over its fast-travel button, remapped from the teleport map image onto
 * the minimap image. Awake resolves scene references, builds the ordered waypoint list, clones
 * interest-point objects until there are enough, assigns waypoints by sibling order and pushes the
 * map sprite to the minimap controller. Start and the "MinimapOpened" and "TeleportEntered" events
 * redo the references, wiring and sprite, then position the points a frame later. The shared
 * _orderedWaypoints list and the sibling order of the interest objects together decide which point
 * gets which waypoint.
 */
using System.Collections.Generic;
using System.Linq;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Wires Level 2's minimap interest points to the fast-travel waypoints, ordered
/// by teleport ID, and places each active one where its fast-travel button sits
/// on the teleport map.
/// </summary>
[DefaultExecutionOrder(-1800)]
public class Level2MinimapV3Layout : MonoBehaviour, MMEventListener<MMGameEvent>
{
    /// <summary>
    /// Name of the teleport map image looked up under TeleporterUIController and used as the
    /// remapping source.
    /// </summary>
    private const string TeleportMapName = "MinimapLevelImage";

    [Header("Level 2 V3 Map")]
    [SerializeField] private Sprite mapSprite;

    private MinimapUIController _minimapUIController;
    private TeleporterUIController _teleporterUIController;
    private TeleportManager _teleportManager;
    /// <summary>
    /// Waypoints in ascending teleportID order; entry i goes to the i-th interest point by sibling
    /// index.
    /// </summary>
    private readonly List<TeleportNameSO> _orderedWaypoints = new List<TeleportNameSO>();

    private void Awake()
    {
        // Order matters: the manager must be found before the waypoints are read, and the waypoint
        // count must be known before points are cloned and wired.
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

    private void OnEnable() => this.MMEventStartListening<MMGameEvent>();

    private void OnDisable() => this.MMEventStopListening<MMGameEvent>();

    /// <summary>
    /// Only stores the sprite; it reaches the minimap at the next ApplyMapSprite call from Start or
    /// an event.
    /// </summary>
    public void Configure(Sprite sprite)
    {
        mapSprite = sprite;
    }

    public void OnMMEvent(MMGameEvent gameEvent)
    {
        if (gameEvent.EventName != "MinimapOpened" && gameEvent.EventName != "TeleportEntered")
        {
            return;
        }

        // Interest points are cloned only in Awake, so events rewire and reposition the existing
        // points but never add more.
        ResolveReferences();
        ResolveOrderedWaypoints();
        WireInterestReferences();
        ApplyMapSprite();
        StartCoroutine(ApplyInterestLayoutNextFrame());
    }

    private void ResolveReferences()
    {
        // Each lookup runs only while its field is null, so found references are cached; inactive
        // objects are included.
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
        // Cleared first, so a missing manager or settings leaves the list empty and wiring assigns
        // nothing.
        _orderedWaypoints.Clear();

        if (_teleportManager == null || _teleportManager.Settings == null || _teleportManager.Settings.teleportData == null)
        {
            return;
        }

        // Null entries and entries without a name are skipped; equal IDs keep settings order
        // because OrderBy is stable.
        _orderedWaypoints.AddRange(
            _teleportManager.Settings.teleportData
                .Where(data => data != null && data.teleportName != null)
                .OrderBy(data => data.teleportID)
                .Select(data => data.teleportName)
        );
    }

    private void EnsureInterestEntries()
    {
        var existingInterests = FindSceneComponents<MinimapInterestLocation>().ToArray();
        // There is no template when no interest exists, and nothing to add when there are already
        // enough.
        if (existingInterests.Length == 0 || existingInterests.Length >= _orderedWaypoints.Count)
        {
            return;
        }

        // The lowest sibling is the template, and its parent object is cloned so each copy carries
        // the interest component under the object that gets repositioned.
        var template = existingInterests.OrderBy(GetInterestSiblingIndex).First();
        var templateRoot = template.transform.parent != null
            ? template.transform.parent.gameObject
            : template.gameObject;
        var parent = templateRoot.transform.parent;

        for (var i = existingInterests.Length; i < _orderedWaypoints.Count; i++)
        {
            // Example: 3 existing points and 5 waypoints give two clones named with indexes 4 and
            // 5.
            var clone = Instantiate(templateRoot, parent);
            clone.name = $"InterestPoint (Level2 Dynamic {i + 1})";
        }
    }

    private void WireInterestReferences()
    {
        var interests = FindSceneComponents<MinimapInterestLocation>()
            .OrderBy(GetInterestSiblingIndex)
            .ToArray();

        // Interest points beyond the waypoint count keep whatever settings they already had.
        var assignableCount = Mathf.Min(interests.Length, _orderedWaypoints.Count);
        for (var i = 0; i < assignableCount; i++)
        {
            interests[i].SetLocationSettings(_orderedWaypoints[i]);
        }
    }

    private void ApplyMapSprite()
    {
        if (_minimapUIController != null && mapSprite != null)
        {
            _minimapUIController.SetMapSprite(mapSprite);
        }
    }

    private System.Collections.IEnumerator ApplyInterestLayoutNextFrame()
    {
        yield return null;
        ApplyInterestLayout();
    }

    private void ApplyInterestLayout()
    {
        if (_minimapUIController == null
            || _minimapUIController.MinimapImage == null
            || _teleporterUIController == null)
        {
            return;
        }

        var teleportImage = _teleporterUIController.GetComponentsInChildren<Image>(true)
            .FirstOrDefault(image => image.name == TeleportMapName);
        if (teleportImage == null)
        {
            return;
        }

        // Only the first button per teleport is kept, so duplicate references do not make
        // ToDictionary throw.
        var teleportButtons = _teleporterUIController.GetComponentsInChildren<TeleportButton>(true)
            .Where(button => button.TeleportReference != null)
            .GroupBy(button => button.TeleportReference)
            .ToDictionary(group => group.Key, group => group.First());

        foreach (var interest in FindSceneComponents<MinimapInterestLocation>())
        {
            var interestRect = interest.transform.parent as RectTransform;
            if (interestRect == null || interest.LocationSettings == null
                || !teleportButtons.TryGetValue(interest.LocationSettings, out var teleportButton))
            {
                continue;
            }

            // Points are hidden when the manager is missing or reports the teleport inactive.
            var isActive = _teleportManager != null
                && _teleportManager.IsTeleportActive(interest.LocationSettings);
            interestRect.gameObject.SetActive(isActive);
            if (!isActive)
            {
                continue;
            }

            // Takes the button's world position on the teleport map and finds the same relative
            // spot on the minimap.
            interestRect.position = RemapBetweenImages(
                teleportImage,
                _minimapUIController.MinimapImage,
                teleportButton.transform.position
            );
        }
    }

    private static Vector3 RemapBetweenImages(Image source, Image destination, Vector3 sourceWorldPosition)
    {
        var sourceRect = GetVisibleSpriteRect(source);
        var localSource = source.rectTransform.InverseTransformPoint(sourceWorldPosition);
        // InverseLerp clamps to 0..1, so a button outside the visible sprite pins to its edge; a
        // button at the source center maps to the destination center.
        var normalisedX = Mathf.InverseLerp(sourceRect.xMin, sourceRect.xMax, localSource.x);
        var normalisedY = Mathf.InverseLerp(sourceRect.yMin, sourceRect.yMax, localSource.y);

        var destinationRect = GetVisibleSpriteRect(destination);
        var localDestination = new Vector3(
            Mathf.Lerp(destinationRect.xMin, destinationRect.xMax, normalisedX),
            Mathf.Lerp(destinationRect.yMin, destinationRect.yMax, normalisedY),
            0f
        );

        return destination.rectTransform.TransformPoint(localDestination);
    }

    private static Rect GetVisibleSpriteRect(Image image)
    {
        var containerRect = image.rectTransform.rect;
        if (!image.preserveAspect || image.sprite == null || containerRect.width <= 0f || containerRect.height <= 0f)
        {
            return containerRect;
        }

        var spriteAspect = image.sprite.rect.width / image.sprite.rect.height;
        var containerAspect = containerRect.width / containerRect.height;
        if (containerAspect > spriteAspect)
        {
            var width = containerRect.height * spriteAspect;
            return new Rect(containerRect.center.x - (width * 0.5f), containerRect.yMin, width, containerRect.height);
        }

        var height = containerRect.width / spriteAspect;
        return new Rect(containerRect.xMin, containerRect.center.y - (height * 0.5f), containerRect.width, height);
    }

    private static int GetInterestSiblingIndex(MinimapInterestLocation location)
    {
        // The parent's index is used because the parent is the repositioned object; indexes are
        // only comparable between siblings.
        return location.transform.parent != null
            ? location.transform.parent.GetSiblingIndex()
            : location.transform.GetSiblingIndex();
    }

    private IEnumerable<T> FindSceneComponents<T>() where T : Component
    {
        // Covers only this object's own scene, inactive objects included.
        return gameObject.scene.GetRootGameObjects()
            .SelectMany(root => root.GetComponentsInChildren<T>(true));
    }
}
