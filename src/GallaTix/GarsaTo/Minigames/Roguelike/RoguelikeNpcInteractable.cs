/*
 * Offers entry to a roguelike arena from an NPC with a trigger zone. While the player is inside
 * the zone, it shows a bobbing bubble and a Dialogue System alert. Releasing the interact input
 * opens the shared decision panel with the profile's texts, cost and the callbacks below.
 * TryPayAndStart checks the balance and deducts the cost, LoadArenaScene records a
 * RoguelikeChallengeSession and loads the arena scene additively, OnDecline restores the prompt
 * and GetFailureMessage supplies the refusal text. A release latch keeps a single press from
 * opening the panel again.
 */
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Minigames.Roguelike
{
    [RequireComponent(typeof(Collider2D))]
    public sealed class RoguelikeNpcInteractable : MonoBehaviour
    {
        /// <summary>
        /// Looked up with GameObject.Find only when neither the field nor the panel's static
        /// Instance is available.
        /// </summary>
        private const string DecisionPanelObjectName = "DecisionPanel-NPC";

        [Header("Arena")]
        [SerializeField] private string arenaSceneName = "RoguelikeArena";
        [SerializeField] private RoguelikeArenaProfile arenaProfile;
        [SerializeField, TextArea] private string decisionTitle = "Entrar a la arena?";
        [SerializeField, TextArea] private string notEnoughMoneyMessage = "No tienes suficiente dinero.";
        [SerializeField] private float decisionSuccessDelay;

        [Header("Prompt")]
        [SerializeField, TextArea] private string promptMessage = "Pulsa X para entrar";
        [SerializeField] private float bounceHeight = 0.15f;
        [SerializeField] private float bounceSpeed = 1f;

        [Header("Decision Panel")]
        [SerializeField] private NPCOfferDecisionPanel decisionPanel;

        [Header("Input")]
        [SerializeField] private KeyCode interactKey = KeyCode.X;

        [Header("Bubble")]
        [SerializeField] private SpriteRenderer bubbleSprite;

        private bool _playerInside;
        private bool _waitingForInteractRelease;
        /// <summary>
        /// Tracks whether this NPC raised the alert, so that HidePrompt never hides an alert it did
        /// not show.
        /// </summary>
        private bool _isShowingPrompt;
        /// <summary>
        /// Captured in Awake, so the bob oscillates around the authored offset instead of
        /// accumulating.
        /// </summary>
        private Vector3 _bubbleInitialPos;

        private void Awake()
        {
            if (bubbleSprite != null)
            {
                _bubbleInitialPos = bubbleSprite.transform.localPosition;
                bubbleSprite.gameObject.SetActive(false);
            }
        }

        private void Update()
        {
            // Runs every frame, even while the panel is open; UpdateBubble itself skips the work
            // when the bubble is inactive.
            UpdateBubble();

            if (!_playerInside || IsDecisionOpen())
            {
                return;
            }

            // After the panel has opened, no new release counts until the input has been seen not
            // held. The press that closed the panel therefore cannot reopen it, and the frame that
            // clears the latch returns without checking for a release.
            if (_waitingForInteractRelease)
            {
                if (!IsInteractHeld())
                {
                    _waitingForInteractRelease = false;
                }

                return;
            }

            if (WasInteractReleased())
            {
                _waitingForInteractRelease = true;
                OpenDecisionPanel();
            }
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            // The player is recognised by the "Player" tag on the collider itself or on its
            // attached rigidbody.
            if (!IsPlayerCollider(collision))
            {
                return;
            }

            _playerInside = true;
            ShowBubble();
            ShowPrompt();
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision))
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
            // Resetting on disable keeps a stale latch from surviving and takes down the alert
            // this NPC raised.
            _playerInside = false;
            _waitingForInteractRelease = false;
            HideBubble();
            HidePrompt();
        }

        private void OpenDecisionPanel()
        {
            if (arenaProfile == null)
            {
                Debug.LogWarning($"{name}: No RoguelikeArenaProfile assigned.", this);
                return;
            }

            // The resolved panel is stored back into the field, so later opens skip the lookup.
            decisionPanel = ResolveDecisionPanel();
            if (decisionPanel == null)
            {
                Debug.LogWarning($"{name}: No NPCOfferDecisionPanel referenced and no {DecisionPanelObjectName} found in the scene.", this);
                return;
            }

            HidePrompt();
            HideBubble();
            // Passes the title (decisionTitle, or the profile's prompt when that is blank), the
            // cost label, the icon, the display name, and this class's callbacks for paying,
            // declining, loading the scene and the failure text.
            decisionPanel.Show(
                string.IsNullOrWhiteSpace(decisionTitle) ? arenaProfile.PromptMessage : decisionTitle,
                arenaProfile.CostLabel,
                arenaProfile.ArenaIcon,
                arenaProfile.DisplayName,
                TryPayAndStart,
                OnDecline,
                string.Empty,
                string.Empty,
                decisionSuccessDelay,
                LoadArenaScene,
                GetFailureMessage);
        }

        /// <summary>
        /// A free arena succeeds without touching MoneyHandler, even when no handler exists. A
        /// missing handler or an insufficient balance returns false with nothing deducted, and
        /// money is removed only after the balance check passes.
        /// </summary>
        private bool TryPayAndStart()
        {
            if (arenaProfile == null || string.IsNullOrWhiteSpace(arenaSceneName))
            {
                return false;
            }

            int cost = arenaProfile.EntryCost;
            if (cost <= 0)
            {
                return true;
            }

            MoneyHandler moneyHandler = MoneyHandler.instance;
            if (moneyHandler == null)
            {
                return false;
            }

            // MoneyType.Orc is checked against orc coins; every other money type is checked
            // against regular coins, and the deduction below follows the same split.
            bool hasMoney = arenaProfile.EntryMoneyType == MoneyType.Orc
                ? moneyHandler.OrcCoinsQuantity >= cost
                : moneyHandler.CoinsQuantity >= cost;
            if (!hasMoney)
            {
                return false;
            }

            if (arenaProfile.EntryMoneyType == MoneyType.Orc)
            {
                moneyHandler.LessOrcMoney(cost, ItemSourceType.Other);
            }
            else
            {
                moneyHandler.LessMoney(cost, ItemSourceType.Other);
            }

            return true;
        }

        private void LoadArenaScene()
        {
            if (arenaProfile == null || string.IsNullOrWhiteSpace(arenaSceneName))
            {
                return;
            }

            // With no player, the position is Vector3.zero and HasReturnPosition is false.
            Character player = ResolvePlayer();
            // The session is stored before the load starts, so RoguelikeChallengeRuntime.Current
            // is already set when the arena scene loads; SourceSceneName is the scene that
            // contains this NPC.
            RoguelikeChallengeRuntime.Begin(new RoguelikeChallengeSession
            {
                ArenaProfile = arenaProfile,
                SourceSceneName = gameObject.scene.name,
                ReturnPosition = player != null ? player.transform.position : Vector3.zero,
                HasReturnPosition = player != null
            });

            // An additive load keeps the source scene loaded alongside the arena.
            SceneManager.LoadSceneAsync(arenaSceneName, LoadSceneMode.Additive);
        }

        private string GetFailureMessage()
        {
            // When the field is blank, the same default text is used as a fallback.
            return string.IsNullOrWhiteSpace(notEnoughMoneyMessage)
                ? "No tienes suficiente dinero."
                : notEnoughMoneyMessage;
        }

        private void OnDecline()
        {
            // The prompt is restored only if the player is still inside the trigger.
            if (_playerInside)
            {
                ShowBubble();
                ShowPrompt();
            }
        }

        /// <summary>
        /// The lookup order is the serialized field, then the static Instance, then a search by
        /// object name, which finds only active objects.
        /// </summary>
        private NPCOfferDecisionPanel ResolveDecisionPanel()
        {
            if (decisionPanel != null)
            {
                return decisionPanel;
            }

            if (NPCOfferDecisionPanel.Instance != null)
            {
                return NPCOfferDecisionPanel.Instance;
            }

            GameObject panelObject = GameObject.Find(DecisionPanelObjectName);
            return panelObject != null && panelObject.TryGetComponent(out NPCOfferDecisionPanel panel)
                ? panel
                : null;
        }

        private void ShowPrompt()
        {
            // The profile's prompt overrides the NPC's own promptMessage whenever it is set.
            string message = arenaProfile != null && !string.IsNullOrWhiteSpace(arenaProfile.PromptMessage)
                ? arenaProfile.PromptMessage
                : promptMessage;
            // If an alert is already up, conversations are stopped before the alert is shown
            // again.
            if (_isShowingPrompt)
            {
                DialogueManager.StopAllConversations();
            }

            // The 999-second duration keeps the alert up until HidePrompt or another alert
            // replaces it.
            DialogueManager.ShowAlert(message, 999f);
            _isShowingPrompt = true;
        }

        private void HidePrompt()
        {
            if (!_isShowingPrompt)
            {
                return;
            }

            DialogueManager.HideAlert();
            _isShowingPrompt = false;
        }

        private void ShowBubble()
        {
            if (bubbleSprite != null)
            {
                bubbleSprite.gameObject.SetActive(true);
            }
        }

        private void HideBubble()
        {
            if (bubbleSprite != null)
            {
                bubbleSprite.gameObject.SetActive(false);
            }
        }

        private void UpdateBubble()
        {
            if (bubbleSprite == null || !bubbleSprite.gameObject.activeSelf)
            {
                return;
            }

            // Bounces ±bounceHeight in local space; with bounceSpeed 1 one full cycle takes about
            // 6.28 seconds.
            bubbleSprite.transform.localPosition = _bubbleInitialPos + Vector3.up * (Mathf.Sin(Time.time * bounceSpeed) * bounceHeight);
        }

        private static Character ResolvePlayer()
        {
            // Returns the first registered player, or null when LevelManager or its player list is
            // missing or empty.
            return LevelManager.Instance != null && LevelManager.Instance.Players != null && LevelManager.Instance.Players.Count > 0
                ? LevelManager.Instance.Players[0]
                : null;
        }

        private static bool IsDecisionOpen()
        {
            // Reads the shared static Instance, not the decisionPanel field.
            return NPCOfferDecisionPanel.Instance != null && NPCOfferDecisionPanel.Instance.IsOpen;
        }

        private static bool IsPlayerCollider(Collider2D collision)
        {
            return collision != null && (collision.CompareTag("Player") || (collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player")));
        }

        private bool WasInteractReleased()
        {
            return FuryInput.WasReleased(FuryInputAction.Interact, interactKey);
        }

        private bool IsInteractHeld()
        {
            return FuryInput.IsHeld(FuryInputAction.Interact, interactKey);
        }
    }
}
