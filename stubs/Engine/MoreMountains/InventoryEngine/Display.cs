// Stand-in for MoreMountains InventoryEngine: inventory UI (a grid of slots, a details panel, open/close input), kept as values and events.
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MoreMountains.InventoryEngine
{
    public class InventorySlot : Button
    {
        public InventoryDisplay ParentInventoryDisplay;
        public int Index;
        public Image TargetImage;
        public Image IconImage;
        public Text QuantityText;

        InventoryItem CurrentItem => ParentInventoryDisplay?.TargetInventory == null || Index >= ParentInventoryDisplay.TargetInventory.Content.Length
            ? null : ParentInventoryDisplay.TargetInventory.Content[Index];

        protected virtual void Start() { onClick.AddListener(SlotClicked); }

        public virtual void DrawIcon(InventoryItem item, int index)
        {
            bool empty = InventoryItem.IsNull(item);
            if (IconImage != null) { IconImage.sprite = empty ? null : item.Icon; IconImage.gameObject.SetActive(!empty); }
            if (QuantityText != null) QuantityText.text = empty || item.Quantity <= 1 ? string.Empty : item.Quantity.ToString();
            if (TargetImage != null && ParentInventoryDisplay != null)
                TargetImage.sprite = empty ? ParentInventoryDisplay.EmptySlotImage : ParentInventoryDisplay.FilledSlotImage;
        }

        public virtual void SlotClicked()
        {
            if (ParentInventoryDisplay == null) return;
            Trigger(MMInventoryEventType.Click, CurrentItem);
        }

        public override void Select()
        {
            base.Select();
            if (ParentInventoryDisplay != null) Trigger(MMInventoryEventType.Select, CurrentItem);
        }

        public virtual bool Usable() => !InventoryItem.IsNull(CurrentItem) && CurrentItem.IsUsable;
        public virtual bool Equippable() => !InventoryItem.IsNull(CurrentItem) && CurrentItem.IsEquippable;
        public virtual bool Droppable() => !InventoryItem.IsNull(CurrentItem) && CurrentItem.Droppable;

        public virtual void Use() { if (Usable()) Trigger(MMInventoryEventType.UseRequest, CurrentItem); }
        public virtual void Equip() { if (Equippable()) Trigger(MMInventoryEventType.EquipRequest, CurrentItem); }

        public virtual void Drop()
        {
            if (!Droppable() || !CurrentItem.Drop(ParentInventoryDisplay.PlayerID)) return;
            InventoryDisplay.CurrentlyBeingMovedItemIndex = -1;
            Trigger(MMInventoryEventType.Drop, CurrentItem);
        }

        protected void Trigger(MMInventoryEventType type, InventoryItem item)
        {
            MMInventoryEvent.Trigger(type, this, ParentInventoryDisplay.TargetInventoryName, item, 0, Index, ParentInventoryDisplay.PlayerID);
        }
    }

    public class InventoryDisplay : MonoBehaviour, MMEventListener<MMInventoryEvent>
    {
        public static int CurrentlyBeingMovedItemIndex = -1;
        public string TargetInventoryName = "MainInventory";
        public string PlayerID = "Player1";
        public int NumberOfRows = 3;
        public int NumberOfColumns = 2;
        public Vector2 SlotSize = new Vector2(50, 50);
        public Vector2 IconSize = new Vector2(30, 30);
        public Vector2 SlotMargin = new Vector2(5, 5);
        public int PaddingTop = 20, PaddingRight = 20, PaddingBottom = 20, PaddingLeft = 20;
        public GridLayoutGroup InventoryGrid;
        public Sprite EmptySlotImage, FilledSlotImage, HighlightedSlotImage;
        public Font TitleFont, QtyFont;
        public bool IsOpen { get; protected set; }
        public List<InventorySlot> SlotContainer { get; protected set; } = new List<InventorySlot>();
        public RectTransform InventoryRectTransform => GetComponent<RectTransform>();
        protected Inventory _targetInventory;

        public Inventory TargetInventory
        {
            get
            {
                if (string.IsNullOrEmpty(TargetInventoryName)) return null;
                if (_targetInventory == null) _targetInventory = Inventory.FindInventory(TargetInventoryName, PlayerID);
                return _targetInventory;
            }
        }

        protected virtual void Start() { if (TargetInventory != null) RedrawInventoryDisplay(); }

        public virtual void RedrawInventoryDisplay()
        {
            if (TargetInventory == null) return;
            AddGridLayoutGroup();
            ResizeInventoryDisplay();
            DrawInventoryContent();
        }

        protected virtual void AddGridLayoutGroup()
        {
            if (InventoryGrid == null)
            {
                var grid = new GameObject("InventoryDisplayGrid", typeof(RectTransform));
                grid.transform.SetParent(transform, false);
                InventoryGrid = grid.AddComponent<GridLayoutGroup>();
            }
            InventoryGrid.cellSize = SlotSize;
            InventoryGrid.spacing = SlotMargin;
            InventoryGrid.padding = new RectOffset(PaddingLeft, PaddingRight, PaddingTop, PaddingBottom);
            InventoryGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            InventoryGrid.constraintCount = NumberOfColumns;
        }

        /// <summary>
        /// This does nothing here. The library sizes the display's rect from the row and column
        /// counts, slot size, margins and padding.
        /// </summary>
        protected virtual void ResizeInventoryDisplay() { }

        protected virtual void DrawInventoryContent()
        {
            SlotContainer.Clear();
            for (int i = 0; i < TargetInventory.Content.Length; i++) DrawSlot(i);
        }

        protected virtual void DrawSlot(int i)
        {
            var slotObject = new GameObject("Slot " + i, typeof(RectTransform));
            slotObject.transform.SetParent(InventoryGrid.transform, false);
            InventorySlot slot = slotObject.AddComponent<InventorySlot>();
            slot.ParentInventoryDisplay = this;
            slot.Index = i;
            slot.TargetImage = slotObject.AddComponent<Image>();
            slot.targetGraphic = slot.TargetImage;
            // IconSize is ignored here, so the icon keeps its default RectTransform size. The
            // library sizes each slot icon with IconSize.
            var icon = new GameObject("Slot Icon", typeof(RectTransform));
            icon.transform.SetParent(slotObject.transform, false);
            slot.IconImage = icon.AddComponent<Image>();
            var quantity = new GameObject("Slot Quantity", typeof(RectTransform));
            quantity.transform.SetParent(slotObject.transform, false);
            slot.QuantityText = quantity.AddComponent<Text>();
            SlotContainer.Add(slot);
            slot.DrawIcon(TargetInventory.Content[i], i);
        }

        protected virtual void ContentHasChanged()
        {
            for (int i = 0; i < SlotContainer.Count && i < TargetInventory.Content.Length; i++) UpdateSlot(i);
        }

        protected virtual void UpdateSlot(int i)
        {
            if (i < SlotContainer.Count && SlotContainer[i] != null) SlotContainer[i].DrawIcon(TargetInventory.Content[i], i);
        }

        public virtual void Focus()
        {
            if (SlotContainer.Count > 0 && SlotContainer[0] != null && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(SlotContainer[0].gameObject);
        }

        public virtual void OnMMEvent(MMInventoryEvent inventoryEvent)
        {
            if (inventoryEvent.TargetInventoryName != TargetInventoryName || inventoryEvent.PlayerID != PlayerID || TargetInventory == null) return;
            switch (inventoryEvent.InventoryEventType)
            {
                case MMInventoryEventType.ContentChanged: ContentHasChanged(); break;
                case MMInventoryEventType.InventoryLoaded:
                case MMInventoryEventType.Redraw: RedrawInventoryDisplay(); break;
                case MMInventoryEventType.InventoryOpens: CurrentlyBeingMovedItemIndex = -1; IsOpen = true; Focus(); break;
                case MMInventoryEventType.InventoryCloses: CurrentlyBeingMovedItemIndex = -1; IsOpen = false; break;
            }
        }

        protected virtual void OnEnable() { this.MMEventStartListening<MMInventoryEvent>(); }
        protected virtual void OnDisable() { this.MMEventStopListening<MMInventoryEvent>(); }
    }

    public class InventoryDetails : MonoBehaviour, MMEventListener<MMInventoryEvent>
    {
        public string TargetInventoryName;
        public string PlayerID = "Player1";
        public bool Global = false;
        public bool HideOnEmptySlot = true;
        public bool HideOnStart = true;
        public Image Icon;
        public Text Title, ShortDescription, Description, Quantity, Rarity;
        public string DefaultTitle;
        public bool Hidden { get; protected set; }
        protected float _fadeDelay = 0.2f;
        protected CanvasGroup _canvasGroup;

        protected virtual void Start()
        {
            _canvasGroup = GetComponent<CanvasGroup>();
            if (HideOnStart && _canvasGroup != null) { _canvasGroup.alpha = 0f; Hidden = true; }
        }

        public virtual void DisplayDetails(InventoryItem item)
        {
            if (InventoryItem.IsNull(item))
            {
                if (HideOnEmptySlot && !Hidden) { Fade(0f); Hidden = true; }
                if (!HideOnEmptySlot) FillDetailFieldsWithDefaults();
                return;
            }
            StartCoroutine(FillDetailFields(item, 0f));
            if (HideOnEmptySlot && Hidden) { Fade(1f); Hidden = false; }
        }

        void Fade(float alpha) { if (_canvasGroup != null) StartCoroutine(MMFade.FadeCanvasGroup(_canvasGroup, _fadeDelay, alpha, true)); }

        protected virtual IEnumerator FillDetailFields(InventoryItem item, float initialDelay)
        {
            yield return new WaitForSeconds(initialDelay);
            SetTitle(item.ItemName);
            SetShortDescription(item.ShortDescription);
            // The library shows the item's description unchanged. Here its rarity line is cut out
            // first, and all other lines keep their order before the joined text is trimmed.
            SetDescription(RemoveRarityLine(item.Description));
            SetQuantity(item.Quantity.ToString());
            if (Icon != null) Icon.sprite = item.Icon;
        }

        protected virtual void FillDetailFieldsWithDefaults()
        {
            SetTitle(DefaultTitle); SetShortDescription(string.Empty); SetDescription(string.Empty); SetQuantity(string.Empty);
            if (Icon != null) Icon.sprite = null;
        }

        protected virtual void SetTitle(string text) { if (Title != null) Title.text = text; }
        protected virtual void SetShortDescription(string text) { if (ShortDescription != null) ShortDescription.text = text; }
        protected virtual void SetDescription(string text) { if (Description != null) Description.text = text; }
        protected virtual void SetQuantity(string text) { if (Quantity != null) Quantity.text = text; }
        protected virtual void SetRarity(string text) { if (Rarity != null) Rarity.text = text; }

        // The rarity an item's description names on its "Rareza:" (or "Rarity:") line; None when it names none.
        public static ItemRarity ResolveRarity(InventoryItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.Description)) return ItemRarity.None;
            foreach (string line in item.Description.Split('\n'))
            {
                string trimmed = line.Trim();
                if (!IsRarityLine(trimmed)) continue;
                switch (Plain(trimmed.Substring(trimmed.IndexOf(':') + 1)))
                {
                    case "comun": case "common": return ItemRarity.Common;
                    case "raro": case "rara": case "rare": return ItemRarity.Rare;
                    case "epico": case "epica": case "epic": return ItemRarity.Epic;
                    case "legendario": case "legendaria": case "legendary": return ItemRarity.Legendary;
                    case "mitico": case "mitica": case "mythical": return ItemRarity.Mythical;
                }
            }
            return ItemRarity.None;
        }

        /// <summary>
        /// Accents are removed by splitting each letter from its marks and dropping the marks, then
        /// lowercasing the rest. For example, "Épica" decomposes to E plus a combining accent,
        /// which gives "epica", so accented and plain spellings match the same case in
        /// ResolveRarity.
        /// </summary>
        static string Plain(string text)
        {
            var builder = new System.Text.StringBuilder();
            foreach (char c in text.Trim().Normalize(System.Text.NormalizationForm.FormD))
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) builder.Append(char.ToLowerInvariant(c));
            return builder.ToString();
        }

        static bool IsRarityLine(string line)
        {
            int colon = line.IndexOf(':');
            if (colon < 0) return false;
            string key = Plain(line.Substring(0, colon));
            return key == "rareza" || key == "rarity";
        }

        // The description without its rarity line, which the rarity field shows instead.
        protected virtual string RemoveRarityLine(string description)
        {
            if (string.IsNullOrEmpty(description)) return description;
            var kept = new List<string>();
            foreach (string line in description.Split('\n')) if (!IsRarityLine(line.Trim())) kept.Add(line);
            return string.Join("\n", kept).Trim();
        }

        public virtual void OnMMEvent(MMInventoryEvent inventoryEvent)
        {
            if (!Global && inventoryEvent.TargetInventoryName != TargetInventoryName) return;
            if (inventoryEvent.PlayerID != PlayerID) return;
            switch (inventoryEvent.InventoryEventType)
            {
                case MMInventoryEventType.Select:
                case MMInventoryEventType.UseRequest:
                case MMInventoryEventType.InventoryOpens: DisplayDetails(inventoryEvent.EventItem); break;
                case MMInventoryEventType.Drop:
                case MMInventoryEventType.EquipRequest: DisplayDetails(null); break;
            }
        }

        protected virtual void OnEnable() { this.MMEventStartListening<MMInventoryEvent>(); }
        protected virtual void OnDisable() { this.MMEventStopListening<MMInventoryEvent>(); }
    }

    /// <summary>
    /// No keys or buttons are read here. The library polls its input bindings each frame, but in
    /// this stub the inventory opens and closes only through calls to these methods.
    /// </summary>
    public class InventoryInputManager : MonoBehaviour
    {
        public CanvasGroup TargetInventoryContainer;
        public InventoryDisplay TargetInventoryDisplay;
        public bool canOpenInventory = true;
        public bool InventoryIsOpen { get; protected set; }

        public virtual void SetCanOpenInventory(bool canOpen)
        {
            canOpenInventory = canOpen;
            if (!canOpen && InventoryIsOpen) CloseInventory();
        }

        public virtual void ToggleInventory() { if (InventoryIsOpen) CloseInventory(); else OpenInventory(); }

        public virtual void OpenInventory()
        {
            if (!canOpenInventory || TargetInventoryDisplay == null) return;
            InventoryIsOpen = true;
            if (TargetInventoryContainer != null) { TargetInventoryContainer.alpha = 1f; TargetInventoryContainer.blocksRaycasts = true; }
            MMInventoryEvent.Trigger(MMInventoryEventType.InventoryOpens, null, TargetInventoryDisplay.TargetInventoryName, null, 0, 0, TargetInventoryDisplay.PlayerID);
        }

        public virtual void CloseInventory()
        {
            if (TargetInventoryDisplay == null) return;
            InventoryIsOpen = false;
            if (TargetInventoryContainer != null) { TargetInventoryContainer.alpha = 0f; TargetInventoryContainer.blocksRaycasts = false; }
            MMInventoryEvent.Trigger(MMInventoryEventType.InventoryCloses, null, TargetInventoryDisplay.TargetInventoryName, null, 0, 0, TargetInventoryDisplay.PlayerID);
        }
    }
}
