/*
 * Picker contract: open it with an int[] confirm callback and a cancel callback, or close it.
 */
using System;

public interface ILotteryTicketPicker
{
    bool IsOpen { get; }

    void OpenPicker(LotteryPickContext context, Action<int[]> onConfirm, Action onCancel);

    void ClosePicker();
}
