/*
 * Replaces every non-empty tile of a tilemap with one tile and colour, spread over time by a
 * coroutine started from ChangeTiles, or at Start when test is set. It walks the used cell bounds
 * from the top row down, left to right on layer z = 0, pausing after each batch; OnDisable
 * abandons a walk partway.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Tilemaps;

public class TileChangerController : MonoBehaviour
{
    [SerializeField] private Tilemap tilemap;
    [SerializeField] private TileBase newTile;
    [SerializeField] private Color newColor = Color.white;
    [SerializeField] private float changeInterval = 0.1f; 
    [SerializeField] private int maxChangesPerFrame = 10;
    [SerializeField] private bool test = false;

    void Start()
    {
        if (test)
        {
            ChangeTiles();
        }
    }
    public void ChangeTiles()
    {
        StartCoroutine(ChangeTilesProgressively());
    }

    IEnumerator ChangeTilesProgressively()
    {
        BoundsInt bounds = tilemap.cellBounds;
        int changes = 0;

        for (int y = bounds.yMax - 1; y >= bounds.yMin; y--)
        {
            for (int x = bounds.xMin; x < bounds.xMax; x++)
            {
                Vector3Int pos = new Vector3Int(x, y, 0);
                if (tilemap.GetTile(pos) != null) 
                {
                    tilemap.SetTile(pos, newTile);
                    tilemap.SetColor(pos, newColor);
                    changes++;

                    // With the defaults, 10 tiles change and then the coroutine waits 0.1 s, so
                    // about 100 tiles per second at most; a limit of zero or less pauses after
                    // every tile.
                    if (changes >= maxChangesPerFrame)
                    {
                        changes = 0;
                        yield return new WaitForSeconds(changeInterval);
                    }
                }
            }
        }
    }
    private void OnDisable()
    {
        StopAllCoroutines();
    }
}
