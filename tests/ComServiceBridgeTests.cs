/*
 * Each test runs over a real TCP connection and checks both the values the bridge hands back and
 * the lines the server writes to a StringWriter. xUnit builds a new instance for each test, so
 * every test gets its own server, log and bridge logged in as "ana", and Dispose stops that
 * server. Connect repeats the client's order of calls, Restart drops every connection while
 * keeping the server's stored providers, and Apply wraps AS_ApplyUpdates with its expected
 * results. Tests that check call order or arguments search the log text, because some operations
 * return nothing.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

using AppServerStub;
using KactusBridge;
using Xunit;

namespace KactusBridge.Tests
{
    /// <summary>
    /// Drives ComServiceBridge as the client does (Set_Appserver, ProgramLogin, then the call)
    /// against the stand-in app server, started in-process on a free port of 127.0.0.1.
    /// </summary>
    public class ComServiceBridgeTests : IDisposable
    {
        /// <summary>
        /// The server writes one line per call as "operation [user/company] {arguments}". Tests
        /// match these lines with Contains.
        /// </summary>
        readonly StringWriter log = new StringWriter();
        readonly StandInAppServer server;
        readonly ComServiceBridge bridge;
        /// <summary>
        /// Starts as null and is passed by ref to every provider call within one test.
        /// </summary>
        object ownerData;

        public ComServiceBridgeTests()
        {
            server = new StandInAppServer(log);
            // Port 0 lets the system pick a free port, which server.Port then reports to Connect
            // and Restart.
            server.Start(0);
            bridge = Connect("ana", "secreto", out _, out _, out _);
        }

        public void Dispose()
        {
            server.Stop();
        }

        /// <summary>
        /// The bridge is returned even when the login is refused, so a test can see how that bridge
        /// behaves later. The login's code, data and error come back through the out parameters.
        /// </summary>
        ComServiceBridge Connect(string user, string password, out int code, out object data, out string error)
        {
            var created = new ComServiceBridge();
            created.Set_Appserver("127.0.0.1", server.Port.ToString());
            code = created.ProgramLogin(new object[] { user, password }, out data, out error);
            return created;
        }

        /// <summary>
        /// Stop resets every open connection, which the bridge sees as a lost connection. Starting
        /// again on the same port lets the bridge reach the same address. The Packets and Params
        /// dictionaries live on the server object, so they survive a restart.
        /// </summary>
        void Restart()
        {
            server.Stop();
            server.Start(server.Port);
        }

        void Apply(string provider, object delta)
        {
            Assert.Equal(DBNull.Value, bridge.AS_ApplyUpdates(provider, delta, 0, out int errorCount, ref ownerData));
            Assert.Equal(0, errorCount);
        }

        [Fact]
        public void Set_Appserver_And_ProgramLogin_ReachTheServer()
        {
            Connect("luis", "clave", out int code, out object data, out string error);
            Assert.Equal(0, code);
            Assert.Equal(new object[] { "luis" }, data);
            // The user and company are empty because the server logs the line before it runs the
            // call. The double brace appears because the one logged parameter is itself an object
            // array.
            Assert.Contains("ProgramLogin [/] {{\"luis\", \"clave\"}", log.ToString());
        }

        [Fact]
        public void ProgramLogin_ReturnsTheServerErrorText()
        {
            Connect("luis", "", out int code, out object data, out string error);
            Assert.Equal(1, code);
            // A refused login gives an empty array, not null.
            Assert.Empty((object[])data);
            Assert.Equal("Usuario o contraseña vacíos", error);
        }

        [Fact]
        public void AS_ApplyUpdates_AppendsAndReturnsDBNull_AS_GetRecords_ReturnsTheFirstCount()
        {
            Apply("clientes", "uno");
            Apply("clientes", new object[] { "dos", 2 });
            object param = new object[] { "p" };
            // A count of 1 takes only the first packet applied, "uno". The test also expects the
            // ref param to come back as an empty string, not the array that was sent.
            object records = bridge.AS_GetRecords("clientes", 1, out int recsOut, 0, "select", ref param, ref ownerData);
            Assert.Equal(1, recsOut);
            Assert.Equal(new object[] { "uno" }, records);
            Assert.Equal("", param);
            // A count of -1 returns every packet in the order applied, with the nested array kept
            // intact.
            Assert.Equal(new object[] { "uno", new object[] { "dos", 2 } }, bridge.AS_GetRecords("clientes", -1, out recsOut, 0, "select", ref param, ref ownerData));
        }

        [Fact]
        public void AS_GetProviderNames_ListsTheProviders()
        {
            Apply("clientes", "uno");
            Apply("pedidos", "dos");
            // The names are joined with commas in the order in which each provider was first
            // applied.
            Assert.Equal("clientes,pedidos", bridge.AS_GetProviderNames());
        }

        [Fact]
        public void AS_Execute_KeepsParams_That_AS_GetParams_Reads()
        {
            object param = new object[] { "a", 1 };
            bridge.AS_Execute("clientes", "update", ref param, ref ownerData);
            // AS_Execute stores the params per provider on the server, and AS_GetParams reads them
            // back unchanged.
            Assert.Equal(new object[] { "a", 1 }, bridge.AS_GetParams("clientes", ref ownerData));
        }

        [Fact]
        public void AS_RowRequest_And_AS_DataRequest_Return_What_Was_Sent()
        {
            Assert.Equal(new object[] { "fila", 7 }, bridge.AS_RowRequest("clientes", new object[] { "fila", 7 }, 1, ref ownerData));
            Assert.Equal(new object[] { "dato" }, bridge.AS_DataRequest("clientes", new object[] { "dato" }));
        }

        [Fact]
        public void Generic_ReturnsTheServerAnswer()
        {
            Assert.Equal(2, bridge.Generic(new object[] { "x", 3 }, out object data));
            Assert.Equal(new object[] { "x", 3 }, data);
        }

        [Fact]
        public void BuscarFechaServidor_ReturnsTheServerDate()
        {
            // The server and the test share the same clock, so a window of one minute on each side
            // is enough.
            Assert.InRange(bridge.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_And_AsignaEmpresa_ReachTheSession()
        {
            bridge.AsignaEmpresa(new object[] { "EMP01" });
            bridge.ActualizarSalidas("NMPROG");
            // AsignaEmpresa sets the session's company, so the later log line shows "ana/EMP01".
            // ActualizarSalidas returns nothing, so the log line is its only trace.
            Assert.Contains("ActualizarSalidas [ana/EMP01] {\"NMPROG\"}", log.ToString());
        }

        [Fact]
        public void BuscarPathProgramaArreglo_And_GenerarRMT_ReturnTheServerAnswers()
        {
            bridge.BuscarPathProgramaArreglo(new object[] { "NM01", "NM02" }, "", "U", "ana", out object paths);
            Assert.Equal(new object[] { "/programas/NM01.exe", "/programas/NM02.exe" }, paths);
            // The server answers with the number of items sent, which is 3 here.
            Assert.Equal(3, bridge.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void EjecutarSQL_ReturnsTheServerAnswer()
        {
            Assert.Equal(0, bridge.EjecutarSQL(new object[] { "select 1" }, out object data, out string error));
            Assert.Equal(new object[] { "select 1" }, data);
            Assert.Equal("", error);
        }

        [Fact]
        public void ServerFaults_BecomeCOMExceptions_WithTheServerText()
        {
            var notLogged = new ComServiceBridge();
            notLogged.Set_Appserver("127.0.0.1", server.Port.ToString());
            // This bridge never logged in, so the session rejects the call. The test expects the
            // COMException message to be exactly the server's text.
            Assert.Equal("No hay una sesión iniciada en el servidor", Assert.Throws<COMException>(() => notLogged.Generic(new object[] { 1 }, out _)).Message);
            object param = DBNull.Value;
            // An unknown provider makes the server throw, and its message reaches the caller
            // unchanged.
            Assert.Equal("Proveedor desconocido: nadie", Assert.Throws<COMException>(() => bridge.AS_GetRecords("nadie", -1, out _, 0, "", ref param, ref ownerData)).Message);
        }

        [Fact]
        public void ConnectionLoss_RetryingCallsReconnectAndLogInAgain_OthersReportInactivity()
        {
            // The first restart shows a retrying call reconnecting and logging in again. "uno"
            // comes back because the server kept it across the restart. The second restart shows
            // the same for EjecutarSQL. After the third, Generic is expected not to retry and to
            // fail with a message ending in the inactivity text.
            Apply("clientes", "uno");
            Restart();
            object param = DBNull.Value;
            Assert.Equal(new object[] { "uno" }, bridge.AS_GetRecords("clientes", -1, out _, 0, "", ref param, ref ownerData));
            Restart();
            Assert.Equal(0, bridge.EjecutarSQL(new object[] { "select 1" }, out _, out _));
            Restart();
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", Assert.Throws<COMException>(() => bridge.Generic(new object[] { 1 }, out _)).Message);
        }

        [Fact]
        public void ConnectionLoss_ReplayedLoginThatAnswersOne_RaisesItsText()
        {
            // This login returned 1. After the restart, the bridge's replayed login is refused
            // again, and the test expects that refusal text as the error of the next call.
            ComServiceBridge refused = Connect("luis", "", out _, out _, out _);
            Restart();
            Assert.Equal("Usuario o contraseña vacíos", Assert.Throws<COMException>(() => refused.EjecutarSQL(new object[] { 1 }, out _, out _)).Message);
        }

        [Fact]
        public void ProgramLogin_WithNoServer_ReturnsZeroAndTheTransportText()
        {
            // The listener is opened only to find a free port, then stopped, so nothing listens
            // there when the bridge connects.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            var unreachable = new ComServiceBridge();
            unreachable.Set_Appserver("127.0.0.1", port);
            // A transport failure is expected to give code 0 with data 0, while the error text
            // names the port.
            Assert.Equal(0, unreachable.ProgramLogin(new object[] { "ana", "secreto" }, out object data, out string error));
            Assert.Equal(0, data);
            Assert.Contains(port, error);
        }

        [Fact]
        public void ArgumentRules_NullAndDBNullInputs()
        {
            Apply("clientes", "uno");
            object param = DBNull.Value;
            bridge.AS_GetRecords("clientes", -1, out _, 0, null, ref param, ref ownerData);
            // The log shows how the bridge fills the arguments. A null CommandText goes out as "",
            // DBNull Params as {""}, OwnerData as null, and the out RecsOut is logged as null
            // because the server logs before the call.
            Assert.Contains("AS_GetRecords [ana/] {\"clientes\", -1, null, 0, \"\", {\"\"}, null}", log.ToString());
            Assert.Equal(new object[] { "" }, bridge.AS_DataRequest("clientes", DBNull.Value));
            // DBNull is expected to go out as {""}, so Generic counts one item and echoes that
            // array back.
            Assert.Equal(1, bridge.Generic(DBNull.Value, out object data));
            Assert.Equal(new object[] { "" }, data);
        }

        [Fact]
        public void Dispose_ClosesASoundChannel_AndAbortsAFaultedOne()
        {
            bridge.Dispose();
            // After Dispose, a call is expected to fail with a COMException whose message names
            // ObjectDisposedException.
            Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => bridge.Generic(new object[] { 1 }, out _)).Message);
            ComServiceBridge faulted = Connect("luis", "clave", out _, out _, out _);
            Restart();
            // The restart faults this bridge's channel, and Generic does not retry. The Dispose
            // that follows must complete without throwing for the test to pass.
            Assert.Throws<COMException>(() => faulted.Generic(new object[] { 1 }, out _));
            faulted.Dispose();
        }
    }
}
