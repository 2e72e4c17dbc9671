using TMPro;
using UnityEngine;

/// <summary>
/// The investment summary texts that InvestController fills in: daily and total performance, debt,
/// net result and the loan rate line. Texts left unassigned are skipped.
/// </summary>
public class InvestUIController : MonoBehaviour
{
    [Header("Texts")]
    [SerializeField] private TextMeshProUGUI dailyPerformanceText;
    [SerializeField] private TextMeshProUGUI totalEarningsText;
    [SerializeField] private TextMeshProUGUI dailyDebtText;
    [SerializeField] private TextMeshProUGUI totalDebtText;
    [SerializeField] private TextMeshProUGUI totalNetPerformanceText;
    [SerializeField] private TextMeshProUGUI loanRateText;

    public void ShowDialyPerformance(string value) { SetText(dailyPerformanceText, value); }
    public void ShowTotalEarnings(string value) { SetText(totalEarningsText, value); }
    public void ShowDailyDebt(string value) { SetText(dailyDebtText, value); }
    public void ShowTotalDebt(string value) { SetText(totalDebtText, value); }
    public void ShowTotalNetPerformance(string value) { SetText(totalNetPerformanceText, value); }
    public void ShowLoanRate(string value) { SetText(loanRateText, value); }

    private static void SetText(TextMeshProUGUI text, string value)
    {
        if (text != null)
        {
            text.text = value ?? string.Empty;
        }
    }
}
