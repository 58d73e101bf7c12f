/*
 * MongoStub starts the Mongo stub program on a free port, passing the password in MONGO_SENHA, and
 * waits until a TCP connect succeeds. Its Conectar returns a core Mongo driver logged in as
 * "telviren" to a named database. MongoTests take both that fixture and a Hub. Each test uses its
 * own database name, so the tests do not see each other's documents. One test runs a script
 * through the container worker to copy MariaDB rows into the stub.
 */
using System.Diagnostics;
using MongoDB.Bson;
using Telviren.Extrator.Core.Drivers;

namespace Telviren.Extrator.Tests;

/// <summary>
/// O stand-in stubs/Mongo numa porta livre.
/// </summary>
public sealed class MongoStub : IDisposable
{
    public readonly int Porta = Hub.PortaLivre();
    public string Host => "127.0.0.1:" + Porta;
    public const string Senha = "tel@viren:1/2";
    private readonly Process processo;

    public MongoStub()
    {
        processo = Programas.Iniciar(Path.Combine("stubs", "Mongo", "Telviren.Stub.Mongo"), new Dictionary<string, string> { ["MONGO_SENHA"] = Senha }, Porta.ToString());
        processo.OutputDataReceived += (_, _) => { };
        processo.BeginOutputReadLine();
        // Allows up to 100 connection attempts, 100 ms apart.
        for (int i = 0; i < 100; i++)
        {
            try { new System.Net.Sockets.TcpClient("127.0.0.1", Porta).Dispose(); return; } catch { Thread.Sleep(100); }
        }
        throw new Exception("Mongo stand-in não iniciou");
    }

    public Mongo Conectar(string banco)
    {
        var m = new Mongo();
        m.Conectar(Host, banco, "telviren", Senha);
        return m;
    }

    public void Dispose()
    {
        if (!processo.HasExited) processo.Kill(true);
        processo.Dispose();
    }
}

public class MongoTests : IClassFixture<MongoStub>, IClassFixture<Hub>
{
    private readonly MongoStub mongo;
    private readonly Hub hub;
    public MongoTests(MongoStub mongo, Hub hub) { this.mongo = mongo; this.hub = hub; }

    public class Pessoa
    {
        public ObjectId Id { get; set; }
        public string Nome { get; set; }
        public int Idade { get; set; }
    }

    /// <summary>
    /// Yields p1..pn, where Idade equals the index.
    /// </summary>
    private static IEnumerable<Pessoa> Pessoas(int n) => Enumerable.Range(1, n).Select(i => new Pessoa { Nome = "p" + i, Idade = i });

    [Fact]
    public void InsereEmLotesEConsultaComFiltros()
    {
        var m = mongo.Conectar("lotes");
        m.Inserir(Pessoas(5001), "pessoas");
        // Every document is read back. A requested field the documents lack comes back as null in
        // its slot; the other values come back as Bson types.
        var todas = m.Query("pessoas", new[] { "Nome", "Idade", "Falta" }).ToList();
        Assert.Equal(5001, todas.Count);
        Assert.Equal(new object[] { new BsonString("p1"), new BsonInt32(1), null }, todas[0]);

        var filtro = new BsonDocument("$or", new BsonArray { new BsonDocument("Idade", new BsonDocument("$lt", 3)), new BsonDocument("Nome", new BsonDocument("$in", new BsonArray { "p10", "p11" })) });
        // Idade<3 or Nome in {p10, p11} matches p1, p2, p10 and p11, in insertion order.
        Assert.Equal(new[] { "p1", "p2", "p10", "p11" }, m.Query("pessoas", filtro, new[] { "Nome" }).Select(l => l[0].ToString()));
        // Idade runs from 1 to 5001, so the range 100..101 matches exactly two documents.
        Assert.Equal(2, m.Find("pessoas", new BsonDocument { { "Idade", new BsonDocument { { "$gte", 100 }, { "$lte", 101 } } } }).Count());
    }

    [Fact]
    public void ScriptNoWorkerCopiaDoMySQLParaOMongo()
    {
        MariaDB.Produtos("produtos_mongo");
        // The $$ raw string embeds the connection string, host and password into a script that the
        // container compiles and runs. Success needs exit code 0 and the three names in id order.
        var (cod, saida) = Programas.RodarScript(hub, $$"""
            public class Produto { public string Nome { get; set; } public decimal Valor { get; set; } }
            void Processar(string parametro)
            {
                var db = new MySQL();
                db.Conectar("{{MariaDB.Conexao}}");
                var m = new Mongo();
                m.Conectar("{{mongo.Host}}", "worker", "telviren", "{{MongoStub.Senha}}");
                m.Inserir<Produto>(db.Query("select nome, valor from produtos_mongo order by id"), "produtos", dr => new Produto { Nome = dr.GetString(0), Valor = dr.GetDecimal(1) });
                Console.WriteLine("mongo=" + string.Join(",", m.Query("produtos", new[] { "Nome" }).Select(l => l[0])));
            }
            """);
        Assert.True(cod == 0 && saida.Contains("mongo=Arroz,Feijão,Café"), saida);
    }

    [Fact]
    public void ExcluiPorExpressao()
    {
        var m = mongo.Conectar("exclusao");
        m.Inserir(Pessoas(10), "pessoas");
        m.Excluir("pessoas", d => d["Idade"] > 7);
        // Removing Idade>7 drops p8 to p10; then removing p1 leaves p2 to p7.
        m.Excluir("pessoas", d => d["Nome"] == "p1");
        Assert.Equal(new[] { "p2", "p3", "p4", "p5", "p6", "p7" }, m.Find("pessoas", null).Select(d => d["Nome"].AsString));
    }

    [Fact]
    public void TransacaoConfirmadaOuAbortadaAoDesconectar()
    {
        var m = mongo.Conectar("transacao");
        m.IniciaTransacao();
        m.Inserir(Pessoas(3), "pessoas");
        m.Commit();
        // The second connection inserts two documents inside a transaction and disconnects without
        // committing. Only the three committed documents must remain.
        var outra = mongo.Conectar("transacao");
        outra.IniciaTransacao();
        outra.Inserir(Pessoas(2), "pessoas");
        outra.Desconectar();
        Assert.Equal(3, m.Find("pessoas", null).Count());
    }
}
