/*
 * Shows a bouncing bubble sprite and a proximity subtitle prompt while a Player-tagged collider is
 * inside this object's trigger. When the interact input is pressed on an owned property, it raises
 * FarmEvent.Trigger with the farm manager. The trigger callbacks keep a set of player colliders,
 * so presence only ends when the last of them leaves. Update hides everything while a farm canvas
 * or modal UI blocks gameplay and shows it again once that UI closes. After an interaction, the
 * input must be released before another press counts. Save and load store whether the GameObject
 * is active, as JSON.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Controls;
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Shows a small bouncing bubble and a proximity prompt above its GameObject while the Player is inside its trigger.
    /// Pressing the configured interact key while inside an owned property hides the prompt and starts the FarmEvent.Trigger flow.
    /// </summary>
    [RequireComponent(typeof(Collider2D))]
    public class FarmInvestInteractable : MMPersistentBase
    {
        /// <summary>
        /// When this is null or the property is not owned, pressing interact only shows the prompt
        /// again (the locked message when a manager exists) and never raises the farm event.
        /// </summary>
        [Header("Farm")]
        [SerializeField] private FarmUpgradeManager farmUpgradeManager;

        [Header("Bubble")]
        [SerializeField] private SpriteRenderer bubbleSprite;
        /// <summary>
        /// Rise of the bubble above its rest position in local Y units, used as the ping-pong
        /// target in ShowBubble.
        /// </summary>
        [SerializeField] private float bounceHeight = 0.15f;
        /// <summary>
        /// Sets the tween timing: each up or down leg lasts 0.3 / max(bounceSpeed, 0.1) seconds, so
        /// 1 gives 0.3 s and 0.05 is treated as 0.1, giving 3 s.
        /// </summary>
        [SerializeField] private float bounceSpeed = 1f;

        [Header("Dialogue Prompt")]
        [SerializeField] private Sprite speakerPortrait;
        [SerializeField] private string speakerName = "Granja";
        [SerializeField] private string promptMessage = "Presiona X para abrir el menú de mejoras";
        [SerializeField] private string lockedPromptMessage = "Compra esta propiedad para desbloquear sus mejoras";

        [Header("Input")]
        [SerializeField] private KeyCode interactKey = KeyCode.X;

        /// <summary>
        /// A player with several colliders enters once per collider, so presence is tracked per
        /// collider and exit only clears state when this set is empty.
        /// </summary>
        private readonly HashSet<Collider2D> _playerColliders = new HashSet<Collider2D>();
        private bool _playerInside;
        private bool _isShowingPrompt;
        private Vector3 _bubbleInitialPos;
        /// <summary>
        /// True only inside OnLoad, so that the OnEnable fired by SetActive(true) does not save the
        /// object again mid-load.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Set after the farm event is raised; until IsInteractHeld returns false, Update ignores
        /// presses, so one long hold cannot trigger twice.
        /// </summary>
        private bool _waitingForInteractRelease;

        public FarmUpgradeManager FarmManager => farmUpgradeManager;

        private void Awake()
        {
            if (bubbleSprite != null)
            {
                // The rest position is captured before hiding, because both ShowBubble and
                // HideBubble snap back to it to undo any partial tween offset.
                _bubbleInitialPos = bubbleSprite.transform.localPosition;
                bubbleSprite.gameObject.SetActive(false);
            }
        }

        private void OnEnable()
        {
            // Reached when OnLoad activates the object, which skips the save.
            if (_isLoading)
            {
                return;
            }

            // The object is saved on enable only when the persistence manager is the extended
            // type; any other manager skips this.
            if (MMPersistenceManager.Instance is MMPersistanceManagerExtended persistenceManager)
            {
                persistenceManager.SavePersistentObject(this);
            }
        }

        private void Update()
        {
            // While blocking UI is up, the prompt and bubble are hidden again every frame and no
            // input is read.
            if (FarmInvestCanvasController.IsAnyCanvasOpen || ModalGameplayUI.BlocksGameplay)
            {
                HidePrompt();
                HideBubble();
                return;
            }

            // Restores the visuals after blocking UI closes while the player is still inside. The
            // bubble's active state is the only signal, so this never runs without a bubbleSprite.
            if (_playerInside && bubbleSprite != null && !bubbleSprite.gameObject.activeSelf)
            {
                ShowBubble();
                ShowPrompt();
            }

            // While waiting for release, the press check below is skipped entirely.
            if (_waitingForInteractRelease)
            {
                if (!IsInteractHeld())
                {
                    _waitingForInteractRelease = false;
                }
                return;
            }

            if (_playerInside && WasInteractPressed())
            {
                if (farmUpgradeManager == null || !farmUpgradeManager.IsOwned)
                {
                    ShowPrompt();
                    return;
                }

                HidePrompt();
                HideBubble();
                // Set before raising the event, so the key that opened the flow is still held on
                // the next frames and is ignored until it is released.
                _waitingForInteractRelease = true;
                FarmEvent.Trigger(farmUpgradeManager);
            }
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision))
            {
                return;
            }

            _playerColliders.Add(collision);
            _playerInside = true;

            // Presence is still recorded while a canvas is open; Update shows the visuals once it
            // closes.
            if (FarmInvestCanvasController.IsAnyCanvasOpen)
            {
                return;
            }

            ShowBubble();
            ShowPrompt();
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision))
            {
                return;
            }

            _playerColliders.Remove(collision);
            // Another player collider is still overlapping, so the state stays unchanged.
            if (_playerColliders.Count > 0)
            {
                return;
            }

            _playerInside = false;
            _waitingForInteractRelease = false;
            HideBubble();
            HidePrompt();
        }

        private void OnDisable()
        {
            // Resets the presence state so a re-enabled object starts as if no player were inside;
            // OnTriggerEnter2D fills the set again.
            _playerInside = false;
            _isShowingPrompt = false;
            _waitingForInteractRelease = false;
            _playerColliders.Clear();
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

            // Also accepts child colliders whose attached Rigidbody2D carries the Player tag.
            return collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player");
        }

        private bool WasInteractPressed()
        {
            // The configured key is passed alongside the Interact action, so either source can
            // count as the press.
            return FuryInput.WasPressed(FuryInputAction.Interact, interactKey);
        }

        private bool IsInteractHeld()
        {
            return FuryInput.IsHeld(FuryInputAction.Interact, interactKey);
        }

        private void ShowBubble()
        {
            if (bubbleSprite == null)
            {
                return;
            }

            bubbleSprite.gameObject.SetActive(true);
            bubbleSprite.transform.localPosition = _bubbleInitialPos;

            // Cancels any running tween first, because ShowBubble is called from both the trigger
            // and Update, and tweens would otherwise stack.
            LeanTween.cancel(bubbleSprite.gameObject);
            float duration = 1f / Mathf.Max(bounceSpeed, 0.1f);
            LeanTween.moveLocalY(bubbleSprite.gameObject, _bubbleInitialPos.y + bounceHeight, duration * 0.3f)
                .setEaseOutQuad()
                .setLoopPingPong();
        }

        private void HideBubble()
        {
            if (bubbleSprite == null)
            {
                return;
            }

            LeanTween.cancel(bubbleSprite.gameObject);
            bubbleSprite.transform.localPosition = _bubbleInitialPos;
            bubbleSprite.gameObject.SetActive(false);
        }

        private void ShowPrompt()
        {
            // The locked message is chosen only when a manager exists and is not owned; a null
            // manager gets the normal prompt.
            string message = farmUpgradeManager != null && !farmUpgradeManager.IsOwned
                ? lockedPromptMessage
                : promptMessage;

            // The guard can refuse to show the subtitle; _isShowingPrompt is set only when it
            // accepts, so HidePrompt never hides a subtitle this object does not own.
            if (ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
                    this,
                    nameof(FarmInvestInteractable),
                    speakerName,
                    speakerPortrait,
                    message,
                    false,
                    OnPromptPanelTapped))
            {
                _isShowingPrompt = true;
            }
        }

        private void OnPromptPanelTapped()
        {
            // A tap hides the prompt only while the player is inside and no farm canvas is open.
            if (!_playerInside || FarmInvestCanvasController.IsAnyCanvasOpen)
            {
                return;
            }

            HidePrompt();
        }

        private void HidePrompt()
        {
            // Skips the guard call when no prompt of this object is showing.
            if (!_isShowingPrompt)
            {
                return;
            }

            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
            _isShowingPrompt = false;
        }

        public override string OnSave()
        {
            FarmInvestInteractableData data = new FarmInvestInteractableData
            {
                isActivated = gameObject.activeSelf
            };
            return JsonUtility.ToJson(data);
        }

        public override void OnLoad(string data)
        {
            // Null data, meaning nothing was saved, leaves the object as it is.
            if (data == null)
            {
                return;
            }

            _isLoading = true;
            FarmInvestInteractableData loadedData = JsonUtility.FromJson<FarmInvestInteractableData>(data);
            // Only a saved true activates the object; a saved false does not change its active
            // state here.
            if (loadedData.isActivated)
            {
                gameObject.SetActive(true);
            }
            _isLoading = false;
        }
    }
}
