/*
 * Runs work on thread-pool threads and hands each result or exception back to Unity's main thread
 * through a locked static queue. Run wraps the work and always posts a main-thread callback, Post
 * enqueues it, and Update drains the queue every frame. Posted callbacks run only while a Jobs
 * component is updating; Ensure attaches one to the given host.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace ImmersiveMusic.UnityLayer
{
    // The async primitive: work on ThreadPool (off the frame loop), main-thread callbacks back.
    public class Jobs : MonoBehaviour
    {
        private static readonly Queue<Action> mainQueue = new Queue<Action>();
        private static Jobs instance;

        public static void Ensure(GameObject host)
        {
            // Unity's null check also treats a destroyed component as null, so a fresh one is
            // added then.
            if (instance == null) instance = host.AddComponent<Jobs>();
        }

        // Run `work` on a pool thread; deliver the result (or the exception) to `done` on main.
        public static void Run<T>(Func<T> work, Action<T> done, Action<Exception> fail = null)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                T result = default(T);
                Exception error = null;
                try { result = work(); }
                catch (Exception e) { error = e; }
                Post(() =>
                {
                    if (error != null)
                    {
                        if (fail != null) fail(error);
                        else Log("job failed: " + error.GetType().Name + ": " + error.Message);
                    }
                    else done?.Invoke(result);
                });
            });
        }

        public static void Post(Action a)
        {
            lock (mainQueue) mainQueue.Enqueue(a);
        }

        private void Update()
        {
            while (true)
            {
                Action a;
                // The lock guards only the dequeue, so pool threads never wait on Post while a
                // callback runs; callbacks posted during draining run this same frame.
                lock (mainQueue)
                {
                    if (mainQueue.Count == 0) break;
                    a = mainQueue.Dequeue();
                }
                // A throwing callback is logged and the remaining queued callbacks still run.
                try { a(); }
                catch (Exception e) { Log("main-thread callback failed: " + e); }
            }
        }

        /// <summary>
        /// A public field, so callers can replace where messages go.
        /// </summary>
        public static Action<string> Log = s => Debug.Log("[ImmersiveMusic] " + s);
    }
}
