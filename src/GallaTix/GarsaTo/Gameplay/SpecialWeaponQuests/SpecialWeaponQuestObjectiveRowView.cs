/*
 * Fills one checklist row for a quest objective. Bind stores the objective and a selection
 * callback, then builds the label, icon, progress badge, scaled status group and divider through
 * SpecialWeaponQuestVisuals. The row reports selection both on a button click and when UI
 * navigation selects it, and only while an objective is bound. Inspector references left empty are
 * found by exact child name, including inactive children.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    public class SpecialWeaponQuestObjectiveRowView : MonoBehaviour, ISelectHandler
    {
        [SerializeField] private TMP_Text objectiveNameText;
        [SerializeField] private GameObject pendingStatus;
        [SerializeField] private GameObject completedStatus;
        [SerializeField] private Button selectButton;

        private SpecialWeaponQuestObjectiveSO _objective;
        private Action<SpecialWeaponQuestObjectiveSO> _onSelected;

        /// <summary>
        /// The layout pieces after the label are built only when the name text was found. The
        /// status icons are set in every case.
        /// </summary>
        public void Bind(
            SpecialWeaponQuestObjectiveSO objective,
            bool completed,
            bool prerequisitesComplete,
            int sourceProgress,
            Action<SpecialWeaponQuestObjectiveSO> onSelected,
            Sprite valueContainerSprite = null)
        {
            ResolveReferences();
            _objective = objective;
            _onSelected = onSelected;
            ConfigureButton();

            // Reuses an existing Image or adds one. The near-transparent backdrop acts as raycast
            // target and as the button's target graphic, so the whole row is clickable.
            var rowBackdrop = TryGetComponent<Image>(out Image existingBackdrop) ? existingBackdrop : gameObject.AddComponent<Image>();
            rowBackdrop.color = new Color(0.32f, 0.2f, 0.08f, 0.04f);
            rowBackdrop.raycastTarget = true;
            if (selectButton != null)
                selectButton.targetGraphic = rowBackdrop;

            string displayName = objective != null ? objective.ResolvedChecklistLabel : string.Empty;
            // The " (pendiente)" suffix appears only for an incomplete objective whose
            // prerequisites are not yet complete.
            if (!prerequisitesComplete && !completed)
                displayName += " (pendiente)";

            if (objectiveNameText != null)
            {
                SpecialWeaponQuestVisuals.Place(objectiveNameText.rectTransform, -15f, 0f, 410f, 90f);
                objectiveNameText.fontSize = 34f;
                objectiveNameText.alignment = TextAlignmentOptions.Left;
                objectiveNameText.text = displayName;
                // Must run after Place has set the text width, because RefreshHeight measures the
                // wrapped text at that width.
                RefreshHeight();

                Image icon = SpecialWeaponQuestVisuals.Image(transform, "ItemIcon", objective != null ? objective.ResolvedChecklistIcon : null, -285f, 0f, 82f, 82f);
                icon.color = completed ? new Color(1f, 1f, 1f, 0.65f) : Color.white;

                int required = SpecialWeaponQuestRuntime.GetRequiredCount(objective);
                // Progress is clamped into 0..required. For example, with required 8, a progress
                // of 12 shows "8/8" and -1 shows "0/8".
                string quantity = string.Format(
                    "{0}/{1}",
                    Mathf.Clamp(sourceProgress, 0, required),
                    required);
                SpecialWeaponQuestVisuals.ValueBadge(
                    transform, "RequiredQuantity", objectiveNameText, valueContainerSprite, quantity,
                    272f, 0f, 136f, 76f, 34f);

                // The status group is the parent of the pending icon. It is placed at the left,
                // scaled to 0.4 and moved last so it draws over the item icon.
                RectTransform statusRoot = pendingStatus != null ? pendingStatus.transform.parent as RectTransform : null;
                if (statusRoot != null)
                {
                    SpecialWeaponQuestVisuals.Place(statusRoot, -310f, -28f, 77.3f, 75f);
                    statusRoot.localScale = Vector3.one * 0.40f;
                }
                if (statusRoot != null)
                    statusRoot.SetAsLastSibling();

                RectTransform divider = SpecialWeaponQuestVisuals.Rect(transform, "Divider", 0f, 0f, 660f, 2f);
                divider.anchorMin = divider.anchorMax = new Vector2(0.50f, 0f);
                var dividerImage = divider.gameObject.AddComponent<Image>();
                dividerImage.color = new Color(0.32f, 0.2f, 0.08f, 0.22f);
                dividerImage.raycastTarget = false;
            }
            // The pending icon is always hidden; only the completed icon reflects state.
            if (pendingStatus != null)
                pendingStatus.SetActive(false);
            if (completedStatus != null)
                completedStatus.SetActive(completed);
        }

        private void RefreshHeight()
        {
            RectTransform textRect = objectiveNameText.rectTransform;
            objectiveNameText.enableAutoSizing = false;
            objectiveNameText.textWrappingMode = TextWrappingModes.Normal;
            // Preferred height of the wrapped text plus 8 px. The row is then ceil(max(82,
            // textHeight) + 24). For example, text measuring 50 gives 58, so the row is 106; text
            // measuring 130 gives 138, so the row is 162.
            float textHeight = Mathf.Ceil(objectiveNameText.GetPreferredValues(objectiveNameText.text, textRect.rect.width, float.PositiveInfinity).y) + 8f;
            textRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, textHeight);
            float rowHeight = Mathf.Ceil(Mathf.Max(82f, textHeight) + 24f);
            // Fixed min and preferred heights with zero flex, so a parent layout group gives each
            // row exactly its measured height.
            LayoutElement layout = TryGetComponent<LayoutElement>(out LayoutElement existingLayout) ? existingLayout : gameObject.AddComponent<LayoutElement>();
            layout.minHeight = rowHeight;
            layout.preferredHeight = rowHeight;
            layout.flexibleHeight = 0f;
        }

        private void OnDestroy()
        {
            if (selectButton != null)
                selectButton.onClick.RemoveListener(HandleSelected);
        }

        private void ResolveReferences()
        {
            if (objectiveNameText == null) objectiveNameText = FindChild<TMP_Text>("QuestStep_NAME_TEXT");
            if (pendingStatus == null) pendingStatus = FindChildObject("StatusIcon_PENDING");
            if (completedStatus == null) completedStatus = FindChildObject("StatusIcon_COMPLETED");
            if (selectButton == null) selectButton = GetComponent<Button>();
        }

        private void ConfigureButton()
        {
            if (selectButton == null) return;
            // Removing first keeps repeated Bind calls from registering the click handler twice.
            // The button is interactable only with an objective bound.
            selectButton.onClick.RemoveListener(HandleSelected);
            selectButton.onClick.AddListener(HandleSelected);
            selectButton.interactable = _objective != null;
        }

        private void HandleSelected() => NotifySelected();

        /// <summary>
        /// Raised when the EventSystem selects the row, for example during keyboard or controller
        /// navigation. It notifies the callback the same way a click does.
        /// </summary>
        public void OnSelect(BaseEventData eventData) => NotifySelected();

        private void NotifySelected()
        {
            if (_objective != null)
                _onSelected?.Invoke(_objective);
        }

        private T FindChild<T>(string childName) where T : Component
        {
            // Searches this object and all descendants, including inactive ones, and returns the
            // first match in hierarchy order.
            Transform[] children = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < children.Length; i++)
            {
                if (children[i].name == childName && children[i].TryGetComponent<T>(out T component))
                    return component;
            }
            return null;
        }

        private GameObject FindChildObject(string childName)
        {
            Transform[] children = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < children.Length; i++)
            {
                if (children[i].name == childName)
                    return children[i].gameObject;
            }
            return null;
        }
    }
}
