/*
 * Exposes a remote WCF service to COM clients: each public method forwards its arguments to the
 * channel in `com` and returns the result. COM variants become the `object[]` the contract
 * expects, with DBNull and non-array values wrapped first. Set_Appserver must run first, because
 * it builds the channel, and ProgramLogin should run next, because it saves the login data used
 * for reconnecting. On a communication or timeout failure some methods call InicializaServer to
 * rebuild the channel, log in again and retry once. Other failures are rethrown as COMException so
 * the COM caller receives an error HRESULT.
 */
using System;
using KEdCaldeBD.ServiceReference;

namespace KEdCaldeBD
{
    using System.ServiceModel;
    using System.Runtime.InteropServices;
    using Midas;

    /// <summary>
    /// COM-visible contract for the calls that sit outside the provider-style AS_ methods. It lists
    /// the login, generic call, server date, SQL and program-path operations.
    /// </summary>
    [Guid("B2C16ECC-1743-41F3-BE72-E05391147D86")]
    [ComVisible(true)]
    public interface IKEdCalde
    {

        void Set_Appserver(string pStServidor, string pStPuerto);
        /// <summary>
        /// Returns the service's login code. InicializaServer treats a result of 1 as failure and
        /// throws with the returned error text.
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

    /// <summary>
    /// COM class registered under a fixed ProgId. Until Set_Appserver assigns `com`, every
    /// forwarded call throws NullReferenceException. The general catch clause then turns that into
    /// a COMException whose text starts with System.NullReferenceException.
    /// </summary>
    [Guid("F63A980F-388C-4704-9317-9642E05AF1DC")]
    [ProgId("KEdCaldeBD.KEdCalde")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class KEdCalde : IKEdCalde, IAppServer, IDisposable
    {

        /// <summary>
        /// Service channel created by Set_Appserver and replaced by each later call to it,
        /// including the reconnect in InicializaServer. Dispose closes or aborts it.
        /// </summary>
        private IKEdCaldeWCF com;
        /// <summary>
        /// Login input kept by ProgramLogin so InicializaServer can repeat the same login after a
        /// reconnect.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Server and port from the last Set_Appserver call, reused by InicializaServer to rebuild
        /// the channel.
        /// </summary>
        private string g_Servidor;
        private string g_Puerto;
        
        /// <summary>
        /// User-facing inactivity text placed after the exception type name when a communication or
        /// timeout failure is not retried.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Forwards a delta of changes to the service. A communication or timeout failure triggers
        /// one reconnect and one retry.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {

            object DataOut;
            try
            {
                DataOut = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM interop marshals as a null
                // variant rather than an empty object reference.
                if (DataOut == null)
                    return DBNull.Value;
                else
                    return DataOut;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this clause must stay
                // above the CommunicationException clause. Otherwise service-side faults would
                // trigger a reconnect instead of reaching the caller with their message.
                throw new COMException(ex.Message);

            }
            catch(CommunicationException ex) 
            {
               
                // Exceptions thrown inside a catch block are not caught by the sibling clauses. If
                // the reconnect or the retried call fails, the raw exception reaches the caller
                // without COMException wrapping.
                InicializaServer();
                DataOut = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (DataOut == null)
                    return DBNull.Value;
                else
                    return DataOut;
            }
            
            catch (TimeoutException ex)
            {

                // TimeoutException is not a CommunicationException, so it needs its own clause to
                // get the same reconnect and retry.
                InicializaServer();
                DataOut = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (DataOut == null)
                    return DBNull.Value;
                else
                    return DataOut;
            }

            catch (Exception ex)
            {
                // Any other exception is rethrown with its type name and message joined directly,
                // with no separator.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Fetches records through the service, normalizing CommandText and Params before the call.
        /// A communication or timeout failure triggers one reconnect and one retry.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // Null command text is sent as an empty string.
            if (CommandText == null)
                CommandText = "";
            if (Params is DBNull)
                Params = "";

            object[] param;
            // An array is passed through unchanged; any other value becomes a one-element array.
            // For example, DBNull first becomes "" and is sent as [""], and the integer 5 is sent
            // as [5].
            if ((Params is object[]) && (!(Params is DBNull)))
                param = (object[])Params;
            else
            {
                param = new object[1];
                param[0] = Params;

            }

            object DataOut;
            try
            {
              
                DataOut = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param, ref OwnerData);
                // The COM caller's Params is reset to "" after the call. Values the service writes
                // back into `param` are not returned to the caller.
                Params = "";
                return DataOut;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }

            catch(CommunicationException ex) 
            {

                InicializaServer();
                DataOut = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param, ref OwnerData);
                Params = "";
                return DataOut;
            }

            catch (TimeoutException ex)
            {
                InicializaServer();
                DataOut = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param, ref OwnerData);
                Params = "";
                return DataOut;
               
            }

            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Sends a data request to the service; only a CommunicationException gets a reconnect and
        /// retry.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] param;
            // The cast runs before the try block. A Data value that is neither DBNull nor an
            // object array throws InvalidCastException directly, without conversion to
            // COMException.
            if (!(Data is DBNull))
                param = (object[])Data;
            else
            {
                param = new object[1];
                param[0] = "";

            }
            try
            {               
                return com.AS_DataRequest(ProviderName, param);

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }

            catch(CommunicationException ex) 
            {

                InicializaServer();
                return com.AS_DataRequest(ProviderName, param);

            }

            catch (TimeoutException ex)
            {
                // Unlike AS_ApplyUpdates and AS_GetRecords, a timeout here is not retried. The
                // caller gets the exception type name followed by the inactivity text.
                throw new COMException(ex.GetType().FullName + Message);
            }


            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's provider names, reconnecting and retrying once only on a
        /// CommunicationException.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }

            catch (FaultException ex)
            {

                throw new COMException(ex.Message);
            }
            
            catch(CommunicationException ex) 
            {

                InicializaServer();
                return com.AS_GetProviderNames();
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

        /// <summary>
        /// Same pattern as AS_GetProviderNames: one retry on a CommunicationException, and timeouts
        /// reported with the inactivity text.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
           
            catch(CommunicationException ex) 
            {

                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);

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

        /// <summary>
        /// Same pattern as AS_GetParams, passing Row and RequestType through unchanged.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }

            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
           
            catch(CommunicationException ex) 
            {

                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);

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

        /// <summary>
        /// Never retries. A CommunicationException is reported with only its own message, and a
        /// timeout with the type name plus the inactivity text.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
                       
            catch(CommunicationException ex ) 
            {

                throw new COMException(ex.Message);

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

        /// <summary>
        /// Rebuilds the channel from the saved server and port, then repeats the saved login. Every
        /// retry path depends on Set_Appserver and ProgramLogin having run earlier.
        /// </summary>
        private void InicializaServer()
        {
            
            Set_Appserver(g_Servidor, g_Puerto);
            // A login result of 1 aborts the retry with the service's error text. A result of 0,
            // which ProgramLogin also returns when the channel cannot be reached, lets the caller
            // go on to its retry.
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1) throw new COMException(g_Txterror);
        
        }

        /// <summary>
        /// Logs in through the service and copies the output array back as a COM variant.
        /// Connection problems are reported through the return value and out parameters rather than
        /// thrown.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {

            try
            {
                // Saved before the cast, so even input that fails the cast is what
                // InicializaServer will later replay. A non-array input throws
                // InvalidCastException inside the try, and the general clause turns it into a
                // COMException.
                g_data_in = p_data_in;
                object[] pDataIN = (object[])p_data_in;
                object[] pDataOUT;
                int Retorno = com.ProgramLogin(pDataIN, out pDataOUT, out p_txtError);               
                p_data_out = pDataOUT;
               
                return Retorno;
            }

            catch (FaultException ex)
            {
                throw new COMException(ex.Message);

            }

           
            catch(CommunicationException ex) 
            {

                // Communication and timeout failures return 0, with p_data_out set to the integer
                // 0 and p_txtError holding the exception message.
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

        /// <summary>
        /// Forwards a generic request. A DBNull input is sent as [""]; any other input must already
        /// be an object array.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            
            object[] param;
            if (pDataIN is DBNull)
            {
                param = new object[1];
                param[0] = "";
            }
            else
                param = (object[])pDataIN;
  
            try
            {
                object[] pDataOUT2;
                int Retorno = com.Generic(param, out pDataOUT2);               
                pDataOUT = pDataOUT2;
                
                return Retorno;

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }

           
            catch(CommunicationException ex) 
            {
                // No reconnect here. Both communication and timeout failures produce the type name
                // followed by the inactivity text.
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

        /// <summary>
        /// This method and the ones that follow, up to AsignaEmpresa, never retry. Communication
        /// and timeout failures give the type name, two spaces, then the inactivity text.
        /// </summary>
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

            catch(CommunicationException ex) 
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

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch(CommunicationException ex) 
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

                object[] pDataOUT2;             
                // The cast sits inside the try, so a non-array argument becomes a COMException
                // through the general clause.
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out pDataOUT2);

                pDataOUT = pDataOUT2;


            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch(CommunicationException ex) 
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

                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }

            catch(CommunicationException ex) 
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

                com.AsignaEmpresa((object[])pDataIN);

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }

            catch(CommunicationException ex) 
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
        /// Runs SQL through the service and returns its code and error text. A communication or
        /// timeout failure triggers one reconnect and one retry with the same input.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {

                object[] pDataOUT2;
                int Retorno= com.EjecutarSQL((object[])pDataIN, out pDataOUT2,out  pStError);

                pDataOUT = pDataOUT2;

                return Retorno;
            }

            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }

            catch(CommunicationException ex) 
            {

                // pDataOUT and pStError are assigned only by the retried call. If InicializaServer
                // throws first, the exception leaves the method before they are set.
                InicializaServer();
                object[] pDataOUT3;
                int Retorno =com.EjecutarSQL((object[])pDataIN, out pDataOUT3,out  pStError);

                pDataOUT = pDataOUT3;

                return Retorno;

            }

            catch (TimeoutException ex)
            {
                InicializaServer();
                object[] pDataOUT3;
                int Retorno= com.EjecutarSQL((object[])pDataIN, out pDataOUT3,out  pStError);

                pDataOUT = pDataOUT3;

                return Retorno;
            }
            catch (Exception ex)
            {

                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the address for later reconnects and replaces `com` with a new channel for that
        /// server and port.
        /// </summary>
        public void Set_Appserver(string pStServidor, string pStPuerto)
        {
            g_Servidor = pStServidor;
            g_Puerto = pStPuerto;
            com = new KactusDiscovery.ServiceWrapper<IKEdCaldeWCF>(pStServidor, pStPuerto).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Releases the current channel, if one was created.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                // Close on a faulted channel throws CommunicationObjectFaultedException, so a
                // faulted channel is aborted instead.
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
