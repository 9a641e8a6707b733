// Stand-in for UnityEngine's coroutine types (the engine is not here): Coroutine runs an IEnumerator from
// StartCoroutine up to its first yield, then EngineLoop resumes it: `yield return null` (next frame),
// WaitForSeconds (scaled time), WaitForFixedUpdate (after a fixed step), WaitForEndOfFrame (after LateUpdate),
// another Coroutine (when it ends), an AsyncOperation (when done) or a nested IEnumerator (run in place).
// AsyncOperation is the base the loaders extend: they report progress and completion, and may do work each frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal const int PhaseUpdate = 0, PhaseFixed = 1, PhaseEndOfFrame = 2;

        internal readonly MonoBehaviour m_Owner;
        internal bool m_Done;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        List<Coroutine> m_Waiters;
        object m_Wait;
        int m_WaitFrame, m_WaitFixedStep;
        double m_ResumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }

        internal bool IsReady(int phase)
        {
            object w = m_Wait;
            if (w is WaitForFixedUpdate) return phase == PhaseFixed && EngineLoop.s_FixedSteps > m_WaitFixedStep;
            if (w is WaitForEndOfFrame) return phase == PhaseEndOfFrame;
            if (phase != PhaseUpdate || Time.frameCount <= m_WaitFrame) return false;
            if (w is WaitForSeconds) return Time.timeAsDouble >= m_ResumeTime;
            if (w is Coroutine) return ((Coroutine)w).m_Done;
            if (w is AsyncOperation) return ((AsyncOperation)w).isDone;
            return true;
        }

        // Runs the routine until it yields something to wait for, or ends.
        internal void Advance()
        {
            while (!m_Done)
            {
                if (m_Owner.m_Destroyed || !m_Owner.m_GameObject.activeInHierarchy) { Finish(); return; }
                IEnumerator top = m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (m_Done) return;
                if (!moved)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0) { Finish(); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator) { m_Stack.Push((IEnumerator)y); continue; }
                Coroutine other = y as Coroutine;
                if (other != null)
                {
                    if (other.m_Done) continue;
                    if (other.m_Waiters == null) other.m_Waiters = new List<Coroutine>();
                    other.m_Waiters.Add(this);
                }
                m_Wait = y;
                m_WaitFrame = Time.frameCount;
                m_WaitFixedStep = EngineLoop.s_FixedSteps;
                if (y is WaitForSeconds) m_ResumeTime = Time.timeAsDouble + ((WaitForSeconds)y).m_Seconds;
                return;
            }
        }

        internal void Finish()
        {
            if (m_Done) return;
            m_Done = true;
            m_Owner.m_Coroutines.Remove(this);
            if (m_Waiters == null) return;
            foreach (Coroutine w in m_Waiters)
                if (!w.m_Done && w.m_Wait == this) { w.m_Wait = null; w.Advance(); }
            m_Waiters = null;
        }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        bool m_IsDone;
        float m_Progress;
        Action<AsyncOperation> m_Completed;

        public AsyncOperation()
        {
            allowSceneActivation = true;
            EngineLoop.s_Operations.Add(this);
        }

        public bool isDone { get { return m_IsDone; } }
        public float progress { get { return m_IsDone ? 1f : m_Progress; } }
        public bool allowSceneActivation { get; set; }

        protected internal void SetProgress(float value) { m_Progress = value; }

        protected internal void Complete()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            m_Progress = 1f;
            Action<AsyncOperation> handlers = m_Completed;
            m_Completed = null;
            if (handlers == null) return;
            try { handlers(this); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // Called once a frame (before coroutines resume) while the operation is not done; loaders override it.
        protected internal virtual void OnFrame() { }

        int m_Frames;

        // For loaders: half way on the first frame, loaded on the next.
        protected internal void LoadOnSecondFrame(Action load)
        {
            if (++m_Frames == 1) SetProgress(0.5f);
            else LoadNow(load);
        }

        // Runs the load and completes, unless already done (asking for the result before it is done loads at once).
        protected internal void LoadNow(Action load)
        {
            if (m_IsDone) return;
            try { load(); }
            finally { Complete(); }
        }
    }
}
