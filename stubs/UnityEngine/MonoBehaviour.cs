// Stand-in for UnityEngine's MonoBehaviour (the engine is not here): the lifecycle state of a script (Awake once
// when its object is first active, OnEnable/OnDisable as activity and `enabled` change, Start before its first
// Update, OnDestroy when destroyed after waking) and its coroutines. Messages are found by reflection (EngineLoop).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Running, m_Started, m_DestroyCalled;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        // Brings the script in line with its object's activity and its enabled flag.
        internal void RefreshState()
        {
            if (m_Destroyed || (object)m_GameObject == null) return;
            if (!m_Awoken && m_GameObject.activeInHierarchy)
            {
                m_Awoken = true;
                EngineLoop.s_Behaviours.Add(this);
                EngineLoop.Call(this, "Awake");
                if (m_Destroyed) return;
            }
            bool active = m_GameObject.activeInHierarchy;
            bool run = m_Awoken && m_Enabled && active;
            if (run && !m_Running) { m_Running = true; EngineLoop.Call(this, "OnEnable"); }
            else if (!run && m_Running) { m_Running = false; EngineLoop.Call(this, "OnDisable"); }
            if (!m_GameObject.activeInHierarchy) StopAllCoroutines();
        }

        internal void TearDown()
        {
            if (m_Running) { m_Running = false; EngineLoop.Call(this, "OnDisable"); }
            if (m_Awoken && !m_DestroyCalled) { m_DestroyCalled = true; EngineLoop.Call(this, "OnDestroy"); }
            StopAllCoroutines();
            m_Destroyed = true;
            EngineLoop.s_Behaviours.Remove(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            EngineLoop.s_Coroutines.Add(co);
            co.Advance();
            return co;
        }

        public void StopAllCoroutines()
        {
            if (m_Coroutines.Count == 0) return;
            foreach (Coroutine co in m_Coroutines.ToArray()) co.Finish();
        }
    }
}
