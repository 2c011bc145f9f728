/*
 * Exposes a session-based WCF service to COM clients, through both the provider-style IAppServer
 * calls and the IKNmRpr12 calls. Set_Appserver opens the channel held in com, and ProgramLogin
 * starts the server session. Both keep their inputs in fields, so InicializaServer can reopen the
 * channel and replay the login. Each public method forwards to com, turning DBNull or scalar
 * variants into object arrays, and converts exceptions into COMException. Some methods answer a
 * CommunicationException or TimeoutException by reconnecting and retrying once; the others only
 * report the failure.
 */
using System;
using System.ServiceModel;
using System.Runtime.InteropServices;
using KactusDiscovery;

namespace KNmRpr12BD
{
    [Guid("643454BC-7125-476D-AFD8-618538775BF3")]
    [ProgId("KNmRpr12BD.KNmRpr12")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class KNmRpr12 : IKNmRpr12 , Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Channel proxy to the service. It stays null until Set_Appserver runs, so any earlier
        /// call fails with a NullReferenceException that the catch-all turns into a COMException.
        /// </summary>
        ServiceReference.IKNmRpr12WCF com = null;

        /// <summary>
        /// Text put after the exception type name when a connection or timeout error is reported
        /// instead of retried; it tells the user the idle time ran out and to log in again.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public KNmRpr12()
        {
        }

        /// <summary>
        /// Reopens the channel on the stored endpoint and replays the last ProgramLogin input, so
        /// the new session is logged in before the retried call. Only a return of 1 counts as
        /// failure and throws with the login's error text. ProgramLogin returns 0 on its own
        /// connection or timeout errors, so those do not stop the retry here.
        /// </summary>
        private void InicializaServer ()
        {
            Set_Appserver(g_servidor, g_servicio);
            if (this.ProgramLogin(g_data_in , out g_data_out , out g_Txterror) == 1)
                throw new COMException(g_Txterror);      
        }

        #region IAppServer Members

        // METODOS ADMINISTRATIVOS

       

        public void Set_Appserver(string servidor, string servicio)
        {
            // Kept so InicializaServer can rebuild the channel on the same endpoint after a
            // connection error.
            g_servidor = servidor;
            g_servicio = servicio;
            // Each call replaces the channel. The contract requires a session, so server-side
            // state tied to the old session is gone until ProgramLogin runs again.
            // The previous channel is aborted, not closed, as it may be the one whose connection dropped.
            ServiceReference.IKNmRpr12WCF anterior = com;
            com = new ServiceWrapper<ServiceReference.IKNmRpr12WCF>(servidor, servicio).Channel;
            if (anterior != null)
                ((IClientChannel)anterior).Abort();
        }

        /// <summary>
        /// Last login input, replayed by InicializaServer; null until ProgramLogin has been called.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// Out target for the replayed login; nothing else reads it.
        /// </summary>
        object g_data_out;
        /// <summary>
        /// Holds the replayed login's error text, used as the COMException message when that login
        /// returns 1.
        /// </summary>
        string g_Txterror;
        string g_servidor;
        string g_servicio;
       

        /// <summary>
        /// Applies a delta through the service, reconnecting and retrying once on a connection or
        /// timeout error; ErrorCount and OwnerData then come from the retry. A null result is
        /// returned as DBNull.Value, which reaches COM as a Null variant rather than Empty.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object valor = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (valor == null)
                    return DBNull.Value;
                else
                    return valor;
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // FaultException derives from CommunicationException, so its catch above must stay
                // first, or service-side faults would trigger a reconnect and a repeated update.
                // An exception thrown by this retry is not turned into a COMException, since
                // sibling catch clauses do not handle what a catch block throws.
                InicializaServer();
                object valor = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (valor == null)
                    return DBNull.Value;
                else
                    return valor;
            }
            catch (TimeoutException)
            {
                // TimeoutException is not a CommunicationException, hence this separate handler
                // with the same reconnect and retry.
                InicializaServer();
                object valor = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (valor == null)
                    return DBNull.Value;
                else
                    return valor;
            }
            catch (Exception e)
            {
                // Type name and message are joined with no separator, e.g.
                // "System.InvalidCastException" followed directly by the message text.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Fetches records after normalising the COM inputs: a null CommandText becomes an empty
        /// string and Params is always sent as an array. For example, Params = 7 goes as {7},
        /// DBNull goes as {""}, and an object[] goes unchanged.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
                CommandText = "";

            if (Params is DBNull)
                Params = "";

            object[] val;
            if (Params is object[])
                val = (object[])Params;
            else
            {
                val = new object[1];
                val[0] = Params;
            }
            try
            {
                object valor = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref val, ref OwnerData);
                // Params is reset to an empty string after each successful call, so whatever the
                // service wrote back into val is not returned to the caller.
                Params = "";
                return valor;
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Single reconnect and retry, reusing the val array already built above; the
                // timeout case below does the same.
                InicializaServer();
                object valor = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref val, ref OwnerData);
                Params = "";
                return valor;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object valor = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref val, ref OwnerData);
                Params = "";
                return valor;
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Sends Data as an array: DBNull becomes {""}, and any other value is cast directly. A
        /// non-array throws InvalidCastException before the try, so it leaves without passing
        /// through the handlers below.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] val;
            if (!(Data is DBNull))
                val = (object[])Data;
            else
            {
                val = new object[1];
                val[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, val);
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Only connection errors are retried here; a timeout is reported with Message
                // instead.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, val);
            }
            catch (TimeoutException t)
            {
                throw new System.Runtime.InteropServices.COMException(t.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Follows AS_DataRequest's pattern: one retry after reconnecting on a connection error,
        /// while timeouts are only reported.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException t)
            {
                throw new System.Runtime.InteropServices.COMException(t.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Same handling as AS_GetProviderNames; OwnerData goes to the service by reference and
        /// comes back from whichever attempt succeeds.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException t)
            {
                throw new System.Runtime.InteropServices.COMException(t.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Row is passed as received, without array conversion; error handling matches
        /// AS_GetParams.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {

            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException t)
            {
                throw new System.Runtime.InteropServices.COMException(t.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Executes a command with no retry: connection errors are reported with their own message,
        /// and timeouts with Message. Params and OwnerData are passed by reference straight
        /// through, so the caller sees what the service writes back.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (TimeoutException t)
            {
                throw new System.Runtime.InteropServices.COMException(t.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }
     

        #region IKNmRpr12 Members

        // Metodos publicos COM

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the call, so even a failed login leaves its input for
                // InicializaServer to replay. The cast needs an object[]; any other variant throws
                // InvalidCastException, which the catch-all reports with its message only.
                g_data_in = p_data_in;

                object[] val1;
                int iReceive = com.ProgramLogin((object[])p_data_in, out val1, out p_txtError);
                p_data_out = val1;
                return iReceive;
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // Connection and timeout errors are returned rather than thrown: the result is 0,
                // p_data_out is set to 0, and the error text goes in p_txtError.
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (TimeoutException t)
            {
                p_data_out = 0;
                p_txtError = t.Message;
                return 0;
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
        }

        #endregion

        #region IKNmRpr12_metodosWCF Members


        /// <summary>
        /// Forwards a generic request with no retry. DBNull becomes {""}, and any other value must
        /// be an object[], because it is cast before the try.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] val;
            if (pDataIN is DBNull)
            {
                val = new object[1];
                val[0] = "";
            }
            else
                val = (object[])pDataIN;
            try
            {
                object[] val1;
                int iReceive = com.Generic(val, out val1);
                pDataOUT = val1;
                return iReceive;
            }

            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (System.ServiceModel.CommunicationException ce)
            {
                // Connection errors end the call with the type name followed directly by Message;
                // no reconnect is attempted.
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + Message);
            }
            catch (TimeoutException t)
            {
                throw new System.Runtime.InteropServices.COMException(t.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Returns the service's date and time. Errors are reported with two spaces between type
        /// name and text, and none is retried.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
               return com.BuscarFechaServidor();
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (System.ServiceModel.CommunicationException ce)
            {
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException t)
            {
                throw new System.Runtime.InteropServices.COMException(t.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Passes the code straight through; failures are reported, never retried.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (System.ServiceModel.CommunicationException ce)
            {
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException t)
            {
                throw new System.Runtime.InteropServices.COMException(t.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// The array cast sits inside the try, so a wrong variant type is reported by the catch-all
        /// with its type name.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] val1;
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out val1);
                pDataOUT = val1;

            }

            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (System.ServiceModel.CommunicationException ce)
            {
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException t)
            {
                throw new System.Runtime.InteropServices.COMException(t.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result, with the same report-only error handling.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (System.ServiceModel.CommunicationException ce)
            {
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException t)
            {
                throw new System.Runtime.InteropServices.COMException(t.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Sends pDataIN as an array and returns nothing; errors are reported as in GenerarRMT.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (System.ServiceModel.CommunicationException ce)
            {
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException t)
            {
                throw new System.Runtime.InteropServices.COMException(t.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Runs a statement through the service and, unlike the other IKNmRpr12 calls after
        /// ProgramLogin, reconnects and retries once on a connection or timeout error. The retry
        /// casts pDataIN again, and its outputs replace those of the failed attempt.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] val1;
                int iReceive = com.EjecutarSQL((object[])pDataIN, out val1, out pStError);
                pDataOUT = val1;
                return iReceive;
            }

            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // InicializaServer opens a new session and logs in again, so the retried statement
                // runs in a fresh server session.
                InicializaServer();
                object[] val1;
                int iReceive = com.EjecutarSQL((object[])pDataIN, out val1, out pStError);
                pDataOUT = val1;
                return iReceive;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] val1;
                int iReceive = com.EjecutarSQL((object[])pDataIN, out val1, out pStError);
                pDataOUT = val1;
                return iReceive;
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        #endregion

        private void OnChannelFaulted(object sender, EventArgs e)
        {

        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Closing a faulted channel throws, so a faulted channel is aborted instead; any other
        /// state gets Close.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                // The proxy is cast to IClientChannel to reach State, Abort and Close, as
                // Set_Appserver also does.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                    ((IClientChannel)com).Abort();
                else
                    ((IClientChannel)com).Close();
            }
        }
        #endregion
    }
}
