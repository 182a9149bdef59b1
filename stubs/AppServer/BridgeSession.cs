// Stand-in for the real app server's session object: plain behaviour, each answer computed from
// the requests. No database stands behind it.
using System;
using System.Collections.Generic;
using System.Linq;

using KactusBridge.ServiceReference;

namespace AppServerStub
{
    public class BridgeSession : IBridgeService
    {
        readonly StandInAppServer server;

        public BridgeSession(StandInAppServer server)
        {
            this.server = server;
        }

        public string User { get; private set; }
        public string Company { get; private set; }

        void RequireLogin()
        {
            if (User == null)
                throw new InvalidOperationException("No hay una sesión iniciada en el servidor");
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string user = pDataIN != null && pDataIN.Length > 1 ? pDataIN[0] as string : null;
            string password = pDataIN != null && pDataIN.Length > 1 ? pDataIN[1] as string : null;
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
            {
                pDataOUT = new object[] { };
                pStError = "Usuario o contraseña vacíos";
                return 1;
            }
            User = user;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            RequireLogin();
            lock (server.Packets)
            {
                if (!server.Packets.ContainsKey(ProviderName))
                    server.Packets[ProviderName] = new List<object>();
                server.Packets[ProviderName].Add(Delta);
            }
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            RequireLogin();
            List<object> packets;
            lock (server.Packets)
            {
                if (!server.Packets.TryGetValue(ProviderName, out packets))
                    throw new InvalidOperationException("Proveedor desconocido: " + ProviderName);
                object[] records = (Count == -1 ? packets : packets.Take(Count)).ToArray();
                RecsOut = records.Length;
                return records;
            }
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            RequireLogin();
            return Data;
        }

        public object AS_GetProviderNames()
        {
            RequireLogin();
            lock (server.Packets)
                return string.Join(",", server.Packets.Keys);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            RequireLogin();
            lock (server.Params)
                return server.Params.TryGetValue(ProviderName, out object kept) ? kept : null;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            RequireLogin();
            return Row;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            RequireLogin();
            lock (server.Params)
                server.Params[ProviderName] = Params;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            RequireLogin();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            RequireLogin();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            // The line that the server prints for this call is its effect.
            RequireLogin();
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            RequireLogin();
            pDataOUT = pArrPrograma.Select(name => (object)("/programas/" + name + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            RequireLogin();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            RequireLogin();
            Company = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            RequireLogin();
            pDataOUT = pDataIN;
            pStError = "";
            return 0;
        }
    }
}
