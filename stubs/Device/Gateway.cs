// Stand-in for the gateway device: what the configurator's two screens talk to on port 502.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Device
{
    /// <summary>
    /// Listens on 127.0.0.1:502 and serves several clients at once. A message that starts with a
    /// capital letter is one of the loader's commands; anything else is a Modbus TCP frame
    /// (functions 3 and 16 on 65536 holding registers). What is written is what is read.
    /// </summary>
    public sealed class Gateway
    {
        public const int Port = 502;
        public const int InfoSize = 88;
        public const int BlockSize = 256;

        private enum Mode { Command, Record, Program }

        // Longest first, so that a name is never taken for the shorter name it starts with.
        private static readonly string[] Commands = { "PROGRAM_MEM_COMPLETE", "CLEAR_MEM_BOOT", "PROGRAM_MEM", "CLEAR_MEM", "GET_INFO", "SET_INFO" };

        public readonly ushort[] Registers = new ushort[65536];
        public readonly List<byte> Firmware = new List<byte>();
        public byte[] Info;

        private readonly List<TcpClient> clients = new List<TcpClient>();
        private TcpListener listener;

        /// <summary>Starts with a valid settings block and an empty table; each "ADDR=VALUE" presets a register.</summary>
        public Gateway(params string[] presets)
        {
            ushort[] settings = { 127, 0, 0, 1, 255, 0, 0, 0, 127, 0, 0, 1, 9600, 1, 1, 100 };
            settings.CopyTo(Registers, 47000);
            foreach (string preset in presets)
            {
                string[] pair = preset.Split('=');
                Registers[int.Parse(pair[0])] = ushort.Parse(pair[1]);
            }
            Info = MadeUpInfo();
        }

        /// <summary>The info record in FW_INFO_Struct's layout, little-endian, with a made-up device.</summary>
        private static byte[] MadeUpInfo()
        {
            var record = new MemoryStream();
            var writer = new BinaryWriter(record);
            writer.Write(new byte[] { 127, 0, 0, 1, 255, 0, 0, 0, 127, 0, 0, 1 });
            foreach (uint part in new uint[] { 2, 0, 94, 16, 32, 48 })
            {
                writer.Write(part);
            }
            writer.Write(new byte[] { 1, 2, 0, 0, 1, 0, 0, 3 });
            writer.Write(Encoding.ASCII.GetBytes("GW-STUB".PadRight(20)));
            writer.Write(0x08008000u);
            writer.Write(0u);
            writer.Write(0x1A2B3C4Du);
            writer.Write(0x2B3C4D5Eu);
            writer.Write(0x3C4D5E6Fu);
            writer.Write(0u);
            return record.ToArray();
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                clients.ForEach(client => client.Close());
                clients.Clear();
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (InvalidOperationException)
                {
                    // Stopped before this thread first listened.
                    return;
                }
                // Closed with a reset, so that no closed connection holds the port for the next start.
                client.LingerState = new LingerOption(true, 0);
                lock (clients)
                {
                    clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            var pending = new List<byte>();
            var mode = Mode.Command;
            var chunk = new byte[4096];
            try
            {
                NetworkStream stream = client.GetStream();
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    pending.AddRange(chunk.Take(read));
                    while (pending.Count > 0 && Next(pending, ref mode, stream))
                    {
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                client.Close();
            }
        }

        /// <summary>Serves the first whole message waiting; false when more bytes are needed.</summary>
        private bool Next(List<byte> pending, ref Mode mode, Stream stream)
        {
            lock (Registers)
            {
                if (mode == Mode.Record)
                {
                    if (pending.Count < InfoSize) return false;
                    Info = Take(pending, InfoSize);
                    mode = Mode.Command;
                    return Answer(stream, "SET_INFO record stored", Encoding.ASCII.GetBytes("MEM_BOOT_WRITED"));
                }
                if (mode == Mode.Program && !StartsWith(pending, "PROGRAM_MEM_COMPLETE"))
                {
                    if (pending.Count < BlockSize) return false;
                    Firmware.AddRange(Take(pending, BlockSize));
                    return Answer(stream, "PROGRAM_MEM block " + Firmware.Count / BlockSize + " stored", Encoding.ASCII.GetBytes("MEM_WRITED"));
                }
                if (pending[0] >= 'A' && pending[0] <= 'Z')
                {
                    return Command(pending, ref mode, stream);
                }
                return Modbus(pending, stream);
            }
        }

        private bool Command(List<byte> pending, ref Mode mode, Stream stream)
        {
            string name = Commands.FirstOrDefault(command => StartsWith(pending, command));
            if (name == null)
            {
                if (pending.Count < Commands[0].Length) return false;
                Log("unknown message of " + pending.Count + " bytes dropped");
                pending.Clear();
                return false;
            }
            Take(pending, name.Length);
            switch (name)
            {
                case "GET_INFO":
                    return Answer(stream, name, Info);
                case "CLEAR_MEM_BOOT":
                    Info = new byte[InfoSize];
                    return Answer(stream, name, Encoding.ASCII.GetBytes("MEM_BOOT_CLEARED"));
                case "CLEAR_MEM":
                    Firmware.Clear();
                    return Answer(stream, name, Encoding.ASCII.GetBytes("MEM_CLEARED"));
                case "SET_INFO":
                    mode = Mode.Record;
                    break;
                case "PROGRAM_MEM":
                    mode = Mode.Program;
                    break;
                default:
                    mode = Mode.Command;
                    name += ": " + Firmware.Count + " bytes held";
                    break;
            }
            Log(name);
            return true;
        }

        private bool Modbus(List<byte> pending, Stream stream)
        {
            if (pending.Count < 6 || pending.Count < 6 + (pending[4] << 8 | pending[5])) return false;
            byte[] frame = Take(pending, 6 + (pending[4] << 8 | pending[5]));
            byte function = frame.Length > 7 ? frame[7] : (byte)0;
            int address = frame.Length > 9 ? frame[8] << 8 | frame[9] : 0;
            int count = frame.Length > 11 ? frame[10] << 8 | frame[11] : 0;
            bool inRange = count >= 1 && address + count <= Registers.Length;

            if (function == 3 && inRange && count <= 125)
            {
                var reply = new byte[9 + 2 * count];
                Array.Copy(frame, reply, 7);
                reply[4] = 0;
                reply[5] = (byte)(3 + 2 * count);
                reply[7] = 3;
                reply[8] = (byte)(2 * count);
                for (int i = 0; i < count; i++)
                {
                    reply[9 + 2 * i] = (byte)(Registers[address + i] >> 8);
                    reply[10 + 2 * i] = (byte)Registers[address + i];
                }
                return Answer(stream, "read " + count + " registers from " + address, reply);
            }
            if (function == 16 && inRange && count <= 123 && frame.Length == 13 + 2 * count && frame[12] == 2 * count)
            {
                for (int i = 0; i < count; i++)
                {
                    Registers[address + i] = (ushort)(frame[13 + 2 * i] << 8 | frame[14 + 2 * i]);
                }
                byte[] reply = frame.Take(12).ToArray();
                reply[4] = 0;
                reply[5] = 6;
                return Answer(stream, "wrote " + count + " registers from " + address, reply);
            }
            var refusal = new byte[9];
            Array.Copy(frame, refusal, Math.Min(7, frame.Length));
            refusal[4] = 0;
            refusal[5] = 3;
            refusal[7] = (byte)(function | 0x80);
            // Every refused function 3 or 16 gets code 3, including a start address plus count
            // past the last register. The Modbus application protocol gives code 2 for a bad
            // address and keeps code 3 for a bad count.
            refusal[8] = (byte)(function != 3 && function != 16 ? 1 : 3);
            return Answer(stream, "refused function " + function + " at " + address + " for " + count, refusal);
        }

        private static bool StartsWith(List<byte> pending, string text)
        {
            return pending.Count >= text.Length && Enumerable.Range(0, text.Length).All(i => pending[i] == text[i]);
        }

        private static byte[] Take(List<byte> pending, int count)
        {
            byte[] taken = pending.Take(count).ToArray();
            pending.RemoveRange(0, count);
            return taken;
        }

        private static bool Answer(Stream stream, string served, byte[] reply)
        {
            stream.Write(reply, 0, reply.Length);
            Log(served);
            return true;
        }

        private static void Log(string served)
        {
            Console.WriteLine("[device] " + served);
        }
    }
}
