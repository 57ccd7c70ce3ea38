// Stand-in for UnityEngine.Object: instance ids, names, "== null" once destroyed, Destroy at the end of the frame,
// Instantiate (a real clone of a GameObject hierarchy, see CoreClone.cs) and the Find... searches.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int s_NextId;
        // Objects Destroy()ed this frame; UnityHost destroys them at the end of the frame.
        internal static readonly List<Object> s_PendingDestroy = new List<Object>();

        [NonSerialized] internal int m_InstanceID;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal string m_Name;

        public Object() { m_InstanceID = ++s_NextId; }

        // A component's name is its GameObject's.
        public string name
        {
            get => this is Component c && c.m_GameObject != null ? c.m_GameObject.m_Name : m_Name;
            set { if (this is Component c && c.m_GameObject != null) c.m_GameObject.m_Name = value; else m_Name = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;

        // Like Unity: a destroyed object equals null.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null), yNull = ReferenceEquals(y, null);
            if (xNull && yNull) return true;
            if (yNull) return x.m_Destroyed;
            if (xNull) return y.m_Destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => IsAlive(exists);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => (m_Destroyed ? "null" : name) + " (" + GetType().FullName + ")";

        // ---- destruction

        public static void Destroy(Object obj)
        {
            if (IsAlive(obj) && !s_PendingDestroy.Contains(obj)) s_PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform) { } // Unity refuses to destroy a Transform; destroy its GameObject instead.
            else if (obj is Component c) c.m_GameObject.DestroyComponent(c);
            else obj.m_Destroyed = true;
        }

        // Called by UnityHost at the end of each frame (also for what OnDestroy destroys in turn).
        internal static void ProcessPendingDestroys()
        {
            while (s_PendingDestroy.Count > 0)
            {
                Object obj = s_PendingDestroy[0];
                s_PendingDestroy.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        // Moves the object's root GameObject into the scene that loading another scene leaves alone.
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.m_GameObject;
            if (!IsAlive(go)) return;
            go.transform.root.gameObject.SetSceneOfTree(SceneManagement.SceneManager.s_DontDestroyHandle);
        }

        // ---- cloning

        public static T Instantiate<T>(T original) where T : Object =>
            (T)CoreClone.Clone(original, null, false, false, default, default);

        // Like Unity: the clone keeps the original's local position and rotation under the new parent.
        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)CoreClone.Clone(original, parent, false, false, default, default);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)CoreClone.Clone(original, parent, worldPositionStays, false, default, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)CoreClone.Clone(original, null, false, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)CoreClone.Clone(original, parent, false, true, position, rotation);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            CoreClone.Clone(original, null, false, true, position, rotation);

        internal Object CoreMemberwiseClone()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = ++s_NextId;
            return copy;
        }

        // ---- searching: only objects that are active in the hierarchy

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(false).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object
        {
            List<T> all = FindAll<T>(false);
            return all.Count > 0 ? all[0] : null;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        internal static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.s_All.ToArray())
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.m_Components)
                    if (c is T t && !c.m_Destroyed) found.Add(t);
            }
            return found;
        }
    }
}
