// Stand-in for Unity's engine: the application's paths and its log.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        // As in the editor: the project's Assets folder, here under the working directory.
        public static string dataPath
        {
            get { return Path.Combine(Directory.GetCurrentDirectory(), "Assets"); }
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            Console.WriteLine(message);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
}
