/*
 * Exposes a COM-visible object that forwards Midas IAppServer data calls and a set of application
 * calls to a sessionful WCF service, and turns most WCF failures into a COMException for the COM
 * caller. Set_Appserver builds the channel from a host and port and must run first. ProgramLogin
 * keeps its input so that InicializaServer can rebuild the channel and replay that login. Most
 * IAppServer calls and EjecutarSQL handle a lost connection by calling InicializaServer and
 * retrying the same call once. The other methods report a lost connection or a timeout with a
 * fixed inactivity message. DBNull arguments from COM are replaced with placeholder values before
 * they are sent, and Dispose closes or aborts the current channel.
 */
using System;
using System.ServiceModel;
using System.Runtime.InteropServices;
using Midas;
using KactusDiscovery;

namespace KGnPatagBD
{
    /// <summary>
    /// AutoDual generates a class interface from every public member, including the IAppServer
    /// ones. Adding or reordering public members therefore changes the layout that early-bound COM
    /// clients see.
    /// </summary>
    [ComVisible(true)]
    [Guid("F9DB9367-F9F9-4A2E-A0CC-BCCD2AF13C75")]
    [ProgId("KGnPatagBD.KGnPatag")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class KGnPatag : IKGnPatag, IAppServer, IDisposable
    {
        #region Variables
        /// <summary>
        /// Aborted and replaced each time Set_Appserver runs, including during reconnection from
        /// InicializaServer.
        /// </summary>
        private ServiceReference.IKGnPatagWCF com;
        /// <summary>
        /// Holds the input of the last ProgramLogin call so that InicializaServer can log in again
        /// with the same data after reconnecting. It is null until ProgramLogin runs.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Filled only by the login that InicializaServer replays. When that login returns 1,
        /// g_Txterror becomes the message of the COMException it throws.
        /// </summary>
        private object g_data_out;
        private String g_Txterror;

        /// <summary>
        /// Last host and port passed to Set_Appserver, reused by InicializaServer to rebuild the
        /// channel.
        /// </summary>
        private string g_host;
        private string g_port;

        /// <summary>
        /// Appended straight after the exception's full type name. In the IAppServer wrappers and
        /// Generic the two run together with no space, while BuscarFechaServidor and the methods
        /// after it put two spaces between them.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        #endregion

        #region Operaciones de la Interface IAppServer
        /// <summary>
        /// Retries once after reconnecting on a CommunicationException. A timeout is reported, not
        /// retried, since the server may already have applied the delta. A null result becomes
        /// DBNull.Value so the COM caller receives a variant null rather than an empty reference.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object apply = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (apply == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return apply;
                }
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this clause must stay
                // above the next one. Otherwise a service fault would trigger a reconnect and a
                // second apply.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // If the replayed login returns 1, InicializaServer throws and the delta is not
                // sent again.
                InicializaServer();
                
                // An exception from this retry is thrown inside a catch clause, so the clauses
                // below do not convert it and it reaches the caller as thrown. The same holds for
                // every retry in this class.
                object apply = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (apply == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return apply;
                }
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, 
                ref object OwnerData)
        {
            // A null CommandText is sent as an empty string.
            if (CommandText == null)
                CommandText = "";
            // DBNull Params becomes an empty string and is wrapped below, so the service receives
            // { "" }. A scalar such as 5 is sent as { 5 }, and an object array is sent as it is.
            if ((Params is System.DBNull))
                Params = "";
            Object[] arrPar;
            if (((Params is Object[]) && !(Params is System.DBNull)))
            {
                arrPar = ((Object[])(Params));
            }
            else
            {
                arrPar = new Object[1];
                arrPar[0] = Params;
            }
            object records;
            try
            {
                records = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrPar, 
                    ref OwnerData);
                // After the call the caller's Params is set to an empty string, so values the
                // service returns through arrPar are not passed back.
                Params = "";
                return records;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                records = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrPar,
                    ref OwnerData);
                Params = "";
                return records;
            }
            catch (TimeoutException)
            {
                // Unlike the other wrappers, a timeout here also reconnects and retries the read
                // once.
                InicializaServer();

                records = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrPar,
                    ref OwnerData);
                Params = "";
                return records;
            }
            catch (Exception ex)
            {  
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] _data;
            // The cast runs outside the try, so Data that is neither DBNull nor an object array
            // throws InvalidCastException to the caller unconverted. Null passes through as a null
            // array.
            if ((!(Data is DBNull)))
            {
                _data = (object[])(Data);
            }
            else
            {
                _data = new object[1];
                _data[0] = "";
            }
            try
            {
                return (com.AS_DataRequest(ProviderName, _data));
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                return (com.AS_DataRequest(ProviderName, _data));
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return (com.AS_GetProviderNames());
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // A failed reconnect login throws from InicializaServer before the retry, so the
                // provider names are not requested again.
                InicializaServer();

                return (com.AS_GetProviderNames());
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return (com.AS_GetParams(ProviderName, ref OwnerData));
            }
            catch (FaultException ex)
            {
                throw (new COMException(ex.Message));
            }
            catch (CommunicationException)
            {
                // Reconnects and asks for the parameters once more with the same ProviderName and
                // OwnerData.
                InicializaServer();

                return (com.AS_GetParams(ProviderName, ref OwnerData));
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw (new COMException(ex.GetType().FullName + ex.Message));
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw (new COMException(ex.Message));
            }
            catch (CommunicationException)
            {
                // The retry sends the same Row and RequestType on the new channel and session.
                InicializaServer();

                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw (new COMException(ex.GetType().FullName + ex.Message));
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                this.com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw (new COMException(ex.Message));
            }
            catch (CommunicationException ex)
            {
                // A lost connection is reported with the exception's own message and is not
                // retried, unlike the other IAppServer calls in this class.
                throw (new COMException(ex.Message));
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw (new COMException(ex.GetType().FullName + ex.Message));
            }
        }
        #endregion

        #region "Métodos kactus"
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the call so that InicializaServer can replay this login even when
                // the call below fails.
                g_data_in = p_data_in;

                object[] arrData_OUT;
                // The cast is inside the try, so a non-array argument, DBNull included, becomes a
                // COMException carrying the InvalidCastException message.
                int retorno = com.ProgramLogin((object[])p_data_in, out arrData_OUT, out p_txtError);
                p_data_out = arrData_OUT;
                return retorno;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // A connection failure or timeout returns 0, with the exception text in p_txtError
                // and a boxed 0 in p_data_out, instead of throwing. InicializaServer throws only
                // on 1, so a replayed login that fails this way lets the retried call go ahead.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] arrDataIN;
            // DBNull input is sent as { "" }. The cast in the else branch runs outside the try, so
            // a non-array argument throws InvalidCastException unconverted.
            if (pDataIN is DBNull)
            {
                arrDataIN = new object[1];
                arrDataIN[0] = "";
            }
            else
            {
                arrDataIN = (object[])pDataIN;
            }
            
            try
            {
                object[] arrData_OUT;
                int retorno = com.Generic(arrDataIN, out arrData_OUT);
                pDataOUT = arrData_OUT;
                return retorno;

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // A lost connection is not retried here. The caller gets the exception's type name
                // followed by the inactivity message.
                throw new COMException(ex.GetType().FullName + Message);

            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // No reconnect is attempted. For example, a dropped connection yields the
                // CommunicationException type name, two spaces, then Message.
                throw new COMException(ex.GetType().FullName + "  " + Message);

            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // The program code is passed through unchanged. Like the date lookup, this call
                // has no retry on a lost connection.
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);

            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] arrData_OUT;
                // pArrPrograma must be an object array or null. Any other value makes the cast
                // throw inside the try, and it is reported as a COMException naming
                // InvalidCastException.
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out arrData_OUT);
                // pDataOUT is assigned only on success, and every catch clause throws, so the
                // method never returns with it unset.
                pDataOUT = arrData_OUT;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);

            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {     
            try
            {
                // A non-array argument, including DBNull, fails the cast and comes back as a
                // COMException. The service's integer result is returned unchanged.
                return com.GenerarRMT((object[])pDataIN);

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);

            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // Same cast rule as GenerarRMT. Nothing is returned, so success is known only by
                // the absence of an exception.
                com.AsignaEmpresa((object[])pDataIN);
 
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);

            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        /// <summary>
        /// Retries once after reconnecting on a lost connection, so the SQL runs twice if the
        /// connection dropped after it reached the server. A timeout is reported, not retried.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] arrData_OUT;
                int retorno = com.EjecutarSQL((object[])pDataIN, out arrData_OUT, out pStError);
                pDataOUT = arrData_OUT;
                return retorno;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // If the replayed login returns 1, the COMException from InicializaServer carries
                // the login error and the SQL is not sent again.
                InicializaServer();
                
                object[] arrData_OUT;
                // pDataIN is cast again and sent unchanged, and pDataOUT and pStError are taken
                // from this second call only.
                int retorno = com.EjecutarSQL((object[])pDataIN, out arrData_OUT, out pStError);
                pDataOUT = arrData_OUT;
                return retorno;
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        #endregion

        #region "Métodos privados"
        private void InicializaServer()
        {
            // Rebuilds the channel from the stored host and port, which opens a new session on the
            // session-required contract. The last login input is then replayed on it, and callers
            // retry their own call only after this returns.
            Set_Appserver(g_host, g_port);

            // A failed login is recognised only as a return value of 1. A connection failure
            // during the replayed login returns 0 and does not throw here.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }
        #endregion

        public void Set_Appserver(string host, string port)
        {
            // Host and port are saved before the channel is built, so a later reconnect targets
            // the latest values.
            g_host = host;
            g_port = port;
            // The previous channel is aborted rather than closed, which ends it at once whatever
            // its state. com is null only before the first call.
            if (com != null)
                ((IClientChannel)com).Abort();
            // ServiceWrapper builds the proxy. com stays typed as the service contract and is cast
            // to IClientChannel wherever the channel itself is managed.
            com = new ServiceWrapper<ServiceReference.IKGnPatagWCF>(host, port).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        { }

        /// <summary>
        /// A faulted channel must be aborted, because Close on a faulted channel throws. Any other
        /// state is closed normally, and aborted if Close fails on a lost connection.
        /// </summary>
        public void Dispose()
        {
            // com is null only when Set_Appserver never ran, which leaves no channel to release.
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                if (channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else
                {
                    try
                    {
                        channel.Close();
                    }
                    catch (CommunicationException)
                    {
                        channel.Abort();
                    }
                }
            }
        }
    }
}
