/*
 * Stores a list of background stamp definitions as a ScriptableObject asset. AddStamp appends new
 * definitions. BuildOrderedGroups buckets the usable stamps by footprint and returns the buckets
 * largest first. OnValidate keeps the list non-null and makes each entry resize its tile array.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

[CreateAssetMenu(fileName = "BackgroundStampCollection", menuName = "CashRPG/Tilemaps/Background Stamp Collection")]
public class BackgroundStampCollection : ScriptableObject
{
    [SerializeField] List<BackgroundStampDefinition> stamps = new List<BackgroundStampDefinition>();

    public IReadOnlyList<BackgroundStampDefinition> Stamps => stamps;

    /// <summary>
    /// The definition is filled through SetData before it is added, and it is returned so the
    /// caller can keep working with it.
    /// </summary>
    public BackgroundStampDefinition AddStamp(string name, int width, int height, TileBase[] tiles)
    {
        BackgroundStampDefinition definition = new BackgroundStampDefinition();
        definition.SetData(name, width, height, tiles);
        stamps.Add(definition);
        return definition;
    }

    public List<BackgroundStampFootprintGroup> BuildOrderedGroups()
    {
        Dictionary<string, BackgroundStampFootprintGroup> groupsByFootprint = new Dictionary<string, BackgroundStampFootprintGroup>();
        for (int i = 0; i < stamps.Count; i++)
        {
            BackgroundStampDefinition stamp = stamps[i];
            // Stamps that report themselves unusable are left out of every group.
            if (!stamp.IsUsable) continue;

            // The key is the footprint as text, such as "4x2", so all stamps with equal width and
            // height share one group.
            string key = stamp.Width + "x" + stamp.Height;
            if (!groupsByFootprint.TryGetValue(key, out BackgroundStampFootprintGroup group))
            {
                group = new BackgroundStampFootprintGroup(stamp.Width, stamp.Height);
                groupsByFootprint.Add(key, group);
            }

            group.Stamps.Add(stamp);
        }

        List<BackgroundStampFootprintGroup> groups = new List<BackgroundStampFootprintGroup>(groupsByFootprint.Values);
        // The sort is descending by area, then width, then height: 3x3 (area 9) comes first, then
        // 4x2 before 2x4 because both have area 8 and 4 is wider.
        groups.Sort((a, b) =>
        {
            int areaCompare = b.Area.CompareTo(a.Area);
            if (areaCompare != 0) return areaCompare;

            int widthCompare = b.Width.CompareTo(a.Width);
            if (widthCompare != 0) return widthCompare;

            return b.Height.CompareTo(a.Height);
        });

        return groups;
    }

    void OnValidate()
    {
        // A null list is replaced with an empty one, and there is nothing to validate on that
        // pass.
        if (stamps == null)
        {
            stamps = new List<BackgroundStampDefinition>();
            return;
        }

        for (int i = 0; i < stamps.Count; i++)
        {
            if (stamps[i] != null)
            {
                // Null entries are skipped; every other entry resizes its tile array to fit its
                // current dimensions.
                stamps[i].EnsureTileArraySize();
            }
        }
    }
}
