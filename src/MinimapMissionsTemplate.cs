/*
 * A single mission row in the minimap's mission list that can expand to show a bulleted
 * description. Setters store the quest name, state, icons and description text, and setting the
 * description also derives the expanded height from its character count. OpenDescription toggles
 * the panel and switches the preferred heights of the row and of the panel between that height and
 * the row's original minimum height. Hovering raises UIEvents taken from two action assets.
 */
using System.Text;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;

public class MinimapMissionsTemplate : BaseElementInteractable
{
   public Action OnMissionOpen;
   
   [SerializeField] protected ButtonInteractableActionSO hoverOutAction;
   [SerializeField] protected MinimapMissionTemplateSettingsSO settings;

   [Header("Dependencies")]
   [SerializeField] protected GameObject descriptionPanel;
   [SerializeField] protected TMP_Text missionText;
   [SerializeField] protected TMP_Text missionDescriptionText;
   [SerializeField] protected Image missionIcon;
   [SerializeField] protected Image backgroundMissionIcon;
   
   protected LayoutElement _layOutElement;
   protected LayoutElement _descriptionLayOutElement;
   protected string _questReference;
   protected QuestState _questState;
   protected string _currentMissionDescription;

   protected float _descriptionLength;
   protected float _minHeight;
   
   protected bool isOpenDescription = false;
   
   public string QuestReference => _questReference;
   
   /// <summary>
   /// Every enable starts the row collapsed and resets it to its minimum height.
   /// </summary>
   private void OnEnable()
   {
      isOpenDescription = false;
      descriptionPanel.SetActive(false);
      ConfigureLayoutElement();
   }

   /// <summary>
   /// A second call collapses the row. Opening needs a non-empty description and fires
   /// OnMissionOpen before the panel is shown.
   /// </summary>
   public void OpenDescription()
   {
      if (isOpenDescription)
      {
         descriptionPanel.SetActive(false);
         isOpenDescription = false;
         SetMissionDescriptionHeight();
         return;
      }
      
      if (!isOpenDescription && !string.IsNullOrEmpty(_currentMissionDescription))
      {
         OnMissionOpen?.Invoke();
         descriptionPanel.SetActive(true);
         isOpenDescription = true;
         SetMissionDescriptionHeight();
      }
   }
   
   public virtual void SetQuestReference(string quest)
   {
      _questReference = quest;
   }
   
   public virtual void SetMissionText(string mission)
   {
      missionText.text = mission;
   }

   public virtual void SetQuestState(QuestState state)
   {
      _questState = state;
   }
   
   public virtual void SetMissionDescriptionText(string mission)
   {
      // Empty or unchanged text is ignored, so the height and the formatted text are recomputed
      // only when the description changes.
      if (string.IsNullOrEmpty(mission) || _currentMissionDescription == mission)
      {
         return;
      }

      _currentMissionDescription = mission;
      // For example, 40 characters with a heightScaler of 2.5 give an expanded height of 100.
      _descriptionLength = _currentMissionDescription.Length * settings.heightScaler;
      missionDescriptionText.text = FormatText(_currentMissionDescription); 
   }

   public virtual void SetMissionImage(Sprite icon)
   {
      missionIcon.sprite = icon;
   }

   public virtual void SetBackgroundMissionImage(Sprite icon)
   {
      backgroundMissionIcon.sprite = icon;
   }

   protected virtual void ConfigureLayoutElement()
   {
      GetLayoutElement();

      if (_layOutElement == null)
      {
         return;
      }

      // The row's own LayoutElement minHeight serves as the collapsed height.
      _minHeight = _layOutElement.minHeight;
      _layOutElement.preferredHeight = _minHeight;
   }

   protected virtual void SetMissionDescriptionHeight()
   {
      GetLayoutElement();

      if (_layOutElement == null)
      {
         return;
      }

      _layOutElement.preferredHeight = isOpenDescription ? _descriptionLength : _minHeight;

      if (_descriptionLayOutElement == null)
      {
         return;
      }
      
      // The description panel gets the same height as the row, and is left unchanged when it has
      // no LayoutElement.
      _descriptionLayOutElement.preferredHeight = isOpenDescription ? _descriptionLength : _minHeight;
   }

   /// <summary>
   /// Caches both LayoutElements; a missing component stays null and is looked up again on the next
   /// call.
   /// </summary>
   protected virtual void GetLayoutElement()
   {
      if (_layOutElement == null)
      {
         _layOutElement = GetComponent<LayoutElement>();
      }

      if (_descriptionLayOutElement == null)
      {
         _descriptionLayOutElement = descriptionPanel.GetComponent<LayoutElement>();
      }
   }
   
   protected override void ButtonHoverEnteredMethod()
   {
      UIEvent.Trigger(buttonAction.buttonAction, this);
   }

   protected override void ButtonHoverExitedMethod()
   {
      UIEvent.Trigger(hoverOutAction.buttonAction, this);
   }

   /// <summary>
   /// Each non-empty line becomes one bullet followed by a blank line, so A, two line breaks, then
   /// B yields two bullets, each ending in two newlines.
   /// </summary>
   protected string FormatText(string text)
   {
      StringBuilder formatter = new StringBuilder();
      var parts = text.Split('\n').Where(line => line != string.Empty);
      foreach (string s in parts)
      {
         formatter.Append($"{BulletWrapper(s)}\n\n");
      }
      return formatter.ToString();
   }

   protected string BulletWrapper(string value)
   {
      // Prefixes the line with a TextMeshPro sprite tag that takes the sprite named 0 from this
      // text's own sprite asset.
      return $"<sprite=\"{missionDescriptionText.spriteAsset.name}\" name=\"0\"> {value}";
   }
}
