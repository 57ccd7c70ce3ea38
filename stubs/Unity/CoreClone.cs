// Stand-in for Unity's Object.Instantiate: clones a GameObject hierarchy with its components. Every field (public or
// private, base classes too; not [NonSerialized] ones) is copied; references to objects inside the cloned hierarchy
// are remapped to their clones, also inside arrays, List<T> and [Serializable] classes of the game or the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal static class CoreClone
    {
        private sealed class ByReference : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        // The stand-in's own base classes: their state is set up by the cloning itself, not copied field by field.
        private static readonly HashSet<Type> s_CoreTypes = new HashSet<Type>
        {
            typeof(object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject),
        };

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, bool hasPose, Vector3 pos, Quaternion rot)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.m_GameObject;
            if (source == null)
            {
                Object copy = original.CoreMemberwiseClone();
                copy.m_Name = original.m_Name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(new ByReference());
            var pairs = new List<(Component, Component)>();
            GameObject clone = Shell(source, null, map, pairs);
            clone.m_Name = source.m_Name + "(Clone)";
            foreach (var (from, to) in pairs)
            {
                CopyFields(from, to, from.GetType(), map);
                to.hideFlags = from.hideFlags;
                if (from is Behaviour b) ((Behaviour)to).m_Enabled = b.m_Enabled;
            }

            // Placed while inactive, then switched on: Awake and OnEnable run once everything is in place.
            Transform t = clone.transform, st = source.transform;
            if (parent != null) t.SetParent(parent, false);
            if (hasPose) { t.position = pos; t.rotation = rot; }
            else if (parent == null || worldPositionStays) { t.position = st.position; t.rotation = st.rotation; }
            clone.SetActive(source.m_ActiveSelf);
            return (Object)map[original];
        }

        // The clone of go and its children with new, not yet filled, components; the clone's root starts inactive.
        private static GameObject Shell(GameObject go, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(go.m_Name) { layer = go.layer, tag = go.tag, hideFlags = go.hideFlags };
            copy.m_ActiveSelf = parent != null && go.m_ActiveSelf;
            Transform st = go.transform;
            if (st.GetType() != typeof(Transform)) copy.AddComponent(st.GetType());
            Transform t = copy.transform;
            t.m_LocalPosition = st.m_LocalPosition;
            t.m_LocalRotation = st.m_LocalRotation;
            t.m_LocalScale = st.m_LocalScale;
            if (parent != null)
            {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
                copy.m_SceneHandle = parent.m_GameObject.m_SceneHandle;
            }
            map[go] = copy;
            map[st] = t;
            pairs.Add((st, t));
            foreach (Component c in go.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                map[c] = cc;
                pairs.Add((c, cc));
            }
            foreach (Transform child in st.m_Children) Shell(child.m_GameObject, t, map, pairs);
            return copy;
        }

        // Copies the fields declared from type down to (not into) the stand-in's base classes.
        private static void CopyFields(object from, object to, Type type, Dictionary<object, object> map)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && !s_CoreTypes.Contains(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(flags))
                    if (!f.IsNotSerialized) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type type = value.GetType();
            if (type.IsValueType || value is string || value is Delegate || value is Type) return value;
            if (map.TryGetValue(value, out object done)) return done;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                if (array.Rank == 1 && !type.GetElementType().IsValueType)
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (object item in (IList)value) list.Add(CopyValue(item, map));
                return list;
            }
            if (type.IsSerializable && !type.FullName.StartsWith("System."))
            {
                object copy = FormatterServices.GetUninitializedObject(type);
                map[value] = copy;
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, CopyValue(f.GetValue(value), map));
                return copy;
            }
            return value;   // anything else is shared, as a plain reference
        }
    }
}
