// Stand-in for the application server, which can't be had here: it hosts the service contract
// over net.tcp, one service instance per session, and answers from what it receives.
namespace AppServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;
    using AppServerBridge.ServiceReference;

    public static class Program
    {
        public static void Main(string[] args)
        {
            using (Start(int.Parse(args[0])))
            {
                Console.WriteLine("Stand-in application server listening on net.tcp://localhost:" + args[0] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public static ServiceHost Start(int port)
        {
            var host = new ServiceHost(typeof(AppServerService));
            host.AddServiceEndpoint(typeof(IAppServerService), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + port + "/");
            host.Open();
            return host;
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServerService : IAppServerService
    {
        /// <summary>Each call received, as one line: the operation and its values.</summary>
        public static readonly List<string> Calls = new List<string>();
        private static readonly Dictionary<string, object> Providers = new Dictionary<string, object>();
        private object user, company;

        private static void Log(string operation, params object[] values)
        {
            string line = operation + "(" + string.Join(", ", values.Select(Format)) + ")";
            lock (Calls)
            {
                Calls.Add(line);
            }
            Console.WriteLine(line);
        }

        private static string Format(object value)
        {
            if (value is object[] array)
            {
                return "{" + string.Join(", ", array.Select(Format)) + "}";
            }
            if (value is byte[] bytes)
            {
                return "bytes[" + bytes.Length + "]";
            }
            return value is string ? "\"" + value + "\"" : (value ?? "null").ToString();
        }

        private static bool FirstIsEmpty(object[] data) => data == null || data.Length == 0 || string.IsNullOrEmpty(data[0] as string);

        private static object Stored(string providerName)
        {
            lock (Providers)
            {
                if (!Providers.TryGetValue(providerName ?? "", out object data))
                {
                    throw new FaultException("Provider " + providerName + " holds nothing");
                }
                return data;
            }
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Log("AS_ApplyUpdates", ProviderName, Delta, MaxErrors, OwnerData);
            lock (Providers)
            {
                Providers[ProviderName ?? ""] = Delta;
            }
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Log("AS_GetRecords", ProviderName, Count, Options, CommandText, Params, OwnerData);
            object data = Stored(ProviderName);
            RecsOut = 1;
            return data;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Log("AS_DataRequest", ProviderName, Data);
            Stored(ProviderName);
            return Format(Data);
        }

        public object AS_GetProviderNames()
        {
            Log("AS_GetProviderNames");
            lock (Providers)
            {
                return string.Join(",", Providers.Keys);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Log("AS_GetParams", ProviderName, OwnerData);
            Stored(ProviderName);
            return ProviderName + ":" + OwnerData;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Log("AS_RowRequest", ProviderName, Row, RequestType, OwnerData);
            Stored(ProviderName);
            return Row;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Log("AS_Execute", ProviderName, CommandText, Params, OwnerData);
            Stored(ProviderName);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Log("ProgramLogin", (object)pDataIN);
            pDataOUT = null;
            pStError = "";
            if (FirstIsEmpty(pDataIN))
            {
                pStError = "Login refused: no user given";
                return 1;
            }
            this.user = pDataIN[0];
            pDataOUT = new object[] { this.user };
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Log("Generic", (object)pDataIN);
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Log("BuscarFechaServidor");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Log("ActualizarSalidas", pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Log("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
            pDataOUT = pArrPrograma.Select(program => (object)(pStTipUsua + "/" + pStCodUsua + "/" + program + "?" + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Log("GenerarRMT", (object)pDataIN);
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Log("AsignaEmpresa", (object)pDataIN);
            this.company = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Log("EjecutarSQL", (object)pDataIN);
            pDataOUT = null;
            pStError = "";
            if (FirstIsEmpty(pDataIN))
            {
                pStError = "No statement given";
                return 1;
            }
            pDataOUT = new object[] { pDataIN[0], this.user, this.company };
            return 0;
        }
    }
}
