// Stand-in for MoreMountains Tools: scene and persistent singletons.
using UnityEngine;

namespace MoreMountains.Tools
{
    public class MMSingleton<T> : MonoBehaviour where T : Component
    {
        protected static T _instance;
        public static bool HasInstance => _instance != null;
        public static T TryGetInstance() => HasInstance ? _instance : null;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<T>();
                    if (_instance == null) _instance = new GameObject(typeof(T).Name + "_AutoCreated").AddComponent<T>();
                }
                return _instance;
            }
        }

        protected virtual void Awake() { InitializeSingleton(); }
        /// <summary>
        /// The library returns early here when not in Play mode; this stub always sets the
        /// instance.
        /// </summary>
        protected virtual void InitializeSingleton() { _instance = this as T; }
    }

    public class MMPersistentSingleton<T> : MonoBehaviour where T : Component
    {
        public bool AutomaticallyUnparentOnAwake = true;
        protected static T _instance;
        protected bool _enabled;
        public static bool HasInstance => _instance != null;
        public static T Current => _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<T>();
                    if (_instance == null) _instance = new GameObject(typeof(T).Name).AddComponent<T>();
                }
                return _instance;
            }
        }

        protected virtual void Awake() { InitializeSingleton(); }

        /// <summary>
        /// As in MMSingleton here, the library's early return outside Play mode is absent.
        /// </summary>
        protected virtual void InitializeSingleton()
        {
            if (AutomaticallyUnparentOnAwake) transform.SetParent(null);
            if (_instance == null || _instance == this)
            {
                _instance = this as T;
                DontDestroyOnLoad(gameObject);
                _enabled = true;
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }
}
