// Stand-in for Unity's Cinemachine package: the virtual camera is only a component whose transform
// the game's code follows; no camera blending or framing is done.
using UnityEngine;

namespace Cinemachine
{
    public class CinemachineVirtualCamera : MonoBehaviour
    {
    }
}
