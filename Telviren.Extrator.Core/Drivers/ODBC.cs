/*
 * Wraps System.Data.Odbc to connect through any ODBC connection string, run queries that return an
 * Iterador, run commands and bulk-insert rows in batches. While _trans holds a transaction, every
 * command built picks it up, until Commit or Rollback clears it. Inserir streams source rows
 * through an optional map and groups them by the stride. It hands each group to the table overload
 * of Executar, which rewrites the INSERT text into one multi-row statement. Each successful Query
 * refreshes the column list returned by GetNomesColunas.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;
using Telviren.Extrator.Core.Internals;
using Telviren.Extrator.Core.Lib;

namespace Telviren.Extrator.Core.Drivers
{
    /// <summary>
    /// Driver para conectar em qualquer ODBC
    /// </summary>
    public class ODBC : DatabaseDriver
    {
        OdbcConnection _conn;
        private bool _Conectado = false;
        OdbcTransaction _trans = null;
        public void Conectar(string cs)
        {
            // The connection reaches _conn only after Open succeeds, so a failed open keeps the
            // previous field values.
            OdbcConnection conn = new OdbcConnection(cs);
            conn.Open();
            _conn = conn;
            _Conectado = true;
            PoolConexoes.Novo(this);
        }
        /// <summary>
        /// Inicia uma transação.
        /// </summary>
        /// <returns></returns>
        public bool IniciaTransacao()
        {
            try
            {
                if (!_Conectado)
                {
                    throw new Exception("Tentativa de iniciar transação com banco de dados deconectado!");
                }
                // The transaction stays open until Commit or Rollback, and every Query and
                // Executar call in between runs inside it.
                _trans = _conn.BeginTransaction();

                return true;
            }
            catch (System.Exception ex)
            {
                throw new Exception("DB2 inicia transacao: " + ex.Message);
            }
        }
        /// <summary>
        /// Commita a transação atual.
        /// </summary>
        /// <returns></returns>
        public bool Commit()
        {
            // Returns false when no transaction is held, so a second Commit or Rollback call just
            // returns false.
            if (_trans == null) { return false; }
            try
            {
                _trans.Commit();
                _trans = null;
                return true;
            }
            catch (System.Exception ex)
            {
                // The field is cleared even on failure, so later commands run outside any
                // transaction.
                _trans = null;
                throw new Exception("DB2 commit: " + ex.Message);
            }
        }
        /// <summary>
        /// Realiza o rollback da transação atual.
        /// </summary>
        /// <returns></returns>
        public bool Rollback()
        {
            if (_trans == null) { return false; }
            try
            {
                _trans.Rollback();
                _trans = null;
                return true;
            }
            catch (System.Exception ex)
            {
                _trans = null;
                throw new Exception("DB2 rollback: " + ex.Message);
            }
        }
        public void Desconectar()
        {
            // Later calls fail the connected check until Conectar runs again.
            if (!_Conectado || _conn == null) { return; }
            _conn.Close();
            _Conectado = false;
        }
        /// <summary>
        /// Executa a query em SQL dada e retorna um iterador sobre as linhas.
        /// </summary>
        /// <returns>Iterador</returns>
        /// <param name="query">Query.</param>
        public Iterador Query(string query)
        {
            try
            {
                if (!_Conectado)
                {
                    throw new Exception("Tentativa de fazer query com banco de dados deconectado!");
                }
                // Commands bind to the current transaction when one is held; otherwise they are
                // created without one.
                var cmd = _trans == null ? new OdbcCommand(query, _conn) : new OdbcCommand(query, _conn, _trans);
                cmd.CommandTimeout = 0;
                var reader = cmd.ExecuteReader();
                SetarNomesColunas(reader);
                return new Iterador(reader, () => Query(query));
            }
            catch (System.Exception ex)
            {
                throw new Exception("ODBC query: " + ex.Message);
            }
        }
        /// <summary>
        /// Executa o comando em SQL dado e retorna se foi sucesso ou não.
        /// </summary>
        /// <returns><c>true</c>, if exec was ed, <c>false</c> otherwise.</returns>
        /// <param name="query">Query.</param>
        public bool Executar(string query)
        {
            // Unlike the table overload, a disconnected driver throws here instead of returning
            // false; otherwise the result is true or an exception from ExecuteNonQuery.
            if (!_Conectado)
            {
                throw new Exception("Tentativa de fazer query com banco de dados deconectado!");
            }
            var cmd = _trans == null ? new OdbcCommand(query, _conn) : new OdbcCommand(query, _conn, _trans);
            cmd.CommandTimeout = 0;
            cmd.ExecuteNonQuery();
            return true;
        }
        /// <summary>
        /// Rows per batch in Inserir; a batch is sent each time this many kept rows have been
        /// collected.
        /// </summary>
        private int _stride = 1000;
        /// <summary>
        /// How much rows are inserted per iteration (default 1000).
        /// </summary>
        public void SetStride(int i)
        {
            _stride = i;
        }
        /// <summary>
        /// Insere todos os itens a tabela destino
        /// </summary>
        /// <returns><c>true</c>, if exec was ed, <c>false</c> otherwise.</returns>
        /// <param name="_lstOrigem">_lst origem.</param>
        /// <param name="tabelaDestino">Tabela destino.</param>
        /// <param name="_map">Mapear.</param>
        /// <param name="executar_pos">Comando executar pós para limpar/criar tabelas, opcional</param>
        public void Inserir(IEnumerable<object[]> _lstOrigem, string tabelaDestino, dlg_map _map = null, string executar_pos = null)
        {
            // The optional command runs before any source row is read, inside the current
            // transaction if one is held.
            if (executar_pos != null && executar_pos != "")
            {
                Executar(executar_pos);
            }
            string valsPrepCom = null;
            int i = _stride;
            List<object[]> tmp_lst = new List<object[]>();
            int contador_insercao = 0;
            foreach (var l in _lstOrigem)
            {
                // A map that returns null drops the row; dropped rows are not counted and do not
                // affect batching.
                var row = _map == null ? l : _map(l);

                if (row != null)
                {
                    if (valsPrepCom == null)
                    {
                        // Built once from the first kept row, for example INSERT INTO T VALUES
                        // (?,?,?) for three columns. Only the text before VALUES is used later,
                        // because the table overload of Executar replaces the placeholder list
                        // with the row values.
                        valsPrepCom = $"INSERT INTO {tabelaDestino} VALUES ({string.Join(",", Enumerable.Repeat("?", row.Length))})";
                    }
                    // The flush check runs before the row is added. With stride 1000 and 2500 kept
                    // rows, batches of 1000 go out when rows 1001 and 2001 arrive, and the last
                    // 500 are sent after the loop.
                    if (contador_insercao % i == 0 && contador_insercao > 0)
                    {
                        // The total is shown only when the source is exactly a List<object[]>,
                        // where Count() reads the list's count; otherwise only the running count
                        // is logged.
                        Log.Info((_lstOrigem.GetType() == typeof(System.Collections.Generic.List<object[]>) ? "Inserindo " + contador_insercao.ToString("N0")
                            + " de " + _lstOrigem.Count().ToString("N0") : "Inserindo " + contador_insercao.ToString("N0")), _ConsoleOut: true, _FileOut: false);
                        Executar(valsPrepCom, tmp_lst);
                        tmp_lst = new List<object[]>();
                    }
                    tmp_lst.Add(row);
                    contador_insercao++;
                }
            }
            // Sends whatever remains of the last batch.
            if (tmp_lst.Count > 0)
            {
                Log.Info((_lstOrigem.GetType() == typeof(System.Collections.Generic.List<object[]>) ? "Inserindo " + contador_insercao.ToString("N0")
                    + " de " + _lstOrigem.Count().ToString("N0") : "Inserindo " + contador_insercao.ToString("N0")), _ConsoleOut: true, _FileOut: false);
                Executar(valsPrepCom, tmp_lst);
            }
        }
        /// <summary>
        /// Executa o comando em SQL dado e retorna se foi sucesso ou não.
        /// </summary>
        /// <returns><c>true</c>, if exec was ed, <c>false</c> otherwise.</returns>
        /// <param name="query">Query.</param>
        public bool Executar(string query, IEnumerable<object[]> tabela)
        {
            try
            {
                if (!_Conectado) { return false; }

                // The statement must contain VALUES exactly once; any other split count returns
                // false without running anything.
                var partes = query.Split(new string[] { "VALUES" }, StringSplitOptions.None);
                if (partes.Length != 2)
                {
                    return false;
                }

                var vals = new List<string>();
                foreach (var row in tabela)
                {
                    // Each row becomes one value group via Helpers.PreparaComando, and all groups
                    // are joined into a single statement, so each batch is one ExecuteNonQuery
                    // call.
                    vals.Add(Helpers.PreparaComando(row, false));
                }
                // An empty table sends nothing but still returns true.
                if (vals.Count > 0)
                {
                    var query_final = partes[0] + "VALUES" + string.Join(", ", vals);
                    // No CommandTimeout is set here, unlike Query and the single-command Executar,
                    // so the provider default applies.
                    var cmd = _trans == null ? new OdbcCommand(query_final, _conn) : new OdbcCommand(query_final, _conn, _trans);
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (System.Exception ex)
            {
                throw new Exception("ODBC execute table: " + ex.Message);
            }
        }
        public IEnumerable<object> GetNomesColunas()
        {
            return colunas;
        }
        private List<object> colunas;
        public void SetarNomesColunas(DbDataReader reader)
        {
            try
            {
                using (var dt = reader.GetSchemaTable())
                {
                    var lstS = new List<object>();

                    int i = 0;
                    // Entries match the MySQL driver: upper-cased name, .NET field type name and
                    // schema ColumnSize, paired with reader ordinals by position.
                    foreach (DataRow row in dt.Rows)
                    {
                        var columnName = row.Field<string>("ColumnName");
                        var type = row.Field<string>("DataTypeName");
                        var size = row.Field<int>("ColumnSize");
                        lstS.Add(new { Nome = reader.GetName(i).ToUpper(), Tipo = reader.GetFieldType(i).ToString(), Tamanho = size });
                        i++;
                    }
                    colunas = lstS;
                }

            }
            catch
            {
                // This fallback, used when the schema table cannot be read, drops Tamanho; an
                // exception thrown here propagates out through Query.
                var lstT = new List<object>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    lstT.Add(new { Nome = reader.GetName(i).ToUpper(), Tipo = reader.GetFieldType(i).ToString() });
                }
                colunas = lstT;
            }
        }
        /// <summary>
        /// These two overloads pass no map; this one keeps only the pre-insert command, and the
        /// next passes neither.
        /// </summary>
        public void Inserir(IEnumerable<object[]> _lstOrigem, string tabelaDestino, string executar_pos)
        {
            Inserir(_lstOrigem, tabelaDestino, null, executar_pos);
        }
        public void Inserir(IEnumerable<object[]> _lstOrigem, string tabelaDestino)
        {
            Inserir(_lstOrigem, tabelaDestino, null, null);
        }
    }
}
