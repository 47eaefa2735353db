// Stand-in for the Unity engine: scenes, here screens that the player builds in code.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        private static readonly Dictionary<string, Action> screens = new Dictionary<string, Action>();
        private static string pending;

        /// <summary>Registers the code that builds a screen, as a scene in the build settings.</summary>
        public static void Register(string name, Action build)
        {
            screens[name] = build;
        }

        /// <summary>
        /// At the end of the frame the current screen is unloaded (its behaviours stop, their
        /// invokes end) and the screen registered under this name is built.
        /// </summary>
        public static void LoadScene(string name)
        {
            if (!screens.ContainsKey(name)) throw new ArgumentException("Scene '" + name + "' is not registered");
            pending = name;
        }

        internal static void LoadPending()
        {
            if (pending == null) return;
            string name = pending;
            pending = null;
            foreach (GameObject root in roots)
            {
                root.MarkDestroyed();
            }
            roots.Clear();
            screens[name]();
        }
    }
}
