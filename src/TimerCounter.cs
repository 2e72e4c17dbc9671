/*
 * Wraps a MoreMountains MMCooldown as a one-shot countdown and reports its start, each update and
 * its end through TimeCounterEvent, passing itself as the source. StartCounting subscribes to
 * state changes, resets the cooldown to the given duration and starts it. UpdateTimer must be
 * called every frame to advance it. Reaching PauseOnEmpty unsubscribes and raises the end event.
 */
using System;
using MoreMountains.Tools;

[Serializable]
public class TimerCounter
{
    private MMCooldown _mmCooldown;

    public TimerCounter()
    {
        _mmCooldown = new MMCooldown();
        RestartCoolDown(1f);
    }

    // To initialize MMCooldown variables with default values
    private void RestartCoolDown(float timeCounting)
    {
        _mmCooldown.Initialization();
        _mmCooldown.ConsumptionDuration = timeCounting;
        _mmCooldown.CurrentDurationLeft = timeCounting;
        _mmCooldown.Unlimited = false;
        _mmCooldown.CanInterruptRefill = false;
        _mmCooldown.CooldownState = MMCooldown.CooldownStates.Idle;
    }

    public void StartCounting(float timeCount)
    {
        // Each start adds the handler once; StopCounting removes it, so a run should end or be
        // stopped before the next start.
        _mmCooldown.OnStateChange += OnStateChanged;
        RestartCoolDown(timeCount);
        _mmCooldown.Start();
        TimerStartedMethod();
    }

    public void UpdateTimer()
    {
        _mmCooldown.Update();
        CurrentTimeMethod();
    }

    public void StopCounting()
    {
        _mmCooldown.OnStateChange -= OnStateChanged;
        _mmCooldown.Stop();
    }

    private void OnStateChanged(MMCooldown.CooldownStates newState)
    {
        if (newState == MMCooldown.CooldownStates.PauseOnEmpty)
        {
            // Unsubscribing before the end event means the handler fires it once per run.
            StopCounting(); // El timer terminó
            TimerEndedMethod();
        }
    }

    private void TimerStartedMethod() => TimeCounterEvent.Trigger(TimeCounterTypes.TimerStarted, _mmCooldown.CurrentDurationLeft, this);
    private void CurrentTimeMethod() => TimeCounterEvent.Trigger(TimeCounterTypes.TimerUpdated, _mmCooldown.CurrentDurationLeft, this);
    private void TimerEndedMethod() => TimeCounterEvent.Trigger(TimeCounterTypes.TimerEnded, _mmCooldown.CurrentDurationLeft, this);

}
