/*
 * Serializable bloom parameter sets edited in the inspector: one struct holds threshold,
 * intensity, scatter and tint, and the other pairs a day set with a night set.
 */
using System;
using UnityEngine;

namespace GallaTix.GarsaTo.Handlers
{
    [Serializable]
    public struct BloomTargetSettings
    {
        [Min(0f)] public float Threshold;
        [Min(0f)] public float Intensity;
        /// <summary>
        /// The inspector keeps scatter between 0 and 1, while threshold and intensity only have a
        /// lower bound of 0.
        /// </summary>
        [Range(0f, 1f)] public float Scatter;
        public Color Tint;

        public BloomTargetSettings(float threshold, float intensity, float scatter, Color tint)
        {
            Threshold = threshold;
            Intensity = intensity;
            Scatter = scatter;
            Tint = tint;
        }
    }

    [Serializable]
    public struct TimeOfDayBloomSettings
    {
        public BloomTargetSettings Day;
        public BloomTargetSettings Night;

        public TimeOfDayBloomSettings(BloomTargetSettings day, BloomTargetSettings night)
        {
            Day = day;
            Night = night;
        }
    }
}
