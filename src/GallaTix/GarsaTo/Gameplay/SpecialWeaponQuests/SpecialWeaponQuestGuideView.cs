/*
 * Builds a vertical guide panel of numbered steps under a parent transform, then rebuilds it from
 * scratch on each Bind call. Bind destroys the previous sections and adds one section per
 * configured guide section that has visible objectives. When none qualify, it adds one catch-all
 * section instead. It always finishes with a reward section and then sizes Content to the
 * accumulated Height. AddSection uses Height as the running downward offset, so sections stack in
 * call order. Clicking an objective card hands that objective to the select callback.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    internal sealed class SpecialWeaponQuestGuideView
    {
        /// <summary>
        /// Root of the panel, anchored and pivoted at top centre, fixed at 650 wide; its height is
        /// only correct after Bind finishes.
        /// </summary>
        internal readonly RectTransform Content;

        private readonly TMP_Text _style;
        private readonly Sprite _valueSkin;
        /// <summary>
        /// Roots of every section created by AddSection, kept so the next Bind can tear them down.
        /// </summary>
        private readonly List<GameObject> _sections = new();

        /// <summary>
        /// Running total of section heights plus a 10-unit gap each; AddSection reads it as the
        /// next section's top offset before adding to it.
        /// </summary>
        internal float Height { get; private set; }

        internal SpecialWeaponQuestGuideView(Transform parent, TMP_Text style, Sprite valueSkin)
        {
            _style = style;
            _valueSkin = valueSkin;
            Content = SpecialWeaponQuestVisuals.Rect(parent, "QuestGuide", 0f, 0f, 650f, 0f);
            // A top-centre pivot means children placed at negative y grow downward from the top
            // edge.
            Content.pivot = Content.anchorMin = Content.anchorMax = new Vector2(0.5f, 1f);
        }

        internal void Bind(SpecialWeaponQuestSettingsSO settings, SpecialWeaponQuestProgressSave progress,
            System.Action<SpecialWeaponQuestObjectiveSO> select)
        {
            foreach (GameObject section in _sections)
            {
                // Deactivating first hides the old section at once, because Destroy in play mode
                // only takes effect at the end of the frame; outside play mode DestroyImmediate is
                // used instead.
                section.SetActive(false);
                if (Application.isPlaying)
                {
                    Object.Destroy(section);
                }
                else
                {
                    Object.DestroyImmediate(section);
                }
            }

            _sections.Clear();
            // Height restarts at zero so the first new section sits at the top, and number counts
            // the step badges from 1.
            Height = 0f;
            int number = 0;

            if (settings.guideSections != null)
            {
                foreach (SpecialWeaponQuestGuideSection section in settings.guideSections)
                {
                    if (section == null)
                    {
                        continue;
                    }

                    List<SpecialWeaponQuestObjectiveSO> visible = new();
                    if (section.objectives != null)
                    {
                        foreach (SpecialWeaponQuestObjectiveSO objective in section.objectives)
                        {
                            // An objective shows only if it is non-null, also listed in
                            // settings.objectives, and either not hidden or with its prerequisites
                            // complete.
                            if (objective != null && settings.objectives.Contains(objective) &&
                                (!objective.hiddenUntilPrerequisitesComplete ||
                                 SpecialWeaponQuestRuntime.ArePrerequisitesComplete(progress, objective)))
                            {
                                visible.Add(objective);
                            }
                        }
                    }

                    // Sections left empty are dropped without consuming a number, so step numbers
                    // stay consecutive.
                    if (visible.Count > 0)
                    {
                        AddSection(++number, section.title, section.summary, visible, null, select);
                    }
                }
            }

            // number is still 0 when guideSections is null, empty or fully filtered out; the
            // catch-all section is added even if its list ends up empty.
            if (number == 0)
            {
                List<SpecialWeaponQuestObjectiveSO> visible = new();
                foreach (SpecialWeaponQuestObjectiveSO objective in settings.objectives)
                {
                    if (objective != null && (!objective.hiddenUntilPrerequisitesComplete ||
                                              SpecialWeaponQuestRuntime.ArePrerequisitesComplete(progress, objective)))
                    {
                        visible.Add(objective);
                    }
                }

                AddSection(++number, "Completa los objetivos", "Selecciona un objeto para ver sus detalles.", visible, null, select);
            }

            // The final section passes null objectives, which makes AddSection draw the reward
            // icon instead of cards; its summary depends on reward mode and currency.
            bool paidWeapon = settings.rewardMode == SpecialWeaponQuestRewardMode.PaidNpcOffer;
            AddSection(++number, settings.guideReturnTitle,
                paidWeapon
                    ? settings.rewardCurrency == MoneyType.Orc ? "Desbloquea la compra con moneda Orc." : "Desbloquea la compra del arma."
                    : "Completa las pruebas y recibe tu arma.",
                null, settings.ResolvedWeaponGraphic, select);

            Content.sizeDelta = new Vector2(650f, Height);
        }

        /// <summary>
        /// Heading and summary heights come from wrapped text measurement, and the rest of the
        /// layout stacks below them. Example: a measured title of 31.2 becomes 40 and is centred at
        /// -28. A summary of 52 becomes 60 and is centred at -40-18-30 = -88, giving a contentY of
        /// -40-60-54 = -154.
        /// </summary>
        private void AddSection(int number, string title, string summary, List<SpecialWeaponQuestObjectiveSO> objectives,
            Sprite reward, System.Action<SpecialWeaponQuestObjectiveSO> select)
        {
            RectTransform sectionRect = SpecialWeaponQuestVisuals.Rect(Content, "GuideSection_" + number, 0f, 0f, 650f, 1f);
            _sections.Add(sectionRect.gameObject);
            sectionRect.pivot = sectionRect.anchorMin = sectionRect.anchorMax = new Vector2(0.5f, 1f);
            // Negative Height places the section directly under every section added earlier in
            // this Bind.
            sectionRect.anchoredPosition = new Vector2(0f, -Height);

            TMP_Text heading = SpecialWeaponQuestVisuals.Text(sectionRect, "Heading", _style, title, 25f, 0f, 540f, 60f, 32f, TextAlignmentOptions.Left);
            // Width 540 with unbounded height yields the wrapped text height, which is rounded up
            // and padded by 8.
            float titleHeight = Mathf.Ceil(heading.GetPreferredValues(title, 540f, float.PositiveInfinity).y) + 8f;
            SpecialWeaponQuestVisuals.Place(heading.rectTransform, 25f, -titleHeight * 0.5f - 8f, 540f, titleHeight);

            SpecialWeaponQuestVisuals.ValueBadge(sectionRect, "StepNumber", _style, _valueSkin, number.ToString(), -290f, -30f, 66f, 66f, 30f);

            TMP_Text descriptionText = SpecialWeaponQuestVisuals.Text(sectionRect, "Summary", _style, summary, 25f, 0f, 540f, 80f, 26f, TextAlignmentOptions.Left);
            float describedHeight = Mathf.Ceil(descriptionText.GetPreferredValues(summary, 540f, float.PositiveInfinity).y) + 8f;
            SpecialWeaponQuestVisuals.Place(descriptionText.rectTransform, 25f, -titleHeight - 18f - describedHeight * 0.5f, 540f, describedHeight);
            float contentY = -titleHeight - describedHeight - 54f;

            if (objectives != null)
            {
                for (int index = 0; index < objectives.Count; index++)
                {
                    SpecialWeaponQuestObjectiveSO objective = objectives[index];
                    // Cards form a three-column grid: index % 3 picks x of -175, -5 or 165, and
                    // index / 3 steps rows down by 86. For example, index 4 lands at x -5, y
                    // contentY - 86.
                    RectTransform card = SpecialWeaponQuestVisuals.Rect(sectionRect, "Requirement_" + objective.objectiveId,
                        -175 + (index % 3) * 170, contentY - (index / 3) * 86, 160f, 76f);
                    // A fully transparent Image serves as the raycast target, so the whole card
                    // area takes clicks.
                    Image hit = card.gameObject.AddComponent<Image>();
                    hit.color = Color.clear;
                    Button click = card.gameObject.AddComponent<Button>();
                    click.targetGraphic = hit;
                    // objective is declared inside the loop body, so each listener captures its
                    // own card's objective; a null select does nothing.
                    click.onClick.AddListener(() => select?.Invoke(objective));
                    SpecialWeaponQuestVisuals.Image(card, "Icon", objective.ResolvedChecklistIcon, -44f, 0f, 64f, 64f);
                    // Shrine groups show their source count, while other types show
                    // requiredQuantity raised to at least 1.
                    int required = objective.objectiveType == SpecialWeaponQuestObjectiveType.AshShrineGroup
                        ? objective.RequiredSourceCount
                        : Mathf.Max(1, objective.requiredQuantity);
                    SpecialWeaponQuestVisuals.ValueBadge(card, "Quantity", _style, _valueSkin, "×" + required, 38f, 0f, 94f, 64f, 28f);
                }
            }
            else
            {
                SpecialWeaponQuestVisuals.Image(sectionRect, "RewardIcon", reward, -205f, contentY, 82f, 82f);
                SpecialWeaponQuestVisuals.Text(sectionRect, "RewardLabel", _style, "Arma especial", 70f, contentY, 400f, 60f, 30f, TextAlignmentOptions.Left);
            }

            // Each extra card row adds 86: for 7 objectives, (7-1)/3 = 2 rows gives 172. With 1 to
            // 3 cards, or for the reward section, only the base 100 applies.
            float sectionHeight = titleHeight + describedHeight + 100f + (objectives != null ? Mathf.Max(0, objectives.Count - 1) / 3 * 86 : 0);
            sectionRect.sizeDelta = new Vector2(650f, sectionHeight);
            // Forces top-centre anchors on everything created so far, so their y positions measure
            // from the section's top edge.
            foreach (RectTransform child in (Transform)sectionRect)
            {
                child.anchorMin = child.anchorMax = new Vector2(0.5f, 1f);
            }
            // The divider is created after the re-anchoring loop, so it needs its own anchors; it
            // sits 8 units above the section's bottom.
            Image divider = SpecialWeaponQuestVisuals.Rect(sectionRect, "Divider", 0f, -sectionHeight + 8f, 630f, 2f).gameObject.AddComponent<Image>();
            RectTransform dividerRect = (RectTransform)divider.transform;
            dividerRect.anchorMin = dividerRect.anchorMax = new Vector2(0.5f, 1f);
            divider.color = new Color(0.32f, 0.2f, 0.08f, 0.3f);
            // Without this, the divider would take raycasts over the cards it overlaps.
            divider.raycastTarget = false;
            Height += sectionHeight + 10f;
        }
    }
}
