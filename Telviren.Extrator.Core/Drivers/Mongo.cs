using System.Data.Common;
using System.Linq.Expressions;
using Telviren.Extrator.Core.Internals;
using Telviren.Extrator.Core.Lib;

using MongoDB.Bson;
using MongoDB.Driver;

namespace Telviren.Extrator.Core.Drivers
{
    /// <summary>
    /// Faz conexão com Mongo DB
    /// </summary>
    public class Mongo: DatabaseDriver
    {
        IMongoDatabase _conn;
        MongoClient client;
        private bool _comitado;

        IClientSessionHandle _session = null;

        private List<object> colunas;

        /// <summary>
        /// Realiza a conexão com o banco de dados
        /// </summary>
        /// <param name="hostname">Host</param>
        /// <param name="database">Database</param>
        /// <param name="user">usuário</param>
        /// <param name="password">senha</param>
        /// <returns>conexão</returns>
        public bool Conectar(string hostname, string database, string user, string password){
            try{
                // Credentials are escaped, so reserved characters in the user or password keep their
                // meaning.
                client = new MongoClient("mongodb://" + Uri.EscapeDataString(user) + ":" + Uri.EscapeDataString(password) + "@" + hostname + "/" + database);
                var conn = client.GetDatabase(database);
                Log.Info("Conexão Mongo aberta");
                _conn = conn;
                return true;
            }catch(Exception x){
                throw new Exception("Mongo connect: " + x.Message);
            }

        }

        public IEnumerable<Object> GetNomesColunas(){
            return colunas;
        }

        /// <summary>
        /// The reader is ignored and the column list is set to empty.
        /// </summary>
        public void SetarNomesColunas(DbDataReader reader){
            List<Object> cols = new List<object>();
            colunas = cols;
        }

        public BsonDocument NovoBson(){
            return new BsonDocument();
        }

        public void FilterEq(){
        }

        /// <summary>
        /// Inicia uma transação
        /// </summary>
        public void IniciaTransacao(){
            // Any previous session is ended before a new one starts.
            _comitado = false;
            _session?.Dispose();
            _session = client.StartSession();
            try{
                // Aborting before the start clears any leftover transaction. The error thrown when
                // there is none is ignored.
                _session.AbortTransaction();
            }catch{}
            _session.StartTransaction();
        }

        /// <summary>
        /// Confirma uma transação
        /// </summary>
        public void Commit(){
            if(_session == null) throw new Exception("Não há transação iniciada para realizar commit!");
            _session.CommitTransaction();
            _comitado = true;
            _session.Dispose();
            _session = null;
        }

        /// <summary>
        /// Exclui conforme filtro
        /// </summary>
        /// <param name="nCol">Tabela</param>
        /// <param name="filtro">Filtro</param>
        public void Excluir(string nCol, Expression<Func<BsonDocument, bool>> filtro){
            var col = _conn.GetCollection<BsonDocument>(nCol);
            // Outside a transaction, the delete runs directly on the collection.
            if(_session == null)
                col.DeleteMany(filtro);
            else
                col.DeleteMany(_session, filtro);
        }

        /// <summary>
        /// Insere valores a partir de um enumerador
        /// </summary>
        /// <typeparam name="T">Tipo da classe contendo a estrutura da tabela</typeparam>
        /// <param name="origem">Dados a serem inseridos</param>
        /// <param name="destino">Tabela de destino</param>
        public void Inserir<T>(IEnumerable<T> origem, string destino) where T : class {
            var col = _conn.GetCollection<T>(destino);
            List<T> insert = new List<T>();
            int totalinseridodebug = 0;

            foreach (var entry in origem) {
                insert.Add(entry);

                // The check runs after adding and before incrementing, so the first batch holds
                // 2501 items and later ones 2500. The logged count lags the batch by one.
                if (totalinseridodebug % 2500 == 0 && totalinseridodebug > 0) {
                    Log.Info("Inserindo " + totalinseridodebug.ToString("N0") );
                    if(_session == null)
                        col.InsertMany(insert);
                    else
                        col.InsertMany(_session, insert);
                    insert = new List<T>();
                }
                totalinseridodebug++;
            }

            if (insert.Count > 0) {
                Log.Info("Inserindo " + totalinseridodebug.ToString("N0") );
                if(_session == null)
                    col.InsertMany(insert);
                else
                    col.InsertMany(_session, insert);
            }
        }

        /// <summary>
        /// Insere valores a partir de um enumerador
        /// </summary>
        /// <typeparam name="T">Tipo da classe contendo a estrutura da tabela</typeparam>
        /// <param name="origem">Buscador com resultado da query de resultado</param>
        /// <param name="destino">Tabela de destino</param>
        /// <param name="map">Função que realiza o map dos dados do iterador para o tipo esperado</param>
        public void Inserir<T>(Iterador origem, string destino, dlg_map_t<T> map) where T: class {
            var col = _conn.GetCollection<T>(destino);
            List<T> insert = new List<T>();
            int totalinseridodebug = 0;
            T entry = null;
            // Reads until the iterator returns null, which also closes the reader.
            while((entry = origem.Row<T>(map)) != null){
                insert.Add(entry);

                if (totalinseridodebug % 2500 == 0 && totalinseridodebug > 0) {
                    Log.Info("Inserindo " + totalinseridodebug.ToString("N0") );
                    if(_session == null)
                        col.InsertMany(insert);
                    else
                        col.InsertMany(_session, insert);
                    insert = new List<T>();
                }
                totalinseridodebug++;
            }

            if (insert.Count > 0) {
                Log.Info("Inserindo " + totalinseridodebug.ToString("N0"));
                if(_session == null)
                    col.InsertMany(insert);
                else
                    col.InsertMany(_session, insert);
            }
        }

        /// <summary>
        /// Realiza uma query a partir do object.files
        /// </summary>
        /// <param name="tabela">Nome da tabela</param>
        /// <param name="map">Campos esperados do resultado</param>
        /// <returns>Resultado da consulta</returns>
        public IEnumerable<object[]> Query(string tabela, IEnumerable<string> map) {
            return Query(tabela, new BsonDocument(), map);
        }

        /// <summary>
        /// Realiza uma consulta baseada em um filtro retornando a estrutura Bson do documento
        /// </summary>
        /// <param name="tabela">Tabela alvo </param>
        /// <param name="filtro">Filtro Bson</param>
        /// <returns>Bson Document</returns>        
        public IEnumerable<BsonDocument> Find(string tabela, BsonDocument filtro){
            if(filtro == null) filtro = new BsonDocument();
            var cursor = _conn.GetCollection<BsonDocument>(tabela).Find<BsonDocument>(filtro).ToEnumerable();
            return cursor;
        }

        /// <summary>
        /// Realiza uma query a partir do object.files
        /// </summary>
        /// <param name="tabela">Nome da tabela</param>
        /// <param name="filtro">Filtro Bson</param>
        /// <param name="map">Campos esperados do resultado</param>
        /// <returns>Resultado da consulta</returns>
        public IEnumerable<object[]> Query(string tabela, BsonDocument filtro,IEnumerable<string> map) {
            if(filtro == null) filtro = new BsonDocument();
            var cursor = _conn.GetCollection<BsonDocument>(tabela).Find<BsonDocument>(filtro).ToEnumerable();
            foreach (var doc in cursor){
                // Values are BsonValue objects, not CLR types. A missing field gives null.
                object[] l = new object[map.Count()];
                int h = 0;
                foreach (var k in map){
                    l[h] = doc.Contains(k) ? doc[k] : null;
                    h++;
                }
                yield return l;
            }
        }
        /// <summary>
        /// Desconecta
        /// </summary>
        public void Desconectar(){
            // Only an uncommitted open session is aborted. The client is not disposed here.
            if(_session != null && !_comitado){
                _session.AbortTransaction();
                _session.Dispose();
                _session = null;
            }
        }
    }
}
