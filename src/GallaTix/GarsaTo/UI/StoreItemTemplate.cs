/*
 * Fills a card with one store item and forwards presses of its button through OnItemClicked,
 * together with the data last shown. Show enables the button according to the price, while
 * ShowAsOwned always disables it, clears the price and sets a fixed label.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.UI
{
    public class StoreItemTemplate : MonoBehaviour
	{
		[SerializeField]
		private Button itemButton;

		[SerializeField]
		private Text itemName;

		[SerializeField]
		private Text itemPrice;

		[SerializeField]
		private Text actionBtn;

		[SerializeField]
		private Image itemImage;

		private StoreItemData itemData;
		
		[Header("Cover Left Money")]
		public GameObject notEnoughMoneyPanel;
		public GameObject notEnoughTypeMoneyORC;
		public GameObject notEnoughTypeMoneyCommon;
		public Text leftMoneyText;

		public event Action<StoreItemData, StoreItemTemplate> OnItemClicked;

		private void Start()
		{
			// The click listener is attached once in Start, not in Show, so repeated Show calls do
			// not stack listeners.
			itemButton.onClick.AddListener(this.ItemClicked);
		}

		public void Show(StoreItemData itemData, string actionText)
		{
			this.itemData = itemData;

			// A price of zero or less disables the button; a positive price enables it again.
			if(itemData.item.PrizeInStore <= 0)
			{
				itemButton.interactable = false;
			}
			else
			{
				itemButton.interactable = true;
			}

			this.itemName.text = itemData.item.ItemName;
			// The price is written as a plain number, without currency sign or grouping.
			this.itemPrice.text = itemData.item.PrizeInStore.ToString();
			this.itemImage.sprite = itemData.item.Icon;
			this.actionBtn.text = actionText;
			this.gameObject.SetActive(true);
		}

		public void ShowAsOwned(StoreItemData itemData)
		{
			this.itemData = itemData;
			this.itemButton.interactable = false;
			this.itemName.text = itemData.item.ItemName;
			this.itemPrice.text = "";
			this.itemImage.sprite = itemData.item.Icon;
			this.actionBtn.text = "Adquirido";
			this.gameObject.SetActive(true);
		}

		private void ItemClicked()
		{
			// Sends whatever item the last Show or ShowAsOwned stored, along with this card.
			this.OnItemClicked?.Invoke(this.itemData, this);
		}
    }
}
