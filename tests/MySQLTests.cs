/*
 * Tests the MySQL driver against the MariaDB test database. The constructor rebuilds the
 * produtos_mysql table with MariaDB.Produtos, so each test starts from the same three rows. One
 * test compiles a script and runs it in the Worker process through Programas.RodarScript, with
 * reports going to the shared Hub fixture. The other tests use the driver in-process. They check
 * that an iterator reruns its query unless caching is on, that HandleNumber turns numeric columns
 * into decimal, and that a query with no connection throws.
 */
using Telviren.Extrator.Core.Drivers;

namespace Telviren.Extrator.Tests;

public class MySQLTests : IClassFixture<Hub>
{
    private readonly Hub hub;
    /// <summary>
    /// xUnit builds a new instance for every test, so this reset runs before each one. Rows
    /// inserted or deleted by one test do not carry into the next.
    /// </summary>
    public MySQLTests(Hub hub) { this.hub = hub; MariaDB.Produtos("produtos_mysql"); }

    [Fact]
    public void ScriptNoWorkerConsultaMySQL()
    {
        // The script runs in a separate Worker process, so it connects with literal host,
        // credentials and port instead of MariaDB.Conexao.
        var (cod, saida) = Programas.RodarScript(hub, """
            void Processar(string parametro)
            {
                var db = new MySQL();
                db.Conectar("127.0.0.1", "telviren", "telviren", "telviren", 3306);
                var it = db.Query("select nome, valor from produtos_mysql order by id");
                it.HandleNumber();
                var l = it.ToList();
                Console.WriteLine("linhas=" + l.Count + " soma=" + l.Sum(x => (decimal)x[1]) + " colunas=" + string.Join(",", db.GetNomesColunas().Select(c => c.ToString())));
            }
            """);
        Assert.Equal(0, cod);
        // The sum only matches because HandleNumber ran first: the lambda casts column 1 to
        // decimal. The column check depends on the text form of the items GetNomesColunas returns.
        Assert.Contains("linhas=3 soma=36.65 colunas={ Nome = NOME,", saida);
        Assert.Contains("Salvando extração bem sucedida", saida);
    }

    [Fact]
    public void IteradorRefazAConsultaNaSegundaPassadaOuUsaOCache()
    {
        var db = new MySQL();
        db.Conectar(MariaDB.Conexao);
        var it = db.Query("select id from produtos_mysql order by id");
        // The same iterator is enumerated again after the insert and counts four rows. This shows
        // that each enumeration runs the query again.
        Assert.Equal(3, it.Count());
        MariaDB.Executar("INSERT INTO produtos_mysql (id, nome) VALUES (4, 'Sal')");
        Assert.Equal(4, it.Count());

        var cache = db.Query("select id from produtos_mysql order by id");
        // After UseCache the first enumeration is kept. The later delete is not seen, and the
        // count stays at four.
        cache.UseCache();
        Assert.Equal(4, cache.Count());
        MariaDB.Executar("DELETE FROM produtos_mysql WHERE id = 4");
        Assert.Equal(4, cache.Count());
        db.Desconectar();
    }

    [Fact]
    public void HandleNumberTrocaNumerosPorDecimal()
    {
        var db = new MySQL();
        db.Conectar(MariaDB.Conexao);
        var bruto = db.Query("select id, valor, nome from produtos_mysql where id = 1").ToList()[0];
        var it = db.Query("select id, valor, nome from produtos_mysql where id = 1");
        it.HandleNumber();
        var tratado = it.ToList()[0];
        // Without HandleNumber the id comes back as int. With it, both id and valor become decimal
        // and the string is left unchanged.
        Assert.IsType<int>(bruto[0]);
        Assert.Equal(new object[] { 1m, 10.50m, "Arroz" }, tratado);
        db.Desconectar();
    }

    [Fact]
    public void ConsultaSemConexaoFalha()
    {
        // The driver was never connected, so Query throws a plain Exception with the driver's own
        // message.
        var ex = Assert.Throws<Exception>(() => new MySQL().Query("select 1"));
        Assert.Equal("MySQL query: Tentativa de fazer query com banco de dados deconectado!", ex.Message);
    }
}
