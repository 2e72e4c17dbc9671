/*
 * Contribution panel for an investment built on BankStoreUIController: the caller sets the
 * investment name, available money, global contributed amount and maximum, and toggles the frame
 * and the message. Typed amounts are parsed and clamped to the available money, and the message
 * view shows the contributed amount plus progress text and a fill bar computed from the global and
 * maximum values.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InvestmentUIView : BankStoreUIController
{
    [Header("ContributeFrame")]
    [SerializeField] protected Transform contributeFrame; 
    [SerializeField] protected Transform messageContributeFrame;
    [Header("InputFieldBox")]
    [SerializeField] protected TMP_InputField moneyContributeInputField;
    [Header("TextBox")]
    [SerializeField] protected TextMeshProUGUI titleText;
    [SerializeField] protected TextMeshProUGUI investmentContributeText;
    [SerializeField] protected TextMeshProUGUI progressContributeText;
    [Header("ProgressBar")]
    [SerializeField] protected Image investmentProgressBar;
    [Header("Button")]
    [SerializeField] protected BaseElementInteractable closeContributeMessageButton;
    [Header("Settings")]
    [SerializeField] protected string titleMessage;
    [SerializeField] protected string inputFieldPlaceHolderMessage;
    [SerializeField] protected string investmentContributeMessage;
    protected string _investmentName;
    protected int _moneyContributed;
    protected int _currentMoney;
    protected int _globalContributed;
    protected int _maxInvestmentContribute;

    public int MoneyContributed => _moneyContributed;

    protected override void Awake()
    {
        base.Awake();
        SetActiveContributeFrame(false);
        SetActiveContributeMessage(false);
        SetActiveCloseContributeFrameButton(false);
        // Every edit of the field is routed through MoneyContributeChanged for parsing and
        // clamping.
        moneyContributeInputField.onValueChanged.AddListener(MoneyContributeChanged);
        SetTitleText();
    }

    public virtual void SetActiveContributeFrame(bool isActive)
    {
        if(contributeFrame!= null)
        {
            // Values are reset whether opening or closing, so SetCurrentMoney and the other
            // setters must be called after opening; otherwise the clamp limit is 0 and any typed
            // amount becomes 0.
            RestartValues();
            moneyContributeInputField.text = null;
            moneyContributeInputField.ActivateInputField();
            contributeFrame.gameObject.SetActive(isActive);
        }
    }

    public virtual void SetInvestmentName(string name)
    {
        _investmentName = name;
    }
    public virtual void SetCurrentMoney(int currentMoney)
    {
        _currentMoney = currentMoney;
    }
    public virtual void SetMoneyContributed(int moneyContributed)
    {
        _moneyContributed = moneyContributed;
    }
    public virtual void SetGloblalContributed(int globalContributed)
    {
        _globalContributed = globalContributed;
    }
    public virtual void SetMaxInvestmentContribute(int maxInvestmentContribute)
    {
        _maxInvestmentContribute = maxInvestmentContribute;
    }
    public virtual void SetActiveContributeMessage(bool isActive)
    {
        if(messageContributeFrame != null)
        {
            messageContributeFrame.gameObject.SetActive(isActive);
        }
        if (investmentContributeText != null)
        {
            // The amount and investment name are read from the fields at call time, so they must
            // be set before the message is activated.
            string formattedValue = $"{investmentContributeMessage} {_moneyContributed} \n {_investmentName}";
            investmentContributeText.gameObject.SetActive(isActive);
            investmentContributeText.text = formattedValue;
        }
        // Progress text and bar are refreshed on every call, whether the message is being shown or
        // hidden.
        SetProgressText();
        SetProgressBar();
    }
    public virtual void SetActiveCloseContributeFrameButton(bool isActive)
    {
        closeContributeMessageButton.SetActive(isActive);
    }

    protected virtual void RestartValues()
    {
        SetCurrentMoney(0);
        SetMoneyContributed(0);
        SetGloblalContributed(0);
        SetMaxInvestmentContribute(0);
        SetInvestmentName(null);
    }

    protected virtual void MoneyContributeChanged(string value)
    {
        int result = 0;
        // Empty or non-numeric input leaves the previous amount unchanged and the field text as
        // typed.
        if (!string.IsNullOrEmpty(value) && int.TryParse(value, out result))
        {
            _moneyContributed = result;

            // Example: with 500 available, typing 800 stores 500 and rewrites the field to show
            // 500; a negative value becomes 0.
            _moneyContributed = Mathf.Clamp(_moneyContributed, 0, _currentMoney);

            moneyContributeInputField.text = _moneyContributed.ToString();
        }
    }

    protected virtual void SetTitleText()
    {
        // Also sets the placeholder text; the field's placeholder graphic must be a
        // TextMeshProUGUI or the cast throws.
        titleText.text = titleMessage;
        ((TextMeshProUGUI)moneyContributeInputField.placeholder).text = inputFieldPlaceHolderMessage;
    }

    protected virtual void SetProgressText()
    {
        // Shown as raw integers, for example 250/1000.
        progressContributeText.text = $"{_globalContributed}/{_maxInvestmentContribute}";
    }

    protected virtual void SetProgressBar()
    {
        float globalContributedFloat = _globalContributed;
        float maxInvestmentFloat = _maxInvestmentContribute;
        // Example: 250 of 1000 gives a fill of 0.25; a maximum of 0 gives an empty bar instead of
        // dividing by zero.
        float fillAmount = maxInvestmentFloat != 0 ? globalContributedFloat / maxInvestmentFloat : 0f;
        investmentProgressBar.fillAmount = fillAmount;
    }
}
