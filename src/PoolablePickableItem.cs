/*
 * Returns a pooled pickup to ItemDropPool when its PickableItem reports a pick. The handler is
 * attached in OnEnable and removed in OnDisable, so it listens only while the item is active.
 * Enabling also turns the 2D collider back on.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Pool;

[RequireComponent(typeof(PickableItem))]
public class PoolablePickableItem : MonoBehaviour
{
    private ItemDropPool _pool;
    private GameObject _prefab;
    private PickableItem _pickableItem;
    private Collider2D _collider2D;

    private void Awake()
    {
        _pickableItem = GetComponent<PickableItem>();
        _collider2D = GetComponent<Collider2D>();
    }

    public void Initialize(ItemDropPool pool, GameObject prefab)
    {
        _pool = pool;
        _prefab = prefab;
    }

    private void OnEnable()
    {
        if (_pickableItem != null)
            _pickableItem.OnItemPicked += ReturnToPool;
        if (_collider2D != null)
            _collider2D.enabled = true;
    }

    private void OnDisable()
    {
        if (_pickableItem != null)
            _pickableItem.OnItemPicked -= ReturnToPool;
    }

    private void ReturnToPool()
    {
        // If Initialize was never called, the pool is null and the item stays where it is.
        _pool?.Return(_prefab, this.gameObject);
    }
}
