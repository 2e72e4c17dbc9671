// Stand-in for MoreMountains Tools: progress and health bars that keep their value (nothing drawn).
using UnityEngine;
using UnityEngine.Events;

namespace MoreMountains.Tools
{
    public class MMProgressBar : MonoBehaviour
    {
        public string PlayerID;
        public UnityEvent OnBarMovementDecreasingStop = new UnityEvent();
        public UnityEvent OnBarMovementIncreasingStop = new UnityEvent();
        public float BarProgress { get; protected set; }

        public virtual void UpdateBar01(float normalizedValue) { UpdateBar(normalizedValue, 0f, 1f); }

        /// <summary>
        /// The bar jumps straight to the new value and its stop event fires at once, whereas the
        /// library's bar animates and fires that event when the movement ends.
        /// </summary>
        public virtual void UpdateBar(float currentValue, float minValue, float maxValue)
        {
            float target = maxValue > minValue ? Mathf.Clamp01((currentValue - minValue) / (maxValue - minValue)) : 0f;
            float previous = BarProgress;
            BarProgress = target;
            if (target > previous) OnBarMovementIncreasingStop?.Invoke();
            else if (target < previous) OnBarMovementDecreasingStop?.Invoke();
        }
    }

    public class MMHealthBar : MonoBehaviour
    {
        public float CurrentValue { get; protected set; }
        public bool Visible { get; protected set; } = true;

        public virtual void ShowBar(bool state) { Visible = state; }

        public virtual void UpdateBar(float currentHealth, float minHealth, float maxHealth, bool show)
        {
            CurrentValue = maxHealth > minHealth ? Mathf.Clamp01((currentHealth - minHealth) / (maxHealth - minHealth)) : 0f;
            if (show) Visible = true;
        }
    }
}
