using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.Level3
{
    // Historical scene reference only. The lamp no longer registers room state.
    [AddComponentMenu("")]
    public class Level3LampThreatController : MonoBehaviour
    {
    }
}
