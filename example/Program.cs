// Does the desktop client's part: dotnet run --project example -- <host> <port> <user> <password> <provider> [values...]
using System;
using System.Runtime.InteropServices;

using KactusBridge;

namespace Example
{
    static class Program
    {
        /// <summary>
        /// Renders nested object arrays recursively inside braces. For example, {"a", {1, 2}}
        /// prints as {a, {1, 2}}. Any other value goes through Convert.ToString, so strings print
        /// unquoted and null prints as an empty string.
        /// </summary>
        static string Format(object value)
        {
            return value is object[] items ? "{" + string.Join(", ", Array.ConvertAll(items, Format)) + "}" : Convert.ToString(value);
        }

        static void Main(string[] args)
        {
            var bridge = new ComServiceBridge();
            // The one bridge object is driven through two interfaces: IComServiceBridge for the
            // session calls and Midas.IAppServer for the provider calls.
            IComServiceBridge client = bridge;
            Midas.IAppServer appServer = bridge;
            try
            {
                // The host is args[0] and the port is args[1], and Set_Appserver must come before
                // ProgramLogin. With fewer arguments, the indexing throws an
                // IndexOutOfRangeException that the catch below does not handle.
                client.Set_Appserver(args[0], args[1]);
                int code = client.ProgramLogin(new object[] { args[2], args[3] }, out object data, out string error);
                Console.WriteLine("ProgramLogin: " + code + " " + (code == 0 ? Format(data) : error));
                Console.WriteLine("BuscarFechaServidor: " + client.BuscarFechaServidor());
                object ownerData = null;
                // Each argument from args[5] on is applied as one delta to the provider named by
                // args[4]. The same ownerData travels by ref through every call, and the error
                // count is ignored.
                for (int i = 5; i < args.Length; i++)
                    appServer.AS_ApplyUpdates(args[4], args[i], 0, out int errorCount, ref ownerData);
                object parameters = DBNull.Value;
                // A count of -1 asks for every record applied so far.
                object records = appServer.AS_GetRecords(args[4], -1, out int recsOut, 0, null, ref parameters, ref ownerData);
                Console.WriteLine("AS_GetRecords: " + recsOut + " " + Format(records));
            }
            catch (COMException e)
            {
                // Only COMException is caught. The tests show that the bridge raises server faults
                // this way, carrying the server's text.
                Console.WriteLine(e.Message);
            }
            finally
            {
                // Runs even when a call throws, so the bridge is released on every path out of
                // Main.
                bridge.Dispose();
            }
        }
    }
}
