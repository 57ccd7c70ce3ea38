// Stand-in for UnityEngine's Behaviour, MonoBehaviour, ScriptableObject, Coroutine, YieldInstruction and WaitForSeconds.
// The messages (Awake, Start, Update, ...) are sent by CoreMessages.cs and UnityHost.cs; coroutines run in CoreCoroutines.cs.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        [NonSerialized] internal bool m_Enabled = true;

        // For a MonoBehaviour, switching it sends OnEnable/OnDisable while its object is active.
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy)
                {
                    if (value) CoreMessages.Activate(mb);
                    else CoreMessages.Deactivate(mb, false);
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Every live MonoBehaviour, in creation order.
        internal static readonly List<MonoBehaviour> s_All = new List<MonoBehaviour>();

        [NonSerialized] internal bool m_Awoken, m_Started, m_OnEnableSent;

        // Runs the routine now up to its first yield, then after Update each frame (see CoreCoroutines.cs).
        // Like Unity, an object that is not active cannot start one.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null || m_Destroyed || !m_GameObject.activeInHierarchy) return null;
            return CoreCoroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.m_Done = true;
        }

        public void StopCoroutine(IEnumerator routine) => CoreCoroutines.Stop(this, routine);
        public void StopAllCoroutines() => CoreCoroutines.StopAll(this);
    }

    public class ScriptableObject : Object { }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    // A running routine: a stack of enumerators (nested ones on top) and what it waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal double m_WaitUntil;
        internal Coroutine m_WaitFor;
        internal int m_StartFrame;
        internal bool m_Done;

        internal Coroutine() { }
    }
}
