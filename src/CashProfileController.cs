/*
 * Keeps a health number in a cash profile view in step with the player's Health and plays a
 * restore effect when a health item heals the player. Health change events update the text and
 * record the frame in which health rose. An ItemUsed inventory event for a health item in that
 * same frame then triggers the feedback. The progress bar's stop events also refresh the text, and
 * if no player Health can be found, the bar's own progress is shown instead.
 */
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

using MoreMountains.InventoryEngine;

public class CashProfileController : ControllerBase, MMEventListener<HealthChangeEvent>, MMEventListener<MMInventoryEvent>
{
  [SerializeField] private CashProfileView cashProfileView;
  [SerializeField] private MMProgressBar progressBar;
  [SerializeField] private bool displayMaximumHealth;

  private CanvasGroup _inventoryCanvasGroup;
  private Health _trackedPlayerHealth;
  private float _lastKnownCurrentHealth;
  /// <summary>
  /// Frame number of the last observed health increase; -1 means none is pending.
  /// </summary>
  private int _lastHealthIncreaseFrame = -1;

  /// <summary>
  /// Subscribes first and then refreshes immediately, so the view is correct as soon as it is
  /// enabled.
  /// </summary>
  public override void OnEnable() {
    _inventoryCanvasGroup = GetComponent<CanvasGroup>();
    if (progressBar != null)
    {
      progressBar.OnBarMovementDecreasingStop.AddListener(UpdateHealth);
      progressBar.OnBarMovementIncreasingStop.AddListener(UpdateHealth);
    }
    this.MMEventStartListening<HealthChangeEvent>();
    this.MMEventStartListening<MMInventoryEvent>();
    UpdateHealth();
  }

  /// <summary>
  /// Clearing the tracked Health stops the first event after re-enabling from counting as an
  /// increase.
  /// </summary>
  public override void OnDisable() {
    if (progressBar != null)
    {
      progressBar.OnBarMovementDecreasingStop.RemoveListener(UpdateHealth);
      progressBar.OnBarMovementIncreasingStop.RemoveListener(UpdateHealth);
    }
    this.MMEventStopListening<HealthChangeEvent>();
    this.MMEventStopListening<MMInventoryEvent>();
    _trackedPlayerHealth = null;
    _lastHealthIncreaseFrame = -1;
  }

  public void OnMMEvent(HealthChangeEvent healthChangeEvent)
  {
     Health playerHealth = ResolvePlayerHealth();
     if (playerHealth == null || healthChangeEvent.AffectedHealth != playerHealth)
      {
          return;
      }

      // An increase counts only when the same Health was already tracked; Epsilon ignores float
      // noise. For example, with a last value of 40 and a current value of 60, the frame is
      // recorded.
      if (_trackedPlayerHealth == playerHealth && playerHealth.CurrentHealth > _lastKnownCurrentHealth + Mathf.Epsilon)
      {
          _lastHealthIncreaseFrame = Time.frameCount;
      }

      _trackedPlayerHealth = playerHealth;
      _lastKnownCurrentHealth = playerHealth.CurrentHealth;
      UpdateHealth(playerHealth);
  }

   public void OnMMEvent(MMInventoryEvent inventoryEvent)
  {
      if (inventoryEvent.InventoryEventType != MMInventoryEventType.ItemUsed || inventoryEvent.PlayerID != ResolvePlayerID())
      {
          return;
      }

      if (inventoryEvent.EventItem is InventoryEngineHealth healthItem && healthItem.HealthBonus > 0f)
      {
          // The heal and the item use must land in the same frame. Resetting to -1 consumes the
          // pending increase, so the feedback plays once per heal.
          if (_lastHealthIncreaseFrame == Time.frameCount && IsInventoryProfileVisible())
          {
              _lastHealthIncreaseFrame = -1;

              if (cashProfileView != null)
              {
                  cashProfileView.PlayHealthRestoreFeedback();
              }
          }
      }
  }

  private void UpdateHealth()
  {
      Health playerHealth = ResolvePlayerHealth();
      if (playerHealth != null)
      {
          _trackedPlayerHealth = playerHealth;
          _lastKnownCurrentHealth = playerHealth.CurrentHealth;
          UpdateHealth(playerHealth);
          return;
      }

      // Fallback that shows the bar's normalized progress as a percentage: 0.75 is shown as 75.
      if (progressBar != null)
      {
          float currentBarValue = progressBar.BarProgress * 100;
          SetLifeText(currentBarValue);
      }
  }

  private void UpdateHealth(Health playerHealth)
  {
      float value = displayMaximumHealth ? playerHealth.MaximumHealth : playerHealth.CurrentHealth;
      SetLifeText(value);
  }


  private void SetLifeText(float life)
  {
      if (cashProfileView != null)
      {
          // The value is rounded for display, so 74.6 is shown as 75.
          cashProfileView.SetHealt(Mathf.RoundToInt(life));
      }
  }

  /// <summary>
  /// Returns the Health of the first non-null player whose PlayerID matches the bar's PlayerID; if
  /// the bar has no ID, the first such player is used. MasterHealth is preferred, so comparisons in
  /// OnMMEvent use the same object that events report.
  /// </summary>
  private Health ResolvePlayerHealth()
  {
      if (LevelManager.Instance == null || LevelManager.Instance.Players == null)
        {
            return null;
        }

        foreach (Character player in LevelManager.Instance.Players)
        {
            if (player == null)
            {
                continue;
            }

            if (progressBar != null
                && !string.IsNullOrEmpty(progressBar.PlayerID)
                && player.PlayerID != progressBar.PlayerID)
            {
                continue;
            }

            var playerHealth = player.CharacterHealth != null ? player.CharacterHealth : player.GetComponentInChildren<Health>();
            if (playerHealth == null)
            {
                continue;
            }

            return playerHealth.MasterHealth != null ? playerHealth.MasterHealth : playerHealth;
        }

        return null;
  }

  private string ResolvePlayerID()
  {
      // Falls back to "Player1" when the bar gives no PlayerID.
      return progressBar != null && !string.IsNullOrEmpty(progressBar.PlayerID) ? progressBar.PlayerID : "Player1";
  }

  /// <summary>
  /// An inventory CanvasGroup faded to 0.01 alpha or less counts as hidden; with no CanvasGroup,
  /// only the view checks apply.
  /// </summary>
  private bool IsInventoryProfileVisible()
  {
      return isActiveAndEnabled
          && cashProfileView != null
          && cashProfileView.IsHealthGraphicVisible
          && (_inventoryCanvasGroup == null || _inventoryCanvasGroup.alpha > 0.01f);
  }
}
