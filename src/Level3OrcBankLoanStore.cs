using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Level 3 loan terms for one Orc bank branch.
/// </summary>
[Serializable]
public class Level3OrcBankTerms
{
    public Level3OrcBankId bankId;
    public string displayName = "Banco Orc";
    public Sprite logo;

    /// <summary>
    /// If true the outstanding balance is re-indexed with Level 3 inflation
    /// every collection day.
    /// </summary>
    [Tooltip("If true the outstanding balance is re-indexed with Level 3 inflation every collection day.")]
    public bool variableRate;

    /// <summary>Nominal interest applied once over the principal.</summary>
    [Tooltip("Nominal interest applied once over the principal.")]
    public int interestPercent = 20;

    /// <summary>
    /// Variable indexing only starts after this Level 3 economy day.
    /// </summary>
    [Tooltip("Variable indexing only starts after this Level 3 economy day.")]
    public int variableRateStartsAfterEconomyDay = 1;

    /// <summary>Absolute cap for the principal, in Orc.</summary>
    [Tooltip("Absolute cap for the principal, in Orc.")]
    public int maxLoanAmountOrc = 125000;

    /// <summary>
    /// Maximum loan-to-value percent. Orc banks allow extreme leverage
    /// (300-600%).
    /// </summary>
    [Tooltip("Maximum loan-to-value percent. Orc banks allow extreme leverage (300-600%).")]
    public int maxLoanToValuePercent = 300;

    public int installments = 4;
    public int lateFeePercentOfInstallment = 25;
}

/// <summary>
/// Active Level 3 loan for one bank, including the last indexed inflation
/// milestone.
/// </summary>
[Serializable]
public class Level3OrcBankLoan
{
    public string bankId;
    /// <summary>
    /// Stored as an int for serialization; read it through the CollateralType property.
    /// </summary>
    public int collateralType;
    public string collateralId;
    public int principalOrc;
    public int remainingBalance;
    public bool balanceIsCommon;
    public int installmentAmount;
    public int installmentsRemaining;
    public int missedPayments;
    public bool isVariableRate;
    public bool collateralLiquidated;

    /// <summary>
    /// Typed access to <see cref="collateralType"/>.
    /// </summary>
    public BankCollateralType CollateralType =>
        (BankCollateralType)collateralType;

    // Last indexed economy day. Seeded to -1 so the first application always
    // indexes.
    public int lastCollectionEconomyDay = -1;
    /// <summary>
    /// Starts at 1 so the first indexing compares against an unindexed balance.
    /// </summary>
    public float lastIndexedInflationMultiplier = 1f;
}

[Serializable]
public class Level3OrcBankLoanStorageSave
{
    public List<Level3OrcBankLoan> loans = new List<Level3OrcBankLoan>();
    /// <summary>
    /// Defaults to 1 so a save without a recorded rate treats Orc and common currency as equal.
    /// </summary>
    public float lastKnownOrcPerCommonRate = 1f;
}
