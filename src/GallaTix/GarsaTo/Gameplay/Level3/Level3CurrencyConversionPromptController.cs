/*
 * Offers to convert the player's common money into Orc through the shared decision panel. This
 * happens only in a Level 3 scene and only while the active earning currency is Orc.
 * PromptAfterInvestmentIncome and PromptForCurrentWallet open the panel after checking the scene,
 * the currency context, a positive wallet and a convertible maximum. The exchange rate is computed
 * once when the panel opens and is kept, so ConfirmConversion converts at the rate that was shown.
 * _promptOpen blocks a second prompt until the panel declines, completes or fails a confirmation.
 */
using System;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Gameplay.Level3
{
    public class Level3CurrencyConversionPromptController : MonoBehaviour
    {
        /// <summary>
        /// Name passed to GameObject.Find, the last fallback in ResolveDecisionPanel.
        /// </summary>
        private const string DecisionPanelObjectName = "DecisionPanel-NPC";

        [Header("Scene Guard")]
        [SerializeField] private bool restrictToLevel3Scene = true;
        [SerializeField] private string level3SceneNameToken = "Level3";

        [Header("Exchange Rate")]
        [SerializeField] private InflationProfileSO inflationProfile;
        [SerializeField] private bool applyInflation = true;

        [Header("Prompt")]
        [SerializeField] private NPCOfferDecisionPanel decisionPanel;
        [SerializeField] private string title = "Convertir dinero?";
        [SerializeField] private string conversionLineFormat = "{0} oro comun = {1} Orc";
        [SerializeField] private string successMessage = "Convertiste tu dinero a Orc.";
        [SerializeField] private string successItemName = "Orc";
        [SerializeField] private string invalidAmountMessage = "Selecciona una cantidad de dinero para convertir.";
        /// <summary>
        /// Amount increment handed to the panel; Min(1) keeps it positive.
        /// </summary>
        [SerializeField, Min(1)] private int conversionStep = 100;
        [SerializeField, Min(0f)] private float successCompleteDelay = 0.75f;

        /// <summary>
        /// Day used for the inflation lookup; it stays 0 until SetCurrentDay is called.
        /// </summary>
        private int _currentDay;
        private bool _promptOpen;
        private float _promptExchangeRate = 1f;

        public static Level3CurrencyConversionPromptController Instance { get; private set; }

        private void Awake()
        {
            // Singleton guard: a second instance destroys its whole GameObject, not just this
            // component.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public void SetCurrentDay(int currentDay)
        {
            _currentDay = currentDay;
        }

        public void PromptAfterInvestmentIncome(int commonIncome)
        {
            // Zero or negative income never prompts, even if the wallet already holds money.
            if (commonIncome <= 0)
            {
                return;
            }

            PromptForCurrentWallet();
        }

        public void PromptForCurrentWallet()
        {
            // An already open prompt wins over every other check, so a second call cannot replace
            // the pending callbacks.
            if (_promptOpen || !CanPrompt())
            {
                return;
            }

            var moneyHandler = MoneyHandler.instance;
            if (moneyHandler == null || moneyHandler.CoinsQuantity <= 0)
            {
                return;
            }

            var panel = ResolveDecisionPanel();
            if (panel == null)
            {
                return;
            }

            var exchangeRate = GetExchangeRate();
            // Largest common amount the wallet can convert at this rate; zero means there is
            // nothing to offer, so no panel opens.
            var maximum = moneyHandler.GetMaximumCommonToOrc(exchangeRate);
            if (maximum <= 0)
            {
                return;
            }

            _promptOpen = true;
            // Stored so the confirm callback converts at the displayed rate even if the day
            // changes while the panel is open.
            _promptExchangeRate = exchangeRate;
            // DeclineConversion, CompletePrompt and a false result from ConfirmConversion are the
            // only paths that clear _promptOpen.
            panel.ShowOrcMoneyConversion(
                title,
                maximum,
                exchangeRate,
                conversionStep,
                0,
                ConfirmConversion,
                DeclineConversion,
                successMessage,
                successItemName,
                successCompleteDelay,
                CompletePrompt,
                GetFailureMessage);
        }

        /// <summary>
        /// A successful conversion returns true but leaves _promptOpen set; CompletePrompt clears
        /// it after the panel's success step.
        /// </summary>
        private bool ConfirmConversion(int commonAmount)
        {
            var moneyHandler = MoneyHandler.instance;
            if (moneyHandler == null || commonAmount <= 0)
            {
                _promptOpen = false;
                return false;
            }

            var converted = moneyHandler.ConvertCommonToOrc(commonAmount, _promptExchangeRate, ItemSourceType.Currency);
            if (converted <= 0)
            {
                _promptOpen = false;
                return false;
            }

            return true;
        }

        private string GetFailureMessage()
        {
            return invalidAmountMessage;
        }

        private void DeclineConversion()
        {
            _promptOpen = false;
        }

        private void CompletePrompt()
        {
            _promptOpen = false;
        }

        private float GetExchangeRate()
        {
            // With no rate available, it falls back to 1, meaning one Orc per common unit.
            return Level3InflationController.TryGetExchangeRate(
                MoneyType.Orc,
                applyInflation,
                inflationProfile,
                _currentDay,
                out var rate)
                ? rate
                : 1f;
        }

        private bool CanPrompt()
        {
            return IsLevel3Scene()
                && EarningCurrencyState.HasActiveLevelContext
                && EarningCurrencyState.Current == MoneyType.Orc;
        }

        private bool IsLevel3Scene()
        {
            if (!restrictToLevel3Scene)
            {
                return true;
            }

            var sceneName = SceneManager.GetActiveScene().name;
            // Case-sensitive substring match, so the token "Level3" also accepts a scene named
            // "Level3_Market". An empty token matches nothing.
            return !string.IsNullOrEmpty(sceneName)
                && !string.IsNullOrEmpty(level3SceneNameToken)
                && sceneName.Contains(level3SceneNameToken);
        }

        /// <summary>
        /// Lookup order is the serialized field, then the panel singleton, then the named
        /// GameObject. Whatever is found is cached in the field, and the result can still be null.
        /// </summary>
        private NPCOfferDecisionPanel ResolveDecisionPanel()
        {
            if (decisionPanel != null)
            {
                return decisionPanel;
            }

            if (NPCOfferDecisionPanel.Instance != null)
            {
                decisionPanel = NPCOfferDecisionPanel.Instance;
                return decisionPanel;
            }

            var panelObject = GameObject.Find(DecisionPanelObjectName);
            if (panelObject != null && panelObject.TryGetComponent(out NPCOfferDecisionPanel panel))
            {
                decisionPanel = panel;
            }

            return decisionPanel;
        }
    }
}
