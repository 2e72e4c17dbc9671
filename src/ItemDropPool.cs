/*
 * Keeps one ObjectPool per prefab for dropped items behind a singleton that is created on first
 * access. Get takes an instance from the prefab's pool, unparents it, copies the prefab's scale,
 * places it, and tells its PoolablePickableItem its pool and prefab. Return puts the item back in
 * that prefab's pool, or destroys it if no pool exists for the prefab.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;

public class ItemDropPool : MonoBehaviour
{
    private static ItemDropPool _instance;
    public static ItemDropPool Instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject obj = new GameObject("[ItemDropPool]");
                _instance = obj.AddComponent<ItemDropPool>();
                
            }
            return _instance;
        }
    }

    private readonly Dictionary<GameObject, ObjectPool<GameObject>> _pools = new();
    private void Awake()
    {
        if (_instance != null && _instance != this)
        {
            // A duplicate removes its whole GameObject, so the first registered instance stays the
            // singleton.
            Destroy(this.gameObject);
            return;
        }
        _instance = this;
    }
    
    private void OnDestroy()
    {
        if (_instance == this)
        {
            _instance = null;
        }
    }
    public GameObject Get(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        var pool = GetOrCreatePool(prefab);
        GameObject obj = pool.Get();

        obj.transform.SetParent(null);
        
        //Set scale inmediately for any other systems
        obj.transform.localScale = prefab.transform.localScale;
        obj.transform.SetPositionAndRotation(position, rotation);

        // if there's a comp, pool must know where it goes
        if (obj.TryGetComponent(out PoolablePickableItem item))
        {
            item.Initialize(this, prefab);
        }

        return obj;
    }

    public void Return(GameObject prefab, GameObject item)
    {
        // With collectionCheck on, releasing an item that is already in the pool throws. Once 64
        // inactive items are held, further releases destroy the item through actionOnDestroy.
        if (_pools.TryGetValue(prefab, out var pool))
            pool.Release(item);
        else
            Destroy(item);
    }

    private ObjectPool<GameObject> GetOrCreatePool(GameObject prefab)
    {
        if (_pools.TryGetValue(prefab, out var pool))
            return pool;

        pool = new ObjectPool<GameObject>(
            createFunc: () =>
            {
                var obj = Instantiate(prefab);
                // This component lets a picked item find its way back to this pool.
                obj.AddComponent<PoolablePickableItem>();
                return obj;
            },
            actionOnGet: obj => obj.SetActive(true),
            actionOnRelease: obj => obj.SetActive(false),
            actionOnDestroy: obj => Destroy(obj),
            collectionCheck: true,
            defaultCapacity: 20,
            maxSize: 64
        );

        _pools[prefab] = pool;
        return pool;
    }
}
