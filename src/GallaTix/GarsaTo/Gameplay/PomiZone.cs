/*
 * Spawns a companion when the player enters this 2D trigger and sends it away when the player
 * leaves. On entry, if no bird from this zone is active, it instantiates the prefab and hands it
 * the configured speaker name, portrait and message through SetMessage. On exit it calls ExitScene
 * and drops its reference, so the departing bird removes itself and the next entry spawns a fresh
 * one.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public class PomiZone : MonoBehaviour
    {
        [SerializeField] private GameObject _birdCompanionPrefab;

        [Header("Bird Message")]
        [SerializeField] private string _speakerName = "Pomi";
        [SerializeField] private Sprite _speakerPortrait;
        [SerializeField, TextArea] private string _message;

        /// <summary>
        /// Holds at most one bird per zone; cleared on exit even though the bird is still flying
        /// away.
        /// </summary>
        private PomiFollow _activeBird;

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (other.CompareTag("Player") && _activeBird == null)
            {
                // The bird's starting position is set by PomiFollow's own Start, not by this zone.
                GameObject birdObj = Instantiate(_birdCompanionPrefab);
                _activeBird = birdObj.GetComponent<PomiFollow>();
                _activeBird.SetMessage(_speakerName, _speakerPortrait, _message);
            }
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (other.CompareTag("Player") && _activeBird != null)
            {
                _activeBird.ExitScene();
                _activeBird = null;
            }
        }
    }
}
