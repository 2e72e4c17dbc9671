/*
 * Tracks a value that counts down while a drop is active and reports each phase through
 * DropValuEvent. StartDropValue arms it with a value, repeated DroppingValue calls subtract from
 * it, and StopDropValue disarms it.
 */
using System;

[Serializable]
public class DropVariableHandler
{
    protected float _valueToDrop;
    protected bool  _dropValueStarted;

    public DropVariableHandler(float initialValue)
    {
        _valueToDrop    = initialValue;
        _dropValueStarted = false;
    }

    public void StartDropValue(float value)
    {
        // A second start while active is ignored, so the armed value is not replaced.
        if (_dropValueStarted) return;

        _dropValueStarted = true;
        _valueToDrop = value;

        StartDropMethod();
    }

    public void DroppingValue(float valueDropping)
    {
        if (!_dropValueStarted) return;

        // Subtraction continues while the value is zero or above, so it can go below zero once.
        // For example, starting at 5 and dropping 3 per call gives 2, then -1, and the next call
        // sets 0 and raises DropEnded.
        if (_valueToDrop >= 0)
        {
            _valueToDrop -= valueDropping;

            DroppingValueMethod();
        }
        else
        {
            _valueToDrop = 0;
            DropValueEndedMethod();
        }
    }

    public void StopDropValue()
    {
        // Stopping when no drop has started does nothing, so repeated stops raise DropEnded only
        // once.
        if (!_dropValueStarted) return;

        _dropValueStarted = false;

        DropValueEndedMethod();
    }

    protected void StartDropMethod()
    {
        DropValuEvent.Trigger(DropValueTypes.DropStarted, _valueToDrop);
    }
    
    protected void DroppingValueMethod()
    {
        DropValuEvent.Trigger(DropValueTypes.DroppingUpdated, _valueToDrop);
    }

    protected void DropValueEndedMethod()
    {
        DropValuEvent.Trigger(DropValueTypes.DropEnded, _valueToDrop);
    }
}
