/*
 * Stores a map sprite and shows the assigned map UI object on request.
 */
using UnityEngine;
using UnityEngine.UI;

public class MapInteractor : MonoBehaviour
{
    [SerializeField] private GameObject mapUI;
    private Sprite mapSprite;

    public void SetMapImage(Sprite currentMapSprite) {
        mapSprite = currentMapSprite;
    }

    public void ShowMap() {
        mapUI.SetActive(true);
    }
}
