/*
 * Runtime holder for investment save data: a list of investment entries, a total investment amount
 * and a market climate state. ToSaveData copies these into a plain InvestStorageSave, and
 * FromSaveData builds a fresh holder from one, so the two classes are converted back and forth
 * around saving and loading.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class InvestStorageSerializable
{
    private SerializableList<InvestDataSave> _investData;
    private int _totalInvestment;
    private MarketClimateState _marketClimate;
    public List<InvestDataSave> InvestData => _investData.GetList();
    public int TotalInvestment => _totalInvestment;
    public MarketClimateState MarketClimate => _marketClimate;

    public InvestStorageSerializable()
    {
        _investData = new SerializableList<InvestDataSave>();
    }

    //Restart all lists without changing reference
    public void RestartData()
    {
        // Recreates the list if it is missing so the clear below cannot hit null; the market
        // climate is left untouched by a restart.
        if (_investData == null)
        {
            _investData = new SerializableList<InvestDataSave>();
        }

        _investData.GetList().Clear();
        _totalInvestment = 0;
    }

    //Iterate from list and add individually
    public void AddToData(List<InvestDataSave> data)
    {
        foreach (var item in data)
        {
            _investData.AddToList(item);
        }
    }

    //Wrapper for add a single element
    public void AddSingleData(InvestDataSave data)
    {
        _investData.AddToList(data);
    }

    public void SetTotalInvestment(int totalInvest)
    {
        _totalInvestment = totalInvest;
    }

    public void SetMarketClimate(MarketClimateState marketClimate)
    {
        _marketClimate = marketClimate;
    }

    public InvestStorageSave ToSaveData()
    {
        // The entries are copied into a new List, so later adds or clears on this holder's list do
        // not change the returned save object.
        return new InvestStorageSave
        {
            investData = new List<InvestDataSave>(_investData.GetList()),
            totalInvestment = _totalInvestment,
            marketClimate = _marketClimate
        };
    }

    public static InvestStorageSerializable FromSaveData(InvestStorageSave save)
    {
        // Expects save and save.investData to be non-null; a null list makes the foreach in
        // AddToData throw.
        var runtime = new InvestStorageSerializable();
        runtime.SetTotalInvestment(save.totalInvestment);
        runtime.SetMarketClimate(save.marketClimate);
        runtime.AddToData(save.investData);
        return runtime;
    }
}

[System.Serializable]
public class InvestStorageSave
{
    public List<InvestDataSave> investData = new();
    public int totalInvestment;
    public MarketClimateState marketClimate;
}
