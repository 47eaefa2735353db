// Stand-in for the gateway device: started as dotnet run --project stubs/Device [-- ADDR=VALUE ...].
using System;
using System.Threading;

namespace Device
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var gateway = new Gateway(args);
            gateway.Start();
            Console.WriteLine("[device] listening on 127.0.0.1:" + Gateway.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
