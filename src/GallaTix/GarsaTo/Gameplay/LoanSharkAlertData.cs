/*
 * Plain data holder: a sprite, a message, an integer debt with its label, and a show-debt flag
 * that defaults to true.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public class LoanSharkAlertData
    {
        public Sprite Portrait;
        public string Message;
        public int Debt;
        public string DebtLabel;
        public bool ShowDebt = true;
    }
}
