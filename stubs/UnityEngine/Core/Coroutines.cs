// Stand-in for Unity's coroutine handles and yield instructions (not the real engine).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;            // what the coroutine waits for
        internal double m_WaitUntil;       // for WaitForSecondsRealtime
        internal int m_YieldFrame;
        internal bool m_Done;
        internal readonly List<Coroutine> m_Waiters = new List<Coroutine>();
        internal Coroutine() { }
    }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public float waitTime { get; set; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
        public WaitForEndOfFrame() { }
    }

    public class AsyncOperation : YieldInstruction
    {
        bool m_IsDone;

        public bool isDone => m_IsDone;

        /// <summary>Engine side: marks the operation finished (UnityWebRequest calls this).</summary>
        internal void SetDone() => m_IsDone = true;
    }
}
