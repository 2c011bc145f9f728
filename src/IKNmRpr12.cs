/*
 * Declares the COM contract a client calls: choosing the service endpoint, logging in, and
 * operations whose variant parameters arrive typed as object.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmRpr12BD
{
    [Guid("7C0795F8-46D5-46F2-A43A-57AF7AB33020")]
    [ComVisible(true)]
    public interface IKNmRpr12
    {
        /// <summary>
        /// The implementation opens its channel here, so this must come before any other call.
        /// </summary>
        void Set_Appserver(string servidor, string servicio);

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
