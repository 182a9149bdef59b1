/*
 * Declares the COM-visible interface for login, generic and utility calls, which ComServiceBridge
 * forwards to the service. The AS_ methods are not listed here; COM reaches them through the
 * class's AutoDual interface.
 */
using System;

using System.Runtime.InteropServices;

namespace KactusBridge
{
    [Guid("6B9920FB-C0D5-4506-AB58-CC9F74A6F5B8")]
    [ComVisible(true)]
    public interface IComServiceBridge
    {
        void Set_Appserver(string host, string port);
        int ProgramLogin(Object p_data_in, out Object p_data_out, out string p_txtError);
        int Generic(Object pDataIN, out Object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
