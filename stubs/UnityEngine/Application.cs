// Stand-in for the Unity engine: the application's folders.
using System;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>The folder the player runs in.</summary>
        public static string dataPath => Environment.CurrentDirectory;
    }
}
