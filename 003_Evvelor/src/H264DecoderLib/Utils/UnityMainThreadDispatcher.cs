using System;
using System.Collections.Generic;
using UnityEngine;

namespace Evvelor.H264DecoderLib.Utils
{
    /// <summary>
    /// Runs actions queued from any thread (e.g. native decoder callbacks) on Unity's main thread, in Update.
    /// </summary>
    public class UnityMainThreadDispatcher : MonoBehaviour
    {
        private static readonly Queue<Action> m_queue = new Queue<Action>();
        private static UnityMainThreadDispatcher m_instance;

        /// <summary>
        /// The dispatcher of the scene, created on a new GameObject when there is none.
        /// </summary>
        public static UnityMainThreadDispatcher Instance()
        {
            lock (m_queue)
            {
                if (m_instance == null)
                {
                    m_instance = FindObjectOfType<UnityMainThreadDispatcher>();
                    if (m_instance == null)
                    {
                        m_instance = new GameObject(nameof(UnityMainThreadDispatcher)).AddComponent<UnityMainThreadDispatcher>();
                    }
                    DontDestroyOnLoad(m_instance.gameObject);
                }
                return m_instance;
            }
        }

        public void Enqueue(Action action)
        {
            lock (m_queue)
            {
                m_queue.Enqueue(action);
            }
        }

        private void Update()
        {
            Action[] actions;
            lock (m_queue)
            {
                actions = m_queue.ToArray();
                m_queue.Clear();
            }
            foreach (Action action in actions)
            {
                action();
            }
        }
    }
}
