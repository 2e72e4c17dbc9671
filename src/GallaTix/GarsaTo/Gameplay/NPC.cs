/*
 * Drives one quest-giving character through three states, fed by its DialogueZone: OnActivation
 * runs the item check, and OnDialogueFinished advances the state. SetData must run before the zone
 * fires, because both handlers read the npcData, picker and inventory it stores. SetInitialState
 * can then restore a saved state. Each finished dialogue swaps the zone's lines through
 * SetDialogues and hands out items through the shared ItemPicker. On completion it hides the
 * prompt, disables the configured objects and, unless the data is marked single, raises
 * OnRolePlayed with the next NPC ids.
 */
using GallaTix.GarsaTo.Entities;
using GallaTix.GarsaTo.Handlers;
using GallaTix.GarsaTo.UI;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;


namespace GallaTix.GarsaTo.Gameplay
{  
    /// <summary>
    /// Runs one quest giver through the states FirstDialoge, then WaitingForItemsToComplete, then StandBy,
    /// driven by its dialogue zone events.
    /// </summary>
    public class NPC : MonoBehaviour
    {
        /// <summary>
        /// The zone whose events drive this component; SetDialogues rewrites its Dialogue array
        /// each time the lines change.
        /// </summary>
        [SerializeField] private DialogueZone dialogueZone;
        [SerializeField][MMReadOnly] private NPCData npcData;

        private ItemPicker picker;
        private Inventory inventory;

        /// <summary>
        /// Shown read-only in the inspector, and written as its int value by GetNPCState.
        /// </summary>
        [SerializeField][MMReadOnly] private NPCState npcState;

        [SerializeField][MMReadOnly] private string missionId;

        /// <summary>
        /// Set in SetData from whether npcData lists any itemsToComplete; when false, the first
        /// finished dialogue goes straight to StandBy.
        /// </summary>
        private bool hasItemsToComplete = false;

        /// <summary>
        /// Result of the last inventory check in ValidateRecquirements; DialogueFinished completes
        /// the mission only while this is true.
        /// </summary>
        private bool recquiredItemsObtained = false;

        /// <summary>
        /// Raised by SetDialogues whenever the mission title is non-empty, so it fires on every
        /// dialogue swap, not only after the main dialogue.
        /// </summary>
        public System.Action<string, NPC> MainDialogFinished;
        public event Action<bool> OnTalkWithNPC;

        public event Action<List<string>> OnRolePlayed;
        public event Action<string> OnMessageShown;

        private void Start()
        {
            // Subscribed once here; SetData and Clear leave these listeners in place, so a reused
            // NPC keeps them.
            dialogueZone.OnDialogueFinished.AddListener(DialogueFinished);
            dialogueZone.OnActivation.AddListener(ValidateRecquirements); 
        }

        public void SetData(string missionId, NPCData npcData, ItemPicker picker, Inventory inventory)
        {
            this.gameObject.SetActive(true);
            this.npcData = npcData;
            this.picker = picker;
            this.inventory = inventory;
            this.missionId = missionId;

            // The state is set to the first-dialogue value, from which DialogueFinished advances
            // when this dialogue ends.
            npcState = NPCState.FirstDialoge;
            // Example: two entries in itemsToComplete give true, so the first finished dialogue
            // moves to WaitingForItemsToComplete instead of StandBy.
            hasItemsToComplete = npcData.itemsToComplete.Count > 0;
            this.recquiredItemsObtained= false;

            SetDialogues(npcData.mainDialogues);
            dialogueZone.ShowPrompt();
        }

        /// <summary>
        /// This restores a saved state. Any state other than FirstDialoge shows the permanent
        /// dialogue and enabled objects again, without giving the items again.
        /// </summary>
        public void SetInitialState(NPCState state)
        {
            this.npcState = state;

            if(this.npcState != NPCState.FirstDialoge)
            {
                SetDialogues(npcData?.permanentDialog);

                // Reads the npcData stored by SetData, so SetData must have run before this.
                foreach (GameObject g in npcData?.objectsToEnable)
                {
                    g.SetActive(true);
                }

                if(this.npcState == NPCState.StandBy)
                {
                    // hasItemsToComplete also comes from SetData; a restored StandBy NPC with no
                    // required items keeps the permanent dialogue.
                    if(hasItemsToComplete)
                    {
                        SetDialogues(npcData?.endDialog);
                    }

                    // AlwaysShowPrompt is cleared before hiding, as DialogueFinished does in
                    // StandBy, so the prompt stays hidden.
                    dialogueZone.AlwaysShowPrompt = false;
                    dialogueZone.HidePrompt();

                    foreach (GameObject g in npcData?.objectsToDisable)
                    {
                        g.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty record when no data is set, for example after Clear; otherwise the
        /// state is stored as its integer value.
        /// </summary>
        public NPCStoredData GetNPCState()
        {
            NPCStoredData npcStoredData = new NPCStoredData();

            if (npcData != null)
            {
                npcStoredData.id = npcData.id;
                npcStoredData.missionId = this.missionId;
                npcStoredData.status = (int)this.npcState;

            }

            return npcStoredData;
        }

        /// <summary>
        /// Resets this NPC for reuse. OnRolePlayed and OnMessageShown lose all subscribers, while
        /// OnTalkWithNPC, MainDialogFinished, the zone listeners, npcState and the active flag are
        /// left as they are.
        /// </summary>
        public void Clear()
        {
            npcData = null;
            picker = null;
            inventory = null;
            missionId = string.Empty;
            OnRolePlayed = null;
            OnMessageShown = null;
            hasItemsToComplete = false;
            recquiredItemsObtained = false;
        }

        /// <summary>
        /// Runs on zone activation. It reports that talking has started, then, only while waiting
        /// for items, checks each required quantity; one short entry leaves the flag false.
        /// Example: needing 3 of an item while holding 2 keeps the permanent dialogue.
        /// </summary>
        private void ValidateRecquirements()
        {
            OnTalkWithNPC?.Invoke(true);

            if (this.npcState == NPCState.WaitingForItemsToComplete)
            {
                recquiredItemsObtained = true;

                foreach (ItemToComplete itemToComplete in npcData.itemsToComplete)
                {
                    if (inventory.GetQuantity(itemToComplete.item.ItemID) < itemToComplete.quantity)
                    {
                        recquiredItemsObtained = false;
                    }
                }

                if (recquiredItemsObtained)
                {
                    // With the end dialogue loaded, the next DialogueFinished in this state
                    // completes the mission.
                    SetDialogues(npcData?.endDialog);                    
                }
            }
        }

        /// <summary>
        /// Runs when the zone's dialogue ends and advances the state; OnTalkWithNPC(false) is
        /// raised at the end in every state.
        /// </summary>
        private void DialogueFinished()
        {
            if (this.npcState == NPCState.FirstDialoge)
            {
                // The mission title is sent one second later, after the received-items message
                // raised further down in this same call.
                LeanTween.delayedCall(1f,() => {
                    if(!string.IsNullOrEmpty(this.npcData.missionTitle))
                    {
                        OnMessageShown?.Invoke(this.npcData.missionTitle);                        
                    }
                });

                SetDialogues(npcData?.permanentDialog);

                foreach (GameObject g in npcData?.objectsToEnable)
                {
                    g.SetActive(true);
                }

                // The starting items are given only on the first pass from FirstDialoge, so replaying a
                // dialogue gives nothing again.
                GiveItemsToPlayer(npcData.givenItems);

                // With no required items the NPC finishes at once; otherwise it waits for
                // ValidateRecquirements to find them.
                this.npcState = hasItemsToComplete ? NPCState.WaitingForItemsToComplete : NPCState.StandBy;
                if (!hasItemsToComplete)
                {
                    FinishNPCInteraction();
                }
            }
            else if (this.npcState == NPCState.WaitingForItemsToComplete)
            {
                if (recquiredItemsObtained)
                {
                    // The required items are taken out before the reward is picked, and the move
                    // to StandBy means this branch runs only once.
                    RemoveItemsFromInventory();
                    GiveItemsToPlayer(npcData.givenItemsAfterCompleteMission);
                    this.npcState = NPCState.StandBy;
                    FinishNPCInteraction();
                }
            }
            else if (this.npcState == NPCState.StandBy)
            {
                // Talking again in StandBy only hides the prompt for good.
                dialogueZone.AlwaysShowPrompt = false;
                dialogueZone.HidePrompt();
            }

            OnTalkWithNPC?.Invoke(false);
        }

        /// <summary>
        /// Ends this NPC's part; idNextNPCs is passed on only when the data is not marked single.
        /// </summary>
        private void FinishNPCInteraction()
        {
            dialogueZone.HidePrompt();

            foreach (GameObject g in npcData?.objectsToDisable)
            {
                g.SetActive(false);
            }

            if(!npcData.isSingle)
            {
                OnRolePlayed?.Invoke(npcData.idNextNPCs);
            }
        }

        /// <summary>
        /// Reuses the shared ItemPicker: each item is assigned, initialised and picked in turn, and
        /// its name is added on a new line. An empty list sends no message; two items give one
        /// message with two lines.
        /// </summary>
        private void GiveItemsToPlayer(List<InventoryItem> givenItems)
        {
            string items = string.Empty;
            foreach (InventoryItem item in givenItems)
            {
                picker.Item = item;
                picker.Initialization();
                picker.Pick();
                items = items + "\n" + item.ItemName;
            }
            if(!string.IsNullOrEmpty(items))
            {
                OnMessageShown?.Invoke("Has recibido:"+items);
            }
        }

        /// <summary>
        /// Removes exactly the quantity each entry requires, the same amounts that
        /// ValidateRecquirements checked.
        /// </summary>
        private void RemoveItemsFromInventory()
        {
            foreach(ItemToComplete itemToComplete in npcData.itemsToComplete)
            {
                inventory.RemoveItemByID(itemToComplete.item.ItemID, itemToComplete.quantity);
            }            
        }

        /// <summary>
        /// Replaces the zone's lines with one DialogueElement per string, in the same order.
        /// </summary>
        private void SetDialogues(List<string> dialogues)
        {
            this.dialogueZone.Dialogue = new DialogueElement[dialogues.Count];

            for (int i = 0; i < dialogueZone.Dialogue.Length; i++)
            {
                DialogueElement dialogueElement= new DialogueElement();
                dialogueElement.DialogueLine= dialogues[i];
                dialogueZone.Dialogue[i] = dialogueElement;
            }

            if (!string.IsNullOrEmpty(npcData.missionTitle))
            {
                MainDialogFinished?.Invoke(npcData.missionTitle, this);
            }
        }
    }
}
