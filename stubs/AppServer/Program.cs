// Starts the stand-in app server: dotnet run --project stubs/AppServer -- <port>
using System;
using System.Threading;

namespace AppServerStub
{
    static class Program
    {
        static void Main(string[] args)
        {
            var server = new StandInAppServer(Console.Out);
            server.Start(int.Parse(args[0]));
            Console.WriteLine("Servidor de aplicaciones escuchando en 127.0.0.1:" + server.Port + " (Ctrl+C para detener)");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
        }
    }
}
