/*
 * Holds hooks, set from outside, for reporting named events and reading a status snapshot, and
 * keeps anything those hooks throw away from callers.
 */
using System;
using System.Collections.Generic;

namespace ImmersiveMusic.Core
{
    public static class Probe
    {
        public static Action<string, Dictionary<string, object>> Sink;
        public static Func<Dictionary<string, object>> Status;
        /// <summary>
        /// Volatile, so a write on one thread is seen by reads on others.
        /// </summary>
        public static volatile string Notice;
        public static volatile string NoticeUrl;

        public static Dictionary<string, object> StatusNow()
        {
            // Status is read into a local once so it cannot turn null between the check and the
            // call; a missing or throwing hook yields an empty dictionary.
            try { Func<Dictionary<string, object>> s = Status; return s != null ? s() : new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }

        /// <summary>
        /// keyValues alternate key and value, so Event("play", "id", 5) sends {id: 5}.
        /// </summary>
        public static void Event(string name, params object[] keyValues)
        {
            Action<string, Dictionary<string, object>> sink = Sink;
            if (sink == null) return;
            try
            {
                Dictionary<string, object> data = null;
                // With fewer than two arguments the sink gets null data; an odd trailing argument
                // is dropped, and a repeated key keeps its last value.
                if (keyValues != null && keyValues.Length > 1)
                {
                    data = new Dictionary<string, object>();
                    for (int i = 0; i + 1 < keyValues.Length; i += 2) data[Convert.ToString(keyValues[i])] = keyValues[i + 1];
                }
                sink(name, data);
            }
            catch { }
        }
    }
}
