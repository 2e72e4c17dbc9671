// Stand-in for MoreMountains Tools: object pools handing out inactive copies of a prefab, and poolable objects.
using System.Collections.Generic;
using UnityEngine;

namespace MoreMountains.Tools
{
    public abstract class MMObjectPooler : MonoBehaviour
    {
        protected GameObject _waitingPool;
        protected List<GameObject> _pooledGameObjects = new List<GameObject>();

        protected virtual void Awake() { FillObjectPool(); }
        public virtual void FillObjectPool() { }
        public abstract GameObject GetPooledGameObject();
    }

    public class MMSimpleObjectPooler : MMObjectPooler
    {
        public GameObject GameObjectToPool;
        public int PoolSize = 20;
        public bool PoolCanExpand = true;

        public override void FillObjectPool()
        {
            if (GameObjectToPool == null) return;
            if (_waitingPool == null)
            {
                _waitingPool = new GameObject("[SimpleObjectPooler] " + GameObjectToPool.name);
                _waitingPool.transform.SetParent(transform);
            }
            while (_pooledGameObjects.Count < PoolSize) AddOneObjectToThePool();
        }

        public override GameObject GetPooledGameObject()
        {
            foreach (GameObject pooled in _pooledGameObjects)
                if (pooled != null && !pooled.activeInHierarchy) return pooled;
            return PoolCanExpand ? AddOneObjectToThePool() : null;
        }

        protected virtual GameObject AddOneObjectToThePool()
        {
            if (GameObjectToPool == null) return null;
            GameObject copy = Instantiate(GameObjectToPool);
            copy.SetActive(false);
            if (_waitingPool != null) copy.transform.SetParent(_waitingPool.transform);
            copy.name = GameObjectToPool.name + "-" + _pooledGameObjects.Count;
            _pooledGameObjects.Add(copy);
            return copy;
        }
    }

    public class MMPoolableObject : MonoBehaviour
    {
        public delegate void Events();
        public event Events OnSpawnComplete;
        public float LifeTime = 0f;

        public virtual void Destroy() { gameObject.SetActive(false); }
        protected virtual void Update() { }
        protected virtual void OnEnable() { if (LifeTime > 0f) Invoke("Destroy", LifeTime); }
        protected virtual void OnDisable() { CancelInvoke(); }
        public virtual void TriggerOnSpawnComplete() { OnSpawnComplete?.Invoke(); }
    }
}
