// Stand-in for Unity's engine: GameObject, its components, activation, tags and finding by name or tag.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal Transform tr;
        internal bool activeSelfField = true, asset;
        internal SceneData sceneData;
        string tagField = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            var rect = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t));
            Init(name, rect ?? typeof(Transform));
            EngineRuntime.BeginDefer();
            try { foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t); }
            finally { EngineRuntime.EndDefer(); }
        }
        internal GameObject(string name, Type transformType, bool bare) { Init(name, transformType); }
        void Init(string n, Type transformType)
        {
            name = n;
            tr = (Transform)Component.Create(transformType, this);
            sceneData = SceneManager.ActiveData;
            All.Add(this);
        }

        public GameObject gameObject => this;
        public Transform transform => tr;
        /// <summary>
        /// Any string is accepted as a tag here, and CompareTag and FindGameObjectWithTag then give
        /// false or null for a tag that was never set. Unity instead throws or logs an error for a
        /// tag that is not defined in its tag list.
        /// </summary>
        public string tag { get => tagField; set => tagField = value; }
        /// <summary>
        /// Any int is stored as the layer in this stub, while Unity logs an error for a value
        /// outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => activeSelfField;
        internal bool IsAsset => Root().asset;
        GameObject Root() { var t = tr; while (t.parentT != null) t = t.parentT; return t.go; }
        public bool activeInHierarchy => !destroyed && activeSelfField && (tr.parentT == null ? !asset : tr.parentT.go.activeInHierarchy);
        public Scene scene => new Scene(Root().sceneData);
        public bool CompareTag(string tag) => tagField == tag;
        internal void SetScene(SceneData s) { sceneData = s; foreach (Transform c in tr) c.go.SetScene(s); }

        public void SetActive(bool value)
        {
            if (activeSelfField == value || destroyed) return;
            bool was = activeInHierarchy;
            activeSelfField = value;
            if (was != activeInHierarchy) EngineRuntime.Propagate(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(tr)) return null;
                var old = tr;
                components.Remove(old);
                tr = (Transform)Component.Create(type, this);
                components.Remove(tr); components.Insert(0, tr);
                tr.TakeOver(old);
                old.destroyed = true;
                return tr;
            }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var r in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (r != null && !r.IsAbstract && GetComponent(r) == null) AddComponent(r);
            // DisallowMultipleComponent is not checked here, so a second component of such a type
            // is added. Unity refuses it and logs an error.
            return Component.Create(type, this);
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in components) if (c.GetType().Name == type && !c.destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        IEnumerable<GameObject> Below(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in tr.children.ToList()) foreach (var g in ch.go.Below(includeInactive)) yield return g;
        }
        IEnumerable<GameObject> Above(bool includeInactive)
        {
            for (var t = tr; t != null; t = t.parentT) if (includeInactive || t.go.activeInHierarchy) yield return t.go;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Below(includeInactive).SelectMany(g => g.GetComponents<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Above(includeInactive).SelectMany(g => g.GetComponents<T>()).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => Above(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            foreach (var c in components.ToList()) if (c is MonoBehaviour && !c.destroyed) any |= EngineRuntime.CallMessage(c, methodName, value);
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        static IEnumerable<GameObject> Live => All.Where(g => !g.destroyed && !g.IsAsset && g.activeInHierarchy);
        public static GameObject Find(string name)
        {
            if (!name.Contains("/")) return Live.FirstOrDefault(g => g.name == name);
            var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
            foreach (var g in Live.Where(g => g.name == parts[0] && (!name.StartsWith("/") || g.tr.parentT == null)))
            { var t = g.tr.Find(parts[1]); if (t != null && t.go.activeInHierarchy) return t.go; }
            return null;
        }
        public static GameObject FindGameObjectWithTag(string tag) => Live.FirstOrDefault(g => g.tagField == tag);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) EngineRuntime.Propagate(this, false);
            foreach (var ch in tr.children.ToList()) ch.go.DestroyNow();
            foreach (var c in components.ToList())
                if (!(c is Transform)) c.DestroyNow();
            tr.SetParentInternal(null);
            destroyed = true; tr.destroyed = true;
            All.Remove(this);
        }
    }
}
