// Stand-in for TopDownEngine: activation zones the player enters then activates (teleporters, key doors, dialogues, level exits), rooms and pickable items.
using System;
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;

namespace MoreMountains.TopDownEngine
{
    public class ButtonPrompt : MonoBehaviour
    {
        public virtual void Show() { gameObject.SetActive(true); }
        public virtual void Hide() { gameObject.SetActive(false); }
    }

    public class ButtonActivated : MonoBehaviour
    {
        public enum ButtonActivatedRequirements { Character, ButtonActivator, Either, None }

        public ButtonActivatedRequirements ButtonActivatedRequirement = ButtonActivatedRequirements.Either;
        public bool RequiresPlayerType = true;
        public bool RequiresButtonActivationAbility = true;
        public bool Activable = true;
        public bool AutoActivation;
        public float AutoActivationDelay;
        public LayerMask TargetLayerMask = ~0;
        public bool UnlimitedActivations = true;
        public int MaxNumberOfActivations;
        public float DelayBetweenUses;
        public bool UseVisualPrompt = true;
        public ButtonPrompt ButtonPromptPrefab;
        public bool AlwaysShowPrompt = true;
        public bool ShowPromptWhenColliding = true;
        public bool HidePromptAfterUse;
        public MMFeedbacks ActivationFeedback, DeniedFeedback;
        public UnityEvent OnActivation = new UnityEvent();
        public UnityEvent OnExit = new UnityEvent();

        protected ButtonPrompt _buttonPrompt;
        protected Collider2D _buttonActivatedZoneCollider;
        protected GameObject _collidingObject;
        protected CharacterButtonActivation _characterButtonActivation;
        protected int _numberOfActivationsLeft;
        protected float _lastActivationTimestamp = -999f;
        protected bool _promptHiddenForever;

        protected virtual void OnEnable() { Initialization(); }

        public virtual void Initialization()
        {
            _buttonActivatedZoneCollider = GetComponent<Collider2D>();
            _numberOfActivationsLeft = MaxNumberOfActivations;
            if (AlwaysShowPrompt) ShowPrompt();
        }

        public virtual void TriggerButtonAction()
        {
            if (!CheckNumberOfUses()) { PromptError(); return; }
            ActivateZone();
        }

        public virtual void TriggerExitAction(GameObject collider)
        {
            OnExit.Invoke();
        }

        protected virtual void ActivateZone()
        {
            OnActivation.Invoke();
            _lastActivationTimestamp = Time.time;
            if (ActivationFeedback != null) ActivationFeedback.PlayFeedbacks();
            if (HidePromptAfterUse) { _promptHiddenForever = true; HidePrompt(); }
            _numberOfActivationsLeft--;
        }

        public virtual void PromptError()
        {
            if (DeniedFeedback != null) DeniedFeedback.PlayFeedbacks();
        }

        public virtual bool CheckNumberOfUses()
        {
            if (!Activable || Time.time - _lastActivationTimestamp < DelayBetweenUses) return false;
            return UnlimitedActivations || _numberOfActivationsLeft > 0;
        }

        public virtual void ShowPrompt()
        {
            if (!UseVisualPrompt || _promptHiddenForever) return;
            if (_buttonPrompt == null && ButtonPromptPrefab != null)
            {
                _buttonPrompt = Instantiate(ButtonPromptPrefab, transform.position, Quaternion.identity);
                _buttonPrompt.transform.parent = transform;
            }
            if (_buttonPrompt != null) _buttonPrompt.Show();
        }

        public virtual void HidePrompt()
        {
            if (_buttonPrompt != null) _buttonPrompt.Hide();
        }

        protected virtual void OnTriggerEnter2D(Collider2D collider) { TriggerEnter(collider.gameObject); }
        protected virtual void OnTriggerExit2D(Collider2D collider) { TriggerExit(collider.gameObject); }

        protected virtual void TriggerEnter(GameObject collider)
        {
            if (!CheckConditions(collider)) return;
            _collidingObject = collider;
            Character character = collider.GetComponentInParent<Character>();
            _characterButtonActivation = character != null ? character.FindAbility<CharacterButtonActivation>() : null;
            if (_characterButtonActivation != null)
            {
                _characterButtonActivation.InButtonActivatedZone = true;
                _characterButtonActivation.ButtonActivatedZone = this;
            }
            if (AutoActivation) StartCoroutine(TriggerButtonActionCo());
            if (ShowPromptWhenColliding) ShowPrompt();
        }

        protected virtual IEnumerator TriggerButtonActionCo()
        {
            if (AutoActivationDelay > 0f) yield return new WaitForSeconds(AutoActivationDelay);
            TriggerButtonAction();
        }

        protected virtual void TriggerExit(GameObject collider)
        {
            if (!CheckConditions(collider)) return;
            if (_characterButtonActivation != null && _characterButtonActivation.ButtonActivatedZone == this)
            {
                _characterButtonActivation.InButtonActivatedZone = false;
                _characterButtonActivation.ButtonActivatedZone = null;
            }
            if (!AlwaysShowPrompt) HidePrompt();
            TriggerExitAction(collider);
        }

        protected virtual bool CheckConditions(GameObject collider)
        {
            if ((TargetLayerMask.value & (1 << collider.layer)) == 0) return false;
            Character character = collider.GetComponentInParent<Character>();
            if (ButtonActivatedRequirement != ButtonActivatedRequirements.None && character == null) return false;
            if (RequiresPlayerType && (character == null || character.CharacterType != Character.CharacterTypes.Player)) return false;
            if (RequiresButtonActivationAbility)
            {
                CharacterButtonActivation ability = character != null ? character.FindAbility<CharacterButtonActivation>() : null;
                if (ability == null || !ability.AbilityAuthorized) return false;
            }
            return true;
        }
    }

    public class Room : MonoBehaviour
    {
        public Collider2D RoomCollider;
        public Cinemachine.CinemachineVirtualCamera VirtualCamera;
        public bool CurrentRoom { get; protected set; }
        public bool RoomVisited { get; protected set; }
        public UnityEvent OnPlayerEntersRoomForTheFirstTime = new UnityEvent();
        public UnityEvent OnPlayerEntersRoom = new UnityEvent();
        public UnityEvent OnPlayerExitsRoom = new UnityEvent();

        public virtual Bounds RoomBounds
        {
            get
            {
                Collider2D c = RoomCollider != null ? RoomCollider : GetComponent<Collider2D>();
                return c != null ? c.bounds : new Bounds(transform.position, Vector3.zero);
            }
        }

        public virtual void PlayerEntersRoom()
        {
            CurrentRoom = true;
            if (RoomVisited) OnPlayerEntersRoom.Invoke();
            else { RoomVisited = true; OnPlayerEntersRoomForTheFirstTime.Invoke(); }
        }

        public virtual void PlayerExitsRoom()
        {
            CurrentRoom = false;
            OnPlayerExitsRoom.Invoke();
        }

        public static void RefreshActiveRoom(Vector3 position)
        {
            Room target = null;
            Room[] rooms = FindObjectsOfType<Room>();
            foreach (Room room in rooms)
            {
                Bounds b = room.RoomBounds;
                if (position.x >= b.min.x && position.x <= b.max.x && position.y >= b.min.y && position.y <= b.max.y) { target = room; break; }
            }
            foreach (Room room in rooms) if (room != target && room.CurrentRoom) room.PlayerExitsRoom();
            if (target != null && !target.CurrentRoom) target.PlayerEntersRoom();
        }
    }

    public class Teleporter : ButtonActivated
    {
        public bool OnlyAffectsPlayer = true;
        public Vector3 ExitOffset;
        public Teleporter Destination;
        public Room CurrentRoom;
        public Room TargetRoom;
        public bool TriggerFade;
        public int FaderID;
        public MMTweenType FadeTween;
        public bool FreezeCharacter = true;
        public float InitialDelay = 0.1f, FadeOutDuration = 0.2f, DelayBetweenFades = 0.3f, FadeInDuration = 0.2f, FinalDelay = 0.1f;

        protected static Teleporter _lastUsed;
        public bool isActive => _lastUsed == this;

        protected Character _player;
        protected List<Transform> _ignoreList = new List<Transform>();

        public virtual void AddToIgnoreList(Transform objectToIgnore) { if (!_ignoreList.Contains(objectToIgnore)) _ignoreList.Add(objectToIgnore); }

        protected override void TriggerEnter(GameObject collider)
        {
            if (_ignoreList.Contains(collider.transform)) return;
            Character character = collider.GetComponentInParent<Character>();
            if (character != null) _player = character;
            if (OnlyAffectsPlayer || !AutoActivation) base.TriggerEnter(collider);
            else Teleport(collider);
        }

        protected override void TriggerExit(GameObject collider)
        {
            _ignoreList.Remove(collider.transform);
            base.TriggerExit(collider);
        }

        public override void TriggerButtonAction()
        {
            if (!CheckNumberOfUses()) { PromptError(); return; }
            base.TriggerButtonAction();
            GameObject target = _collidingObject != null ? _collidingObject : (_player != null ? _player.gameObject : null);
            if (target != null) Teleport(target);
        }

        protected virtual void Teleport(GameObject collider)
        {
            if (Destination != null && collider != null) StartCoroutine(TeleportSequence(collider));
        }

        protected virtual IEnumerator TeleportSequence(GameObject collider)
        {
            SequenceStart(collider);
            yield return new WaitForSeconds(InitialDelay);
            if (TriggerFade) MMFadeInEvent.Trigger(FadeOutDuration, FadeTween, FaderID, true);
            yield return new WaitForSeconds(FadeOutDuration);
            TeleportCollider(collider);
            yield return new WaitForSeconds(DelayBetweenFades);
            if (TriggerFade) MMFadeOutEvent.Trigger(FadeInDuration, FadeTween, FaderID, true);
            yield return new WaitForSeconds(FadeInDuration + FinalDelay);
            SequenceEnd(collider);
        }

        protected virtual void SequenceStart(GameObject collider)
        {
            if (FreezeCharacter && _player != null) _player.Freeze();
        }

        protected virtual void TeleportCollider(GameObject collider)
        {
            Character character = collider.GetComponentInParent<Character>();
            Transform moved = character != null ? character.transform : collider.transform;
            moved.position = Destination.transform.position + Destination.ExitOffset;
            _ignoreList.Remove(collider.transform);
            Destination.AddToIgnoreList(collider.transform);
            Destination.AddToIgnoreList(moved);
            _lastUsed = Destination;
            if (CurrentRoom != null && CurrentRoom != TargetRoom) CurrentRoom.PlayerExitsRoom();
            if (TargetRoom != null && !TargetRoom.CurrentRoom) TargetRoom.PlayerEntersRoom();
        }

        protected virtual void SequenceEnd(GameObject collider)
        {
            if (FreezeCharacter && _player != null) _player.UnFreeze();
        }
    }

    [Serializable]
    public class DialogueElement
    {
        public string DialogueLine;
    }

    public class DialogueZone : ButtonActivated
    {
        public DialogueElement[] Dialogue = new DialogueElement[0];
        public bool CanMoveWhileTalking = true;
        public UnityEvent OnDialogueFinished = new UnityEvent();
        public string CurrentLine { get; protected set; }

        protected bool _playing;
        protected int _currentIndex;

        public override void TriggerButtonAction()
        {
            if (!CheckNumberOfUses()) { PromptError(); return; }
            base.TriggerButtonAction();
            StartDialogue();
        }

        public virtual void StartDialogue()
        {
            if (_playing) { PlayNextDialogue(); return; }
            _playing = true;
            _currentIndex = 0;
            if (!CanMoveWhileTalking && LevelManager.HasInstance) LevelManager.Instance.FreezeCharacters();
            PlayNextDialogue();
        }

        protected virtual void PlayNextDialogue()
        {
            if (Dialogue == null || _currentIndex >= Dialogue.Length)
            {
                _playing = false;
                CurrentLine = null;
                if (!CanMoveWhileTalking && LevelManager.HasInstance) LevelManager.Instance.UnFreezeCharacters();
                OnDialogueFinished.Invoke();
                return;
            }
            // This stub only stores each line in CurrentLine and shows nothing, whereas the
            // engine's dialogue zone displays each line in a dialogue box it spawns.
            CurrentLine = Dialogue[_currentIndex] != null ? Dialogue[_currentIndex].DialogueLine : null;
            _currentIndex++;
        }
    }

    public class FinishLevel : ButtonActivated
    {
        public string LevelName;

        public override void TriggerButtonAction()
        {
            if (!CheckNumberOfUses()) { PromptError(); return; }
            base.TriggerButtonAction();
            GoToNextLevel();
        }

        public virtual void GoToNextLevel()
        {
            if (LevelManager.HasInstance) LevelManager.Instance.GotoLevel(LevelName);
            else StartCoroutine(LevelTransitionPersistenceBridge.LoadLevel(LevelName, GetType().Name, this));
        }
    }

    public class GoToLevelEntryPoint : FinishLevel
    {
        public int PointOfEntryIndex;
        public Character.FacingDirections FacingDirection = Character.FacingDirections.East;

        public override void GoToNextLevel()
        {
            GameManager.StorePointsOfEntry(LevelName, PointOfEntryIndex, FacingDirection);
            base.GoToNextLevel();
        }
    }

    public class KeyOperatedZone : ButtonActivated
    {
        public bool RequiresKey = true;
        public string KeyID;
        public UnityEvent KeyAction = new UnityEvent();

        public override void TriggerButtonAction()
        {
            if (!CheckNumberOfUses()) { PromptError(); return; }
            if (_collidingObject == null) return;
            if (RequiresKey)
            {
                Character character = _collidingObject.GetComponentInParent<Character>();
                CharacterInventory inventory = character != null ? character.FindAbility<CharacterInventory>() : null;
                if (inventory == null || inventory.MainInventory == null || inventory.MainInventory.InventoryContains(KeyID).Count == 0) { PromptError(); return; }
                inventory.MainInventory.UseItem(KeyID);
            }
            TriggerKeyAction();
            ActivateZone();
        }

        protected virtual void TriggerKeyAction() { KeyAction.Invoke(); }
    }

    public class PickableItem : MonoBehaviour
    {
        public bool DisableObjectOnPick = true;
        public bool RequirePlayerType = true;
        public event Action OnItemPicked;
        public bool IsPicked { get; protected set; }

        protected GameObject _collidingObject;
        protected Character _character;

        public virtual void OnTriggerEnter2D(Collider2D collider)
        {
            _collidingObject = collider.gameObject;
            PickItem(collider.gameObject);
        }

        public virtual void PickItem(GameObject picker)
        {
            if (!enabled || !CheckIfPickable()) return;
            PickableItemEvent.Trigger(this, picker);
            Pick(picker);
            SetPicked();
            OnItemPicked?.Invoke();
        }

        protected virtual bool CheckIfPickable()
        {
            _character = _collidingObject != null ? _collidingObject.GetComponentInParent<Character>() : null;
            return _character != null && (!RequirePlayerType || _character.CharacterType == Character.CharacterTypes.Player);
        }

        protected virtual void Pick(GameObject picker) { }

        public virtual void SetPicked()
        {
            IsPicked = true;
            if (DisableObjectOnPick) gameObject.SetActive(false);
        }
    }
}
