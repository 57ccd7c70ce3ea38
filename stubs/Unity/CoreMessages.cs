// Stand-in for Unity's message sending and coroutine scheduler: Awake/OnEnable/Start/Update/... are found by name
// on the most-derived declaration (public or not) and called by reflection; coroutines are stepped once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class CoreMessages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();

        // The method a message calls: the first declaration walking up from the object's own class, taking either no
        // parameter or one parameter of the argument's type (e.g. OnCollisionEnter(Collision)).
        internal static MethodInfo Find(Type type, string message, Type argType)
        {
            if (s_Methods.TryGetValue((type, message), out MethodInfo found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    if (m.Name != message || m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 0 || (ps.Length == 1 && argType != null && ps[0].ParameterType.IsAssignableFrom(argType)))
                    {
                        found = m;
                        break;
                    }
                }
            }
            s_Methods[(type, message)] = found;
            return found;
        }

        internal static bool Has(MonoBehaviour mb, string message, Type argType = null) => Find(mb.GetType(), message, argType) != null;

        // Calls the message if the behaviour has it; an exception is logged (UnityHost.Exceptions) and play goes on.
        internal static void Send(MonoBehaviour mb, string message, object arg = null)
        {
            MethodInfo m = Find(mb.GetType(), message, arg?.GetType());
            if (m == null) return;
            try
            {
                object result = m.Invoke(mb, m.GetParameters().Length == 1 ? new[] { arg } : null);
                if (message == "Start" && result is IEnumerator routine) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { UnityHost.LogException(e.InnerException ?? e); }
        }

        // The object became active (or the behaviour was added or enabled in an active object).
        internal static void Activate(MonoBehaviour mb)
        {
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Send(mb, "Awake");
            }
            if (mb.m_Enabled && !mb.m_OnEnableSent && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
            {
                mb.m_OnEnableSent = true;
                Send(mb, "OnEnable");
            }
        }

        // The object became inactive (its coroutines stop), or the behaviour was disabled (they go on).
        internal static void Deactivate(MonoBehaviour mb, bool stopCoroutines = true)
        {
            if (stopCoroutines) CoreCoroutines.StopAll(mb);
            if (!mb.m_OnEnableSent) return;
            mb.m_OnEnableSent = false;
            Send(mb, "OnDisable");
        }

        // activeInHierarchy of go (and so of its active children) changed.
        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                if (go.activeInHierarchy != nowActive) return;   // a message switched it back
                if (nowActive) Activate(mb);
                else Deactivate(mb);
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) ActiveChanged(child.m_GameObject, nowActive);
        }

        // Start, once, before the behaviour's first FixedUpdate/Update/LateUpdate/OnGUI.
        internal static void EnsureStarted(MonoBehaviour mb)
        {
            if (mb.m_Started || !mb.m_OnEnableSent || !mb.isActiveAndEnabled) return;
            mb.m_Started = true;
            Send(mb, "Start");
        }

        internal static void StartPending()
        {
            foreach (MonoBehaviour mb in MonoBehaviour.s_All.ToArray())
                if (!mb.m_Destroyed) EnsureStarted(mb);
        }

        // Sends a per-frame message to every enabled behaviour of an active object.
        internal static void SendAll(string message)
        {
            foreach (MonoBehaviour mb in MonoBehaviour.s_All.ToArray())
            {
                if (mb.m_Destroyed || !mb.m_OnEnableSent || !mb.isActiveAndEnabled) continue;
                EnsureStarted(mb);
                if (mb.isActiveAndEnabled && Has(mb, message)) Send(mb, message);
            }
        }
    }

    internal static class CoreCoroutines
    {
        internal static readonly List<Coroutine> s_All = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_Owner = owner, m_Routine = routine, m_StartFrame = Time.frameCount };
            c.m_Stack.Push(routine);
            s_All.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in s_All)
                if (c.m_Owner == owner && c.m_Routine == routine) c.m_Done = true;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_All)
                if (ReferenceEquals(c.m_Owner, owner)) c.m_Done = true;
        }

        // After Update: every routine that is not waiting runs to its next yield.
        internal static void StepAll()
        {
            foreach (Coroutine c in s_All.ToArray())
            {
                if (c.m_Done || c.m_Owner.m_Destroyed || !c.m_Owner.m_GameObject.activeInHierarchy) c.m_Done = true;
                else if (c.m_StartFrame != Time.frameCount) Step(c);
            }
            s_All.RemoveAll(c => c.m_Done);
        }

        private static void Step(Coroutine c)
        {
            if (c.m_WaitFor != null && !c.m_WaitFor.m_Done) return;
            c.m_WaitFor = null;
            if (Time.s_Time < c.m_WaitUntil) return;
            while (!c.m_Done)
            {
                IEnumerator top = c.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { UnityHost.LogException(e); c.m_Done = true; return; }
                if (!more)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) c.m_Done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: c.m_Stack.Push(nested); continue;
                    case WaitForSeconds wait: c.m_WaitUntil = Time.s_Time + wait.m_Seconds; return;
                    case Coroutine other when !other.m_Done: c.m_WaitFor = other; return;
                    case Coroutine _: continue;
                    default: return;   // null or anything else: the next frame
                }
            }
        }
    }
}
