// Stand-in for UnityEngine's GameObject: a named object with a Transform and components, active or not, on a layer,
// in a scene. Activating and deactivating sends Awake/OnEnable/OnDisable (see MonoBehaviour.cs).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Components are kept in one list headed by the Transform, and DestroyTree and
    /// DestroyComponent send the Deactivate and OnDestroy messages before Forget marks each
    /// component destroyed and drops it from the shared lists.
    /// </summary>
    public sealed class GameObject : Object
    {
        // Every live GameObject, in creation order.
        internal static readonly List<GameObject> s_All = new List<GameObject>();

        // The Transform is always m_Components[0].
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal int m_SceneHandle;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            m_Name = name;
            m_SceneHandle = SceneManager.s_ActiveHandle;
            var t = new Transform();
            t.m_GameObject = this;
            m_Components.Add(t);
            s_All.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => (Transform)m_Components[0];
        /// <summary>
        /// Any int is kept in this stub; Unity accepts only layers 0 to 31 and reports an error for
        /// any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here; Unity throws a UnityException when a tag that is not
        /// defined in the project's tag list is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public Scene scene => new Scene(transform.root.gameObject.m_SceneHandle);

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (activeInHierarchy != was) CoreMessages.ActiveChanged(this, !was);
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => CorePrimitives.Create(type);

        // ---- components

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Adding a Transform kind (RectTransform) replaces the Transform, as in Unity.
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return ReplaceTransform(componentType);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            c.OnCoreAttach();
            if (c is MonoBehaviour mb)
            {
                MonoBehaviour.s_All.Add(mb);
                if (activeInHierarchy) CoreMessages.Activate(mb);
            }
        }

        private Transform ReplaceTransform(Type type)
        {
            Transform old = transform;
            if (old.GetType() == type) return old;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_GameObject = this;
            t.m_Parent = old.m_Parent;
            t.m_Children.AddRange(old.m_Children);
            t.m_LocalPosition = old.m_LocalPosition;
            t.m_LocalRotation = old.m_LocalRotation;
            t.m_LocalScale = old.m_LocalScale;
            foreach (Transform child in t.m_Children) child.m_Parent = t;
            if (t.m_Parent != null) t.m_Parent.m_Children[t.m_Parent.m_Children.IndexOf(old)] = t;
            m_Components[0] = t;
            old.m_Destroyed = true;
            return t;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (c is T t && !c.m_Destroyed) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in m_Components)
                if (c is T t && !c.m_Destroyed) found.Add(t);
            return found.ToArray();
        }

        // Self first, then the children depth first; inactive objects only when asked.
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            GameObject go = t.m_GameObject;
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in t.m_Children) Collect(child, includeInactive, found);
        }

        // Self first, then the parents.
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                T c = t.m_GameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // ---- scenes and destruction (used by Object and SceneManager)

        internal void SetSceneOfTree(int handle)
        {
            m_SceneHandle = handle;
            foreach (Transform child in transform.m_Children) child.m_GameObject.SetSceneOfTree(handle);
        }

        internal void DestroyTree()
        {
            var tree = new List<GameObject>();
            CollectTree(this, tree);
            foreach (GameObject go in tree)
                foreach (Component c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb) CoreMessages.Deactivate(mb);
            foreach (GameObject go in tree)
                foreach (Component c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed) CoreMessages.Send(mb, "OnDestroy");
            Transform parent = transform.m_Parent;
            if (parent != null) parent.m_Children.Remove(transform);
            transform.m_Parent = null;
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.m_Components) Forget(c);
                go.m_Destroyed = true;
                s_All.Remove(go);
            }
        }

        private static void CollectTree(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.transform.m_Children.ToArray()) CollectTree(child.m_GameObject, tree);
        }

        internal void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                CoreMessages.Deactivate(mb);
                if (mb.m_Awoken && !mb.m_Destroyed) CoreMessages.Send(mb, "OnDestroy");
            }
            m_Components.Remove(c);
            Forget(c);
        }

        private static void Forget(Component c)
        {
            if (c.m_Destroyed) return;
            c.OnCoreDetach();
            c.m_Destroyed = true;
            if (c is MonoBehaviour mb)
            {
                MonoBehaviour.s_All.Remove(mb);
                CoreCoroutines.StopAll(mb);
            }
        }
    }
}
