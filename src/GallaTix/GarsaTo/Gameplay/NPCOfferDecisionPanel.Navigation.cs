/*
 * Drives keyboard and gamepad control of the NPC decision panel: each frame HandleNavigationInput
 * turns edge-triggered left/right, submit and cancel input into focus moves, confirms or declines.
 * The handling depends on the active mode: Buen Ojo answers, the binary options, or the button
 * rows built by GetAvailableButtons. Focus is shared through _focusedButtonIndex and
 * _lastNavigationDirection, and every focus move repositions the mode's glove pointer and swaps
 * each button's active and inactive graphics. ShowPointOfNoReturn builds on ShowSimple by
 * rebuilding the simple card into a warning layout. Each change it makes is recorded in
 * _restorePointOfNoReturn so the card can be put back. The steps must run in order: set up the
 * simple panel, rearrange it, fit it to the safe area, then focus a button.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Audio;
using GallaTix.GarsaTo.UI;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay
{
    public partial class NPCOfferDecisionPanel : MonoBehaviour
    {
        /// <summary>
        /// Tries the names in the order given and returns the first hit, so an earlier name wins
        /// even when a later name matches a shallower child; a null root or null name array gives
        /// null.
        /// </summary>
        private Transform FindChildTransform(Transform root, params string[] childNames)
        {
            if (root == null || childNames == null)
            {
                return null;
            }

            for (int i = 0; i < childNames.Length; i++)
            {
                Transform result = FindChildRecursive(root, childNames[i]);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches depth-first, checking the root itself before its children in child order, and
        /// returns the first transform whose name matches exactly; an empty or null name never
        /// matches.
        /// </summary>
        private Transform FindChildRecursive(Transform root, string childName)
        {
            if (root == null || string.IsNullOrEmpty(childName))
            {
                return null;
            }

            if (root.name == childName)
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform result = FindChildRecursive(root.GetChild(i), childName);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Grows the panel from 90% to full scale over fadeDuration on unscaled time, so it still
        /// plays while the game's time scale is zero; immediate shows and the expanded choice
        /// presentation skip it and keep whatever scale the panel has.
        /// </summary>
        private void AnimatePanelIn(bool immediate)
        {
            if (immediate || panelRoot == null || _expandedChoicePresentation)
            {
                return;
            }

            RectTransform root = panelRoot.GetComponent<RectTransform>();
            if (root == null)
            {
                return;
            }

            // Cancelling first keeps a second open from stacking another tween on the same object,
            // and the scale is reset so each open starts from 0.9.
            LeanTween.cancel(panelRoot);
            root.localScale = Vector3.one * 0.9f;
            LeanTween.scale(panelRoot, Vector3.one, fadeDuration).setEaseOutQuad().setIgnoreTimeScale(true);
        }

        /// <summary>
        /// Checks run in a fixed priority: the success alert takes all input, then Buen Ojo mode,
        /// then binary mode, then the generic button row; each branch returns, so only one handler
        /// acts per frame.
        /// </summary>
        private void HandleNavigationInput()
        {
            if (_isShowingSuccessAlert)
            {
                // Either submit or cancel dismisses the alert, and both pass the stored
                // _onSuccessComplete callback on.
                if (WasSubmitPressed() || GallaTix.GarsaTo.Controls.FuryInput.WasPressed(GallaTix.GarsaTo.Controls.FuryInputAction.Cancel, closeKey))
                {
                    FinishSuccessAlert(_onSuccessComplete);
                }

                return;
            }

            // Read once per call because the read also updates _lastNavigationDirection; a second
            // read in the same frame would report no step.
            Vector2Int navigationDirection = GetNavigationDirectionDown();

            if (_buenOjoMode)
            {
                if (navigationDirection.x != 0 && _buenOjoAnswerButtons.Count > 0)
                {
                    // Wraps one step past either end: with 3 answers and focus on index 2, a right
                    // press gives 3, which wraps to 0.
                    int nextIndex = WrapIndex(_buenOjoFocusedAnswerIndex + navigationDirection.x, _buenOjoAnswerButtons.Count);
                    // Once an answer has been chosen, moving selects the neighbour directly;
                    // before that, moving only shifts focus and plays the select sound.
                    if (_buenOjoSelectedAnswerIndex >= 0)
                    {
                        SelectBuenOjoAnswer(nextIndex);
                    }
                    else
                    {
                        FocusBuenOjoAnswer(nextIndex);
                        PlaySfx(sfxSelect);
                    }
                }

                if (WasSubmitPressed())
                {
                    // The first submit selects the focused answer and the second confirms it, so
                    // confirming takes two presses.
                    if (_buenOjoSelectedAnswerIndex < 0)
                    {
                        SelectBuenOjoAnswer(_buenOjoFocusedAnswerIndex);
                    }
                    else
                    {
                        HandleBuenOjoConfirmClicked();
                    }

                    return;
                }

                if (GallaTix.GarsaTo.Controls.FuryInput.WasPressed(GallaTix.GarsaTo.Controls.FuryInputAction.Cancel, closeKey))
                {
                    HandleDecline(buenOjoCloseButton);
                }

                return;
            }

            if (_binaryMode)
            {
                // The neighbouring index is passed without wrapping here.
                if (navigationDirection.x > 0)
                {
                    SelectBinaryOption(_binarySelectedOptionIndex + 1);
                }
                else if (navigationDirection.x < 0)
                {
                    SelectBinaryOption(_binarySelectedOptionIndex - 1);
                }

                // In binary mode submit always confirms, whichever option or button has focus.
                if (WasSubmitPressed())
                {
                    HandleConfirm(binaryConfirmButton);
                    return;
                }

                if (GallaTix.GarsaTo.Controls.FuryInput.WasPressed(GallaTix.GarsaTo.Controls.FuryInputAction.Cancel, closeKey))
                {
                    HandleDecline(binaryCloseButton);
                }

                return;
            }

            // The list is rebuilt every frame from the buttons active in the hierarchy, so its
            // indexes shift when a button is shown or hidden.
            BaseElementInteractable[] availableButtons = GetAvailableButtons();
            int availableButtonCount = availableButtons.Length;

            if (availableButtonCount > 0)
            {
                if (navigationDirection.x != 0)
                {
                    // Example: with 3 buttons and focus on 0, a left press gives -1, which wraps
                    // to 2.
                    _focusedButtonIndex = WrapIndex(_focusedButtonIndex + navigationDirection.x, availableButtonCount);
                    FocusButtonByIndex(_focusedButtonIndex);
                    PlaySfx(sfxSelect);
                }
            }

            if (WasSubmitPressed())
            {
                // Runs even with no buttons, because TriggerButtonByIndex returns on an empty
                // list.
                TriggerButtonByIndex(_focusedButtonIndex);
                return;
            }

            if (GallaTix.GarsaTo.Controls.FuryInput.WasPressed(GallaTix.GarsaTo.Controls.FuryInputAction.Cancel, closeKey))
            {
                // Only chess mode has its own close button here; every other generic mode,
                // including simple, investment and orc money conversion, declines through
                // closeButton.
                HandleDecline(_chessMode ? chessCloseButton : closeButton);
            }
        }

        /// <summary>
        /// Returns a step only on the frame the horizontal direction goes from neutral to non-zero,
        /// so holding the stick or key moves focus once rather than every frame.
        /// </summary>
        private Vector2Int GetNavigationDirectionDown()
        {
            Vector2 primaryMovement = Vector2.zero;
            // With no InputManager instance the stick reads as zero, and only the FuryInput
            // navigate actions can move focus.
            if (MMSingleton<InputManager>.Instance != null)
            {
                primaryMovement = MMSingleton<InputManager>.Instance.PrimaryMovement;
            }

            Vector2Int currentDirection = Vector2Int.zero;

            // Right is tested first, so right and left together count as right.
            if (primaryMovement.x >= navigationThreshold || GallaTix.GarsaTo.Controls.FuryInput.WasPressed(GallaTix.GarsaTo.Controls.FuryInputAction.NavigateRight, KeyCode.None))
            {
                currentDirection.x = 1;
            }
            else if (primaryMovement.x <= -navigationThreshold || GallaTix.GarsaTo.Controls.FuryInput.WasPressed(GallaTix.GarsaTo.Controls.FuryInputAction.NavigateLeft, KeyCode.None))
            {
                currentDirection.x = -1;
            }

            Vector2Int navigationDown = Vector2Int.zero;
            // Example: with the stick held at 0.8 for three frames and a threshold below that, the
            // first frame returns 1 and the next two return 0. Going straight from right to left
            // without passing neutral also gives no step.
            if (currentDirection.x != 0 && _lastNavigationDirection.x == 0)
            {
                navigationDown.x = currentDirection.x;
            }

            _lastNavigationDirection = currentDirection;
            return navigationDown;
        }

        private bool WasSubmitPressed()
        {
            return GallaTix.GarsaTo.Controls.FuryInput.WasPressed(GallaTix.GarsaTo.Controls.FuryInputAction.Interact, submitKey);
        }

        private bool IsSubmitHeld()
        {
            return GallaTix.GarsaTo.Controls.FuryInput.IsHeld(GallaTix.GarsaTo.Controls.FuryInputAction.Interact, submitKey);
        }

        /// <summary>
        /// Clamps rather than wraps: index 1 on a 3-button list focuses the middle button, and 5
        /// focuses the last. The clamped value is stored before the glove and graphics follow it.
        /// </summary>
        private void FocusButtonByIndex(int index)
        {
            BaseElementInteractable[] buttons = GetAvailableButtons();
            if (buttons.Length == 0)
            {
                return;
            }

            _focusedButtonIndex = Mathf.Clamp(index, 0, buttons.Length - 1);
            BaseElementInteractable targetButton = buttons[_focusedButtonIndex];
            MoveGloveTo(targetButton);
            RefreshButtonVisuals(targetButton);
        }

        /// <summary>
        /// The index is clamped the same way, and a button whose IsActive is false ignores the
        /// press. Any of the six confirm buttons confirms; every other button, whether cancel or
        /// close, declines with itself passed along.
        /// </summary>
        private void TriggerButtonByIndex(int index)
        {
            BaseElementInteractable[] buttons = GetAvailableButtons();
            if (buttons.Length == 0)
            {
                return;
            }

            BaseElementInteractable button = buttons[Mathf.Clamp(index, 0, buttons.Length - 1)];
            if (!button.IsActive)
            {
                return;
            }

            if (button == confirmButton
                || button == binaryConfirmButton
                || button == chessConfirmButton
                || button == simpleConfirmButton
                || button == investmentConfirmButton
                || button == orcMoneyConversionConfirmButton)
            {
                HandleConfirm(button);
                return;
            }

            HandleDecline(button);
        }

        /// <summary>
        /// Mode flags are checked in the order binary, chess, investment, simple, orc money
        /// conversion, then the default set, and the first set flag decides. Each list keeps
        /// confirm, cancel, close order over the buttons that are active, so if confirm is hidden,
        /// cancel becomes index 0.
        /// </summary>
        private BaseElementInteractable[] GetAvailableButtons()
        {
            if (_binaryMode)
            {
                List<BaseElementInteractable> binaryButtons = new List<BaseElementInteractable>(3);

                if (binaryConfirmButton != null && binaryConfirmButton.gameObject.activeInHierarchy)
                {
                    binaryButtons.Add(binaryConfirmButton);
                }

                if (binaryCancelButton != null && binaryCancelButton.gameObject.activeInHierarchy)
                {
                    binaryButtons.Add(binaryCancelButton);
                }

                if (binaryCloseButton != null && binaryCloseButton.gameObject.activeInHierarchy)
                {
                    binaryButtons.Add(binaryCloseButton);
                }

                return binaryButtons.ToArray();
            }

            if (_chessMode)
            {
                List<BaseElementInteractable> chessButtons = new List<BaseElementInteractable>(3);
                // Chess buttons must also sit under chessContentRoot and carry these exact object
                // names; a button moved elsewhere or renamed drops out of navigation.
                AddAvailableButton(chessButtons, chessConfirmButton, chessContentRoot, "Chess_Confirm_Button");
                AddAvailableButton(chessButtons, chessCancelButton, chessContentRoot, "Chess_Cancel_Button");
                AddAvailableButton(chessButtons, chessCloseButton, chessContentRoot, "ChessDecissionPanel_CloseButton");
                return chessButtons.ToArray();
            }

            if (_investmentMode)
            {
                List<BaseElementInteractable> investmentButtons = new List<BaseElementInteractable>(3);

                if (investmentConfirmButton != null && investmentConfirmButton.gameObject.activeInHierarchy)
                {
                    investmentButtons.Add(investmentConfirmButton);
                }

                if (investmentCancelButton != null && investmentCancelButton.gameObject.activeInHierarchy)
                {
                    investmentButtons.Add(investmentCancelButton);
                }

                if (investmentCloseButton != null && investmentCloseButton.gameObject.activeInHierarchy)
                {
                    investmentButtons.Add(investmentCloseButton);
                }

                return investmentButtons.ToArray();
            }

            if (_simpleMode)
            {
                List<BaseElementInteractable> simpleButtons = new List<BaseElementInteractable>(3);

                if (simpleConfirmButton != null && simpleConfirmButton.gameObject.activeInHierarchy)
                {
                    simpleButtons.Add(simpleConfirmButton);
                }

                if (simpleCancelButton != null && simpleCancelButton.gameObject.activeInHierarchy)
                {
                    simpleButtons.Add(simpleCancelButton);
                }

                if (simpleCloseButton != null && simpleCloseButton.gameObject.activeInHierarchy)
                {
                    simpleButtons.Add(simpleCloseButton);
                }

                return simpleButtons.ToArray();
            }

            if (_orcMoneyConversionMode)
            {
                List<BaseElementInteractable> orcMoneyButtons = new List<BaseElementInteractable>(3);

                if (orcMoneyConversionConfirmButton != null && orcMoneyConversionConfirmButton.gameObject.activeInHierarchy)
                {
                    orcMoneyButtons.Add(orcMoneyConversionConfirmButton);
                }

                if (orcMoneyConversionCancelButton != null && orcMoneyConversionCancelButton.gameObject.activeInHierarchy)
                {
                    orcMoneyButtons.Add(orcMoneyConversionCancelButton);
                }

                if (orcMoneyConversionCloseButton != null && orcMoneyConversionCloseButton.gameObject.activeInHierarchy)
                {
                    orcMoneyButtons.Add(orcMoneyConversionCloseButton);
                }

                return orcMoneyButtons.ToArray();
            }

            List<BaseElementInteractable> buttons = new List<BaseElementInteractable>(3);

            if (confirmButton != null && confirmButton.gameObject.activeInHierarchy)
            {
                buttons.Add(confirmButton);
            }

            if (cancelButton != null && cancelButton.gameObject.activeInHierarchy)
            {
                buttons.Add(cancelButton);
            }

            if (closeButton != null && closeButton.gameObject.activeInHierarchy)
            {
                buttons.Add(closeButton);
            }

            return buttons.ToArray();
        }

        /// <summary>
        /// A null root or empty name turns that check off. Unity's IsChildOf also accepts the root
        /// itself, so a button that is the root passes.
        /// </summary>
        private static void AddAvailableButton(List<BaseElementInteractable> buttons, BaseElementInteractable button, GameObject requiredRoot = null, string requiredName = null)
        {
            if (buttons == null || button == null || !button.gameObject.activeInHierarchy)
            {
                return;
            }

            if (requiredRoot != null && !button.transform.IsChildOf(requiredRoot.transform))
            {
                return;
            }

            if (!string.IsNullOrEmpty(requiredName) && button.gameObject.name != requiredName)
            {
                return;
            }

            buttons.Add(button);
        }

        /// <summary>
        /// A button that is missing from the list also gives 0, the same result as the first
        /// button.
        /// </summary>
        private int GetButtonIndex(BaseElementInteractable button)
        {
            BaseElementInteractable[] buttons = GetAvailableButtons();
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] == button)
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Wraps by one step only, with no modulo: any negative index gives the last slot and any
        /// index at or past the count gives 0, so with a count of 3, index 5 gives 0, not 2. An
        /// empty count gives 0.
        /// </summary>
        private int WrapIndex(int index, int count)
        {
            if (count <= 0)
            {
                return 0;
            }

            if (index < 0)
            {
                return count - 1;
            }

            if (index >= count)
            {
                return 0;
            }

            return index;
        }

        /// <summary>
        /// Every known button across all modes is updated, so after a focus change only the focused
        /// button shows its active graphic and all others show their inactive one.
        /// </summary>
        private void RefreshButtonVisuals(BaseElementInteractable focusedButton)
        {
            SetButtonVisualState(_confirmButtonVisuals, focusedButton == confirmButton);
            SetButtonVisualState(_cancelButtonVisuals, focusedButton == cancelButton);
            SetButtonVisualState(_closeButtonVisuals, focusedButton == closeButton);
            SetButtonVisualState(_binaryConfirmButtonVisuals, focusedButton == binaryConfirmButton);
            SetButtonVisualState(_binaryCancelButtonVisuals, focusedButton == binaryCancelButton);
            SetButtonVisualState(_binaryCloseButtonVisuals, focusedButton == binaryCloseButton);
            SetButtonVisualState(_chessConfirmButtonVisuals, focusedButton == chessConfirmButton);
            SetButtonVisualState(_chessCancelButtonVisuals, focusedButton == chessCancelButton);
            SetButtonVisualState(_chessCloseButtonVisuals, focusedButton == chessCloseButton);
            SetButtonVisualState(_simpleConfirmButtonVisuals, focusedButton == simpleConfirmButton);
            SetButtonVisualState(_simpleCancelButtonVisuals, focusedButton == simpleCancelButton);
            SetButtonVisualState(_simpleCloseButtonVisuals, focusedButton == simpleCloseButton);
            SetButtonVisualState(_investmentConfirmButtonVisuals, focusedButton == investmentConfirmButton);
            SetButtonVisualState(_investmentCancelButtonVisuals, focusedButton == investmentCancelButton);
            SetButtonVisualState(_investmentCloseButtonVisuals, focusedButton == investmentCloseButton);
            SetButtonVisualState(_orcMoneyConversionConfirmButtonVisuals, focusedButton == orcMoneyConversionConfirmButton);
            SetButtonVisualState(_orcMoneyConversionCancelButtonVisuals, focusedButton == orcMoneyConversionCancelButton);
            SetButtonVisualState(_orcMoneyConversionCloseButtonVisuals, focusedButton == orcMoneyConversionCloseButton);
        }

        /// <summary>
        /// Keeps the pair opposite each other; a missing graphic is skipped while the other is
        /// still set, and a null state does nothing.
        /// </summary>
        private void SetButtonVisualState(ButtonVisualState visualState, bool showActive)
        {
            if (visualState == null)
            {
                return;
            }

            if (visualState.ActiveGraphic != null)
            {
                visualState.ActiveGraphic.SetActive(showActive);
            }

            if (visualState.InactiveGraphic != null)
            {
                visualState.InactiveGraphic.SetActive(!showActive);
            }
        }

        /// <summary>
        /// Looks up the button's "ButtonActive" and "ButtonInactive" children; a null button yields
        /// null, which SetButtonVisualState then ignores.
        /// </summary>
        private ButtonVisualState BuildVisualState(BaseElementInteractable button)
        {
            if (button == null)
            {
                return null;
            }

            ButtonVisualState visualState = new ButtonVisualState();
            visualState.ActiveGraphic = FindChild(button.transform, "ButtonActive");
            visualState.InactiveGraphic = FindChild(button.transform, "ButtonInactive");
            return visualState;
        }

        /// <summary>
        /// Places the mode's glove just left of the button in the glove parent's space. Its
        /// horizontal position is taken from the button's left edge and its vertical position from
        /// the button's centre.
        /// </summary>
        private void MoveGloveTo(BaseElementInteractable targetButton)
        {
            RectTransform activeGloveRect = GetActiveGloveRect();
            if (activeGloveRect == null || targetButton == null)
            {
                return;
            }

            RectTransform buttonRect = targetButton.transform as RectTransform;
            if (buttonRect == null)
            {
                return;
            }

            // A glove whose parent is not a RectTransform is positioned in the panel's rect
            // instead.
            RectTransform targetParent = activeGloveRect.parent as RectTransform;
            if (targetParent == null)
            {
                targetParent = _panelRect;
            }

            if (targetParent == null)
            {
                return;
            }

            Vector3[] buttonCorners = new Vector3[4];
            buttonRect.GetWorldCorners(buttonCorners);
            // Unity lists world corners as bottom-left, top-left, top-right, bottom-right, so
            // averaging corners 0 and 1 gives the midpoint of the left edge. Both points are
            // converted with a null camera, as for a screen-space overlay canvas.
            Vector2 buttonCenter = RectTransformUtility.WorldToScreenPoint(null, (buttonCorners[0] + buttonCorners[1]) * 0.5f);
            Vector2 localCenterScreen = RectTransformUtility.WorldToScreenPoint(null, buttonRect.TransformPoint(buttonRect.rect.center));

            Vector2 localPoint;
            Vector2 localCenter;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(targetParent, buttonCenter, null, out localPoint)
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(targetParent, localCenterScreen, null, out localCenter))
            {
                float gloveHalfWidth = activeGloveRect.rect.width * 0.5f;
                // Example: with a glove 80 wide and the left edge at x = -200, the glove lands at
                // -200 - 40 + 52 = -188.
                float xOffset = localPoint.x - gloveHalfWidth + 52f;
                activeGloveRect.anchoredPosition = new Vector2(xOffset, localCenter.y);
                // The glove is shown only when both conversions succeed; a failed conversion
                // leaves its position and visibility as they were.
                SetGloveVisible(true);
            }
        }

        private void SetGloveVisible(bool isVisible)
        {
            RectTransform activeGloveRect = GetActiveGloveRect();
            // Each mode glove can be visible only if it is the one GetActiveGloveRect picks, so
            // switching modes hides the previous mode's glove.
            SetGloveObjectVisible(_defaultGloveRect, isVisible && activeGloveRect == _defaultGloveRect);
            SetGloveObjectVisible(_binaryGloveRect, isVisible && activeGloveRect == _binaryGloveRect);
            SetGloveObjectVisible(_chessGloveRect, isVisible && activeGloveRect == _chessGloveRect);
            SetGloveObjectVisible(_simpleGloveRect, isVisible && activeGloveRect == _simpleGloveRect);
            SetGloveObjectVisible(_investmentGloveRect, isVisible && activeGloveRect == _investmentGloveRect);
            SetGloveObjectVisible(_orcMoneyConversionGloveRect, isVisible && activeGloveRect == _orcMoneyConversionGloveRect);

            if (activeGloveRect == null)
            {
                SetGloveObjectVisible(_gloveRect, isVisible);
            }
        }

        /// <summary>
        /// The precedence here is orc money conversion, investment, simple, chess, binary, then the
        /// default glove and finally _gloveRect. It differs from GetAvailableButtons, which checks
        /// binary first, and a mode whose glove is unassigned falls through to a later one.
        /// </summary>
        private RectTransform GetActiveGloveRect()
        {
            if (_orcMoneyConversionMode && _orcMoneyConversionGloveRect != null)
            {
                return _orcMoneyConversionGloveRect;
            }

            if (_investmentMode && _investmentGloveRect != null)
            {
                return _investmentGloveRect;
            }

            if (_simpleMode && _simpleGloveRect != null)
            {
                return _simpleGloveRect;
            }

            if (_chessMode && _chessGloveRect != null)
            {
                return _chessGloveRect;
            }

            if (_binaryMode && _binaryGloveRect != null)
            {
                return _binaryGloveRect;
            }

            if (_defaultGloveRect != null)
            {
                return _defaultGloveRect;
            }

            return _gloveRect;
        }

        private static void SetGloveObjectVisible(RectTransform gloveRect, bool isVisible)
        {
            if (gloveRect != null)
            {
                gloveRect.gameObject.SetActive(isVisible);
            }
        }

        /// <summary>
        /// Raises the opened or closed event only when the state changes, so repeated calls do not
        /// send duplicate events.
        /// </summary>
        private void SetEnemyPause(bool paused)
        {
            if (_enemiesPaused == paused)
            {
                return;
            }

            _enemiesPaused = paused;
            MMGameEvent.Trigger(paused ? "NPCDecisionPanelOpened" : "NPCDecisionPanelClosed");
        }

        private void FreezeCharacter()
        {
            // The panel itself is passed as the owner, and UnFreezeCharacter releases with the
            // same owner, so the two calls must be paired.
            ModalGameplayUI.Acquire(this, true);
        }

        private void UnFreezeCharacter()
        {
            ModalGameplayUI.Release(this);
        }

        private void PlaySfx(AudioClip clip)
        {
            if (audioSource != null && clip != null)
            {
                audioSource.PlayOneShot(clip);
            }
        }

        /// <summary>
        /// Order matters: ShowSimple must set up the simple panel and its buttons first, the
        /// presentation then rearranges them, and the viewport fit needs the card that the
        /// presentation records.
        /// </summary>
        public void ShowPointOfNoReturn(string warning, Sprite artwork, Sprite darkFrame, Sprite lightFrame, Func<bool> onConfirm, Action onDecline, string narration, string successItemName, float narrationDuration, Action onComplete)
        {
            ShowSimple(warning, null, null, string.Empty, onConfirm, onDecline, narration, successItemName, narrationDuration, onComplete, null, null);
            ApplyPointOfNoReturnPresentation(warning, artwork, darkFrame, lightFrame);
            // If the presentation returned early for lack of a content root or title text, no card
            // is recorded and this fit does nothing.
            RefreshPointOfNoReturnViewport();
            // When the available list is confirm then cancel, index 1 puts the starting focus on
            // the cancel button labelled "Seguir explorando".
            FocusButtonByIndex(1);
        }

        /// <summary>
        /// Rebuilds the simple card as the warning card. Each change is paired with an undo action
        /// in restores, and the combined undo is stored in _restorePointOfNoReturn.
        /// </summary>
        private void ApplyPointOfNoReturnPresentation(string warning, Sprite artwork, Sprite darkFrame, Sprite lightFrame)
        {
            // Undoes any earlier presentation first, so its changes are not recorded again on top
            // of the modified state.
            RestorePointOfNoReturnPresentation();
            if (simpleContentRoot == null || simpleTitleText == null)
            {
                return;
            }

            List<Action> restores = new List<Action>();
            RectTransform root = (RectTransform)simpleContentRoot.transform;
            // Parent, sibling order and rect are recorded before the pivot and anchors are
            // overwritten below.
            RememberRectState(root);
            // Centred anchors and pivot make a zero anchoredPosition centre the card; 1060 by 660
            // is also the design size that FitPointOfNoReturnViewport divides by.
            root.pivot = root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.anchoredPosition = Vector2.zero;
            root.sizeDelta = new Vector2(1060f, 660f);
            _pointOfNoReturnCard = root;

            // The old sprite and type are saved before the swap. A null darkFrame keeps the
            // existing sprite, but the type is always forced to Sliced so the frame stretches to
            // the card size.
            Image background = root.GetComponent<Image>();
            if (background != null)
            {
                Sprite oldSprite = background.sprite;
                Image.Type oldType = background.type;
                restores.Add(() =>
                {
                    if (background != null)
                    {
                        background.sprite = oldSprite;
                        background.type = oldType;
                    }
                });
                if (darkFrame != null)
                {
                    background.sprite = darkFrame;
                }

                background.type = Image.Type.Sliced;
            }

            // Hides every existing child, saving each one's activeSelf, before the new content is
            // created, so the new content itself stays visible.
            foreach (Transform child in root)
            {
                GameObject go = child.gameObject;
                bool active = go.activeSelf;
                restores.Add(() => { if (go != null) go.SetActive(active); });
                go.SetActive(false);
            }

            // Zero anchors to one with zero size delta make the generated content fill the card,
            // and it takes the card's layer so it renders with the same cameras.
            GameObject content = new GameObject("PointOfNoReturnPresentation", typeof(RectTransform));
            RectTransform contentRect = content.transform as RectTransform;
            contentRect.SetParent(root, false);
            contentRect.anchorMin = Vector2.zero;
            contentRect.anchorMax = Vector2.one;
            contentRect.sizeDelta = Vector2.zero;
            content.layer = root.gameObject.layer;

            Color cream = new Color32(255, 244, 211, 255);
            Color ink = new Color32(38, 29, 17, 255);
            // Positions are offsets from the card's centre: the artwork column sits at x = -300
            // and the text column at x = 205.
            AddWarningText("Destination", "¡Atención!", 0f, 280f, 900f, 34f, 24f, new Color32(245, 192, 70, 255), TextAlignmentOptions.Center);
            AddWarningText("Heading", "Punto de no retorno", 0f, 231f, 960f, 62f, 42f, cream, TextAlignmentOptions.Center);
            AddWarningImage("Divider", 0f, 189f, 920f, 2f, null, new Color32(211, 154, 41, 255));
            AddWarningImage("ArtworkFrame", -300f, -24f, 390f, 390f, null, new Color32(211, 154, 41, 255));
            AddWarningImage("ArtworkInset", -300f, -24f, 384f, 384f, null, new Color32(38, 29, 17, 255));
            // preserveAspect keeps non-square artwork from being stretched into the 374 by 374
            // slot.
            AddWarningImage("ShowdownArtwork", -300f, -24f, 374f, 374f, artwork, Color.white).preserveAspect = true;
            AddWarningImage("WarningFrame", 205f, -24f, 590f, 390f, lightFrame, Color.white);

            // A null warning becomes empty, and the two fixed phrases are removed because the card
            // draws its own heading and question.
            string copy = (warning ?? string.Empty)
                .Replace("¡Punto de no retorno!", string.Empty)
                .Replace("¿Quieres continuar?", string.Empty)
                .Trim();
            AddWarningText("Warning", copy, 205f, 45f, 496f, 170f, 30f, ink, TextAlignmentOptions.MidlineLeft);
            AddWarningImage("WarningDivider", 205f, -51f, 510f, 2f, null, new Color32(173, 117, 30, 255));
            AddWarningText("ExploreReminder", "Al continuar hacia la batalla final, no podrás volver atrás.", 205f, -106f, 496f, 80f, 28f, ink, TextAlignmentOptions.MidlineLeft);
            AddWarningText("Question", "¿Quieres continuar?", 205f, -177f, 510f, 46f, 30f, ink, TextAlignmentOptions.Center);
            // Both actions share the bottom row: cancel on the left at -240 and confirm on the
            // right at 240.
            ArrangeWarningActionButton(simpleCancelButton, "Seguir explorando", -240f);
            ArrangeWarningActionButton(simpleConfirmButton, "Continuar", 240f);
            // The glove is moved onto the card and made its last sibling so it draws over the
            // generated content; its earlier parent and place are recorded first.
            if (_simpleGloveRect != null)
            {
                RememberRectState(_simpleGloveRect);
                _simpleGloveRect.SetParent(root, false);
                _simpleGloveRect.SetAsLastSibling();
            }

            // Runs the undo actions in the order they were recorded, destroys the generated
            // content and re-enables the background as a raycast target. It then shows the card
            // background again and clears the card reference, which turns off later viewport fits.
            _restorePointOfNoReturn = () =>
            {
                foreach (Action restore in restores)
                {
                    restore();
                }
                if (content != null)
                {
                    Destroy(content);
                }

                if (background != null)
                {
                    background.raycastTarget = true;
                }

                SetPointOfNoReturnCardVisible(true);
                _pointOfNoReturnCard = null;
            };

            // Records a rect's parent, place and size so the restore puts it back exactly.
            void RememberRectState(RectTransform rect)
            {
                Transform parent = rect.parent;
                // The sibling index is kept so the restore returns the rect to the same slot among
                // its siblings, and the remaining rect values go to RememberRectTransform with the
                // same list.
                int sibling = rect.GetSiblingIndex();
                restores.Add(() =>
                {
                    if (rect == null)
                    {
                        return;
                    }

                    rect.SetParent(parent, false);
                    rect.SetSiblingIndex(sibling);
                });
                RememberRectTransform(rect, restores);
            }

            void AddWarningText(string name, string text, float x, float y, float width, float height, float size, Color color, TextAlignmentOptions alignment)
            {
                // Uses the simple title's font, and turns off raycasting so the labels never catch
                // clicks meant for the buttons.
                TextMeshProUGUI label = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                label.rectTransform.SetParent(contentRect, false);
                PlaceWarningRect(label.rectTransform, x, y, width, height);
                label.font = simpleTitleText.font;
                label.text = text;
                label.fontSize = size;
                label.color = color;
                label.alignment = alignment;
                label.raycastTarget = false;
            }

            Image AddWarningImage(string name, float x, float y, float width, float height, Sprite sprite, Color color)
            {
                // Returns the image so a caller can adjust it further, as the artwork does with
                // preserveAspect.
                Image image = new GameObject(name, typeof(RectTransform)).AddComponent<Image>();
                image.rectTransform.SetParent(contentRect, false);
                PlaceWarningRect(image.rectTransform, x, y, width, height);
                image.sprite = sprite;
                image.color = color;
                image.raycastTarget = false;
                return image;
            }

            // Moves an action button onto the card's bottom row with the given label; its place,
            // visibility and label text come back with the restore.
            void ArrangeWarningActionButton(BaseElementInteractable button, string label, float x)
            {
                if (button == null)
                {
                    return;
                }

                // Parent, place and active state are recorded before the button is moved and
                // forced active, so a button that started hidden is hidden again by the restore.
                RectTransform rect = (RectTransform)button.transform;
                RememberRectState(rect);
                bool active = button.gameObject.activeSelf;
                restores.Add(() => { if (button != null) button.gameObject.SetActive(active); });
                rect.SetParent(contentRect, false);
                PlaceWarningRect(rect, x, -262f, 400f, 78f);
                button.gameObject.SetActive(true);
                // Includes inactive children, and saves each text's old value before relabelling
                // it.
                foreach (TMP_Text text in button.GetComponentsInChildren<TMP_Text>(true))
                {
                    string oldText = text.text;
                    restores.Add(() => { if (text != null) text.text = oldText; });
                    text.text = label;
                }
            }
        }

        /// <summary>
        /// Shows or hides the card's own background, which the presentation draws its frame on.
        /// </summary>
        private void SetPointOfNoReturnCardVisible(bool visible)
        {
            Image background = simpleContentRoot != null ? simpleContentRoot.GetComponent<Image>() : null;
            if (background != null)
            {
                background.enabled = visible;
            }
        }

        private static void PlaceWarningRect(RectTransform rect, float x, float y, float width, float height)
        {
            // Resets the scale so a moved button does not keep its previous scale, and treats x
            // and y as offsets from the parent's centre.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.localScale = Vector3.one;
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Converts the screen safe area's corners into the card parent's local space, using no
        /// camera for an overlay canvas and the canvas camera otherwise, then fits the card to that
        /// rectangle.
        /// </summary>
        private void RefreshPointOfNoReturnViewport()
        {
            if (_pointOfNoReturnCard == null)
            {
                return;
            }

            RectTransform parent = _pointOfNoReturnCard.parent as RectTransform;
            Canvas canvas = _pointOfNoReturnCard.GetComponentInParent<Canvas>();
            if (parent == null || canvas == null)
            {
                return;
            }

            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            Rect safe = Screen.safeArea;
            Vector2 localMin;
            Vector2 localMax;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, safe.min, camera, out localMin)
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, safe.max, camera, out localMax))
            {
                FitPointOfNoReturnViewport(Rect.MinMaxRect(localMin.x, localMin.y, localMax.x, localMax.y));
            }
        }

        private void FitPointOfNoReturnViewport(Rect available)
        {
            // An empty or inverted rectangle leaves the card as it is.
            if (_pointOfNoReturnCard == null || available.width <= 0f || available.height <= 0f)
            {
                return;
            }

            // Keeps 94% of the width and 92% of the height, and the smaller ratio wins. Example: a
            // 1920 by 1080 area gives 1804.8/1060 ≈ 1.70 and 993.6/660 ≈ 1.51, so the card scales
            // by about 1.51.
            float scale = Mathf.Min(available.width * 0.94f / 1060f, available.height * 0.92f / 660f);
            _pointOfNoReturnCard.localScale = Vector3.one * scale;
            // The card is centred on the safe area's centre in parent space, which need not be the
            // parent's own centre when the safe area is inset unevenly.
            _pointOfNoReturnCard.localPosition = new Vector3(available.center.x, available.center.y, 0f);
        }
    }
}
