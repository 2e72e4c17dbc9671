/*
 * Eight bank transaction categories, from Mortgage to Debt; Mortgage is value 0.
 */
using GallaTix.GarsaTo.Entities;
using UnityEngine;

public enum TransactionBankTypes { Mortgage, Sell, Contribute, Scam, Investment, Loan, Performance, Debt }
