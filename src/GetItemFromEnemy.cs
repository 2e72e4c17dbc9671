/*
 * Once the object's Health reads exactly zero, calls Pick on every ItemPicker component attached
 * to the same object.
 */
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;

public class GetItemFromEnemy : MonoBehaviour
{
    [SerializeField] protected ItemPicker[] _itemPickerList;
    [SerializeField] protected Health _health;

    protected virtual void Start()
    {
        // Overwrites any Inspector-assigned values with components found on this same object.
        _itemPickerList = GetComponents<ItemPicker>();
        _health = GetComponent<Health>();
    }
    void Update(){
        PickChestContents();
    }
    protected virtual void PickChestContents()
    {
        if(_health.CurrentHealth==0){
            foreach(ItemPicker itemPic in _itemPickerList){
                itemPic.Pick();
            }   
        }
    }
}
