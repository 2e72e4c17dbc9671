/*
 * Forwards time, day-or-night, coin and money-feedback updates to a HUDView. The view is found on
 * demand, so a missing reference is looked up before each call.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HUDController : ControllerBase
{
    [SerializeField] private HUDView hudView;

    public override void OnEnable() {

        ResolveHudView();

        if (hudView == null) {
            return;
        }

        hudView.Initialize();
    }

    public override void OnDisable() {
    }

    public void UpdateTime(string newTime) {
        ResolveHudView();

        if (hudView == null) {
            return;
        }

        hudView.SetTime(newTime);
    }

    public void UpdateIconDayOrNight(TimeOfDay timeOfDay) {
        ResolveHudView();

        if (hudView == null) {
            return;
        }

        hudView.SetDayOrNight(timeOfDay);
    }

    /// <summary>
    /// isOrc routes the amount to the orc coin counter instead of the normal one.
    /// </summary>
    public void UpdateCoin(string amount, bool isOrc) {
        ResolveHudView();

        if (hudView == null) {
            return;
        }

        if(isOrc) {

            hudView.SetOrcCoins(amount);
        }
        else {
            hudView.SetCoins(amount);
        }
    }

    public void PlayMoneyFeedback(int amount, bool isOrc) {
        ResolveHudView();

        if (hudView != null) {
            hudView.PlayMoneyFeedback(amount, isOrc);
        }
    }

    /// <summary>
    /// Looks up the view among children, including inactive ones, only when no view is set. If none
    /// is found, every public method quietly does nothing.
    /// </summary>
    private void ResolveHudView() {
        if (hudView != null) {
            return;
        }

        hudView = GetComponentInChildren<HUDView>(true);
    }
}
