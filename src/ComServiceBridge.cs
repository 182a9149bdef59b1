/*
 * Exposes a remote session-based service to COM callers. Set_Appserver must run first, because it
 * builds the channel that the other forwarding methods use. ProgramLogin records its input so that
 * a later reconnect can replay it. On a communication error, and in a few methods on a timeout,
 * several data calls rebuild the channel, log in again through InicializaServer and repeat the
 * call once; the other methods only turn the error into a COMException. Values arrive as COM
 * variants typed object, so some methods turn DBNull or a single value into the object[] the
 * contract expects.
 */
using System;
using System.Runtime.InteropServices;

using System.ServiceModel;

using KactusBridge.ServiceReference;
using KactusDiscovery;

namespace KactusBridge
{
    /// <summary>
    /// AutoDual has COM generate a dual class interface from the public members, so both
    /// early-bound and late-bound COM callers can reach them. The Guid and ProgId identify the
    /// class when it is registered.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("4D88B5D8-B4BF-4EE4-BB8D-C19ECDB4A235"), ProgId("KGnHlogbBD.KGnHlogb")]
    [ComVisible(true)]
    public class ComServiceBridge : IComServiceBridge , Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// The current channel, cast to IClientChannel for Abort and Close. It stays null until
        /// Set_Appserver runs. A call made before that fails with a NullReferenceException, which
        /// the general catch wraps in a COMException naming that type.
        /// </summary>
        private IBridgeService com;
        /// <summary>
        /// Appended after the exception type name when a timeout, or in some methods a
        /// communication error, is reported instead of retried.
        /// </summary>
        private string InactivityMessage = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Last input passed to ProgramLogin; InicializaServer replays it after rebuilding the
        /// channel.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// Output of the replayed login. If this holds an int, the replay hit a transport error
        /// rather than receiving a service reply.
        /// </summary>
        object g_data_out;
        /// <summary>
        /// Error text from the replayed login, used as the COMException message when the replay
        /// fails.
        /// </summary>
        string g_Txterror;
        /// <summary>
        /// Host and port from the last Set_Appserver call, kept so that InicializaServer can build
        /// an equal channel.
        /// </summary>
        string g_host;
        string g_port;
        /// <summary>
        /// Rebuilds the channel from the saved arguments, then replays the last login. The channel
        /// contract requires a session, so a new channel needs a fresh login before any retry. A
        /// login result of 1, or a login that could not reach the server (its output is the integer
        /// 0), is raised as a COMException carrying its text.
        /// </summary>
        void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1 || g_data_out is int)
                throw new COMException(g_Txterror);
        }

        /// <summary>
        /// Aborts the previous channel, which is not used again, and replaces it; the arguments are
        /// kept for reconnection.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            if (com != null)
                ((IClientChannel)com).Abort();
            com = new ServiceWrapper<IBridgeService>(host, port).Channel;
        }

        #region Midas.IAppServer Members

        /// <summary>
        /// A null result is returned as DBNull.Value, so the COM caller receives a null variant
        /// instead of an empty one.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object obj= com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return obj == null ? DBNull.Value : obj;

            }
            catch (FaultException fe)
            {
                // This catch sits ahead of CommunicationException, from which FaultException
                // derives. Swapping the order would make service faults trigger a reconnect and
                // retry instead of being reported.
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                // The retry sits inside the catch block, so if InicializaServer or the second call
                // fails, that exception reaches the caller as it is, not wrapped by the later
                // catches.
                InicializaServer();
                object obj = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return obj == null ? DBNull.Value : obj;
            }
            catch (TimeoutException)
            {
                // Unlike most methods here, a timeout also leads to one reconnect and retry.
                InicializaServer();
                object obj = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return obj == null ? DBNull.Value : obj;
            }
            catch (Exception e)
            {
                // Any other exception is reported as its full type name joined directly to its
                // message, with no separator.
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
                CommandText = "";
            // A DBNull Params becomes an empty string, which the next step wraps, so the service
            // receives a one-element array holding "".
            if (Params is System.DBNull)
                Params = "";

            object[] arr;
            // An array passes through unchanged; any other single value, say 5, is sent as new
            // object[] { 5 }.
            if (Params is object[])
                arr = (object[])Params;
            else
            {
                arr = new object[1];
                arr[0] = Params;
            }
             
            try
            {
                object obj= com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arr, ref OwnerData);
                // The service may replace arr through ref, but Params is reset to an empty string
                // and the new array is not handed back to the caller.
                Params = ""; return obj;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                // Same recovery as AS_ApplyUpdates: reconnect, log in again, then call once more
                // inside the catch block.
                InicializaServer();
                object obj=com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arr, ref OwnerData);
                Params = ""; return obj;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object obj = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arr, ref OwnerData);
                Params = ""; return obj;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] arr;
            // The cast runs before the try, so a non-array value raises InvalidCastException
            // without the COMException wrapping. DBNull becomes a one-element array holding "".
            if (!(Data is System.DBNull))
                arr = (object[])Data;
            else
            {
                arr = new object[1];
                arr[0] = "";
            }
            
            try
            {
                return com.AS_DataRequest(ProviderName, arr);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                // Only communication errors reconnect here; a timeout is reported with
                // InactivityMessage.
                InicializaServer();
                return com.AS_DataRequest(ProviderName,arr);
            }
            catch (TimeoutException te)
            {
                // The message is the type name followed directly by InactivityMessage.
                throw new COMException(te.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                // Retried once on the rebuilt channel. If the replayed login fails, its
                // COMException surfaces instead.
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                // OwnerData round-trips through ref, so on success the caller sees the service's
                // value.
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                // Row travels as a plain object. The contract lists object[] as a known type, so
                // arrays serialize.
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // AS_Execute never reconnects: a communication error is reported by its message
                // alone.
                throw new COMException(ce.Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        #endregion

        #region MetodosClase

        public int ProgramLogin(Object p_data_in, out Object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast and the call, so even a login that fails or throws here
                // is the one InicializaServer replays later.
                g_data_in = p_data_in;
                // A non-array input throws InvalidCastException here, and the last catch turns it
                // into a COMException carrying only the message.
                object[] p_data_in1 = (object[])p_data_in;
                object[] p_data_out1 = new object[] { };
                // Transport failures are not raised here. They return 0 with the text in
                // p_txtError and the integer 0 as output, which InicializaServer also treats as a
                // failed login.
                int intval = com.ProgramLogin(p_data_in1, out p_data_out1, out p_txtError);
                p_data_out = p_data_out1;
                return intval;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // The integer 0 as output lets InicializaServer tell a transport failure apart
                // from a service reply.
                p_data_out = 0;
                p_txtError = ce.Message;
                return 0;                
            }
            catch (TimeoutException te)
            {
                p_data_out = 0;
                p_txtError = te.Message;
                return 0;                
            }
            catch (Exception e)
            {
                throw new COMException(e.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] filterArr;
            // DBNull becomes { "" }. Anything else must already be an object[]; the cast runs
            // before the try, so a mismatch escapes unwrapped.
            if (pDataIN is System.DBNull)
            {
                filterArr = new object[1];
                filterArr[0] = "";
            }
            else
                filterArr = (object[])pDataIN;
            try
            {
                object[] pDataOUTt = new object[] { };
                int intval = com.Generic(filterArr, out pDataOUTt);
                pDataOUT = pDataOUTt;
                return intval;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // No retry here: communication errors and timeouts both report the type name plus
                // InactivityMessage.
                throw new COMException(ce.GetType().FullName + InactivityMessage);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();                
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // From here on, messages put two spaces between the type name and the text, e.g.
                // "System.TimeoutException  " followed by InactivityMessage.
                throw new COMException(ce.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas ( pStCodProg);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast runs inside the try, so a non-array pArrPrograma becomes a COMException
                // naming System.InvalidCastException.
                object[] pArrProgramat=(object[])pArrPrograma;
                object[] pDataOUTt = new object[] { };
                com.BuscarPathProgramaArreglo(pArrProgramat, pStParams, pStTipUsua, pStCodUsua, out pDataOUTt);
                pDataOUT = pDataOUTt;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] pDataINt = (object[])pDataIN;
                // The service's int is returned unchanged, and no error leads to a reconnect.
                return com.GenerarRMT(pDataINt);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // As with GenerarRMT, a wrong input type is caught and reported with its type name
                // and two spaces.
                object[] pDataINt = (object[])pDataIN;
                com.AsignaEmpresa(pDataINt);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] pDataINt = (object[])pDataIN;
                object[] pDataOUTt = new object[] { };
                int intval = com.EjecutarSQL(pDataINt, out pDataOUTt, out pStError);
                pDataOUT = pDataOUTt;
                return intval;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                // The retry repeats both the conversion and the call. The out parameters are
                // assigned by that second call, which the compiler requires on this returning
                // path.
                InicializaServer();
                object[] pDataINt = (object[])pDataIN;
                object[] pDataOUTt = new object[] { };
                int intval = com.EjecutarSQL(pDataINt, out pDataOUTt, out pStError);
                pDataOUT = pDataOUTt;
                return intval;
            }
            catch (TimeoutException)
            {
                // Timeouts retry exactly like communication errors.
                InicializaServer();
                object[] pDataINt = (object[])pDataIN;
                object[] pDataOUTt = new object[] { };
                int intval = com.EjecutarSQL(pDataINt, out pDataOUTt, out pStError);
                pDataOUT = pDataOUTt;
                return intval;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        
        #endregion
        /// <summary>
        /// Subscribed nowhere; it has no effect.
        /// </summary>
        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// A faulted channel must be aborted, because Close on a faulted channel throws. Channels
        /// replaced by Set_Appserver were already aborted there.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                var channel = (IClientChannel)com;
                // Any other state, including Created or Opened, is closed gracefully.
                if (channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else
                {
                    channel.Close();
                }
            }
        }
    }
}
