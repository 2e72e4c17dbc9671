/*
 * Serializable pair of a forged receipt and its health level.
 */
using System;

[Serializable]
public class HealthForgedData
{
    public BlacksmithReceipts itemForged;
    public int healthLevel;
}
