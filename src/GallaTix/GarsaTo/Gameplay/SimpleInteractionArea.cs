/*
 * Shows a hint object while a player collider is inside this trigger and invokes a UnityEvent when
 * the interact input is pressed there. After each activation, further presses are ignored until
 * the input is released. Open environment details are closed before the event runs. The player is
 * found by the Player tag on the collider or on its rigidbody, and the hint and the key label are
 * optional.
 */
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using GallaTix.GarsaTo.Controls;
namespace GallaTix.GarsaTo.Gameplay
{
    [RequireComponent(typeof(Collider2D))]
    public class SimpleInteractionArea : MonoBehaviour
    {
        /// <summary>
        /// Passed to FuryInput as the key for the Interact action and shown as the label text.
        /// </summary>
        [SerializeField] KeyCode key;
        [SerializeField] TMP_Text text;
        [SerializeField] GameObject hint;
        [SerializeField] UnityEvent onActivation;
        /// <summary>
        /// True while the player collider set is not empty.
        /// </summary>
        private bool isInside;
        private bool waitingForInteractRelease;
        private readonly HashSet<Collider2D> playerColliders = new HashSet<Collider2D>();

        void Start()
        {
            if (text != null)
            {
                // Uses the enum name, so KeyCode.E shows as "E".
                text.text = key.ToString();
            }
            else
            {
                Debug.LogWarning($"[SimpleInteractionArea] Missing key text reference on '{name}'.", this);
            }

            if (hint == null)
            {
                Debug.LogWarning($"[SimpleInteractionArea] Missing hint GameObject reference on '{name}'.", this);
            }

            SetHintVisible(false);
        }

        void Update()
        {
            // While waiting, each frame only checks for the release, so one long press triggers a
            // single activation.
            if (waitingForInteractRelease)
            {
                if (!IsInteractHeld()) waitingForInteractRelease = false;
                return;
            }

            if (isInside && WasInteractPressed())
            {
                EnvironmentDetail.ForceCloseAllActiveDetails(false);

                // Set before the event runs, so a handler that re-enables this area still waits
                // for the release.
                waitingForInteractRelease = true;
                onActivation?.Invoke();
            }
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision))
            {
                return;
            }

            playerColliders.Add(collision);
            isInside = true;
            SetHintVisible(isInside);
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision))
            {
                return;
            }

            playerColliders.Remove(collision);
            if (playerColliders.Count > 0)
            {
                return;
            }

            isInside = false;
            // Leaving clears the wait, so a press on the next entry works even if the input was
            // held on exit.
            waitingForInteractRelease = false;
            SetHintVisible(isInside);
        }

        private void OnDisable()
        {
            isInside = false;
            waitingForInteractRelease = false;
            playerColliders.Clear();
            SetHintVisible(false);
        }

        private void SetHintVisible(bool value)
        {
            if (hint == null)
            {
                return;
            }

            // Calls SetActive only when the visible state changes.
            if (hint.activeSelf != value)
            {
                hint.SetActive(value);
            }
        }

        private bool IsPlayerCollider(Collider2D collision)
        {
            if (collision == null)
            {
                return false;
            }

            if (collision.CompareTag("Player"))
            {
                return true;
            }

            return collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player");
        }

        private bool WasInteractPressed()
        {
            return FuryInput.WasPressed(FuryInputAction.Interact, key);
        }

        private bool IsInteractHeld()
        {
            return FuryInput.IsHeld(FuryInputAction.Interact, key);
        }
    }
}
