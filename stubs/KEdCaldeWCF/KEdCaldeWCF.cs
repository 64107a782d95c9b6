// Stand-in for the Kactus application server, which can't be had here: it serves the client's own
// IKEdCaldeWCF contract over net.tcp from an in-memory SQLite database seeded from datos.sql.
// Run: mono KEdCaldeWCF.exe PORT [IDLE_SECONDS]
namespace KEdCaldeWCF
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.Threading;
    using KEdCaldeBD.ServiceReference;
    using Mono.Data.Sqlite;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class KEdCaldeWCF : IKEdCaldeWCF
    {
        private static SqliteConnection db;
        private static TimeSpan inactividad;
        private object usuario;
        private object empresa;
        private Timer sesion;

        public static void Main(string[] args)
        {
            db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            Query(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datos.sql")));

            inactividad = TimeSpan.FromSeconds(args.Length > 1 ? int.Parse(args[1]) : 600);
            var binding = new NetTcpBinding(SecurityMode.None);
            binding.ReceiveTimeout = inactividad;
            var host = new ServiceHost(typeof(KEdCaldeWCF));
            var endpoint = host.AddServiceEndpoint(typeof(IKEdCaldeWCF), binding, "net.tcp://localhost:" + args[0] + "/KEdCaldeWCF");
            foreach (var operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new ObjectArrayKnown(operation));
            }
            host.Description.Behaviors.Add(new MonoFixes());
            host.Open();
            Console.WriteLine("KEdCaldeWCF listening on " + endpoint.Address);
            Thread.Sleep(Timeout.Infinite);
        }

        // Runs sql with args bound to its '?' placeholders (extra args are ignored);
        // returns the rows, each an object[] with DBNull as null.
        private static object[] Query(string sql, IEnumerable<object> args, out int changed)
        {
            lock (db)
            {
                using (var cmd = new SqliteCommand(sql, db))
                {
                    foreach (var arg in args.Take(sql.Count(c => c == '?')))
                        cmd.Parameters.Add(new SqliteParameter { Value = arg });
                    var rows = new List<object>();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                        }
                        reader.Close();
                        changed = reader.RecordsAffected;
                    }
                    return rows.ToArray();
                }
            }
        }

        private static object[] Query(string sql, params object[] args)
        {
            int changed;
            return Query(sql, args, out changed);
        }

        // Each request restarts the session's idle timer; a session idle for longer is dropped.
        internal void Activa(IContextChannel channel)
        {
            if (sesion == null)
                sesion = new Timer(_ => channel.Abort());
            sesion.Change(inactividad, Timeout.InfiniteTimeSpan);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            var rows = Query("SELECT COD_USUA, NOM_USUA, TIP_USUA FROM USUARIOS WHERE COD_USUA = ? AND CLAVE = ?", pDataIN);
            if (rows.Length == 0)
            {
                pDataOUT = null;
                pStError = "Usuario o clave incorrectos";
                return 1;
            }
            pDataOUT = (object[])rows[0];
            usuario = pDataOUT[0];
            pStError = "";
            return 0;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            empresa = pDataIN[0];
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = new[] { usuario, empresa }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Query("INSERT INTO SALIDAS VALUES (?, ?, ?)", pStCodProg, usuario, DateTime.Now);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(p => Query("SELECT PATH FROM PROGRAMAS WHERE COD_PROG = ?", p).Select(r => ((object[])r)[0]).FirstOrDefault()).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            var rows = Query("INSERT INTO RMT (COD_USUA, DATOS, FECHA) VALUES (?, ?, ?); SELECT last_insert_rowid()", usuario, string.Join("|", pDataIN), DateTime.Now);
            return Convert.ToInt32(((object[])rows[0])[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            try
            {
                pDataOUT = Query((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                pStError = "";
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = null;
                pStError = ex.Message;
                return 1;
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            var rows = Query(CommandText == "" ? "SELECT * FROM " + ProviderName : CommandText, Params);
            if (Count >= 0)
                rows = rows.Take(Count).ToArray();
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            var errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    Query("INSERT OR REPLACE INTO " + ProviderName + " VALUES (" + string.Join(", ", row.Select(v => "?")) + ")", row);
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            int changed;
            Query(CommandText, Params as object[] ?? new[] { Params }, out changed);
            Params = changed;
        }

        public object AS_GetProviderNames()
        {
            return string.Join(",", Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Select(r => ((object[])r)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Query("SELECT name FROM pragma_table_info(?)", ProviderName).Select(r => ((object[])r)[0]).ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            var key = ((object[])AS_GetParams(ProviderName, ref OwnerData))[0];
            return Query("SELECT * FROM " + ProviderName + " WHERE " + key + " = ?", Row).FirstOrDefault();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Data;
        }
    }

    // Mono's formatter ignores ServiceKnownType(typeof(object[])) on synchronous operations:
    // an object[] sent as object would fail to serialize and no reply would go out.
    class ObjectArrayKnown : DataContractSerializerOperationBehavior
    {
        public ObjectArrayKnown(OperationDescription operation) : base(operation) { }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return base.CreateSerializer(type, name, ns, new List<Type>(knownTypes ?? new Type[0]) { typeof(object[]) });
        }
    }

    // Mono's fault replies over net.tcp carry no RelatesTo header, so the client would never match them:
    // each fault is made here from the exception's message and related to the incoming message.
    // Mono's channel listener does not pass the binding's ReceiveTimeout on, so idle sessions are dropped here.
    class MonoFixes : IServiceBehavior, IErrorHandler, IDispatchMessageInspector
    {
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            ((KEdCaldeWCF)instanceContext.GetServiceInstance(request)).Activa(OperationContext.Current.Channel);
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState) { }

        public bool HandleError(Exception error)
        {
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            fault = Message.CreateMessage(version, MessageFault.CreateFault(new FaultCode("Receiver"), error.Message), null);
            fault.Headers.RelatesTo = OperationContext.Current.IncomingMessageHeaders.MessageId;
        }

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcher dispatcher in host.ChannelDispatchers)
            {
                dispatcher.ErrorHandlers.Add(this);
                foreach (var endpoint in dispatcher.Endpoints)
                    endpoint.DispatchRuntime.MessageInspectors.Add(this);
            }
        }

        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters) { }

        public void Validate(ServiceDescription description, ServiceHostBase host) { }
    }
}
