// Stand-in for the Unity engine: the player loop that runs the scripts' behaviours frame by frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Each frame: Start once before a behaviour's first Update, Update of every behaviour on an
    /// active object, due invokes, the continuations posted to the loop's SynchronizationContext,
    /// then destroys and scene loads. An exception from a script is printed and the loop goes on.
    /// </summary>
    public static class PlayerLoop
    {
        private sealed class LoopContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state)
            {
                posted.Enqueue((d, state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }

            public void Pump()
            {
                for (int n = posted.Count; n > 0 && posted.TryDequeue(out var item); n--)
                {
                    Guard(() => item.callback(item.state));
                }
            }
        }

        private const BindingFlags Methods = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly LoopContext context = new LoopContext();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static readonly List<GameObject> destroyed = new List<GameObject>();

        public const int FrameMilliseconds = 5;

        internal static double Now => clock.Elapsed.TotalSeconds;

        public static void Frame()
        {
            Do(() =>
            {
                var behaviours = new List<MonoBehaviour>();
                foreach (GameObject root in SceneManager.roots.ToArray())
                {
                    Collect(root, behaviours);
                }
                foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started))
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                foreach (MonoBehaviour behaviour in behaviours.Where(b => b.gameObject.activeInHierarchy))
                {
                    Call(behaviour, "Update");
                }
                foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.gameObject.destroyed))
                {
                    behaviour.RunDueInvokes();
                }
                context.Pump();
                foreach (GameObject gone in destroyed)
                {
                    gone.transform.SetParent(null, true);
                    SceneManager.roots.Remove(gone);
                    gone.MarkDestroyed();
                }
                destroyed.Clear();
                SceneManager.LoadPending();
            });
        }

        /// <summary>Runs frames for the given time, as the engine would meanwhile.</summary>
        public static void RunFor(double seconds)
        {
            double end = Now + seconds;
            do
            {
                Frame();
                Thread.Sleep(FrameMilliseconds);
            }
            while (Now < end);
        }

        /// <summary>Runs an action on the loop's thread, under the loop's SynchronizationContext.</summary>
        public static void Do(Action action)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                Guard(action);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>Calls a method by name, as the engine does for Start, Update, invokes and button events.</summary>
        internal static void Call(object target, string method, params object[] arguments)
        {
            MethodInfo found = target.GetType().GetMethods(Methods).FirstOrDefault(m => m.Name == method && m.GetParameters().Length == arguments.Length);
            if (found == null)
            {
                if (method != "Start" && method != "Update") Console.Error.WriteLine("No method " + method + " on " + target.GetType().Name);
                return;
            }
            Guard(() => found.Invoke(target, arguments));
        }

        private static void Collect(GameObject gameObject, List<MonoBehaviour> behaviours)
        {
            if (!gameObject.activeInHierarchy) return;
            behaviours.AddRange(gameObject.components.OfType<MonoBehaviour>());
            foreach (Transform child in gameObject.transform.children.ToArray())
            {
                Collect(child.gameObject, behaviours);
            }
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
            }
        }
    }
}
