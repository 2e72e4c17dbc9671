using System;
using System.Collections.Generic;

/// <summary>Stato salvabile di un immobile; il task in corso è fuori dalla lista completati.</summary>
[Serializable]
public class FarmTaskInProgress
{
    /// <summary>ID permanente del FarmTaskSO in corso.</summary>
    public string taskId;
    /// <summary>Giorni di completamento rimanenti nel periodo corrente.</summary>
    public int daysRemaining;
    /// <summary>Somma Common versata nei giorni precedenti del task.</summary>
    public int paidAmount;
    /// <summary>Valuta della somma versata quando il task era finanziato.</summary>
    public MoneyType paidCurrency;
    /// <summary>Distingue il lavoro pagato giorno per giorno dal finanziamento.</summary>
    public bool financed;
}

/// <summary>Mirror UI/risparmi di un debito di task; OconomyService.Debt resta la fonte del denaro.</summary>
[Serializable]
public class FarmTaskDebtSave
{
    public string taskId;
    public int principal;
    /// <summary>
    /// This is only a mirror. Changing these fields does not change what is owed.
    /// </summary>
    public int remainingBalance;
    public int dailyInstallment;
    public int installmentsRemaining;
    public int missedPayments;
    public int daysActive;
}

/// <summary>Dati di stato di proprietà che devono essere persistiti (da salvare su disco).</summary>
[Serializable]
public class FarmDataSave
{
    public bool isOwned;

    public List<string> completedTaskIds = new List<string>();
    public List<FarmTaskInProgress> inProgressTasks = new List<FarmTaskInProgress>();
    public List<FarmTaskDebtSave> activeTaskDebts = new List<FarmTaskDebtSave>();
    /// <summary>
    /// -1 means no day has been recorded yet. The same convention holds for the other day fields
    /// below.
    /// </summary>
    public int lastYieldDay = -1;
    public int currentDailyYield;
    public int unpaidMaintenanceDebt;
    public int lockedLevel3EconomyDay = -1;
    /// <summary>
    /// Paired with lockedLevel3EconomyDay; this field holds the rate fixed on that day.
    /// </summary>
    public float lockedOrcPerCommonRate;

    public PropertyProductionMode productionMode;
    public int lastProductionRevenue;
    public int lastProductionDay = -1;
    public List<PropertyProductionRecipeSave> productionRecipes = new List<PropertyProductionRecipeSave>();
    public string selectedProductionRecipeId;
    public List<PropertySupplyContractSave> activeSupplyContracts = new List<PropertySupplyContractSave>();
    public List<SupplyChainStock> productionIngredients = new List<SupplyChainStock>();
    public List<PropertyCustomerOrderSave> customerOrders = new List<PropertyCustomerOrderSave>();

    public string productionGoalPropertyId;
    public string productionGoalTaskId;
    public List<string> enabledIngredientRoutes = new List<string>();
    public int lastSupplyTransferDay = -1;
}
