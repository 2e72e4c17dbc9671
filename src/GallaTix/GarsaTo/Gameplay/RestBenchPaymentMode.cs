/*
 * Whether a rest bench is Free or Paid; Free is the default.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public enum RestBenchPaymentMode
    {
        Free,
        Paid
    }
}
