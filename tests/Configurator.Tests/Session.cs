using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Device;
using Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Configurator.Tests
{
    /// <summary>
    /// The player's screens and typed actions, with the loop stepped, against the device stand-in
    /// on 127.0.0.1:502, in a folder of its own (config.csv and FW/ live there).
    /// </summary>
    public sealed class Session : IDisposable
    {
        public readonly Gateway Device;
        public readonly string Folder = Directory.CreateTempSubdirectory("configurator").FullName;
        private readonly string previousFolder = Environment.CurrentDirectory;
        private readonly TextWriter previousOut = Console.Out;
        /// <summary>What was printed meanwhile: the device stand-in's line for each request it served.</summary>
        public readonly StringWriter Log = new StringWriter();
        private TcpListener replacement;

        public Session(params string[] presets)
        {
            Environment.CurrentDirectory = Folder;
            Console.SetOut(TextWriter.Synchronized(Log));
            Screens.Register("127.0.0.1");
            SceneManager.LoadScene("Main");
            PlayerLoop.Frame();
            PlayerLoop.Frame();
            Device = new Gateway(presets);
            Device.Start();
        }

        /// <summary>A typed action, then a frame, as the player takes one action a frame.</summary>
        public string Do(string action)
        {
            string output = Commands.Execute(action);
            PlayerLoop.Frame();
            return output;
        }

        public T Get<T>(string path)
        {
            return Commands.Find(path).GetComponent<T>();
        }

        public string Text(string path)
        {
            GameObject found = Commands.Find(path);
            return found.GetComponent<InputField>()?.text ?? found.GetComponent<Text>().text;
        }

        public string Caption(string path)
        {
            Dropdown dropdown = Get<Dropdown>(path);
            return dropdown.options[dropdown.value].text;
        }

        public bool Shown(string path)
        {
            return Commands.Find(path)?.activeInHierarchy == true;
        }

        /// <summary>Steps the loop until the condition holds, for at most the given time; a pause of 0 runs frames back to back.</summary>
        public bool Until(Func<bool> condition, double seconds = 20, int pause = PlayerLoop.FrameMilliseconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                PlayerLoop.Frame();
                Thread.Sleep(pause);
            }
            return condition();
        }

        /// <summary>Stops the device stand-in and listens on its port in its place until the session ends.</summary>
        public TcpListener ReplaceDevice()
        {
            Device.Stop();
            replacement = new TcpListener(IPAddress.Loopback, Gateway.Port);
            replacement.Start();
            return replacement;
        }

        /// <summary>Connects at the typed address and waits for the device search to end.</summary>
        public void Connect()
        {
            Get<TCP_Control>("Controller").Period_call = 0.05f;
            Do("type IP 127.0.0.1");
            Do("click Connect");
            Assert.True(Until(() => Get<Interface_Control>("Controller").REQ_RECIEVED));
        }

        /// <summary>Opens the firmware screen from the main one and waits for the loader's connection.</summary>
        public void OpenFirmware()
        {
            Do("click Firmware");
            Assert.True(Until(() => Commands.Find("Connect_state")?.GetComponent<Text>().text == "Соединение установлено"));
        }

        public void Dispose()
        {
            Device.Stop();
            replacement?.Stop();
            Console.SetOut(previousOut);
            Environment.CurrentDirectory = previousFolder;
            Directory.Delete(Folder, true);
        }
    }
}
