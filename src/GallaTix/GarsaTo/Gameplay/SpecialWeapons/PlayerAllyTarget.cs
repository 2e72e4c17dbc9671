/*
 * Stores which GameObject owns this object, one component per object; the drone companion sets it
 * to its owner in Initialize.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    [DisallowMultipleComponent]
    [AddComponentMenu("CashRPG/Combat/Player Ally Target")]
    public class PlayerAllyTarget : MonoBehaviour
    {
        [SerializeField] private GameObject owner;

        public GameObject Owner => owner;

        public void SetOwner(GameObject newOwner)
        {
            owner = newOwner;
        }
    }
}
