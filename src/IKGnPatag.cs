/*
 * Declares the COM-visible interface for the application calls that KGnPatag forwards to the
 * service. COM clients bind to it through its fixed Guid, so changing the Guid or the member order
 * changes what existing clients see.
 */
using System;
using System.Runtime.InteropServices;

namespace KGnPatagBD
{
    [ComVisible(true)]
    [Guid("CFC6B479-7590-4129-A58D-4E6D48261782")]
    public interface IKGnPatag
    {
        void Set_Appserver(string host, string port);
        /// <summary>
        /// The parameters are typed object so that COM callers pass and receive variants. KGnPatag
        /// casts them to the service's object arrays.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
