/*
 * Builds a code-generated Unity UI quest journal on one root panel and rebuilds its contents
 * whenever a different screen is bound. Each screen-building method first destroys every
 * GameObject recorded in _entries, then creates new headings, labels, images and buttons under
 * Root and records them in _entries. That shared list is what lets the next bind remove the
 * previous screen. Buttons forward clicks to callbacks supplied by the caller, who decides which
 * screen to bind next. The side quest brief loads its sprites from Level1SideQuestPresentation and
 * falls back to a plain text layout when those assets or the next step are missing.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay.SideQuests;
using MoreMountains.InventoryEngine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    /// <summary>
    /// Scrollable special-weapon journal with one prefab-backed button per quest row.
    /// </summary>
    internal sealed class SpecialWeaponQuestJournalView
    {
        /// <summary>
        /// Passed as the style argument to every SpecialWeaponQuestVisuals.Text call, so all labels
        /// share it.
        /// </summary>
        private readonly TMP_Text _style;
        /// <summary>
        /// Image style reused for the heading panels, blue plaques and every button background.
        /// </summary>
        private readonly Image _buttonStyle;
        /// <summary>
        /// Sprite handed to ValueBadge for the budget amount and the requirement count badges.
        /// </summary>
        private readonly Sprite _valueSkin;
        /// <summary>
        /// Panel that all journal content is parented to; each screen resizes it to its own layout.
        /// </summary>
        internal RectTransform Root { get; }
        /// <summary>
        /// Every top-level object created for the current screen. Children such as row labels and
        /// button captions are not listed; they go when their tracked parent is destroyed.
        /// </summary>
        private readonly List<GameObject> _entries = new();

        /// <summary>
        /// The board image becomes the root panel, 900x740 and centred on the parent. It starts
        /// hidden and is activated only when content is bound.
        /// </summary>
        internal SpecialWeaponQuestJournalView(Transform parent, Image board, Image buttonStyle, TMP_Text text, Sprite valueSkin)
        {
            _style = text;
            _buttonStyle = buttonStyle;
            _valueSkin = valueSkin;
            Root = SpecialWeaponQuestVisuals.Panel(parent, "WeaponQuestJournal", board, 0f, 0f, 900f, 740f).rectTransform;
            // Lets the board itself receive raycasts, so clicks on empty journal space hit the
            // panel rather than whatever lies behind it.
            Root.GetComponent<Image>().raycastTarget = true;
            Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Weapon quest list: the root grows with the quest count, a heading sits on top, one
        /// clickable row appears per quest, and two footer buttons follow.
        /// </summary>
        internal void Bind(IReadOnlyList<SpecialWeaponQuestSettingsSO> quests, Func<SpecialWeaponQuestSettingsSO, SpecialWeaponQuestPhase> phase, Action<SpecialWeaponQuestSettingsSO> select, Action mainQuests, Action close)
        {
            foreach (var entry in _entries)
            {
                // Destroy only takes effect at the end of the frame, so deactivating first hides
                // the old object immediately. Outside play mode Destroy is not allowed, which is
                // why DestroyImmediate is used there.
                entry.SetActive(false);
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(entry);
                else
                    UnityEngine.Object.DestroyImmediate(entry);
            }

            _entries.Clear();
            // The height is 290 for heading and footer plus 144 per row. For example, 3 quests
            // give 290 + 432 = 722.
            var height = 290f + quests.Count * 144f;
            Root.sizeDelta = new Vector2(900f, height);

            // The heading is centred 65 units below the top edge. With height 722 that is y = 361
            // - 65 = 296.
            var heading = SpecialWeaponQuestVisuals.Panel(Root, "Heading", _buttonStyle, 0f, height / 2f - 65f, 640f, 88f);
            _entries.Add(heading.gameObject);
            var title = SpecialWeaponQuestVisuals.Text(heading.transform, "Title", _style, "Misiones de herramientas", 0f, 0f, 600f, 70f, 34f, TextAlignmentOptions.Center); title.color = Color.white;
            title.enableAutoSizing = true; title.fontSizeMin = 28f; title.fontSizeMax = 34f;

            for (var i = 0; i < quests.Count; i++)
            {
                var quest = quests[i];
                // Row centres step down by 144 from 175 below the top edge. With height 722 they
                // sit at 186, 42 and -102, so 128-high rows leave 16-unit gaps. Quest is a fresh
                // local each iteration, so each lambda selects its own quest.
                var row = AddButton("Quest_" + quest.questId, 0f, height/2f - 175f - i * 144, 780f, 128f, () => select(quest));
                SpecialWeaponQuestVisuals.Image(row.transform, "Weapon", quest.ResolvedWeaponGraphic, -325f, 0f, 80f, 80f);
                var name = SpecialWeaponQuestVisuals.Text(row.transform, "QuestName", _style, quest.questName, 45f, 22f, 620f, 64f, 34f, TextAlignmentOptions.Center);
                name.color = Color.white;
                name.enableAutoSizing = true; name.fontSizeMin = 28f; name.fontSizeMax = 34f;
                // Only Acquired and RewardAvailable have their own text; every other phase shows
                // the materials-and-progress prompt.
                var state = phase(quest) == SpecialWeaponQuestPhase.Acquired
                    ? "Arma obtenida"
                    : phase(quest) == SpecialWeaponQuestPhase.RewardAvailable
                        ? "Listo · vuelve con " + quest.giverName
                        : "Ver materiales y progreso";
                var status = SpecialWeaponQuestVisuals.Text(row.transform, "Status", _style, state, 45f, -35f, 620f, 44f, 24f, TextAlignmentOptions.Center);
                status.color = Color.white;
                title.enableAutoSizing = true; title.fontSizeMin = 28f; title.fontSizeMax = 34f;
                status.enableAutoSizing = true; status.fontSizeMin = 20f; status.fontSizeMax = 24f;
            }

            // Footer buttons sit 65 units above the bottom edge, at y = -296 for the 722 example,
            // with the main-quests button left of centre and Close to the right.
            LabelButton(AddButton("MainQuests", -165f, -height / 2f + 65f, 450f, 80f, mainQuests), "Volver al diario", 28f);
            LabelButton(AddButton("CloseJournal", 245f, -height / 2f + 65f, BriefPrimaryX, 80f, close), "Cerrar", 30f);
            Root.gameObject.SetActive(true);
        }

        // MARK: - Side quest body

        private void ClearEntries()
        {
            // Unity's overloaded == reports already-destroyed objects as null, so entries removed
            // elsewhere are skipped.
            foreach (var entry in _entries)
            {
                if (entry == null) continue;
                entry.SetActive(false);
                if (Application.isPlaying) UnityEngine.Object.Destroy(entry);
                else UnityEngine.Object.DestroyImmediate(entry);
            }
            // Emptying the list means the next clear will not touch these objects again, and the
            // new screen starts with an empty list.
            _entries.Clear();
        }

        /// <summary>
        /// Common start for each screen except the weapon list: remove old entries, resize the
        /// root, add a heading with the caption, and show the root. Callers then add their own
        /// content beneath.
        /// </summary>
        private void Clear(float height, string caption, float width = 900f)
        {
            ClearEntries();
            Root.sizeDelta = new Vector2(width, height);
            var heading = SpecialWeaponQuestVisuals.Panel(Root, "Heading", _buttonStyle, 0f, height / 2f - 65f, 780f, 88f);
            _entries.Add(heading.gameObject);
            var title = SpecialWeaponQuestVisuals.Text(heading.transform, "Title", _style, caption, 0f, 0f, 740f, 72f, 34f, TextAlignmentOptions.Center);
            title.color = Color.white;
            title.enableAutoSizing = true; title.fontSizeMin = 26f; title.fontSizeMax = 34f;
            Root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Centred, non-interactive text placed directly under Root and tracked for clearing.
        /// Auto-sizing may shrink it by up to 4 points below size.
        /// </summary>
        private TMP_Text Body(string name, string value, float x, float y, float width, float height, float size)
        {
            var text = SpecialWeaponQuestVisuals.Text(Root, name, _style, value, x, y, width, height, size, TextAlignmentOptions.Center);
            text.color = Color.white;
            text.enableAutoSizing = true; text.fontSizeMin = size - 4f; text.fontSizeMax = size;
            // Keeps the text from taking clicks meant for the buttons underneath it.
            text.raycastTarget = false;
            _entries.Add(text.gameObject);
            return text;
        }

        /// <summary>
        /// Back and Close sit side by side at x = ±205, 65 above the bottom edge. For height 760
        /// that is y = -315.
        /// </summary>
        private void Navigation(Action back, Action close, float height)
        {
            LabelButton(AddButton("Back", -205f, -height / 2f + 65f, 360f, 80f, back), "Volver", 30f);
            LabelButton(AddButton("CloseJournal", 205f, -height / 2f + 65f, 360f, 80f, close), "Cerrar", 30f);
        }

        /// <summary>
        /// Journal home screen with a fixed 740-high layout. Its rows sit at fixed y positions 175,
        /// 45 and -85, so an omitted row leaves a gap instead of shifting the rows below it.
        /// </summary>
        internal void BindHome(IReadOnlyList<Level1SideQuestJournalEntry> sideQuests, int weaponCount, Action main, Action side, Action weapons, Action close)
        {
            Clear(740f, "Diario de misiones");
            LabelButton(AddButton("Story", 0f, 175f, 780f, 100f, main), "Misiones principales", 32f);
            // The side quest entry appears only for a non-null, non-empty list. Its caption counts
            // Completed entries, so 2 done out of 5 reads "2/5".
            if (sideQuests != null && sideQuests.Count > 0)
            {
                var completed = 0;
                foreach (var quest in sideQuests)
                {
                    if (quest.State == SideQuestState.Completed) completed++;
                }
                LabelButton(AddButton("SideQuests", 0f, 45f, 780f, 100f, side), $"Misiones secundarias · {completed}/{sideQuests.Count}", 32f);
            }
            // The weapon quest row is shown only when at least one weapon quest exists.
            if (weaponCount > 0) LabelButton(AddButton("Weapons", 0f, -85f, 780f, 100f, weapons), "Misiones de herramientas", 32f);
            Body("Explanation", "Las misiones secundarias tienen sus propias recompensas.\nLa barra de Progreso sigue la historia principal.", 0f, -205f, 740f, 90f, 26f);
            LabelButton(AddButton("CloseJournal", 0f, -305f, 360f, 80f, close), "Cerrar", 30f);
        }

        /// <summary>
        /// Side quest list with a fixed 760 root height, whatever the quest count.
        /// </summary>
        internal void BindSideQuests(IReadOnlyList<Level1SideQuestJournalEntry> quests, Action<Level1SideQuestJournalEntry> select, Action back, Action close)
        {
            Clear(760f, "Imperio del Sol · Misiones secundarias");
            for (var i = 0; i < quests.Count; i++)
            {
                var quest = quests[i];
                // Rows step down 155 from y = 185: 185, 30, -125 for the first three, each 138
                // high. The per-iteration quest local gives each button its own entry.
                var entry = AddButton("SideQuest_" + quest.QuestId, 0f, 185f - i * 155f, 780f, 138f, () => select(quest));
                SpecialWeaponQuestVisuals.Image(entry.transform, "Icon", Level1SideQuestPresentation.IconFor(quest.QuestId), -325f, 0f, 80f, 80f);
                var title = SpecialWeaponQuestVisuals.Text(entry.transform, "Title", _style, quest.Title, 45f, 23f, 610f, 68f, 32f, TextAlignmentOptions.Center);
                title.color = Color.white;
                title.enableAutoSizing = true; title.fontSizeMin = 27f; title.fontSizeMax = 32f;
                string state;
                // Completed quests are split by whether the reward was claimed. NotStarted gets a
                // discovery hint, and any other state shows completed/total steps.
                if (quest.State == SideQuestState.Completed) state = quest.RewardClaimed ? "Completada · recompensa recibida" : "Completada · recoge tu recompensa";
                else if (quest.State == SideQuestState.NotStarted) state = "Por descubrir · ver dónde empezar";
                else state = $"En curso · {quest.CompletedSteps}/{quest.TotalSteps} pasos";
                var status = SpecialWeaponQuestVisuals.Text(entry.transform, "Status", _style, state, 45f, -37f, 610f, 45f, 24f, TextAlignmentOptions.Center);
                status.color = Color.white;
                status.enableAutoSizing = true; status.fontSizeMin = 20f; status.fontSizeMax = 24f;
            }
            Navigation(back, close, 760f);
        }

        /// <summary>
        /// Brief plus a Back button at BriefPrimaryX, 300 wide, and an exit button, both on the
        /// brief footer row.
        /// </summary>
        internal void BindSideQuestDetail(Level1SideQuestJournalEntry quest, Action back, Action close)
        {
            BindSideQuestBrief(quest);
            LabelButton(AddButton("Back", BriefPrimaryX, BriefFooterY, BriefPrimaryX, 72f, back), "Volver", 26f, true);
            LabelButton(AddExitButton(BriefExitX, BriefFooterY, 210f, 72f, close), "Salir", 26f, true);
        }

        /// <summary>
        /// The action button is added only for a non-empty label; the leave button is always
        /// present.
        /// </summary>
        internal void BindSideQuestInteraction(Level1SideQuestJournalEntry quest, string actionLabel, Action act, Action leave)
        {
            BindSideQuestBrief(quest);
            if (!string.IsNullOrEmpty(actionLabel))
                LabelButton(AddButton("QuestAction", BriefPrimaryX, BriefFooterY, BriefPrimaryX, 72f, act), actionLabel, 24f, true);
            LabelButton(AddExitButton(BriefExitX, BriefFooterY, 210f, 72f, leave), "Salir", 26f, true);
        }

        /// <summary>
        /// Choice screen on a wide 1440x800 root: instructions on top, then the choices laid out in
        /// two columns.
        /// </summary>
        internal void BindSideQuestChoices(string title, string instructions, string[] labels, Action<int> select, Action leave)
        {
            Clear(800f, title, 1440f);
            Body("Instructions", instructions, 0f, 130f, 1260f, 270f, 32f);
            for (var i = 0; i < labels.Length; i++)
            {
                var index = i;
                // A single choice is centred. Otherwise even indices go left at -320 and odd ones
                // right at 320, and integer division pairs them into rows: indices 0 and 1 at y
                // -85, 2 and 3 at -200, 4 at -315. Copying i into index gives each button its own
                // value.
                var x = labels.Length == 1 ? 0f : i % 2 == 0 ? -320f : 320f;
                LabelButton(AddButton("Action_" + i, x, -85f - (i / 2) * 115f, 600f, 100f, () => select(index)), labels[i], 28f);
            }
            LabelButton(AddExitButton(0f, -335f, 580f, 104f, leave), "Salir", 30f);
        }

        // MARK: - Side quest brief design

        private static readonly Color Cream = new Color32(255, 244, 214, 255);
        /// <summary>
        /// Palette used by brief labels, progress pips and step marks.
        /// </summary>
        private static readonly Color Soft = new Color32(232, 217, 184, 255);
        private static readonly Color Dim = new Color32(168, 152, 120, 255);
        private static readonly Color Gold = new Color32(255, 210, 90, 255);
        private static readonly Color Good = new Color32(127, 212, 90, 255);
        private static readonly Color Warn = new Color32(255, 138, 122, 255);
        private static readonly Color PipOff = new Color32(58, 42, 26, 255);
        /// <summary>
        /// Shared footer row position and the x of the primary button and exit button. BriefExitX
        /// also places the status chip in the title row.
        /// </summary>
        private const float BriefFooterY = -322f;
        private const float BriefPrimaryX = 300f;
        private const float BriefExitX = 565f;

        /// <summary>Shared layout for the side quest window: header plaque, next step card,
        /// step list, needs panel and reward footer.</summary>
        private void BindSideQuestBrief(Level1SideQuestJournalEntry quest)
        {
            // Some select paths bind step states first and render afterwards. Every
            // branch must start from a genuinely cleared brief.
            ClearEntries();
            // The brief always uses the wide 1440x800 layout, including in the text fallback.
            Root.sizeDelta = new Vector2(1440f, 800f);
            Root.gameObject.SetActive(true);
            var skin = Level1SideQuestPresentation.Load();
            // Presentation skin, BriefPanel sprite and next step must all be present; otherwise
            // the plain layout is drawn instead.
            if (skin == null || skin.BriefPanel == null || quest.NextStep == null)
            {
                // Fall back to the plain text layout when the brief assets or the next step are missing.
                BindLegacySideQuestContent(quest);
                return;
            }

            // Title row at y = 340: icon on the left, title text, then the status chip at
            // BriefExitX.
            BluePlaque("TitlePlaque", 0f, 340f, 760f, 86f);
            Img("TitleIcon", Level1SideQuestPresentation.IconFor(quest.QuestId), -315f, 340f, 64f, 64f, sliced: false);
            Label("Title", quest.Title, 35f, 340f, 600f, 64f, 34f, Cream, TextAlignmentOptions.Center, 24f);
            Img("StatusChip", skin.BriefTab, BriefExitX, 340f, 250f, 84f, thin: 1.6f);
            var status = quest.State == SideQuestState.Completed
                ? (quest.RewardClaimed ? "Completada" : "¡Lista!")
                : quest.State == SideQuestState.NotStarted ? "Por empezar" : $"En curso · {quest.CompletedSteps}/{quest.TotalSteps}";
            Label("Status", status, BriefExitX, 354f, 210f, 30f, 22f, Cream, TextAlignmentOptions.Center, 14f, false);

            // At least one pip is drawn, so TotalSteps of 0 neither divides by zero nor leaves the
            // bar empty.
            var totalSteps = Mathf.Max(1, quest.TotalSteps);
            const float pipGap = 6f;
            // The pips share 204 units with 6-unit gaps. For 4 steps the width is (204 - 18) / 4 =
            // 46.5, giving centres 486.25, 538.75, 591.25 and 643.75, so the bar ends exactly at
            // 463 + 204 = 667.
            var pipWidth = (204f - (totalSteps - 1) * pipGap) / totalSteps;
            for (var i = 0; i < totalSteps; i++)
            {
                // Pips whose index is below CompletedSteps are gold; the rest use the dark off
                // colour.
                Img("Pip" + i, skin.BriefBar, 463f + pipWidth / 2f + i * (pipWidth + pipGap), 321f, pipWidth, 12f,
                    i < quest.CompletedSteps ? Gold : PipOff, thin: 3f);
            }

            var next = quest.NextStep;
            Img("NextCard", skin.BriefTab, -345f, 186f, 690f, 136f, thin: 1.3f);
            // A completed quest relabels the card as a status card and, further down, turns its
            // text gold.
            Tab(skin, "NextTab", quest.State == SideQuestState.Completed ? "ESTADO" : "SIGUIENTE PASO", -555f, 258f, 250f);
            Img("NextIcon", Level1SideQuestPresentation.RequirementIcon(next.IconKey), -625f, 182f, 86f, 86f, sliced: false);
            var hasLocation = !string.IsNullOrEmpty(next.Location);
            // With a location, the text moves up from 184 to 213 to make room for the location
            // chip centred at 152.
            Label("NextText", next.Text, -280f, hasLocation ? 213f : 184f, 500f, 64f, 27f,
                quest.State == SideQuestState.Completed ? Gold : Cream, TextAlignmentOptions.MidlineLeft, 19f);
            if (hasLocation)
            {
                Img("NextLocationChip", skin.BriefChip, -290f, 152f, 500f, 46f, thin: 1.9f);
                Label("NextLocation", next.Location, -290f, 152f, 470f, 28f, 20f, Cream, TextAlignmentOptions.Center, 13f, false);
            }

            Img("StepsPanel", skin.BriefPanel, -345f, -80f, 690f, 326f);
            Tab(skin, "StepsTab", "PASOS", -592f, 84f, 170f);
            // Rows are at most 46 high and otherwise share 286 units. Five steps get 46 (286/5 =
            // 57.2 is capped); eight steps get 35.75. Row centres are 58 - h/2 - i*h.
            var stepLineHeight = Mathf.Min(46f, 286f / Mathf.Max(1, quest.Steps.Count));
            var stepTop = 58f;
            for (var i = 0; i < quest.Steps.Count; i++)
            {
                var step = quest.Steps[i];
                var y = stepTop - stepLineHeight / 2f - i * stepLineHeight;
                // Only the current step gets a highlight strip behind its row.
                if (step.State == Level1SideQuestStepState.Current)
                {
                    Img("StepHighlight" + i, skin.BriefHighlight, -345f, y, 664f, stepLineHeight - 4f, thin: 1.9f);
                }
                // Done steps get a green check and the current step a gold arrow. Any other state
                // gets a small dim bar square.
                if (step.State == Level1SideQuestStepState.Done)
                {
                    Img("StepMark" + i, skin.CheckIcon, -650f, y, 26f, 26f, Good, false);
                }
                else if (step.State == Level1SideQuestStepState.Current)
                {
                    // Plain arrow frames are authored pointing right; mirroring its
                    // ink points at the numbered step being asked for, never away.
                    var arrow = Img("StepMark" + i, skin.CurrentStepIcon, -650f, y, 30f, 26f, Gold, false);
                    arrow.rectTransform.localScale = new Vector3(-1f, 1f, 1f);
                }
                else
                {
                    Img("StepMark" + i, skin.BriefBar, -650f, y, 16f, 16f, PipOff);
                }
                // The hint is appended as smaller, tinted rich text; Label enables richText so the
                // tags render.
                var stepText = step.Label + (string.IsNullOrEmpty(step.Hint) ? "" : " <size=72%><color=#BFAE8A>· " + step.Hint + "</color></size>");
                Label("Step" + i, stepText, -320f, y, 600f, stepLineHeight - 6f, 24f,
                    step.State == Level1SideQuestStepState.Done ? Dim : step.State == Level1SideQuestStepState.Current ? Cream : Soft,
                    TextAlignmentOptions.MidlineLeft, 15f, false);
            }

            // By default the needs panel spans 263 to -243. A budget panel takes the upper right
            // area and lowers the needs top to 43. Failing that, a tip takes the lower area and
            // raises the needs bottom to -7. A quest with a budget never shows its tip here.
            var top = 263f;
            var bottom = -243f;
            if (quest.Budget != null)
            {
                BudgetPanel(skin, quest.Budget);
                top = 43f;
            }
            else if (!string.IsNullOrEmpty(quest.Tip))
            {
                bottom = -7f;
                const float tipTop = -37f;
                const float tipBottom = -243f;
                // The tip panel is centred at (-37 + -243)/2 = -140 and is 206 high.
                Img("TipPanel", skin.BriefPanel, 365f, (tipTop + tipBottom) / 2f, 650f, tipTop - tipBottom);
                Tab(skin, "TipTab", "CONSEJO", 152f, -34f, 190f);
                Label("Tip", quest.Tip, 365f, -150f, 590f, 160f, 23f, Soft, TextAlignmentOptions.MidlineLeft, 16f);
            }
            NeedsPanel(skin, quest, top, bottom);

            Img("Footer", skin.BriefPanel, 0f, BriefFooterY, 1360f, 94f);
            Tab(skin, "RewardTab", "Recompensa", -575f, BriefFooterY, 200f, 56f, 22f);
            var reward = quest.Reward;
            // A structured reward shows coin, cash, item icon and quantity. Without one, only the
            // reward text is shown.
            if (reward != null)
            {
                Img("RewardCoin", skin.CoinIcon, -432f, BriefFooterY, 44f, 44f, sliced: false);
                Label("RewardCash", "$" + reward.Cash, -350f, BriefFooterY, 120f, 50f, 28f, Cream, TextAlignmentOptions.MidlineLeft, 20f);
                // The item icon comes from a Resources asset. If nothing loads at that path, the
                // image is created with a null sprite.
                var itemRef = Resources.Load<InventoryItem>(reward.ItemResource);
                Img("RewardItem", itemRef != null ? itemRef.Icon : null, -255f, BriefFooterY, 50f, 50f, sliced: false);
                Label("RewardItemText", $"×{reward.ItemQuantity} {reward.ItemLabel}" + (quest.RewardClaimed ? " · recibida" : ""), -45f, BriefFooterY, 340f, 40f, 22f, Soft,
                    TextAlignmentOptions.MidlineLeft, 13f, false);
            }
            else
            {
                Label("RewardText", quest.RewardText, -250f, BriefFooterY, 560f, 50f, 24f, Soft, TextAlignmentOptions.MidlineLeft, 16f);
            }
        }

        /// <summary>
        /// Upper-right budget area: owner tab, available-of-advance badge, proportional bar, colour
        /// legend and caption.
        /// </summary>
        private void BudgetPanel(Level1SideQuestPresentation skin, Level1SideQuestBudget budget)
        {
            Img("BudgetPanel", skin.BriefPanel, 365f, 168f, 650f, 190f);
            Tab(skin, "BudgetTab", "ANTICIPO DE " + budget.Owner.ToUpperInvariant(), 190f, 258f, BriefPrimaryX);
            Img("BudgetIcon", Level1SideQuestPresentation.IconFor("sq_l1_oma_meal"), 105f, 204f, 62f, 62f, sliced: false);
            // The badge's container rect is created here and passed through Track, so it is
            // cleared with the rest of the screen.
            SpecialWeaponQuestVisuals.ValueBadge(Track(SpecialWeaponQuestVisuals.Rect(Root, "BudgetValue", BriefPrimaryX, 204f, 290f, 56f)), "Budget", _style, _valueSkin,
                $"${budget.Available} de ${budget.Advance}", 0f, 0f, 290f, 56f, 30f);

            // Proportional budget bar: Spent / Spendable / Reserve segments side by
            // side. A lock marks the reserve segment when it is wide enough.
            const float barX = 75f;
            const float barSpan = 580f;
            // An advance of at least 1 keeps the width division below from dividing by zero.
            var advance = Mathf.Max(1, budget.Advance);
            // The reserve segment never shows more than the money still available.
            var reserveShown = Mathf.Min(budget.Reserve, budget.Available);
            var segments = new[]
            {
                (budget.Spent, (Color)new Color32(140, 128, 112, 255), "Spent"),
                (budget.Spendable, (Color)new Color32(109, 190, 75, 255), "Spendable"),
                (reserveShown, (Color)new Color32(201, 71, 59, 255), "Reserve"),
            };
            float cursor = barX;
            foreach (var segment in segments)
            {
                var value = segment.Item1;
                if (value <= 0) continue;
                // Widths are proportional to the advance, with a 10-unit minimum so small amounts
                // stay visible. For example, spent 30 of an advance of 100 gives 580 * 30 / 100 =
                // 174. Segments with zero or negative values are skipped entirely.
                var width = Mathf.Max(10f, barSpan * value / advance);
                // Each segment is centred on its slot and drawn 3 units narrower, leaving a small
                // gap before the next one. The cursor then advances by the full width.
                Img("Bar" + segment.Item3, skin.BriefBar, cursor + width / 2f, 162f, width - 3f, 20f, segment.Item2, thin: 3f);
                // The lock icon is drawn only when the reserve segment is at least 30 wide, enough
                // to hold a 16-unit icon.
                if (segment.Item3 == "Reserve" && width >= 30f)
                    Img("BarLock", skin.LockIcon, cursor + width / 2f, 162f, 16f, 16f, sliced: false);
                cursor += width;
            }
            // A broken reserve switches the legend to shown-of-total and the caption to the
            // warning colour and message.
            var broken = budget.ReserveBroken;
            Label("BudgetLegend",
                $"<color=#C9BBA0>Gastado ${budget.Spent}</color>   <color=#8FDF6A>Disponible ${budget.Spendable}</color>   <color=#FF8A7A>Reserva {(broken ? $"${reserveShown} de ${budget.Reserve}" : $"${budget.Reserve}")}</color>",
                365f, 137f, 600f, 26f, 20f, Soft, TextAlignmentOptions.Center, 13f, false);
            Label("BudgetCaption", broken ? "Reserva rota: devuelve compras en el puesto" : "No es tu dinero: devuelve el cambio a " + budget.Owner,
                365f, 111f, 600f, 24f, 18f, broken ? Warn : Dim, TextAlignmentOptions.Center, 12f, false);
        }

        /// <summary>
        /// Requirement list filling the vertical span from top to bottom, with a 44-unit allowance
        /// for the tab and margins.
        /// </summary>
        private void NeedsPanel(Level1SideQuestPresentation skin, Level1SideQuestJournalEntry quest, float top, float bottom)
        {
            var height = top - bottom;
            Img("NeedsPanel", skin.BriefPanel, 365f, (top + bottom) / 2f, 650f, height);
            Tab(skin, "NeedsTab", "NECESITAS", 165f, top - 5f, 210f);
            // Rows are at most 80 high. For the default span of 506 with 3 requirements, 462 / 3 =
            // 154 is capped to 80. Below a budget, the span is 286, so 5 requirements get 242 / 5
            // = 48.4.
            var lineHeight = Mathf.Min(80f, (height - 44f) / Mathf.Max(1, quest.Requirements.Count));
            var firstCenter = top - 28f;
            for (var i = 0; i < quest.Requirements.Count; i++)
            {
                var requirement = quest.Requirements[i];
                var y = firstCenter - lineHeight / 2f - i * lineHeight;
                // Icons are at most 58 units and stay 10 smaller than the row height.
                var icon = Mathf.Min(58f, lineHeight - 10f);
                var hasAlt = !string.IsNullOrEmpty(requirement.AlternativeIconKey);
                Img("NeedIcon" + i, Level1SideQuestPresentation.RequirementIcon(requirement.IconKey), 105f, y, icon, icon, sliced: false);
                if (hasAlt)
                {
                    Label("NeedOr" + i, "o", 145f, y, 24f, 30f, 20f, Soft, TextAlignmentOptions.Center, 14f);
                    Img("NeedAlt" + i, Level1SideQuestPresentation.RequirementIcon(requirement.AlternativeIconKey), 182f, y, icon - 6f, icon - 6f, sliced: false);
                }
                // An alternative icon pushes the name 30 units right and makes it 50 narrower,
                // leaving room for the "o" and the second icon.
                var nameX = hasAlt ? 330f : 300f;
                var nameWidth = hasAlt ? 230f : 280f;
                Label("NeedName" + i, requirement.Name, nameX, y, nameWidth, lineHeight - 6f, 25f, requirement.Met ? Dim : Cream, TextAlignmentOptions.MidlineLeft, 16f);
                // The count badge sits in a tracked rect at x = 545, with its height capped at 56
                // and kept 10 below the row height.
                SpecialWeaponQuestVisuals.ValueBadge(Track(SpecialWeaponQuestVisuals.Rect(Root, "NeedBadge" + i, 545f, y, 118f, Mathf.Min(56f, lineHeight - 10f))), "Count", _style, _valueSkin,
                    requirement.Current + "/" + requirement.Required, 0f, 0f, 118f, Mathf.Min(56f, lineHeight - 10f), 28f);
                if (requirement.Met) Img("NeedCheck" + i, skin.CheckIcon, 640f, y, 30f, 30f, Good, false);
            }
        }

        /// <summary>Blue caption plaque with a centred white single-line label.</summary>
        private void Tab(Level1SideQuestPresentation skin, string name, string caption, float x, float y, float width, float height = 48f, float size = 19f)
        {
            // The label sits 1 unit above the plaque's centre and is inset 13 units on each side
            // and 9 top and bottom.
            BluePlaque(name, x, y, width, height);
            Label(name + "Label", caption, x, y + 1f, width - 26f, height - 18f, size, Color.white, TextAlignmentOptions.Center, 12f, false);
        }

        /// <summary>
        /// Decorative plaque: raycasts are off so it never blocks clicks, and it is tracked for
        /// clearing.
        /// </summary>
        private Image BluePlaque(string name, float x, float y, float width, float height)
        {
            var plaque = SpecialWeaponQuestVisuals.Panel(Root, name, _buttonStyle, x, y, width, height);
            plaque.raycastTarget = false;
            _entries.Add(plaque.gameObject);
            return plaque;
        }

        /// <summary>
        /// Image placed directly on Root and tracked for clearing, with an optional tint. When
        /// sliced is true, bordered sprites are nine-sliced and unbordered ones are stretched to
        /// fill.
        /// </summary>
        private Image Img(string name, Sprite sprite, float x, float y, float width, float height, Color? color = null, bool sliced = true, float thin = 1f)
        {
            var image = SpecialWeaponQuestVisuals.Image(Root, name, sprite, x, y, width, height);
            // Bordered sprites are nine-sliced; thin scales the slice border
            // relative to the sprite's pixels-per-unit.
            if (sprite != null && sliced && sprite.border.sqrMagnitude > 0f)
            {
                image.type = Image.Type.Sliced;
                image.preserveAspect = false;
                // With a 100 pixels-per-unit sprite, thin 1 gives 0.8 and thin 3 gives 2.4. A
                // larger multiplier draws the borders thinner on screen.
                image.pixelsPerUnitMultiplier = 80f / Mathf.Max(1f, sprite.pixelsPerUnit) * thin;
            }
            else if (sprite != null && sliced)
            {
                image.preserveAspect = false;
            }
            if (color.HasValue) image.color = color.Value;
            _entries.Add(image.gameObject);
            return image;
        }

        /// <summary>
        /// Non-interactive rich text that auto-sizes between minSize and size and truncates with an
        /// ellipsis. Wrapping can be turned off for single-line captions.
        /// </summary>
        private TMP_Text Label(string name, string value, float x, float y, float width, float height, float size, Color color, TextAlignmentOptions alignment, float minSize, bool wrap = true)
        {
            var text = SpecialWeaponQuestVisuals.Text(Root, name, _style, value, x, y, width, height, size, alignment);
            text.color = color;
            text.richText = true;
            text.raycastTarget = false;
            text.enableAutoSizing = true;
            text.fontSizeMax = size;
            text.fontSizeMin = minSize;
            text.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            _entries.Add(text.gameObject);
            return text;
        }

        /// <summary>
        /// Records a component's GameObject that was created outside the Img, Label or Body
        /// helpers, so the next clear destroys it too.
        /// </summary>
        private T Track<T>(T component) where T : Component
        {
            _entries.Add(component.gameObject);
            return component;
        }

        /// <summary>Plain text layout (objective, optional budget and reward) used
        /// when the brief assets are unavailable.</summary>
        private void BindLegacySideQuestContent(Level1SideQuestJournalEntry quest)
        {
            // Fallback brief: the title becomes the heading, followed by the objective, an
            // optional budget line and a full-width reward line.
            Clear(800f, quest.Title, 1440f);
            Body("InstructionsHeading", "Qué hacer", -345f, 235f, 620f, 55f, 30f);
            Body("Objective", quest.Objective, -345f, 60f, 620f, 280f, 30f);
            if (!string.IsNullOrEmpty(quest.BudgetText))
                Body("Budget", quest.BudgetText, -345f, -150f, 620f, 100f, 28f);
            Body("Reward", "Recompensa: " + quest.RewardText + (quest.RewardClaimed ? " · recibida" : ""), 0f, -235f, 1260f, 60f, 28f);
        }

        /// <summary>
        /// Normal button whose sprite is swapped for the presentation's exit sprite when available.
        /// A missing presentation leaves the standard button look.
        /// </summary>
        private Button AddExitButton(float x, float y, float width, float height, Action clicked)
        {
            var button = AddButton("Leave", x, y, width, height, clicked);
            // The exit button uses its own sprite when the presentation provides one.
            var exit = Level1SideQuestPresentation.Load()?.ExitButtonSprite;
            if (exit != null && button.targetGraphic is Image img)
            {
                img.sprite = exit;
                img.type = exit.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
                // The multiplier is 50 / pixels-per-unit, falling back to 1 when pixels-per-unit
                // is not positive.
                img.pixelsPerUnitMultiplier = exit.pixelsPerUnit > 0f ? 50f / exit.pixelsPerUnit : 1f;
            }
            return button;
        }

        /// <summary>
        /// Clickable panel with a Button whose target graphic is the panel image, added to the
        /// tracked entries.
        /// </summary>
        private Button AddButton(string name, float x, float y, float width, float height, Action clicked)
        {
            var image = SpecialWeaponQuestVisuals.Panel(Root, name, _buttonStyle, x, y, width, height);
            _entries.Add(image.gameObject);
            image.raycastTarget = true;
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            // The null-conditional call makes a null callback a harmless no-op click.
            button.onClick.AddListener(() => clicked?.Invoke());
            return button;
        }

        private void LabelButton(Button button, string caption, float size, bool singleLine = false)
        {
            var rect = (RectTransform)button.transform;
            // The caption is 30 units narrower than the button. Single-line captions are 44 high,
            // never wrap and may shrink to 14; others are 64 high and shrink at most 4 points. As
            // a child of the button, it is destroyed with it.
            var text = SpecialWeaponQuestVisuals.Text(rect, "Label", _style, caption, 0f, 0f, rect.rect.width - 30f, singleLine ? 44 : 64, size, TextAlignmentOptions.Center);
            text.color = Color.white;
            text.enableAutoSizing = true; text.fontSizeMin = singleLine ? 14f : size - 4f; text.fontSizeMax = size;
            if (singleLine) text.textWrappingMode = TextWrappingModes.NoWrap;
            text.raycastTarget = false;
        }
    }
}
