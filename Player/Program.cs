// The start: dotnet run --project Player [-- LOADER_ADDRESS]. Registers the two screens, loads
// "Main", runs the loop and reads one typed action a line until the end of its input.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Player
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Screens.Register(args.Length > 0 ? args[0] : "127.0.0.1");
            SceneManager.LoadScene("Main");
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string read;
                while ((read = Console.ReadLine()) != null)
                {
                    lines.Add(read);
                }
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (!lines.IsCompleted)
            {
                PlayerLoop.Frame();
                if (lines.TryTake(out string line, PlayerLoop.FrameMilliseconds))
                {
                    string output = Commands.Execute(line);
                    if (output != "") Console.WriteLine(output);
                }
            }
        }
    }
}
