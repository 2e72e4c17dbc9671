/*
 * Drives an NPC offer panel in Unity. It opens one of several offer layouts and releases
 * everything the panel holds when it is disabled or destroyed. Show, ShowSimple and ShowInvestment
 * share one pattern: they overwrite the same per-offer state (confirm and decline callbacks,
 * success and failure data, mode flags), switch on one content group and hide the rest, then hide
 * the success alert, make the panel visible, freeze the character, focus the first button and mark
 * the panel open. Layout tweaks save their undo steps as closures on _restoreExpandedItemLayout,
 * which Show replays and clears before it applies a new layout. ShowQuestInvitation keeps its own
 * undo list in _restoreQuestInvitation.
 */
using System;
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using MoreMountains.TopDownEngine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay
{
    public partial class NPCOfferDecisionPanel : MonoBehaviour
    {
        /// <summary>
        /// Detaches the confirm, decline, quantity, binary, orc conversion, BuenOjo and
        /// success-alert handlers, so the buttons' events stop holding delegates that point at this
        /// destroyed panel. Each button reference is null-checked because any of them can be left
        /// unassigned. Two kinds of subscription are undone: the custom OnButtonClicked events with
        /// -= and Unity Button.onClick with RemoveListener. Removing a handler that was never added
        /// does nothing in either case.
        /// </summary>
        private void OnDestroy()
        {
            // Enemies are unpaused first, so they resume even if the panel is destroyed while an
            // offer is open.
            SetEnemyPause(false);

            if (confirmButton != null)
            {
                confirmButton.OnButtonClicked -= HandleConfirm;
            }

            if (cancelButton != null)
            {
                cancelButton.OnButtonClicked -= HandleDecline;
            }

            if (closeButton != null)
            {
                closeButton.OnButtonClicked -= HandleDecline;
            }

            if (binaryConfirmButton != null)
            {
                binaryConfirmButton.OnButtonClicked -= HandleConfirm;
            }

            if (binaryCancelButton != null)
            {
                binaryCancelButton.OnButtonClicked -= HandleDecline;
            }

            if (binaryCloseButton != null)
            {
                binaryCloseButton.OnButtonClicked -= HandleDecline;
            }

            if (chessConfirmButton != null)
            {
                chessConfirmButton.OnButtonClicked -= HandleConfirm;
            }

            if (chessCancelButton != null)
            {
                chessCancelButton.OnButtonClicked -= HandleDecline;
            }

            if (chessCloseButton != null)
            {
                chessCloseButton.OnButtonClicked -= HandleDecline;
            }

            if (simpleConfirmButton != null)
            {
                simpleConfirmButton.OnButtonClicked -= HandleConfirm;
            }

            if (simpleCancelButton != null)
            {
                simpleCancelButton.OnButtonClicked -= HandleDecline;
            }

            if (simpleCloseButton != null)
            {
                simpleCloseButton.OnButtonClicked -= HandleDecline;
            }

            if (investmentConfirmButton != null)
            {
                investmentConfirmButton.OnButtonClicked -= HandleConfirm;
            }

            if (investmentCancelButton != null)
            {
                investmentCancelButton.OnButtonClicked -= HandleDecline;
            }

            if (investmentCloseButton != null)
            {
                investmentCloseButton.OnButtonClicked -= HandleDecline;
            }

            if (successAlertCloseButton != null)
            {
                successAlertCloseButton.OnButtonClicked -= HandleSuccessAlertCloseClicked;
            }

            // The quantity, binary-next and orc conversion controls have both a Unity Button
            // (onClick) and an interactable with OnButtonClicked, and each subscription is removed
            // separately.
            if (quantityPlusButton != null)
            {
                quantityPlusButton.onClick.RemoveListener(HandleQuantityPlusClicked);
            }

            if (quantityMinusButton != null)
            {
                quantityMinusButton.onClick.RemoveListener(HandleQuantityMinusClicked);
            }

            if (quantityPlusInteractable != null)
            {
                quantityPlusInteractable.OnButtonClicked -= HandleQuantityPlusClicked;
            }

            if (quantityMinusInteractable != null)
            {
                quantityMinusInteractable.OnButtonClicked -= HandleQuantityMinusClicked;
            }

            if (binaryNextButton != null)
            {
                binaryNextButton.onClick.RemoveListener(HandleBinaryNextClicked);
            }

            if (binaryNextInteractable != null)
            {
                binaryNextInteractable.OnButtonClicked -= HandleBinaryNextClicked;
            }

            if (orcMoneyConversionPlusButton != null)
            {
                orcMoneyConversionPlusButton.onClick.RemoveListener(HandleOrcMoneyConversionPlusClicked);
            }

            if (orcMoneyConversionMinusButton != null)
            {
                orcMoneyConversionMinusButton.onClick.RemoveListener(HandleOrcMoneyConversionMinusClicked);
            }

            if (orcMoneyConversionConvertAllButton != null)
            {
                orcMoneyConversionConvertAllButton.onClick.RemoveListener(HandleOrcMoneyConversionConvertAllClicked);
            }

            if (orcMoneyConversionConfirmButton != null)
            {
                orcMoneyConversionConfirmButton.OnButtonClicked -= HandleConfirm;
            }

            if (orcMoneyConversionCancelButton != null)
            {
                orcMoneyConversionCancelButton.OnButtonClicked -= HandleDecline;
            }

            if (orcMoneyConversionCloseButton != null)
            {
                orcMoneyConversionCloseButton.OnButtonClicked -= HandleDecline;
            }

            if (buenOjoConfirmButton != null)
            {
                buenOjoConfirmButton.onClick.RemoveListener(HandleBuenOjoConfirmClicked);
            }

            if (buenOjoCloseButton != null)
            {
                buenOjoCloseButton.OnButtonClicked -= HandleDecline;
            }

            ClearBuenOjoAnswerButtons();
            UnregisterHoverCallbacks();
            UnFreezeCharacter();

            // Instance is cleared only while it still refers to this panel, so destroying some
            // other panel leaves the registered one in place.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Unity calls this when the component or its GameObject is deactivated. Enemy pause and
        /// character freeze are released even when no offer is open. Hide runs only when _isOpen is
        /// set, which every Show variant sets as its last state change.
        /// </summary>
        private void OnDisable()
        {
            SetEnemyPause(false);

            if (_isOpen)
            {
                Hide(false);
            }

            UnFreezeCharacter();
        }

        /// <summary>
        /// Opens the standard decision layout. Every mode flag is cleared (quantity, binary, chess,
        /// simple, investment, orc conversion), and the binary and quantity callbacks and text
        /// providers are nulled so leftovers from an earlier variant cannot fire on confirm.
        /// onConfirm returns a bool, and failureMessageProvider supplies text lazily, so the
        /// message is built only if it is needed.
        /// </summary>
        public void Show(string title, string cost, Sprite icon, string itemName, Func<bool> onConfirm, Action onDecline, string successMessage, string successItemName, float successCompleteDelay, Action onSuccessComplete, Func<string> failureMessageProvider = null, Sprite costIconOverride = null, bool expandedItemDescription = false)
        {
            // The previous offer's layout changes must be undone before new ones are applied.
            // Otherwise the single-line or expanded layout would snapshot the already modified
            // values as its originals, and a later restore could not return to the starting
            // layout.
            RestoreExpandedItemLayout();
            _onConfirm = onConfirm;
            _onBinaryOptionB = null;
            _binaryOptions = null;
            _onQuantityConfirm = null;
            _onDecline = onDecline;
            _successMessage = successMessage;
            _successItemName = successItemName;
            _binaryOptionBSuccessMessage = null;
            _binaryOptionBSuccessItemName = null;
            _successLoanSharkAlertData = null;
            // Negative delays are clamped, so -1.5 becomes 0 and 2 stays 2.
            _successCompleteDelay = Mathf.Max(0f, successCompleteDelay);
            _onSuccessComplete = onSuccessComplete;
            _failureMessageProvider = failureMessageProvider;
            _onFailureComplete = null;
            _quantityMode = false;
            _binaryMode = false;
            _chessMode = false;
            _simpleMode = false;
            _investmentMode = false;
            _orcMoneyConversionMode = false;
            _completeImmediatelyOnSuccess = false;
            _binarySelectedOptionIndex = 0;
            _quantityCostTextProvider = null;
            _quantityItemNameTextProvider = null;

            // Button labels and the other variant groups are reset before the new content is
            // filled in, so nothing from a binary, chess, simple, investment or conversion offer
            // stays visible.
            RestoreDefaultButtonText();
            SetBinaryContentVisible(false);
            SetChessContentVisible(false);
            SetSimpleContentVisible(false);
            SetInvestmentContentVisible(false);
            SetOrcMoneyConversionContentVisible(false);

            if (titleText != null)
            {
                titleText.text = title;
            }

            // A null or empty cost hides the whole cost container. costText is written only when a
            // cost exists, so its old text stays but is hidden.
            bool hasCost = !string.IsNullOrEmpty(cost);
            if (costContainer != null)
            {
                costContainer.SetActive(hasCost);
            }
            if (costText != null && hasCost)
            {
                costText.text = cost;
            }
            // Passing null for costIconOverride is allowed; SetCostIcon receives it as is.
            SetCostIcon(costIconOverride);

            // The item row shows if either an icon or a name is present. With icon only, the row
            // shows the icon and hides the name object; with name only, the icon Image is disabled
            // and the name shown.
            bool hasItem = icon != null || !string.IsNullOrEmpty(itemName);
            if (itemContainer != null)
            {
                itemContainer.SetActive(hasItem);
            }
            HideFixedQuantityControls();
            if (itemIcon != null && icon != null)
            {
                itemIcon.sprite = icon;
                itemIcon.enabled = true;
            }
            else if (itemIcon != null)
            {
                itemIcon.enabled = false;
            }

            if (itemNameText != null)
            {
                itemNameText.text = hasItem ? itemName : string.Empty;
                itemNameText.gameObject.SetActive(!string.IsNullOrEmpty(itemName));
            }
            // Expanded gives a taller item row with fixed 30pt text. Otherwise the name is
            // auto-sized on one line within 219x46.
            if (expandedItemDescription)
            {
                ApplyExpandedItemLayout();
            }
            else
            {
                ApplySingleLineItemLayout();
            }

            // A success coroutine still running from an earlier offer is stopped and the alert
            // hidden before the panel becomes visible again.
            StopSuccessCoroutine();
            _isShowingSuccessAlert = false;
            SetSuccessAlertVisible(false);
            ActivateButtons();
            SetVisible(true, false);
            // _isOpen is set last, after visibility, freeze and focus, and it is the flag
            // OnDisable tests before calling Hide.
            FreezeCharacter();
            FocusButtonByIndex(0);
            _waitingForSubmitRelease = true;
            _lastNavigationDirection = Vector2Int.zero;
            _isOpen = true;
            PlaySfx(sfxOpen);
        }

        /// <summary>
        /// Forces the item name into a fixed 219x46 box, with no wrapping and auto-sizing between
        /// 10 and 26pt, centred on its anchor at scale 1. Every property it changes is captured
        /// first into a restore closure. fontSize is captured even though it is not assigned here,
        /// because TextMeshPro auto-sizing rewrites fontSize when it fits the text.
        /// </summary>
        private void ApplySingleLineItemLayout()
        {
            if (itemNameText == null)
            {
                return;
            }

            RectTransform textRect = itemNameText.rectTransform;
            Vector2 anchoredPosition = textRect.anchoredPosition;
            Vector2 sizeDelta = textRect.sizeDelta;
            Vector3 localScale = textRect.localScale;
            Vector4 margin = itemNameText.margin;
            TextWrappingModes wrapping = itemNameText.textWrappingMode;
            bool autoSize = itemNameText.enableAutoSizing;
            float fontSize = itemNameText.fontSize;
            float fontMin = itemNameText.fontSizeMin;
            float fontMax = itemNameText.fontSizeMax;

            // += appends to the multicast delegate, and the closures run in the order they were
            // added. Because Show restores and clears the delegate first, this snapshot holds the
            // values from before this offer. The null check covers a text component destroyed
            // before the restore runs, since destroyed Unity objects compare equal to null.
            _restoreExpandedItemLayout += () =>
            {
                if (itemNameText == null)
                {
                    return;
                }

                textRect.anchoredPosition = anchoredPosition;
                textRect.sizeDelta = sizeDelta;
                textRect.localScale = localScale;
                itemNameText.margin = margin;
                itemNameText.textWrappingMode = wrapping;
                itemNameText.enableAutoSizing = autoSize;
                itemNameText.fontSize = fontSize;
                itemNameText.fontSizeMin = fontMin;
                itemNameText.fontSizeMax = fontMax;
            };

            textRect.anchoredPosition = Vector2.zero;
            textRect.sizeDelta = new Vector2(219f, 46f);
            textRect.localScale = Vector3.one;
            itemNameText.margin = Vector4.zero;
            itemNameText.textWrappingMode = TextWrappingModes.NoWrap;
            itemNameText.enableAutoSizing = true;
            itemNameText.fontSizeMin = 10f;
            itemNameText.fontSizeMax = 26f;
        }

        /// <summary>
        /// Applies the expanded layout only when the item container, name text and cost container
        /// all exist and the two containers have RectTransforms. If any is missing it returns
        /// without touching anything, so neither the expanded nor the single-line layout is
        /// applied. It enlarges the item row to 247.34x110 and moves the cost row down to y -105,
        /// keeping the cost row's own size and scale. The name gets 219x84 and the icon's parent
        /// moves left to x -230.9.
        /// </summary>
        private void ApplyExpandedItemLayout()
        {
            if (itemContainer == null || itemNameText == null || costContainer == null)
            {
                return;
            }

            RectTransform itemRect = itemContainer.GetComponent<RectTransform>();
            RectTransform costRect = costContainer.GetComponent<RectTransform>();
            if (itemRect == null || costRect == null)
            {
                return;
            }

            PlaceRect(itemRect, new Vector2(75.9f, -8f), new Vector2(247.34f, 110f), Vector3.one);
            PlaceRect(costRect, new Vector2(77.4f, -105f), costRect.sizeDelta, costRect.localScale);
            PlaceRect(((TMP_Text)itemNameText).rectTransform, Vector2.zero, new Vector2(219f, 84f), Vector3.one);

            if (itemIcon != null)
            {
                // The icon's parent is the container that is moved. The step is skipped when that
                // parent is not a RectTransform, for example a plain Transform.
                RectTransform iconContainer = itemIcon.transform.parent as RectTransform;
                if (iconContainer != null)
                {
                    PlaceRect(iconContainer, new Vector2(-230.9f, -12f), iconContainer.sizeDelta, iconContainer.localScale);
                }
            }

            // Margin, auto-size and font size are captured before being forced to zero margin,
            // auto-sizing off and a fixed 30pt, so that longer descriptions wrap at one size
            // inside the taller box.
            bool autoSize = itemNameText.enableAutoSizing;
            float fontSize = itemNameText.fontSize;
            Vector4 margin = itemNameText.margin;
            _restoreExpandedItemLayout += () =>
            {
                if (itemNameText == null)
                {
                    return;
                }

                itemNameText.margin = margin;
                itemNameText.enableAutoSizing = autoSize;
                itemNameText.fontSize = fontSize;
            };

            itemNameText.margin = Vector4.zero;
            itemNameText.enableAutoSizing = false;
            itemNameText.fontSize = 30f;

            // Records the target's current anchoredPosition, sizeDelta and localScale as an undo
            // closure on the shared delegate, then assigns the new values. Callers that pass the
            // target's own sizeDelta or localScale leave those unchanged, so only the position
            // moves.
            void PlaceRect(RectTransform target, Vector2 position, Vector2 size, Vector3 scale)
            {
                Vector2 previousPosition = target.anchoredPosition;
                Vector2 previousSize = target.sizeDelta;
                Vector3 previousScale = target.localScale;
                _restoreExpandedItemLayout += () =>
                {
                    if (target == null)
                    {
                        return;
                    }

                    target.anchoredPosition = previousPosition;
                    target.sizeDelta = previousSize;
                    target.localScale = previousScale;
                };

                target.anchoredPosition = position;
                target.sizeDelta = size;
                target.localScale = scale;
            }
        }

        /// <summary>
        /// Runs every recorded undo closure in insertion order, then drops them. Clearing to null
        /// matters: a second call would otherwise reapply old snapshots over a newer layout, and
        /// the delegate would keep growing with each offer.
        /// </summary>
        private void RestoreExpandedItemLayout()
        {
            if (_restoreExpandedItemLayout != null)
            {
                _restoreExpandedItemLayout();
                _restoreExpandedItemLayout = null;
            }
        }

        /// <summary>
        /// Repositions the decision layout around the El Fixer portrait. It acts only when both the
        /// portrait and decisionContentRoot exist. Targets come from serialized fields or from
        /// children found by name under the content root. Each change saves an undo step on the
        /// same _restoreExpandedItemLayout delegate, so the next Show reverts this spacing along
        /// with any item layout. Confirm and cancel mirror each other at x -130 and x 130, both at
        /// y -195, and the close button sits at the top right at 285, 226.
        /// </summary>
        private void ApplyElFixerSpacing()
        {
            if (elFixerDecisionPortrait == null || decisionContentRoot == null)
            {
                return;
            }

            Transform decisionContentTransform = decisionContentRoot.transform;

            RectTransform decisionRoot = decisionContentTransform as RectTransform;
            if (decisionRoot != null)
            {
                // The root keeps its current anchored position and only changes size, to 650x560.
                PlaceRect(decisionRoot, decisionRoot.anchoredPosition.x, decisionRoot.anchoredPosition.y, 650f, 560f);
            }
            PlaceRect(FindChildTransform(decisionContentTransform, "OfferSection"), -20f, 65f, 550f, 350f);
            PlaceRect(FindChildTransform(decisionContentTransform, "OfferInfoContainer_BG"), 0f, -6f, 550f, 350f);
            PlaceRect(FindChildTransform(decisionContentTransform, "OfferInfo_Values"), 0f, -4.5f, 550f, 350f);

            PlaceRect(titleText != null ? titleText.transform : null, 0f, 117f, 480f, 76f);
            PlaceRect(itemContainer != null ? itemContainer.transform : null, 100f, 0f, 270f, 75f);
            PlaceRect(elFixerDecisionPortrait.transform, -290f, -40f, 138f, 138f);
            PlaceRect(FindChildTransform(decisionContentTransform, "ItemIcon_Container"), -290f, -40f, 123.36f, 125.11f);
            PlaceRect(quantityBackground != null ? quantityBackground.transform : null, -90f, 0f, 70f, 48f);
            PlaceRect(FindChildTransform(decisionContentTransform, "ItemQuantity_Border"), 0f, 0f, 74f, 54f);
            PlaceRect(quantityValueText != null ? quantityValueText.transform : null, 0f, -2f, 64f, 44f);
            PlaceRect(FindChildTransform(decisionContentTransform, "PlusButton"), -180f, 30f, 28.97f, 29.84f);
            PlaceRect(FindChildTransform(decisionContentTransform, "MinusButton"), -180f, -30f, 28.97f, 29.84f);
            PlaceRect(itemNameText != null ? itemNameText.transform : null, 44f, 0f, 132f, 38.36f);
            ClearTextPadding(itemNameText);
            ClearTextPadding(quantityValueText);
            PlaceRect(costContainer != null ? costContainer.transform : null, 100f, -100f, 270f, 75f);

            PlaceRect(costText != null ? costText.transform : null, -20f, -2f, 188f, 42f);
            PlaceRect(costIcon != null ? costIcon.transform : null, 98f, -2.5f, 35.98f, 37.22f);
            PlaceRect(closeButton != null ? closeButton.transform : null, 285f, 226f, 45.31f, 49.99f);
            PlaceRect(confirmButton != null ? confirmButton.transform : null, -130f, -195f, 172.54f, 71.26f);
            PlaceRect(cancelButton != null ? cancelButton.transform : null, 130f, -195f, 172.54f, 71.26f);

            // Zeroes a text's margin after recording the old margin for restore. A null text is
            // skipped, so an unassigned quantity or name field causes no error.
            void ClearTextPadding(TMP_Text text)
            {
                if (text == null)
                {
                    return;
                }

                Vector4 restoreMargin = text.margin;
                _restoreExpandedItemLayout += () =>
                {
                    if (text != null)
                    {
                        text.margin = restoreMargin;
                    }
                };

                text.margin = Vector4.zero;
            }

            // Casting with as gives null for a null target or a plain Transform, and that target
            // is skipped; a child missing from the lookup is ignored in the same way. Scale is
            // captured and restored but not changed here, so the restore leaves scale as it was.
            void PlaceRect(Transform target, float x, float y, float w, float h)
            {
                RectTransform r = target as RectTransform;
                if (r == null)
                {
                    return;
                }

                Vector2 anchoredPosition = r.anchoredPosition;
                Vector2 sizeDelta = r.sizeDelta;
                Vector3 localScale = r.localScale;
                _restoreExpandedItemLayout += () =>
                {
                    if (r == null)
                    {
                        return;
                    }

                    r.anchoredPosition = anchoredPosition;
                    r.sizeDelta = sizeDelta;
                    r.localScale = localScale;
                };

                r.anchoredPosition = new Vector2(x, y);
                r.sizeDelta = new Vector2(w, h);
            }
        }

        /// <summary>
        /// Reuses ShowSimple with only the invitation as title: no cost, icon, item or success
        /// messages, and zero delay. It then restyles the simple layout.
        /// _completeImmediatelyOnSuccess must be set after ShowSimple, because ShowSimple resets it
        /// to false. Every override saves its previous value into restores, and these are combined
        /// into _restoreQuestInvitation.
        /// </summary>
        public void ShowQuestInvitation(string invitation, Func<bool> onAccept, Action onDecline, Action onAccepted)
        {
            ShowSimple(invitation, null, null, null, onAccept, onDecline, null, null, 0f, onAccepted);
            _completeImmediatelyOnSuccess = true;

            // The local list is captured by the closures below and by _restoreQuestInvitation, so
            // it lives as long as that delegate is kept.
            List<Action> restores = new List<Action>();
            SetTextWithRestore(simpleConfirmButton != null ? simpleConfirmButton.GetComponentInChildren<TMP_Text>(true) : null, "Participar", 26f);
            SetTextWithRestore(simpleCancelButton != null ? simpleCancelButton.GetComponentInChildren<TMP_Text>(true) : null, "Más tarde", 26f);
            // ShowSimple has already written the invitation into simpleTitleText, so the text
            // captured here is the invitation itself. What this restore step actually reverts is
            // the font size, back from 28pt.
            SetTextWithRestore(simpleTitleText, invitation, 28f);

            if (simpleTitleText != null)
            {
                RectTransform titleRect = simpleTitleText.rectTransform;
                Vector2 sizeDelta = titleRect.sizeDelta;
                Vector2 anchoredPosition = titleRect.anchoredPosition;
                restores.Add(() =>
                {
                    if (titleRect != null)
                    {
                        titleRect.sizeDelta = sizeDelta;
                        titleRect.anchoredPosition = anchoredPosition;
                    }
                });
                // Enlarges the title box to 390x260 and raises it to y 60 to fit longer invitation
                // text. The original size and position are restored from the captured values.
                titleRect.sizeDelta = new Vector2(390f, 260f);
                titleRect.anchoredPosition = new Vector2(0f, 60f);
            }

            if (simpleContentRoot != null)
            {
                Transform content = simpleContentRoot.transform;
                Vector3 scale = content.localScale;
                restores.Add(() =>
                {
                    if (content != null)
                    {
                        content.localScale = scale;
                    }
                });
                // A scale of (1,1,1) becomes (1.25,1.25,1.25). Restoring assigns the captured
                // scale rather than dividing, so there is no rounding drift. If a second
                // invitation opens before the first restore runs, it captures 1.25 and grows to
                // 1.5625.
                content.localScale = scale * 1.25f;
            }

            // Assigned with =, not appended, so a later invitation replaces this undo list. Any
            // overrides in the replaced list are no longer reverted by this delegate.
            _restoreQuestInvitation = () =>
            {
                for (int i = 0; i < restores.Count; i++)
                {
                    restores[i]();
                }
            };

            // Changes a label's text and font size after saving both for restore. A null label,
            // such as a button with no TMP_Text child, is skipped.
            void SetTextWithRestore(TMP_Text text, string value, float fontSize)
            {
                if (text == null)
                {
                    return;
                }

                string previousText = text.text;
                float previousFontSize = text.fontSize;
                restores.Add(() =>
                {
                    if (text != null)
                    {
                        text.text = previousText;
                        text.fontSize = previousFontSize;
                    }
                });

                text.text = value;
                text.fontSize = fontSize;
            }
        }

        /// <summary>
        /// Opens the simple layout with the same state reset as Show, except that _simpleMode is
        /// on. It also hides the El Fixer portrait and clears its flag, which Show does not do. It
        /// neither restores the expanded item layout nor resets the button labels. The title and
        /// cost go to the simple layout's own fields, using the same null-or-empty cost rule as
        /// Show.
        /// </summary>
        public void ShowSimple(string title, string cost, Sprite icon, string itemName, Func<bool> onConfirm, Action onDecline, string successMessage, string successItemName, float successCompleteDelay, Action onSuccessComplete, Func<string> failureMessageProvider = null, Sprite costIconOverride = null)
        {
            _onConfirm = onConfirm;
            _onBinaryOptionB = null;
            _binaryOptions = null;
            _onQuantityConfirm = null;
            _onDecline = onDecline;
            _successMessage = successMessage;
            _successItemName = successItemName;
            _binaryOptionBSuccessMessage = null;
            _binaryOptionBSuccessItemName = null;
            _successLoanSharkAlertData = null;
            _successCompleteDelay = Mathf.Max(0f, successCompleteDelay);
            _onSuccessComplete = onSuccessComplete;
            _failureMessageProvider = failureMessageProvider;
            _onFailureComplete = null;
            _quantityMode = false;
            _binaryMode = false;
            _chessMode = false;
            _simpleMode = true;
            _investmentMode = false;
            _orcMoneyConversionMode = false;
            _completeImmediatelyOnSuccess = false;
            _binarySelectedOptionIndex = 0;
            _quantityCostTextProvider = null;
            _quantityItemNameTextProvider = null;
            _showElFixerDecisionPortrait = false;
            SetElFixerDecisionPortraitVisible(false);
            HideFixedQuantityControls();

            if (simpleTitleText != null)
            {
                simpleTitleText.text = title;
            }

            bool hasCost = !string.IsNullOrEmpty(cost);
            if (simpleCostContainer != null)
            {
                simpleCostContainer.SetActive(hasCost);
            }
            if (simpleCostText != null && hasCost)
            {
                simpleCostText.text = cost;
            }
            SetSimpleCostIcon(costIconOverride);

            // The decision content is hidden explicitly, so only the simple group is visible.
            SetDecisionContentVisible(false);
            SetBinaryContentVisible(false);
            SetChessContentVisible(false);
            SetSimpleContentVisible(true);
            SetInvestmentContentVisible(false);
            SetOrcMoneyConversionContentVisible(false);

            StopSuccessCoroutine();
            _isShowingSuccessAlert = false;
            SetSuccessAlertVisible(false);
            SetVisible(true, false);
            FreezeCharacter();
            FocusButtonByIndex(0);
            _waitingForSubmitRelease = true;
            _lastNavigationDirection = Vector2Int.zero;
            _isOpen = true;
            PlaySfx(sfxOpen);
        }

        /// <summary>
        /// When there is no investment layout, the offer goes through Show: offerText becomes the
        /// title, priceText the cost and investmentName the item name. yieldText and isOrcCurrency
        /// are not passed on, so the fallback shows no yield or currency choice. Otherwise the
        /// shared state is reset as in the other variants with only _investmentMode on, and the
        /// panel is filled from the investment fields.
        /// </summary>
        public void ShowInvestment(string offerText, string investmentName, Sprite icon, string priceText, string yieldText, bool isOrcCurrency, Func<bool> onConfirm, Action onDecline, string successMessage, string successItemName, float successCompleteDelay, Action onSuccessComplete, Func<string> failureMessageProvider = null)
        {
            // Without the investment layout, fall back to the normal offer path.
            if (investmentContentRoot == null)
            {
                Show(offerText, priceText, icon, investmentName, onConfirm, onDecline, successMessage, successItemName, successCompleteDelay, onSuccessComplete, failureMessageProvider);
                return;
            }

            _onConfirm = onConfirm;
            _onBinaryOptionB = null;
            _binaryOptions = null;
            _onQuantityConfirm = null;
            _onDecline = onDecline;
            _successMessage = successMessage;
            _successItemName = successItemName;
            _binaryOptionBSuccessMessage = null;
            _binaryOptionBSuccessItemName = null;
            _successLoanSharkAlertData = null;
            _successCompleteDelay = Mathf.Max(0f, successCompleteDelay);
            _onSuccessComplete = onSuccessComplete;
            _failureMessageProvider = failureMessageProvider;
            _onFailureComplete = null;
            _quantityMode = false;
            _binaryMode = false;
            _chessMode = false;
            _simpleMode = false;
            _investmentMode = true;
            _orcMoneyConversionMode = false;
            _completeImmediatelyOnSuccess = false;
            _binarySelectedOptionIndex = 0;
            _quantityCostTextProvider = null;
            _quantityItemNameTextProvider = null;
            _showElFixerDecisionPortrait = false;
            SetElFixerDecisionPortraitVisible(false);
            HideFixedQuantityControls();
            RestoreDefaultButtonText();

            if (investmentOfferText != null)
            {
                // Null strings become empty, so the labels are cleared rather than keeping the
                // previous offer's text.
                investmentOfferText.text = offerText ?? string.Empty;
            }

            if (investmentNameText != null)
            {
                investmentNameText.text = investmentName ?? string.Empty;
            }

            if (investmentItemIcon != null)
            {
                investmentItemIcon.sprite = icon;
                // The Image is disabled when no sprite is given, and preserveAspect stops icons
                // with other aspect ratios from being stretched.
                investmentItemIcon.enabled = icon != null;
                investmentItemIcon.preserveAspect = true;
            }

            // This check uses IsNullOrWhiteSpace, unlike Show's IsNullOrEmpty, so a price of "  "
            // hides the price container here, while the same string would show a blank cost row in
            // Show. Hidden fields also get empty text.
            bool hasPrice = !string.IsNullOrWhiteSpace(priceText);
            if (investmentPriceContainer != null)
            {
                investmentPriceContainer.SetActive(hasPrice);
            }
            if (investmentPriceText != null)
            {
                investmentPriceText.text = hasPrice ? priceText : string.Empty;
            }

            bool hasYield = !string.IsNullOrWhiteSpace(yieldText);
            if (investmentYieldContainer != null)
            {
                investmentYieldContainer.SetActive(hasYield);
            }
            if (investmentYieldText != null)
            {
                investmentYieldText.text = hasYield ? yieldText : string.Empty;
            }

            // Runs after the price and yield text and containers are set, and before the currency
            // icons are chosen from isOrcCurrency.
            PolishInvestmentMoneyFields();
            SetInvestmentCurrencyIcons(isOrcCurrency);

            // Only the investment group is made visible; the decision, binary, chess, simple and
            // conversion groups are hidden.
            SetDecisionContentVisible(false);
            SetBinaryContentVisible(false);
            SetChessContentVisible(false);
            SetSimpleContentVisible(false);
            SetInvestmentContentVisible(true);
            SetOrcMoneyConversionContentVisible(false);

            // Same opening sequence as Show and ShowSimple, so a success coroutine from an earlier
            // offer is stopped before this one opens.
            StopSuccessCoroutine();
            _isShowingSuccessAlert = false;
            SetSuccessAlertVisible(false);
            SetVisible(true, false);
            FreezeCharacter();
            FocusButtonByIndex(0);
            _waitingForSubmitRelease = true;
            _lastNavigationDirection = Vector2Int.zero;
            _isOpen = true;
            PlaySfx(sfxOpen);
        }
    }
}
