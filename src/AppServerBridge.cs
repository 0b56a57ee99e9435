/*
 * Exposes a WCF service to COM clients through a Midas IAppServer implementation plus the extra
 * IAppServerClient calls, and forwards every call through the single channel held in com.
 * Set_Appserver must run first to build that channel, and ProgramLogin next. Together they record
 * host, port and login input so that InicializaServer can rebuild the channel and log in again.
 * The forwarding methods convert COM-side values such as DBNull and variant arrays into the
 * object[] the contract expects. A FaultException always becomes a COMException with the service's
 * message. Communication and timeout errors are handled per method: some reconnect and retry once,
 * and others raise a COMException carrying the inactivity text in Message.
 */
using System;
using Midas;
using KactusDiscovery;
using AppServerBridge.ServiceReference;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace AppServerBridge
{
    /// <summary>
    /// The fixed GUID gives the interface its COM identity, and COM clients bind to its members in
    /// declaration order, so reordering or inserting members changes what already-built clients
    /// call.
    /// </summary>
    [ComVisible(true), Guid("74B925F9-4720-434A-99EC-30D964BC145E")]
    public interface IAppServerClient
    {
        /// <summary>
        /// valueA and valueB are stored as g_host and g_port and used to build a new channel; this
        /// must run before any other member, because all of them call through com.
        /// </summary>
        void Set_Appserver(string valueA, string valueB);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// AutoDual exposes the class's own members to late- and early-bound COM clients, and the
    /// ProgId lets scripts create the object by name.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("2FE106A5-D299-49ED-87B8-1E6BC69FB176")]
    [ProgId("KPnEntcpBD.KPnEntcp")]
    public class KPnEntcp: IAppServerClient, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Used in place of the exception text when a communication or timeout error is not
        /// retried, telling the user that the idle time was exceeded and they must log in again.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Channel proxy to the service; null until Set_Appserver runs, and replaced whenever
        /// InicializaServer reconnects.
        /// </summary>
        private IAppServerService com;
        /// <summary>
        /// Last input passed to ProgramLogin, kept so that InicializaServer can replay the same
        /// login on a new channel.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Output and error text from a replayed login; only InicializaServer reads the error, to
        /// raise it.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Host and port from the last Set_Appserver call, reused by InicializaServer.
        /// </summary>
        private string g_host;
        private string g_port;

        public KPnEntcp()
        {
        }

        #region IAppserver methods
        /// <summary>
        /// On a communication or timeout error, the channel is rebuilt and the call is repeated
        /// once. An exception from the retry is thrown inside a catch block, so it reaches the
        /// caller unwrapped rather than as a COMException.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object resultado;
            try
            {
                resultado = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                // A null result is returned as DBNull.Value, so the COM caller receives a Null
                // variant instead of an empty one.
                if (resultado == null)
                    return DBNull.Value;
                else
                    return resultado;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                resultado = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (resultado == null)
                    return DBNull.Value;
                else
                    return resultado;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                resultado = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (resultado == null)
                    return DBNull.Value;
                else
                    return resultado;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Normalises COM inputs before the call, forwards them, and retries once after
        /// reconnecting on communication or timeout errors, like AS_ApplyUpdates.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null CommandText is sent as an empty string.
            if (CommandText == null)
                CommandText = "";
            
            // Trace: a DBNull Params becomes "" here and then [""] below; a single value such as 5
            // becomes [5]; an object[] is passed through unchanged.
            if (Params is DBNull)
                Params = "";

            object[] ArrParams;

            if (!(Params is object[]) || Params is DBNull)
            {
                ArrParams = new object[1];
                ArrParams[0] = Params;
            }
            else
                ArrParams = (object[])Params;

            object resultado;
            try
            {
                resultado = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref ArrParams, ref OwnerData);
                // The array the service hands back through ref ArrParams is not copied out, so the
                // caller's Params always ends as an empty string.
                Params = "";
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                resultado = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref ArrParams, ref OwnerData);
                Params = "";
                return resultado;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                resultado = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref ArrParams, ref OwnerData);
                Params = "";
                return resultado;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }
        
        /// <summary>
        /// Unlike AS_GetRecords, a single non-array Data value is not wrapped. The cast throws
        /// InvalidCastException outside the try, so that error reaches the caller unwrapped, and a
        /// null Data is passed on as a null array.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] ArrData;

            if (!(Data is DBNull))
                ArrData = (object[])Data;
            else
            {
                // A DBNull Data is sent as the one-element array [""].
                ArrData = new object[1];
                ArrData[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, ArrData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Only communication errors get one reconnect and retry here; a timeout raises the
                // inactivity message instead.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, ArrData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same error handling as AS_DataRequest: one reconnect and retry on communication errors,
        /// and the inactivity message on timeouts.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Follows the AS_GetProviderNames pattern, passing OwnerData by reference in both
        /// directions.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Follows the AS_GetProviderNames pattern; Row is passed through without conversion.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Never reconnects: a communication error is raised with its own message, and a timeout
        /// with the inactivity text.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                this.com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion
        
        /// <summary>
        /// Rebuilds the channel from the stored host and port, then replays the stored login input.
        /// A login result of 1 is raised as a COMException with the returned error text. If
        /// ProgramLogin hits a communication error it returns 0, so this method does not throw and
        /// the caller goes on to retry on the new channel.
        /// </summary>
        private void InicializaServer()
        {
            this.Set_Appserver(this.g_host, this.g_port);
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new System.Runtime.InteropServices.COMException(this.g_Txterror);
        }

        #region IAppServerClient methods
        /// <summary>
        /// Must be called before any other member.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            this.g_host = valueA;
            this.g_port = valueB;

            // The previous channel, faulted or not, is aborted before it is replaced.
            if (com != null)
                ((IClientChannel)com).Abort();
            // ServiceWrapper builds the new channel from host and port, and only its Channel proxy
            // is kept.
            com = new ServiceWrapper<IAppServerService>(valueA, valueB).Channel;
        }

        private void OnChannelFaulted(object sender, System.EventArgs e) 
        {
        }

        /// <summary>
        /// Forwards the login and converts the returned object[] to the COM out object.
        /// </summary>
        public int ProgramLogin(object p_data_in, out Object p_data_out, out String p_txtError)
        {
            try
            {
                // Stored before the call, so even a failed login leaves this input in place for
                // later reconnects.
                this.g_data_in = p_data_in;
                object[] p_data_out_aux;
                // A p_data_in that is not an object[] throws InvalidCastException here, which the
                // last catch turns into a COMException with only its message.
                int resultado = com.ProgramLogin((object[])p_data_in, out p_data_out_aux, out p_txtError);
                p_data_out = p_data_out_aux;
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Communication and timeout errors do not throw here: the method returns 0, with
                // p_data_out set to the integer 0 and the error text in p_txtError.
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
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
        }
        
        /// <summary>
        /// Forwards a generic request with no retry. Communication and timeout errors both raise
        /// the inactivity message prefixed with the exception type name.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] p_data_in;
            if (pDataIN is System.DBNull)
            {
                // A DBNull input is sent as [""]; any other value is cast to object[] outside the
                // try, so a wrong type escapes as InvalidCastException.
                p_data_in = new object[1];
                p_data_in[0] = "";
            }
            else
                p_data_in = (object[])pDataIN;

            try
            {
                object[] p_data_out;
                int resultado = com.Generic(p_data_in, out p_data_out);
                pDataOUT = p_data_out;
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's date with no retry; error texts join the exception type name and
        /// the message with two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return this.com.BuscarFechaServidor();
            }
            catch (FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards pStCodProg with no retry, using the same two-space error format as
        /// BuscarFechaServidor.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                this.com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The cast of pArrPrograma is inside the try, so a non-array argument surfaces as a
        /// COMException naming InvalidCastException. pDataOUT is set only when the call succeeds.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] result;

                this.com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out result);
                pDataOUT = result;
            }
            catch (FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result unchanged; the input must be an object[], and a
        /// cast failure is wrapped like any other error.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// No return value; it shares the cast and error handling of GenerarRMT.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                this.com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        
        /// <summary>
        /// Like AS_ApplyUpdates, it reconnects and retries once on communication or timeout errors,
        /// and a failure during the retry escapes unwrapped.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] p_data_in;
            object[] p_data_out;
            int result;

            try
            {
                // The cast is inside the try, so a non-array input is reported through the last
                // catch rather than triggering a reconnect.
                p_data_in = (object[])pDataIN;
                result = com.EjecutarSQL(p_data_in, out p_data_out, out pStError);
                pDataOUT = p_data_out;
                return result;
            }
            catch (FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // The cast is repeated because p_data_in is not yet assigned if the first attempt
                // failed, and C# definite assignment requires it before the call.
                p_data_in = (object[])pDataIN;
                result = com.EjecutarSQL(p_data_in, out p_data_out, out pStError);
                pDataOUT = p_data_out;
                return result;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                p_data_in = (object[])pDataIN;
                result = com.EjecutarSQL(p_data_in, out p_data_out, out pStError);
                pDataOUT = p_data_out;
                return result;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        
        #endregion

        /// <summary>
        /// Closes the channel politely when it is healthy and aborts it when it is faulted.
        /// </summary>
        public void Dispose()
        {
            if (this.com != null)
            {
                // Calling Close on a faulted WCF channel throws, so a faulted channel is aborted
                // instead and Close is skipped.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                    return;
                }
                ((IClientChannel)com).Close();                
            }
        }
    }

    
}
