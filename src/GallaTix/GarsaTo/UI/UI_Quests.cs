/*
 * Shows a quest message in a panel and hides it after the given number of seconds.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.UI
{
    public class UI_Quests : MonoBehaviour
    {
        [SerializeField]
        private Text questText;

        [SerializeField]
        private RectTransform questsPanel;

        public void ShowQuestMessage(string description, float duration)
        {
            questText.text = description;
            questsPanel.gameObject.SetActive(true);

            // Cancelling the pending hide restarts the timer, so each new message gets its full
            // duration.
            if (IsInvoking("HideMessage"))
            {
                CancelInvoke("HideMessage");
            }

            Invoke("HideMessage", duration);
        }

        private void HideMessage()
        {
            questsPanel.gameObject.SetActive(false);
        }
    }
}
