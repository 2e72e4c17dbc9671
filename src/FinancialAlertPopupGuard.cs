/// <summary>
/// Returns true to suppress financial popups while the registry flag is set, dialogue is
/// presenting, or any boss is engaged.
/// </summary>
internal static class FinancialAlertPopupGuard
{
    public static bool ShouldSuppressPopup()
    {
        return FinancialPopupSuppressionRegistry.ShouldSuppressPopup ||
               (ConversationRuntimeGuard.HasInstance && ConversationRuntimeGuard.Instance.IsDialoguePresentationActive) ||
               BossBattleActivity.IsAnyBossEngaged();
    }
}
