/*
 * When a collider tagged Player enters this trigger, or when the context menu command is run, this
 * optionally credits money through MoneyHandler and then asks InvestController to start the
 * investment flow with the configured NPC name. A collider also counts if its rigidbody or any
 * transform above it is tagged Player. Awake fills in missing references by searching the scene
 * and forces the collider into trigger mode. The _hasTriggered flag blocks repeats while
 * triggerOnlyOnce is set.
 */
using GallaTix.GarsaTo.Handlers;
using UnityEngine;

/// <summary>
/// Testing helper that grants money and starts the investment flow
/// with an NPC when the player enters the trigger.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class InitialInvestmentTestTrigger : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] private InvestController investController;
    [SerializeField] private MoneyHandler moneyHandler;

    [Header("Test Setup")]
    [SerializeField] private string investmentNpcName = "Bobby";
    [SerializeField] private int moneyToGrantBeforeInvest = 40;
    /// <summary>
    /// When false, only the context menu command can start the test.
    /// </summary>
    [SerializeField] private bool triggerOnEnter = true;
    [SerializeField] private bool triggerOnlyOnce = true;

    /// <summary>
    /// This is set only after UserInvestMoneyCharacter is called, so a run that stops on a missing
    /// InvestController leaves it false and a later entry can try again.
    /// </summary>
    private bool _hasTriggered;

    private void Awake()
    {
        if (investController == null)
        {
            // If no instance is found, the field stays null and TriggerInvestmentTest logs a
            // warning instead of starting.
            investController = FindObjectOfType<InvestController>();
        }

        if (moneyHandler == null)
        {
            moneyHandler = FindObjectOfType<MoneyHandler>();
        }

        Collider2D triggerCollider = GetComponent<Collider2D>();
        if (triggerCollider != null)
        {
            // OnTriggerEnter2D fires only for trigger colliders, so this is set in code regardless
            // of the inspector setting.
            triggerCollider.isTrigger = true;
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!triggerOnEnter || !CanTrigger(other))
        {
            return;
        }

        TriggerInvestmentTest();
    }

    [ContextMenu("Trigger Investment Test")]
    public void TriggerInvestmentTest()
    {
        // This check is repeated because the context menu path calls this method directly and
        // never goes through CanTrigger.
        if (_hasTriggered && triggerOnlyOnce)
        {
            return;
        }

        if (investController == null)
        {
            Debug.LogWarning($"[InitialInvestmentTestTrigger] Missing InvestController reference on '{name}'.", this);
            return;
        }

        // A missing MoneyHandler or an amount of zero or less skips the grant, but the investment
        // still starts.
        if (moneyHandler != null && moneyToGrantBeforeInvest > 0)
        {
            moneyHandler.AddMoney(moneyToGrantBeforeInvest, MoreMountains.InventoryEngine.ItemSourceType.CharacterGeneration);
        }

        investController.UserInvestMoneyCharacter(investmentNpcName);
        _hasTriggered = true;
    }

    private bool CanTrigger(Collider2D other)
    {
        if (_hasTriggered && triggerOnlyOnce)
        {
            return false;
        }

        if (other == null)
        {
            return false;
        }

        if (other.CompareTag("Player"))
        {
            return true;
        }

        if (other.attachedRigidbody != null && other.attachedRigidbody.CompareTag("Player"))
        {
            return true;
        }

        // The walk starts at the collider's own transform and goes up through each parent, so a
        // child hitbox under a Player-tagged root matches.
        Transform current = other.transform;
        while (current != null)
        {
            if (current.CompareTag("Player"))
            {
                return true;
            }

            current = current.parent;
        }

        return false;
    }
}
