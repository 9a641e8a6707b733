// Stand-in for UnityEngine's Animator and AnimatorStateInfo (the engine and its animation controllers are not
// here): the controller's states are two plain fields the prefab sets, `stateNames` and `stateLengths` (seconds,
// same order; the first state is the default), e.g.
//   { "type": "UnityEngine.Animator", "fields": { "stateNames": ["idle", "jump"], "stateLengths": [1.0, 0.5] } }
// One layer (0). The current state's time advances after each frame's LateUpdate by Time.deltaTime * speed
// while the Animator is enabled on an active object; nothing is posed. Parameters are kept by name.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct AnimatorStateInfo
    {
        internal float m_Length;

        /// <summary>The state's length in seconds.</summary>
        public float length
        {
            get { return m_Length; }
        }
    }

    public partial class Animator : Behaviour
    {
        static readonly List<WeakReference<Animator>> animators = new List<WeakReference<Animator>>();
        static bool hooked;

        /// <summary>The controller's state names (from the prefab); the first is the default state.</summary>
        public string[] stateNames = new string[0];
        /// <summary>Each state's length in seconds, in the order of stateNames.</summary>
        public float[] stateLengths = new float[0];

        float mSpeed = 1f;
        int state;              // index into stateNames
        float stateTime;        // seconds into the current state
        Dictionary<string, float> floats = new Dictionary<string, float>();

        public Animator()
        {
            lock (animators)
            {
                animators.Add(new WeakReference<Animator>(this));
                if (!hooked)
                {
                    hooked = true;
                    EngineLoop.AfterFrame += AdvanceAll;
                }
            }
        }

        public float speed
        {
            get { return mSpeed; }
            set { mSpeed = value; }
        }

        /// <summary>Back to the default state at its start, parameters cleared.</summary>
        public void Rebind()
        {
            state = 0;
            stateTime = 0f;
            floats.Clear();
        }

        /// <summary>Plays the state from its start, or goes on if it is the current one.</summary>
        public void Play(string stateName)
        {
            int i = Array.IndexOf(stateNames, stateName);
            if (i < 0)
            {
                Debug.LogWarning("Animator.GotoState: State could not be found");
                return;
            }
            if (i != state)
            {
                state = i;
                stateTime = 0f;
            }
        }

        /// <summary>Plays the state from normalizedTime (0 its start, 0.5 half way) on layer 0 (-1 too).</summary>
        public void Play(string stateName, int layer, float normalizedTime)
        {
            int i = Array.IndexOf(stateNames, stateName);
            if (i < 0 || layer > 0)
            {
                Debug.LogWarning(i < 0 ? "Animator.GotoState: State could not be found" : "Invalid Layer Index '" + layer + "'");
                return;
            }
            state = i;
            stateTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * Length(i);
        }

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (layerIndex != 0 || stateNames.Length == 0)
                return new AnimatorStateInfo();
            return new AnimatorStateInfo
            {
                m_Length = Length(state),
            };
        }

        float Length(int i)
        {
            return i >= 0 && i < stateLengths.Length ? stateLengths[i] : 0f;
        }

        static void AdvanceAll()
        {
            List<Animator> live = new List<Animator>();
            lock (animators)
            {
                animators.RemoveAll(w =>
                {
                    Animator a;
                    if (!w.TryGetTarget(out a) || a.m_Destroyed)
                        return true;
                    live.Add(a);
                    return false;
                });
            }
            float dt = Time.deltaTime;
            foreach (Animator a in live)
            {
                if (a.isActiveAndEnabled && a.stateNames.Length > 0)
                    a.stateTime += dt * a.mSpeed;
            }
        }
    }
}
