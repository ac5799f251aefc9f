// Stand-in for the application server's session: it answers from the arguments it gets and keeps
// only the user, the company, and the server's records and login count.
using System;
using System.Linq;
using System.Threading;
using KGnPatagBD.ServiceReference;

namespace AppServer
{
    class Session(Server server) : IKGnPatagWCF
    {
        public string User;
        public string Company;

        public override string ToString() => "[" + User + "/" + Company + "]";

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            if (pDataIN == null || pDataIN.Length < 2 || pDataIN.Take(2).Any(value => string.IsNullOrEmpty(value as string)))
            {
                pStError = "Usuario y clave son obligatorios";
                return 1;
            }
            User = (string)pDataIN[0];
            pDataOUT = new object[] { User, Interlocked.Increment(ref server.Logins) };
            pStError = "";
            return 0;
        }

        public void AsignaEmpresa(object[] pDataIN) => Company = pDataIN[0] as string;

        public DateTime BuscarFechaServidor() => DateTime.Now;

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            server.Records.GetOrAdd(ProviderName, _ => new()).Enqueue(Delta);
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            var records = server.Records.TryGetValue(ProviderName, out var queue) ? queue.ToArray() : new object[0];
            if (Count >= 0)
                records = records.Take(Count).ToArray();
            RecsOut = records.Length;
            return records;
        }

        /// <summary>The contract names no known type for this answer, so the names travel as one text.</summary>
        public object AS_GetProviderNames() => string.Join(",", server.Records.Keys);

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT) =>
            pDataOUT = pArrPrograma;

        public int GenerarRMT(object[] pDataIN) => pDataIN.Length;

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = pDataIN;
            pStError = "";
            return pDataIN.Length;
        }

        public object AS_DataRequest(string ProviderName, object[] Data) => Data;

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData) => Row;

        public object AS_GetParams(string ProviderName, ref object OwnerData) => OwnerData;

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData) { }

        public void ActualizarSalidas(string pStCodProg) { }
    }
}
