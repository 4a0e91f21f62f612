/*
 * Exposes a WCF application-server session to COM clients, registered under a ProgId, and forwards
 * each call to a channel proxy held in a shared field. Most methods convert COM variants (DBNull,
 * single values, object) into the object[] shapes the service contract expects, then map .NET
 * failures to COMException so COM callers get an error they can report. Set_Appserver has to run
 * first, because it builds the channel and saves its two arguments. ProgramLogin saves its input
 * too, so that InicializaServer can rebuild the channel and log in again. Some methods then retry
 * the call once after a connection failure; the rest only report it.
 */
namespace AppServerBridge
{
    using Midas;
    using System;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using KactusDiscovery;

    /// <summary>
    /// The fixed Guid and the member order and signatures are what COM clients bind to, so changing
    /// any of them breaks already compiled callers.
    /// </summary>
    [Guid("90916891-9BAE-4E9A-87B7-87620BA73B72"), ComVisible(true)]
    public interface IComAppServerProxy
    {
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
    /// AutoDual exposes every public member, including the AS_ methods and Dispose, to late-bound
    /// and early-bound COM clients under the ProgId shown.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), ProgId("KNmGprotBD.KNmGprot"), Guid("8E805AE1-586B-4EE8-B92F-54870DAA5647")]
    public class ComAppServerProxy : IComAppServerProxy, IAppServer, IDisposable
    {
        /// <summary>
        /// Channel proxy for the session contract. It stays null until Set_Appserver runs, and each
        /// reconnect replaces it. Calls made before then hit a null reference, and the general
        /// catch blocks turn that into a COMException.
        /// </summary>
        private ServiceReference.IAppServerService com;
        /// <summary>
        /// Appended to the exception type name for connection and timeout failures. Some methods
        /// join them with two spaces and others with no separator, e.g. "System.TimeoutException"
        /// directly followed by this text.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// g_data_in keeps the last input passed to ProgramLogin so InicializaServer can replay it.
        /// g_data_out only receives the output of that replay.
        /// </summary>
        private object g_data_in, g_data_out;
        /// <summary>
        /// g_Txterror takes the error text from a replayed login. g_valueA and g_valueB keep the
        /// Set_Appserver arguments so a reconnect can recreate the channel.
        /// </summary>
        private string g_Txterror, g_valueA, g_valueB;

        /// <summary>
        /// A server fault keeps only its own message. A connection failure reconnects and retries
        /// once, and an exception from that retry, being raised inside a catch block, leaves
        /// unwrapped instead of reaching the sibling handlers. A timeout reconnects but sends
        /// nothing again.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object result = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned to COM as DBNull.Value rather than null. The retry
                // path below keeps the same rule.
                if (result == null)
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                object result = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (TimeoutException exception3)
            {
                // The server may already have applied the delta, so it is not sent again.
                this.InicializaServer();
                throw new COMException(exception3.GetType().FullName + this.Message);
            }
            catch (Exception exception2)
            {
                throw new COMException(exception2.GetType().FullName + exception2.Message);
            }
        }

        /// <summary>
        /// Follows the retry-once rule on connection failure. A timeout only reports the inactivity
        /// message and does not reconnect.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException exception2)
            {
                throw new COMException(exception2.GetType().FullName + this.Message);
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + exception3.Message);
            }
        }

        /// <summary>
        /// Same error mapping as AS_GetParams: a connection failure reconnects and retries once,
        /// and a timeout is reported without reconnecting.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return this.com.AS_GetProviderNames();
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return this.com.AS_GetProviderNames();
            }
            catch (TimeoutException exception2)
            {
                throw new COMException(exception2.GetType().FullName + this.Message);
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + exception3.Message);
            }
        }

        /// <summary>
        /// Normalises the COM arguments before the call. This is the only method that also
        /// reconnects and retries after a timeout, so a slow read may be sent to the server twice.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // The contract takes a string, and a null from COM is sent as an empty command
            // instead.
            if (CommandText == null)
            {
                CommandText = "";
            }
            // Params is made into the object[] the contract needs. DBNull becomes {""}, an
            // object[] passes through as is, and any other single value such as "x" becomes {"x"}.
            if (Params == DBNull.Value)
            {
                Params = "";
            }
            object[] paParams;
            if (Params is object[])
            {
                paParams = (object[])Params;
            }
            else
            {
                paParams = new object[] { Params };
            }
            try
            {
                object result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paParams, ref OwnerData);
                // The caller's ref Params is set to "" after every successful call, so whatever
                // the server wrote back into paParams is not returned to COM.
                Params = "";
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                object result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paParams, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                object result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paParams, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + exception3.Message);
            }
        }

        /// <summary>
        /// The cast of Data comes before the try block. A value that is neither DBNull nor object[]
        /// therefore throws InvalidCastException unwrapped, while a null Data passes the test and
        /// is sent as a null array.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] parm;
            if (!(Data is DBNull))
            {
                parm = (object[])Data;
            }
            else
            {
                // DBNull is replaced by a one-element array holding an empty string, the same
                // substitute Generic uses.
                parm = new object[] { "" };
            }
            try
            {
                return com.AS_DataRequest(ProviderName, parm);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return com.AS_DataRequest(ProviderName, parm);
            }
            catch (TimeoutException exception2)
            {
                throw new COMException(exception2.GetType().FullName + Message);
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + exception3.Message);
            }
        }

        /// <summary>
        /// Unlike the other AS_ methods, a connection failure is reported with its own message and
        /// the command is not resent.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                this.com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception2)
            {
                throw new COMException(exception2.Message);
            }
            catch (TimeoutException exception3)
            {
                throw new COMException(exception3.GetType().FullName + Message);
            }
            catch (Exception exception4)
            {
                throw new COMException(exception4.GetType().FullName + exception4.Message);
            }
        }

        /// <summary>
        /// A connection failure reconnects and retries once. A timeout only reports the inactivity
        /// message.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException exception2)
            {
                throw new COMException(exception2.GetType().FullName + this.Message);
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + exception3.Message);
            }
        }

        /// <summary>
        /// The cast of pArrPrograma sits inside the try block, so a non-array argument comes back
        /// as a COMException. No failure leads to a reconnect or a retry.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pDataIN = (object[])pArrPrograma;
                object[] dataOut;
                com.BuscarPathProgramaArreglo(pDataIN, pStParams, pStTipUsua, pStCodUsua, out dataOut);
                // The out value is assigned only on success, since every failure path throws.
                pDataOUT = dataOut;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception2)
            {
                throw new COMException(exception2.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exception4)
            {
                throw new COMException(exception4.GetType().FullName + "  " + Message);
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + "  " + exception3.Message);
            }
        }

        /// <summary>
        /// A connection failure or timeout is only reported, and the channel is left as it is.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return this.com.BuscarFechaServidor();
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception2)
            {
                throw new COMException(exception2.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception4)
            {
                throw new COMException(exception4.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + "  " + exception3.Message);
            }
        }

        /// <summary>
        /// The cast is inside the try block, so wrong input is reported as a COMException. No
        /// reconnect is attempted.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception2)
            {
                throw new COMException(exception2.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exception4)
            {
                throw new COMException(exception4.GetType().FullName + "  " + Message);
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + "  " + exception3.Message);
            }
        }

        /// <summary>
        /// Failures are mapped to COMException without reconnecting.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                this.com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception2)
            {
                throw new COMException(exception2.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception4)
            {
                throw new COMException(exception4.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + "  " + exception3.Message);
            }
        }

        /// <summary>
        /// The retry path repeats the cast and the call after reconnecting. An exception from that
        /// second attempt leaves unwrapped.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] outArray;
                int result = this.com.EjecutarSQL((object[])pDataIN, out outArray, out pStError);
                pDataOUT = outArray;
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                object[] outArray;
                int result = this.com.EjecutarSQL((object[])pDataIN, out outArray, out pStError);
                pDataOUT = outArray;
                return result;
            }
            catch (TimeoutException exception2)
            {
                // The server may already have run the statement, so it is not sent again.
                this.InicializaServer();
                throw new COMException(exception2.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + "  " + exception3.Message);
            }
        }

        /// <summary>
        /// Returns the server's code unchanged. InicializaServer treats 1 as a failed login.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Saved before the call, so a later reconnect replays the most recent login
                // attempt even if that attempt failed. When InicializaServer calls this method,
                // the field is assigned to itself.
                g_data_in = p_data_in;
                object[] outArray;
                int result = this.com.ProgramLogin((object[])p_data_in, out outArray, out p_txtError);
                p_data_out = outArray;
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException ex)
            {
                // Connection and timeout failures here return 1, the failure code, with the
                // message in p_txtError instead of throwing. InicializaServer therefore raises that
                // message as a COM error and does not retry the original call.
                p_data_out = 0;
                // p_data_out is set to the integer 0 rather than an array, so callers have to
                // check the return code before reading it.
                p_txtError = ex.Message;
                return 1;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (Exception exception3)
            {
                // Unlike the other methods, the type name is not prefixed here; only the message
                // reaches COM.
                throw new COMException(exception3.Message);
            }
        }

        /// <summary>
        /// Failures are reported without reconnecting.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return this.com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception2)
            {
                throw new COMException(exception2.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception4)
            {
                throw new COMException(exception4.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + "  " + exception3.Message);
            }
        }

        /// <summary>
        /// Only the server's return code and output array are passed back. A connection failure or
        /// timeout is reported without reconnecting.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] inArray;
            // DBNull becomes {""}. Any other non-array value throws InvalidCastException before
            // the try block and so is not wrapped.
            if (pDataIN is DBNull)
            {
                inArray = new object[] { "" };
            }
            else
            {
                inArray = (object[])pDataIN;
            }
            try
            {
                object[] outArray;
                int result = this.com.Generic(inArray, out outArray);
                pDataOUT = outArray;
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception2)
            {
                throw new COMException(exception2.GetType().FullName + Message);
            }
            catch (TimeoutException exception3)
            {
                throw new COMException(exception3.GetType().FullName + Message);
            }
            catch (Exception exception4)
            {
                throw new COMException(exception4.GetType().FullName + exception4.Message);
            }
        }

        /// <summary>
        /// Rebuilds the session in two ordered steps. A new channel has to exist before the login
        /// is replayed on it, using g_data_in, which is null if no login was ever attempted. A
        /// COMException from here ends the caller's retry.
        /// </summary>
        private void InicializaServer()
        {
            this.Set_Appserver(this.g_valueA, this.g_valueB);
            // Because ProgramLogin turns connection and timeout failures into a return of 1, a
            // still-unreachable server surfaces here as a COMException that carries that failure's
            // message.
            if (this.ProgramLogin(this.g_data_in, out this.g_data_out, out this.g_Txterror) == 1)
            {
                throw new COMException(this.g_Txterror);
            }
        }

        /// <summary>
        /// Saves the arguments first so that later reconnects can reuse them.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            g_valueA = valueA;
            g_valueB = valueB;
            // Each call aborts the previous channel and replaces it. Dispose closes the current one.
            if (this.com != null)
            {
                ((IClientChannel)this.com).Abort();
            }
            // The replacement channel is created even when aborting the old one was the only
            // earlier step that ran. Every later call in this class uses this new channel.
            this.com = new KactusDiscovery.ServiceWrapper<ServiceReference.IAppServerService>(valueA, valueB).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Close on a faulted WCF channel throws, so a faulted channel is aborted and any other is
        /// closed gracefully.
        /// </summary>
        public void Dispose()
        {
            if (this.com != null)
            {
                IClientChannel channel = (IClientChannel)this.com;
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
