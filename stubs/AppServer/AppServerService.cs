// Stand-in for the application server: the service behind IAppServerService, one instance per
// session, over one in-memory SQLite database that all sessions share.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using AppServerBridge.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AppServer
{
    public class AppServerService : IAppServerService
    {
        readonly SqliteConnection db;
        readonly IDictionary<string, string> users;
        object company;

        /// <summary>The session's user once its login succeeded, else null.</summary>
        public string User { get; private set; }

        public AppServerService(SqliteConnection db, IDictionary<string, string> users)
        {
            this.db = db;
            this.users = users;
        }

        /// <summary>Opens the shared database, held open while the host runs, with the stand-in's own tables.</summary>
        public static SqliteConnection OpenDatabase(string name)
        {
            var db = new SqliteConnection($"Data Source={name};Mode=Memory;Cache=Shared");
            db.Open();
            Query(db, "CREATE TABLE SALIDAS (usuario, programa, fecha)", new object[0]);
            Query(db, "CREATE TABLE RMT (usuario, datos)", new object[0]);
            return db;
        }

        /// <summary>Runs sql with the values bound as @p1, @p2, …; returns the rows (at most max when max ≥ 0), each an object[].</summary>
        static object[] Query(SqliteConnection db, string sql, IEnumerable<object> values, int max = -1)
        {
            lock (db)
            {
                using var command = db.CreateCommand();
                command.CommandText = sql;
                int n = 0;
                foreach (object value in values)
                    command.Parameters.AddWithValue("@p" + ++n, value ?? DBNull.Value);
                var rows = new List<object>();
                using var reader = command.ExecuteReader();
                while ((max < 0 || rows.Count < max) && reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                }
                return rows.ToArray();
            }
        }

        object[] Query(string sql, params object[] values)
        {
            LoggedIn();
            return Query(db, sql, values);
        }

        string LoggedIn() => User ?? throw new FaultException("Sesión sin login: llame primero a ProgramLogin");

        static object[] FirstColumn(object[] rows) => rows.Select(r => ((object[])r)[0]).ToArray();

        static string Quote(object name) => "\"" + name.ToString().Replace("\"", "\"\"") + "\"";

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (pDataIN.Length > 1 && pDataIN[0] is string user && users.TryGetValue(user, out string password) && password.Equals(pDataIN[1]))
            {
                User = user;
                pDataOUT = new object[] { user };
                pStError = "";
                return 0;
            }
            pDataOUT = new object[0];
            pStError = "Usuario o clave no válidos";
            return 1;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            LoggedIn();
            company = pDataIN[0];
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = new object[] { LoggedIn(), company }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            LoggedIn();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg) =>
            Query("INSERT INTO SALIDAS (usuario, programa, fecha) VALUES (@p1, @p2, @p3)", User, pStCodProg, DateTime.Now);

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pArrPrograma.Select(code => (object)($"programas/{code}.exe" + (string.IsNullOrEmpty(pStParams) ? "" : " " + pStParams))).ToArray();
        }

        public int GenerarRMT(object[] pDataIN) =>
            (int)(long)((object[])Query("INSERT INTO RMT (usuario, datos) VALUES (@p1, @p2) RETURNING rowid", User, string.Join("|", pDataIN))[0])[0];

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            try
            {
                pDataOUT = Query((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                pStError = "";
                return 0;
            }
            catch (SqliteException e)
            {
                pDataOUT = new object[0];
                pStError = e.Message;
                return 1;
            }
        }

        // The contract gives this operation no known types, so an array can't reach the client in
        // its object result: the names come back as one text, separated by commas.
        public object AS_GetProviderNames() =>
            string.Join(",", FirstColumn(Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name")));

        public object AS_GetParams(string ProviderName, ref object OwnerData) =>
            FirstColumn(Query("SELECT name FROM pragma_table_info(@p1) ORDER BY cid", ProviderName));

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            LoggedIn();
            object[] rows = Query(db, string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + Quote(ProviderName) : CommandText, Params, Count);
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            object key = FirstColumn(Query("SELECT name FROM pragma_table_info(@p1) WHERE cid = 0", ProviderName))[0];
            return Query($"SELECT * FROM {Quote(ProviderName)} WHERE {Quote(key)} = @p1", Row);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            LoggedIn();
            return new object[] { ProviderName }.Concat(Data).ToArray();
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            LoggedIn();
            var errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    Query(db, $"INSERT INTO {Quote(ProviderName)} VALUES ({string.Join(", ", row.Select((_, i) => "@p" + (i + 1)))})", row);
                }
                catch (SqliteException e)
                {
                    errors.Add(e.Message);
                    if (MaxErrors >= 0 && errors.Count > MaxErrors)
                        break;
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData) =>
            Query(CommandText, Params as object[] ?? new[] { Params });
    }
}
