/*
 * Moves rows between the ETL and an Oracle database through Oracle.ManagedDataAccess: opening
 * sessions, running statements and queries, bulk inserting, merging into target tables and
 * handling transactions. Every write path (Inserir, InserirUnfold, UpsertNormal) groups rows into
 * batches of the stride size and sends each batch to ExecutarArrayBind, which runs one statement
 * over whole columns of values using array binding. Column types and cleaning come from the
 * datamart field list returned by Webservice_old.GetDatamartFields, matched to row values by
 * position. The instance keeps one connection, one optional open transaction and the last query's
 * column list. Conectar, or its lazy form that only stores the connection string, must come first,
 * and IniciaTransacao before Commit or Rollback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oracle.ManagedDataAccess.Client;
using Telviren.Extrator.Core.Lib;
using Telviren.Extrator.Core.Internals;
using System.Data.Common;
using System.Data;
using Newtonsoft.Json.Linq;

namespace Telviren.Extrator.Core.Drivers
{
    public class OracleDB : DatabaseDriver
    {

        /// <summary>
        /// Batch size taken from the BATCH_SIZE environment variable when the instance is built, or
        /// 10000 if it is unset; a value that is not an integer makes Int32.Parse throw during
        /// construction. Each write method can still use Helpers.GetStride instead when
        /// Helpers.StrideIsSet is true.
        /// </summary>
        private int _stride = System.Environment.GetEnvironmentVariable("BATCH_SIZE") != null ? Int32.Parse(System.Environment.GetEnvironmentVariable("BATCH_SIZE")) : 10000;

        /// <summary>
        /// Altera stride de processamento
        /// </summary>
        /// <param name="i"></param>
        public void SetStride(int i)
        {
            // Changes only the instance default; it has no effect on a call where
            // Helpers.StrideIsSet is true.
            _stride = i;
        }

        /// <summary>
        /// One-shot load: opens its own connection, starts a transaction, inserts all rows unmapped
        /// and commits.
        /// </summary>
        public static void Inserir(string cs, IEnumerable<object[]> _lstOrigem, string tabelaDestino)
        {
            Inserir(cs, _lstOrigem, tabelaDestino, null, null);
        }

        /// <summary>
        /// executar_pos is run before any rows are inserted, as the instance Inserir does with it.
        /// </summary>
        public static void Inserir(string cs, IEnumerable<object[]> _lstOrigem, string tabelaDestino, string executar_pos)
        {
            Inserir(cs, _lstOrigem, tabelaDestino, null, executar_pos);
        }

        /// <summary>
        /// If Inserir throws, Commit is never reached and the transaction stays uncommitted on this
        /// private instance.
        /// </summary>
        public static void Inserir(string cs, IEnumerable<object[]> _lstOrigem, string tabelaDestino, dlg_map _map = null, string executar_pos = null)
        {
            var db = new OracleDB();
            db.Conectar(cs);
            db.IniciaTransacao();
            db.Inserir(_lstOrigem, tabelaDestino, _map, executar_pos);
            db.Commit();
        }

        private OracleConnection _conn;
        private bool _Conectado = false;
        /// <summary>
        /// Null until Query runs; after that it holds the anonymous column descriptions built by
        /// SetarNomesColunas for the latest query.
        /// </summary>
        private List<object> colunas = null;
        /// <summary>
        /// Set by IniciaTransacao and cleared by Commit or Rollback; Executar and ExecutarArrayBind
        /// attach it to their commands, while Execute, QueryRaw and Query do not.
        /// </summary>
        private OracleTransaction _trans = null;
        private bool _autoTruncate = false;
        private string connectionString;

        /// <summary>
        /// The flag is only read by _Upsert, where it is passed to Helpers.PreparaComando.
        /// </summary>
        public void AutoTruncate(bool autoTruncate)
        {
            _autoTruncate = autoTruncate;
        }

        public void Conectar(string cs)
        {
            Conectar(cs, false);
        }

        /// <summary>
        /// With lazyLoading true only the connection string is stored; the methods that need a
        /// connection later call Conectar themselves when _Conectado is still false.
        /// </summary>
        public void Conectar(string cs, bool lazyLoading)
        {
            connectionString = cs;
            if (lazyLoading)
            {
                return;
            }
            try
            {
                var conn = new OracleConnection(cs);
                Telviren.Extrator.Core.Lib.Log.Info("Abrindo conexão com Oracle Database");
                conn.Open();
                _conn = conn;
                // Fixes the session date and timestamp format so that implicit conversions between
                // dates and text in this session use 'YYYY-MM-DD HH24:MI:SS', for example
                // '2020-01-31 13:05:00'.
                var query = "ALTER SESSION SET NLS_DATE_FORMAT = 'YYYY-MM-DD HH24:MI:SS'";
                var cmd = new OracleCommand(query, _conn);
                cmd.ExecuteNonQuery();
                query = "ALTER SESSION SET NLS_TIMESTAMP_FORMAT = 'YYYY-MM-DD HH24:MI:SS'";
                var cmd2 = new OracleCommand(query, _conn);
                cmd2.ExecuteNonQuery();
                query = "ALTER SESSION DISABLE PARALLEL DML";
                var cmd3 = new OracleCommand(query, _conn);
                cmd3.ExecuteNonQuery();
                // Set only after all three session commands succeed, so a failed ALTER SESSION
                // leaves the instance marked disconnected and a later call will try to connect
                // again.
                _Conectado = true;
                PoolConexoes.Novo(this);
            }
            catch (Exception ex)
            {
                // Only the message of the original error is carried into the new exception.
                throw new Exception("Oracle connect: " + ex.Message);
            }
        }
        /// <summary>
        /// Safe to call repeatedly: it does nothing when there is no open connection.
        /// </summary>
        public void Desconectar()
        {
            if (!_Conectado || _conn == null)
                return;
            _conn.Close();
            _Conectado = false;
            Telviren.Extrator.Core.Lib.Log.Info("Conexão Oracle encerrada!");
        }
        /// <summary>
        /// Statement runner used inside transactional work: it connects on demand, attaches the
        /// open transaction if there is one, sets no timeout and lets provider errors pass
        /// unwrapped.
        /// </summary>
        public bool Executar(string query)
        {
            if (!_Conectado)
            {
                if (!String.IsNullOrEmpty(connectionString))
                {
                    Conectar(connectionString);
                }
                else
                {
                    throw new Exception("Tentativa de fazer query com banco de dados deconectado!");
                }
            }
            var driver = new OracleCommand(query, _conn);
            if (_trans != null)
            {
                driver.Transaction = _trans;
            }
            driver.CommandTimeout = 0;
            driver.ExecuteNonQuery();
            return true;
        }

        /// <summary>
        /// Removes every row that repeats another row's key columns, keeping per key group only the
        /// row with the lowest ROWID. Key names are upper-cased and quoted, so they must match the
        /// stored column names exactly.
        /// </summary>
        public void Desduplicar(string tabela, string[] colunasChave)
        {
            var campos = String.Join(", ", colunasChave.Select(z => "\"" + z.ToUpper() + "\"").ToArray());
            Telviren.Extrator.Core.Lib.Log.Info("Verificando registros duplicados...");

            // Example: keys {"id","data"} give PARTITION BY "ID", "DATA"; in a group of three rows
            // with the same key, the rows numbered 2 and 3 are deleted.
            var sql = $"DELETE FROM {tabela} WHERE ROWID IN (SELECT RID FROM (SELECT ROWID AS RID, ROW_NUMBER() OVER (PARTITION BY {campos} ORDER BY ROWID) AS RN FROM {tabela}) WHERE RN > 1)";

            Executar(sql);

            Telviren.Extrator.Core.Lib.Log.Info("Registros duplicados verificados.");
        }

        /// <summary>
        /// Differs from Executar in that it never attaches _trans and wraps any error as "Oracle
        /// query: " plus the message.
        /// </summary>
        public void Execute(string query)
        {
            try
            {
                if (!_Conectado)
                {
                    if (!String.IsNullOrEmpty(connectionString))
                    {
                        Conectar(connectionString);
                    }
                    else
                    {
                        throw new Exception("Tentativa de fazer query com banco de dados deconectado!");
                    }
                }
                var cmd = new OracleCommand(query, _conn);
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                throw new Exception("Oracle query: " + e.Message);
            }
        }
        /// <summary>
        /// Reads the login from the connection string, e.g. "Data Source=x;User Id=etl;..." returns
        /// "etl". The match on "User Id=" is case-sensitive; if it is absent, indexing [1] throws
        /// IndexOutOfRangeException.
        /// </summary>
        public string GetUsername()
        {
            if (String.IsNullOrEmpty(connectionString))
            {
                throw new Exception("Falha ao obter usuário do banco de dados. Connection string não foi informada.");
            }

            var separador_connstring = connectionString.Split(new string[] { "User Id=" }, StringSplitOptions.None)[1];
            var separador_login = separador_connstring.Split(';')[0];
            return separador_login;
        }

        // DATAWAREHOUSE_URL aponta o serviço de datas do warehouse para outro endereço (termina em "/").
        private static string DatawarehouseUrl => string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DATAWAREHOUSE_URL")) ? "https://bi.datawarehouse.example/" : Environment.GetEnvironmentVariable("DATAWAREHOUSE_URL");

        /// <summary>
        /// Returns when a table was created. Connected instances read ALL_OBJECTS directly;
        /// unconnected ones ask the warehouse date service over HTTP for the user and table
        /// instead, without opening a connection.
        /// </summary>
        public DateTime GetCreatedDate(string Tabela)
        {
            Tabela = Tabela.ToUpper();
            if (_Conectado)
            {
                // Single quotes in the name are doubled so the name stays a single SQL literal;
                // FETCH FIRST ROW ONLY picks one row when several owners have a table with that
                // name.
                var query = @"SELECT CAST(CREATED AS TIMESTAMP) created
                    FROM ALL_OBJECTS
                    WHERE OBJECT_TYPE = 'TABLE'
                    AND OBJECT_NAME = '" + Tabela.ToUpper().Replace("'", "''") + @"'
                    FETCH FIRST ROW ONLY";
                var dt = QueryRaw(query);
                if (dt.Rows.Count == 0)
                {
                    throw new Exception("Tabela " + Tabela + " não existe no destino!");
                }
                return (DateTime)dt.Rows[0][0];
            }
            else
            {
                // Needs a connection string containing "User Id=" even here, since GetUsername
                // throws otherwise.
                var user = GetUsername();
                var request = new JsonAPI();
                var data = (JObject)request.Get(DatawarehouseUrl + "api/internal/datawarehousedate/getDate/"+user+"/"+Tabela);
                if (data.ContainsKey("error"))
                {
                    throw new Exception(data["error"].ToString());
                }
                // The service must answer with "date" in exactly yyyy-MM-dd HH:mm:ss form, or
                // ParseExact throws FormatException.
                return DateTime.ParseExact(data["date"].ToString(), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
            
        }

        /// <summary>
        /// Loads the full result into memory as a DataTable; the reader and command are disposed
        /// before returning, so it suits small lookups such as GetCreatedDate.
        /// </summary>
        public System.Data.DataTable QueryRaw(string query)
        {
            try
            {
                if (!_Conectado)
                {
                    if (!String.IsNullOrEmpty(connectionString))
                    {
                        Conectar(connectionString);
                    }
                    else
                    {
                        throw new Exception("Tentativa de fazer query com banco de dados deconectado!");
                    }
                }
                using(var cmd = new OracleCommand(query, _conn))
                {
                    cmd.CommandTimeout = 0;
                    using (var result = cmd.ExecuteReader())
                    {
                        System.Data.DataTable dt = new System.Data.DataTable();
                        dt.Load(result);
                        return dt;
                    }
                }
                
            }
            catch (Exception e)
            {
                throw new Exception("Oracle query: " + e.Message);
            }
        }

        /// <summary>
        /// Streams results: the open reader is handed to an Iterador instead of being loaded, so
        /// the connection stays busy until the caller finishes iterating.
        /// </summary>
        public Iterador Query(string query)
        {
            try
            {
                if (!_Conectado)
                {
                    if (!String.IsNullOrEmpty(connectionString))
                    {
                        Conectar(connectionString);
                    }
                    else
                    {
                        throw new Exception("Tentativa de fazer query com banco de dados deconectado!");
                    }
                }
                var cmd = new OracleCommand(query, _conn);
                cmd.CommandTimeout = 0;
                Log.Info("Executando query.", true, true);
                var result = cmd.ExecuteReader();
                Log.Info("Retornando iterador.", true, true);
                // Records the column list before returning, so GetNomesColunas describes this
                // query from here on.
                SetarNomesColunas(result);
                // The callback lets the Iterador run the same query again through this driver.
                return new Iterador(result, () => Query(query));
            }
            catch (Exception e)
            {              
                throw new Exception("Oracle query: " + e.Message);
            }
        }

        /// <summary>
        /// Variant of Inserir where the map turns one source row into zero or more target rows; the
        /// batch counter counts target rows, while i counts source rows for the progress log.
        /// </summary>
        public void InserirUnfold(IEnumerable<object[]> _lstOrigem, string tabelaDestino, dlg_map_unfold _map, string executar_pos = null)
        {
            if (executar_pos != null && executar_pos != "")
            {
                Log.Info("Limpando dados no destino");
                Executar(executar_pos);
                Log.Info("Iniciando processo de carga");
            }
            string statement = null;
            var stride = _stride;
            // A stride from Helpers overrides the instance value for this call only.
            if (Lib.Helpers.StrideIsSet())
            {
                stride = Lib.Helpers.GetStride();
            }
            List<object[]> lst = new List<object[]>();
            // empty cache
            if (_lstOrigem is Iterador)
            {
                ((Iterador)_lstOrigem).NotUseCache();
            }
            // count is the number of target rows added so far, i the number of source rows read.
            int count = 0;
            int i = 0;
            foreach (object[] row in _lstOrigem)
            {
                i++;
                if (i % stride == 0)
                {
                    Log.Info("Processando " + i.ToString("N0") + " e inserindo " + count.ToString("N0"));
                }
                // processa origens no map
                var rows = _map(row);
                // A null result from the map skips the source row without stopping the load.
                if (rows != null)
                {
                    foreach (var prow in rows)
                    {
                        // if first row, build statement
                        if (statement == null)
                        {
                            // The INSERT has no column list and one positional placeholder per
                            // value of the first mapped row, e.g. 3 values give VALUES (:0,:1,:2);
                            // every later row is bound against these placeholders, so all must
                            // have the same width and the target table's column order.
                            statement = $"INSERT INTO {tabelaDestino} VALUES ({String.Join(",", Enumerable.Range(0, prow.Length).Select(z => $":{z}"))})";
                        }

                        // flush periodicamente
                        if ((count % stride == 0 && count > 0))
                        {
                            // The flush happens before the current row is added: with stride 3,
                            // rows 0 to 2 are collected, and when count reaches 3 those three are
                            // sent and a new list starts with row 3.
                            Log.Info("Processando " + i.ToString("N0") + " e inserindo " + count.ToString("N0"));
                            ExecutarArrayBind(statement, lst);
                            // clear list
                            lst = null;
                            lst = new List<object[]>();

                        }
                        // add row
                        lst.Add(prow);
                        // Since % and * associate left to right this reads ((count % stride) *
                        // 100) == 0, so the forced collection runs at each count that is a
                        // multiple of stride, e.g. 10000 and 20000 with the default stride.
                        if ((count % stride * 100) == 0 && count > 0)
                        {
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect();
                        }
                        count++;
                    }
                }
            }
            // flush em linhas restantes
            if (lst.Count > 0)
            {
                // Also runs when the source yielded nothing mappable: lst is then empty and
                // statement stays null, so no database call is made.
                Log.Info(_lstOrigem.GetType() == typeof(List<object[]>) ? "Inserindo " + count.ToString("N0") + " de " + _lstOrigem.Count().ToString("N0") : "Inserindo " + count.ToString("N0"));
                ExecutarArrayBind(statement, lst);
            }
        }



        /// <summary>
        /// Main bulk load: an optional statement in executar_pos runs first (usually to clear the
        /// target), then rows, passed through _map when given, are sent in batches of stride rows
        /// by array binding.
        /// </summary>
        public void Inserir(IEnumerable<object[]> _lstOrigem, string tabelaDestino, dlg_map _map = null, string executar_pos = null)
        {
            if (executar_pos != null && executar_pos != "")
            {
                Log.Info("Limpando dados no destino");
                Executar(executar_pos);
            }
            string statement = null;
            var stride = _stride;
            if (Lib.Helpers.StrideIsSet())
            {
                stride = Lib.Helpers.GetStride();
            }
            List<object[]> lst = new List<object[]>();
            // empty cache
            if (_lstOrigem is Iterador)
            {
                ((Iterador)_lstOrigem).NotUseCache();
            }

            int count = 0;
            foreach (object[] row in _lstOrigem)
            {
                // processa origens no map
                var rows = _map == null ? row : _map(row);

                // A null result from the map drops that row; only kept rows advance count.
                if (rows != null)
                {
                    // The first kept row fixes the placeholder count for every batch, so rows must
                    // all have the same length.
                    if (statement == null)
                    {
                        // if first row, build statement
                        statement = $"INSERT INTO {tabelaDestino} VALUES ({String.Join(",", Enumerable.Range(0, rows.Length).Select(z => $":{z}"))})";
                    }
                    // flush periodicamente
                    if ((count % stride == 0 && count > 0))
                    {
                        // The total is shown only when the source is exactly a List<object[]>,
                        // where Count() does not enumerate a second time.
                        Log.Info(_lstOrigem.GetType() == typeof(List<object[]>) ? "Inserindo " + count.ToString("N0") + " de " + _lstOrigem.Count().ToString("N0") : "Inserindo " + count.ToString("N0"));
                        ExecutarArrayBind(statement, lst);
                        // clear list
                        lst = null;
                        lst = new List<object[]>();
                    }
                    // Same left-to-right reading as in InserirUnfold: it fires whenever count is a
                    // nonzero multiple of stride.
                    if ((count % stride * 100) == 0 && count > 0)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                    }
                    // add row
                    lst.Add(rows);
                    count++;
                }
            }
            // flush em linhas restantes
            if (lst.Count > 0)
            {
                Log.Info(_lstOrigem.GetType() == typeof(List<object[]>) ? "Inserindo " + count.ToString("N0") + " de " + _lstOrigem.Count().ToString("N0") : "Inserindo " + count.ToString("N0"));
                // Sends the last partial batch, e.g. 25000 rows with stride 10000 give batches of
                // 10000, 10000 and this final 5000.
                ExecutarArrayBind(statement, lst);
            }
        }



        /// <summary>
        /// Runs one statement over a whole batch: values are regrouped into one array per column,
        /// each converted by the datamart field at the same position, and bound as array parameters
        /// so Oracle runs the statement once per row in a single round trip.
        /// </summary>
        private void ExecutarArrayBind(string statement, List<object[]> lst)
        {
            if (!_Conectado)
            {
                if (!String.IsNullOrEmpty(connectionString))
                {
                    Conectar(connectionString);
                }
                else
                {
                    throw new Exception("Tentativa de fazer execução com banco de dados deconectado!");
                }
            }
            try
            {
                // Field i of the datamart list describes value i of each row; if the service
                // returns null, every column is bound as text.
                List<DmField> campos = Webservice_old.GetDatamartFields();
                if (campos == null)
                {
                    campos = new List<DmField>();
                }
                var arr = campos.ToArray();
                OracleCommand ora4insert = new OracleCommand();
                ora4insert.CommandTimeout = 0;
                ora4insert.CommandText = statement;
                ora4insert.Connection = _conn;

                if (_trans != null)
                {
                    ora4insert.Transaction = _trans;
                }
                // ArrayBindCount tells the provider how many array elements each parameter
                // carries, i.e. how many times the statement runs.
                ora4insert.ArrayBindCount = lst.Count;

                // Maps column position to its array of values, one slot per row in the batch; a
                // row shorter than the others leaves its missing slots null.
                Dictionary<int, object[]> cols = new Dictionary<int, object[]>();
                int rowcnt = 0;
                foreach (var row in lst)
                {
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (!cols.ContainsKey(i))
                        {
                            cols.Add(i, new object[lst.Count]);
                        }
                        var cell = row[i];

                        // fix strings vazias
                        if (cell != null && i < arr.Length && cell.ToString() == "")
                        {
                            // Empty strings become null only in positions covered by a datamart
                            // field; later positions keep "" as it is.
                            cell = null;
                        }

                        cols[i][rowcnt] = cell;
                    }
                    rowcnt++;
                }
                // Counted before the statement runs, so a batch that then fails is still included
                // in the total.
                PoolConexoes.AddRows(rowcnt);
                foreach (var col in cols)
                {
                    // Varchar2 is the default for any field type other than DATE or NUMBER and for
                    // positions beyond the datamart field list.
                    var type = OracleDbType.Varchar2;

                    if (arr == null)
                    {
                        throw new Exception("Erro ao inserir no Datawarehouse: " + "Não foi possível obter os campos do datamart.");
                    }
                    DmField df = null;
                    if (col.Key < arr.Length)
                    {
                        df = arr[col.Key];
                        switch (arr[col.Key].TIPO)
                        {
                            case "DATE":
                                type = OracleDbType.Date;
                                break;
                            case "NUMBER":
                                type = OracleDbType.Double;
                                break;
                        }
                    }

                    // Numbers and dates are converted by Helpers with the matching DmField so the
                    // arrays hold values of the bound type; nulls are left as they are.
                    if (type == OracleDbType.Double)
                    {
                        for (var i = 0; i < col.Value.Length; i++)
                        {
                            if (col.Value[i] != null)
                            {
                                col.Value[i] = Helpers.DoubleFromObject(col.Value[i], df);
                            }

                        }
                    }
                    else if (type == OracleDbType.Date)
                    {
                        for (var i = 0; i < col.Value.Length; i++)
                        {
                            if (col.Value[i] != null)
                            {
                                col.Value[i] = Helpers.DateFromObject(col.Value[i], df);
                            }
                        }
                    }
                    else
                    {
                        for (var i = 0; i < col.Value.Length; i++)
                        {
                            if (col.Value[i] != null)
                            {
                                // Text values are trimmed, so "  abc " is bound as "abc".
                                col.Value[i] = col.Value[i].ToString().Trim();
                            }

                        }
                    }
                    // Parameter names are the column positions, matching the :0, :1 placeholders
                    // in the statement.
                    var parameter = new OracleParameter(col.Key.ToString(), type);
                    parameter.Value = col.Value;
                    parameter.Direction = System.Data.ParameterDirection.Input;
                    ora4insert.Parameters.Add(parameter);
                }
                ora4insert.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // These Oracle error checks call Helpers diagnostics on the failed batch:
                // ORA-12899 is a value too large for its column, ORA-01861/ORA-01843 bad date
                // text, ORA-01722 an invalid number, ORA-00913/ORA-00947 too many or too few
                // values.
                if (e.Message.Contains("ORA-12899"))
                {
                    Lib.Helpers.VerificarErroValueTooLong(lst);
                }
                // For date errors the method throws its own exception here, right after the
                // diagnostic, instead of reaching the generic message below.
                if (e.Message.Contains("ORA-01861") || e.Message.Contains("ORA-01843"))
                {
                    Lib.Helpers.VerificarErroInvalidDateTime(lst);
                    throw new Exception("Erro desconhecido ao tratar campo data: " + e.Message);
                }
                if (e.Message.Contains("ORA-01722") || e.Message.ToLower().Contains("input string") || e.Message.Contains("invalid format"))
                {
                    Lib.Helpers.VerificarErroInvalidNumber(lst);
                }
                // Matched on a fragment of the .NET overflow message, which may come from either a
                // date or a number, so both checks run.
                if (e.Message.Contains("Value was either too large or too small for an unsigne"))
                {
                    Lib.Helpers.VerificarErroInvalidDateTime(lst);
                    Lib.Helpers.VerificarErroInvalidNumber(lst);
                }
                if (e.Message.Contains("ORA-00913") || e.Message.Contains("ORA-00947"))
                {
                    Lib.Helpers.VerificarErroQtdeColunas(lst);
                }

                // The final message joins the messages of the whole inner-exception chain, one per
                // line.
                var msg = "";
                Exception inner = e;
                while (inner != null)
                {
                    msg += inner.Message + "\n";
                    inner = inner.InnerException;
                }
                
                throw new Exception("Erro ao inserir no Datawarehouse: " + msg);
            }
        }

        /// <summary>
        /// Single-key shortcut for Upsert with no map.
        /// </summary>
        public void Upsert(IEnumerable<object[]> _lstOrigem, string tabelaDestino, string chave)
        {
            Upsert(_lstOrigem, tabelaDestino, new string[] { chave });
        }

        public void Upsert(IEnumerable<object[]> _lstOrigem, string tabelaDestino, string[] chaves)
        {
            Upsert(_lstOrigem, tabelaDestino, chaves, null);
        }

        /// <summary>
        /// Creates the buffer table as an empty copy of the source table's structure, but only if
        /// no table with that name exists in the current user's schema; 'rownum &lt; 0' matches no
        /// row, so only columns are copied.
        /// </summary>
        private void VerificaTabelaBufferECria(string tabelaDestino, string tabelaOrigem)
        {
            tabelaDestino = tabelaDestino.ToUpper();
            tabelaOrigem = tabelaOrigem.ToUpper();
            var query = "SELECT table_name FROM all_tables WHERE table_name = '" + tabelaDestino.Replace("'", "''") + "' AND OWNER = (SELECT USER FROM DUAL)";
            var table = Query(query).ToList();
            if (table.Any())
            {
                return;
            }
            // Names are upper-cased first, so the all_tables lookup and the created table use the
            // same form.
            Execute($"CREATE TABLE {tabelaDestino} AS (SELECT * FROM {tabelaOrigem} WHERE rownum < 0)");          
        }

        /// <summary>
        /// Merge load in two steps: rows are bulk inserted into the table named target plus "_buf",
        /// then one MERGE updates matched target rows from it and inserts the rest. Needs a linked
        /// datamart, since its field aliases give the merge columns.
        /// </summary>
        public void Upsert(IEnumerable<object[]> _lstOrigem, string tabelaDestino, string[] chaves, dlg_map _map)
        {
            var fields = Webservice_old.GetDatamartFields();
            if (fields == null || fields.Count == 0)
            {
                throw new Exception("Para se utilizar o Upsert é necessário haver um datamart vinculado ao ETL.");
            }


            var tab_buffer = tabelaDestino + "_buf";
            // The buffer keeps the target's structure, so buffered rows must follow the target's
            // column order.
            VerificaTabelaBufferECria(tab_buffer, tabelaDestino);

            // empty cache
            if (_lstOrigem is Iterador)
            {
                ((Iterador)_lstOrigem).NotUseCache();
            }
            // The DELETE passed as executar_pos empties rows left in the buffer before the new
            // ones are loaded.
            Inserir(_lstOrigem, tab_buffer, _map, "DELETE FROM " + tab_buffer);

            Log.Info("Executando atualização dos registros.");

            List<string> candidato = new List<string>();

            foreach (var ch in chaves)
            {
                // Keys are compared upper-cased against the datamart aliases and used as given in
                // the ON clause.
                if (!fields.Any(z => z.ALIAS == ch.ToUpper()))
                {
                    // Each key, upper-cased, must be a datamart alias, otherwise the whole upsert
                    // stops after the buffer load but before any change to the target.
                    throw new Exception("Erro no upsert. Chaves não existem como campos físicos no datamart!");
                }
                // Keys enter the ON clause as written, e.g. key "id" gives tab.id = m.id.
                candidato.Add("tab." + ch + " = m." + ch);
            }


            var strFields = fields.Select(z => z.ALIAS).ToArray();
            // Key columns are excluded from UPDATE SET, since Oracle does not allow updating
            // columns used in the ON clause.
            var updateFields = strFields.Where(z => !chaves.Any(c => c.ToUpper() == z)).Select(z => "tab." + z + " = m." + z);
            var insertFields = strFields.Select(z => "m." + z);

            // Example with aliases ID, NOME and key ID: ON (tab.ID = m.ID) WHEN MATCHED THEN
            // UPDATE SET tab.NOME = m.NOME WHEN NOT MATCHED THEN INSERT(ID, NOME) VALUES(m.ID,
            // m.NOME).
            var match = " ON (" + String.Join(" AND ", candidato) + ") WHEN MATCHED THEN UPDATE SET " + String.Join(", ", updateFields) + " WHEN NOT MATCHED THEN INSERT(" + String.Join(", ", strFields) + ") VALUES(" + String.Join(", ", insertFields) + ")";
            var statement = "MERGE INTO " + tabelaDestino + " tab USING(select * from " + tab_buffer + ") m " + match;
            try
            {
                Execute(statement);

                Log.Info("Limpando tabela de buffer.");
                // The buffer is emptied only after the MERGE succeeds; if the MERGE fails, the
                // loaded rows stay in the buffer until the next call deletes them.
                Execute("truncate table " + tab_buffer);

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// DDL mais lento para fazer upsert na mão caso estoure erro no merge.
        /// </summary>
        /// <param name="_lstOrigem"></param>
        /// <param name="tabelaDestino"></param>
        /// <param name="chaves"></param>
        /// <param name="_map"></param>
        public void UpsertNormal(IEnumerable<object[]> _lstOrigem, string tabelaDestino, string[] chaves, dlg_map _map)
        {
            // Merges without a buffer table: the MERGE reads one row from DUAL built from bind
            // placeholders and runs through ExecutarArrayBind, so each batch of rows is merged one
            // row per array element.
            var fields = Webservice_old.GetDatamartFields();
            if (fields == null || fields.Count == 0)
            {
                throw new Exception("Para se utilizar o Upsert é necessário haver um datamart vinculado ao ETL.");
            }

            List<object[]> lst = new List<object[]>();
            string statement = null;

            int count = 0;

            var stride = _stride;
            if (Lib.Helpers.StrideIsSet())
            {
                stride = Lib.Helpers.GetStride();
            }
            foreach (object[] row in _lstOrigem)
            {

                var rows = _map == null ? row : _map(row);
                if (rows != null)
                {
                    if (statement == null)
                    {
                        // Checked only on the first kept row: its width must equal the number of
                        // datamart fields, because placeholders and aliases are paired by
                        // position.
                        if (rows.Length != fields.Count)
                        {
                            throw new Exception("Quantidade de campos físicos no datamart e na lista do ETL não batem, Datamart: " + fields.Count.ToString() + " - ETL: " + rows.Length);
                        }

                        List<string> candidato = new List<string>();

                        foreach (var ch in chaves)
                        {
                            if (!fields.Any(z => z.ALIAS == ch.ToUpper()))
                            {
                                throw new Exception("Erro no upsert. Chaves não existem como campos físicos no datamart!");
                            }
                            candidato.Add("tab." + ch + " = m." + ch);
                        }

                        var strFields = fields.Select(z => z.ALIAS).ToArray();
                        var updateFields = strFields.Where(z => !chaves.Any(c => c.ToUpper() == z)).Select(z => "tab." + z + " = m." + z);
                        var insertFields = strFields.Select(z => "m." + z);

                        var match = " ON (" + String.Join(" AND ", candidato) + ") WHEN MATCHED THEN UPDATE SET " + String.Join(", ", updateFields) + " WHEN NOT MATCHED THEN INSERT(" + String.Join(", ", strFields) + ") VALUES(" + String.Join(", ", insertFields) + ")";

                        // build statement upsert
                        var fieldsindex = Enumerable.Range(0, rows.Length).Select(z => $":{z} {strFields[z]}");

                        // Example with aliases ID, NOME: USING(select :0 ID,:1 NOME from dual) m,
                        // followed by the same ON/UPDATE/INSERT clause as Upsert.
                        statement = "MERGE INTO " + tabelaDestino + " tab USING(select " + string.Join(",", fieldsindex) + " from dual) m " + match;
                    }
                    if (count % stride == 0 && count > 0)
                    {
                        Log.Info(_lstOrigem.GetType() == typeof(List<object[]>) ? "Inserindo/atualizando " + count.ToString("N0") + " de " + _lstOrigem.Count().ToString("N0") : "Inserindo/atualizando " + count.ToString("N0"));
                        // Batches are flushed with the same rule as Inserir: whenever count
                        // reaches a nonzero multiple of stride, before adding the current row.
                        ExecutarArrayBind(statement, lst);
                        // clear list
                        lst = new List<object[]>();
                    }
                    lst.Add(rows);
                    count++;
                }
            }
            if (lst.Count > 0)
            {
                Log.Info(_lstOrigem.GetType() == typeof(List<object[]>) ? "Inserindo/atualizando " + count.ToString("N0") + " de " + _lstOrigem.Count().ToString("N0") : "Inserindo/atualizando " + count.ToString("N0"));
                ExecutarArrayBind(statement, lst);
            }
        }

        private void _Upsert(string insert, string comando, string tabelaDestino, List<object[]> lst)
        {
            try
            {
                if (!_Conectado)
                {
                    return;
                }

                List<string> vals = new List<string>();
                foreach (var row in lst)
                {
                    vals.Add(Helpers.PreparaComando(row, _autoTruncate));
                }

                if (vals.Count > 0)
                {
                    var query = "MERGE INTO " + tabelaDestino + " AS tab USING(VALUES " +
                        String.Join(", ", vals) + ") AS MERGE " +
                        comando;
                }
            }
            catch (Exception e)
            {
                if (e.Message.Contains("ORA-12899"))
                {
                    Lib.Helpers.VerificarErroValueTooLong(lst);
                }
                if (e.Message.Contains("ORA-01861") || e.Message.Contains("ORA-01843"))
                {
                    Lib.Helpers.VerificarErroInvalidDateTime(lst);
                    throw new Exception("Erro desconhecido ao tratar campo data: " + e.Message);
                }
                if (e.Message.Contains("ORA-01722") || e.Message.Contains("Input string was not in"))
                {
                    Lib.Helpers.VerificarErroInvalidNumber(lst);
                }
                if (e.Message.Contains("ORA-00913") || e.Message.Contains("ORA-00947"))
                {
                    Lib.Helpers.VerificarErroQtdeColunas(lst);
                }

                throw new Exception("Oracle upsert: " + e.Message);
            }
        }

        public void Inserir(IEnumerable<object[]> _lstOrigem, string tabelaDestino, string executar_pos)
        {
            Inserir(_lstOrigem, tabelaDestino, null, executar_pos);
        }

        /// <summary>
        /// Opens the connection on demand and starts the transaction that Executar and
        /// ExecutarArrayBind attach to their commands until Commit or Rollback.
        /// </summary>
        public bool IniciaTransacao()
        {
            try
            {
                if (!_Conectado)
                {
                    if (!String.IsNullOrEmpty(connectionString))
                    {
                        Conectar(connectionString);
                    }
                    else
                    {
                        throw new Exception("Tentativa de iniciar banco de dados deconectado!");
                    }
                }
                // A second call replaces _trans with a new BeginTransaction result without ending
                // the previous one.
                _trans = _conn.BeginTransaction();
                return true;

            }
            catch (Exception e)
            {
                throw new Exception("Oracle inicia transacao: " + e.Message);
            }
        }

        /// <summary>
        /// Returns false and does nothing when no transaction is open.
        /// </summary>
        public bool Commit()
        {
            if (_trans == null)
            {
                return false;
            }
            try
            {
                _trans.Commit();
                _trans = null;
                return true;
            }
            catch (Exception e)
            {
                // The transaction is dropped even when commit fails, so later commands run without
                // one until IniciaTransacao is called again.
                _trans = null;
                throw new Exception("Oracle commit: " + e.Message);
            }
        }

        /// <summary>
        /// Returns false when no transaction is open; on success or failure _trans is cleared, as
        /// in Commit.
        /// </summary>
        public bool Rollback()
        {
            if (_trans == null)
            {
                return false;
            }
            try
            {
                _trans.Rollback();
                _trans = null;
                return true;
            }
            catch (Exception e)
            {
                _trans = null;
                throw new Exception("Oracle rollback: " + e.Message);
            }
        }



        /// <summary>
        /// Returns null before any Query call.
        /// </summary>
        public IEnumerable<object> GetNomesColunas()
        {
            return colunas;
        }

        /// <summary>
        /// Builds one entry per result column with the upper-cased name, the .NET type name (e.g.
        /// "System.String") and the size from the reader's schema table.
        /// </summary>
        public void SetarNomesColunas(DbDataReader reader)
        {
            try
            {
                using (DataTable schemaTable = reader.GetSchemaTable())
                {
                    var cols = new List<object>();
                    int i = 0;

                    foreach (DataRow row in schemaTable.Rows)
                    {
                        var ColumnName = row.Field<string>("ColumnName");
                        var DataType = row.Field<string>("DataTypeName");
                        var ColumnSize = row.Field<int>("ColumnSize");
                        // The name and type come from the reader by position i, which assumes the
                        // schema rows follow column order; only ColumnSize is taken from the
                        // schema row.
                        cols.Add(new { NAME = reader.GetName(i).ToUpper(), TYPE = reader.GetFieldType(i).ToString(), SIZE = ColumnSize });
                        i++;
                    }
                    colunas = cols;
                }
            }
            catch
            {
                // If reading the schema fails, for example when ColumnSize is null, the list is
                // rebuilt straight from the reader, without SIZE.
                var cols = new List<object>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    cols.Add(new { NAME = reader.GetName(i).ToUpper(), TYPE = reader.GetFieldType(i).ToString() });
                }
                colunas = cols;
            }
        }
    }
}
