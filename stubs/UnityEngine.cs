// Stand-in for the Unity engine: real time since the process started, MonoBehaviour coroutines
// stepped once a frame by the frame loop, a GameObject's active flag and a UI text. No engine,
// scene or renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly DateTime started = Process.GetCurrentProcess().StartTime;

        public static float realtimeSinceStartup => (float)(DateTime.Now - started).TotalSeconds;
    }

    public class MonoBehaviour
    {
        static readonly List<IEnumerator> running = new List<IEnumerator>();

        // As in Unity, the routine runs to its first yield at once.
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                running.Add(routine);
        }

        // One step of every running routine; the frame loop calls this once a frame.
        public static void StepCoroutines()
        {
            foreach (IEnumerator routine in running.ToArray())
                if (!routine.MoveNext())
                    running.Remove(routine);
        }
    }

    public class GameObject
    {
        public bool activeSelf { get; private set; }

        public void SetActive(bool value) => activeSelf = value;
    }
}

namespace UnityEngine.UI
{
    public class Text
    {
        public string text;
    }
}
