/*
 * Opens a MySQL connection through MySqlConnector, registers the driver with PoolConexoes, and
 * runs SQL text, handing back an Iterador over the open reader. Query requires a prior Conectar,
 * since the _Conectado flag gates it. Each successful query also refreshes the column list that
 * GetNomesColunas returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Telviren.Extrator.Core.Internals;
using Telviren.Extrator.Core.Lib;
using MySqlConnector;

namespace Telviren.Extrator.Core.Drivers
{
    /// <summary>
    /// MySQL driver
    /// </summary>
    public class MySQL : DatabaseDriver
    {
        MySqlConnection con;
        private bool _Conectado = false;
        public void Conectar(string cs)
        {
            con = new MySqlConnection(cs);
            // Registration and the connected flag come only after Open succeeds, so a failed open
            // leaves _Conectado false and nothing added to the pool.
            con.Open();
            _Conectado = true;
            PoolConexoes.Novo(this);
        }
        public void Conectar(string hostname, string database, string user, string password, int port = 3306)
        {

            // Values are concatenated into the key=value string as given; for example, host db1 on
            // the default port yields Server=db1;Port=3306;...
            string connect =
                $"Server={hostname};" +
                $"Port={port};" +
                $"Database={database};" +
                $"User={user};" +
                $"Password={password};";
            Conectar(connect);
        }
        public void Desconectar()
        {
            // With no open connection this does nothing; afterwards Query throws until Conectar
            // runs again.
            if (con != null)
            {
                con.Close();

                con = null;

                _Conectado = false;
            }
        }
        /// <summary>
        /// Stays null until a query has run, so GetNomesColunas returns null before then.
        /// </summary>
        private List<object> colunas = null;
        public IEnumerable<object> GetNomesColunas()
        {
            return colunas;
        }
        public void SetarNomesColunas(DbDataReader reader)
        {
            try
            {
                using (var dt = reader.GetSchemaTable())
                {
                    var lstS = new List<object>();

                    int i = 0;
                    // Schema rows are paired with reader ordinals by position i; each entry holds
                    // the upper-cased name, the .NET field type name and the schema ColumnSize.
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
                // If the schema table cannot be read, entries come from the reader alone, without
                // Tamanho; if that fails too, the list is set empty rather than left stale.
                try
                {
                    var lstT = new List<object>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        lstT.Add(new { Nome = reader.GetName(i).ToUpper(), Tipo = reader.GetFieldType(i).ToString() });
                    }
                    colunas = lstT;
                }
                catch
                {
                    colunas = new List<object>();
                }


            }
        }
        public Iterador Query(string query)
        {
            try
            {
                if (!_Conectado)
                {
                    throw new Exception("Tentativa de fazer query com banco de dados deconectado!");
                }
                else
                {
                    var comm = new MySqlCommand(query, con);
                    // A timeout of 0 lets the command run with no time limit.
                    comm.CommandTimeout = 0;

                    Log.Info("Executando query.", _ConsoleOut: true, _FileOut: true);

                    var reader = comm.ExecuteReader();
                    Log.Info("Retornando iterador.", _ConsoleOut: true, _FileOut: true);
                    SetarNomesColunas(reader);

                    return new Iterador(reader, () => Query(query));
                }
            }
            catch (System.Exception ex)
            {
                // Every failure, including the disconnected check, reaches the caller as a plain
                // Exception whose message carries a driver prefix.
                throw new Exception("MySQL query: " + ex.Message);
            }
        }
    }
}
