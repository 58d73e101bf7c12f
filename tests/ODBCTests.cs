/*
 * Tests the ODBC driver against MariaDB through its ODBC connection string; the constructor
 * rebuilds produtos_odbc before every test. One test copies the source table inside a transaction,
 * in a script run by the Worker. Another inserts in batches using a row map and an extra SQL
 * statement. The last shows that Rollback undoes deletes and inserts made on the same connection,
 * and that Commit afterwards reports false.
 */
using Telviren.Extrator.Core.Drivers;

namespace Telviren.Extrator.Tests;

public class ODBCTests : IClassFixture<Hub>
{
    private readonly Hub hub;
    public ODBCTests(Hub hub) { this.hub = hub; MariaDB.Produtos("produtos_odbc"); }

    [Fact]
    public void ScriptNoWorkerCopiaTabelaPorODBC()
    {
        // The destination is recreated with the same column types as the source, so the string
        // form of each row can be compared one for one at the end.
        MariaDB.Executar("DROP TABLE IF EXISTS copia_odbc; CREATE TABLE copia_odbc (id INT, nome VARCHAR(50), valor DECIMAL(10,2), criado DATETIME)");
        // The raw string uses $$, so the script's own braces stay literal and only {{...}} inserts
        // the connection string.
        var (cod, saida) = Programas.RodarScript(hub, $$"""
            void Processar(string parametro)
            {
                var db = new ODBC();
                db.Conectar("{{MariaDB.ConexaoOdbc}}");
                var linhas = db.Query("select id, nome, valor, criado from produtos_odbc order by id").ToList();
                db.IniciaTransacao();
                db.Inserir(linhas, "copia_odbc");
                db.Commit();
                Console.WriteLine("copiadas=" + linhas.Count);
            }
            """);
        Assert.Equal(0, cod);
        Assert.Contains("copiadas=3", saida);
        Assert.Equal(MariaDB.Linhas("select * from produtos_odbc order by id").Select(l => string.Join("|", l)),
            MariaDB.Linhas("select * from copia_odbc order by id").Select(l => string.Join("|", l)));
    }

    [Fact]
    public void InserirEnviaTodosOsLotesComMapEExecutarPos()
    {
        MariaDB.Executar("DROP TABLE IF EXISTS lotes_odbc; CREATE TABLE lotes_odbc (id INT, nome VARCHAR(50))");
        var db = new ODBC();
        db.Conectar(MariaDB.ConexaoOdbc);
        // With a stride of 2, the five source rows are split into batches of 2, 2 and 1. The
        // expected rows check that nothing is lost across batch boundaries.
        db.SetStride(2);
        var linhas = Enumerable.Range(1, 5).Select(i => new object[] { i, "n" + i });
        // The map returns null for id 5, which drops that row, and adds an "m" in front of the
        // other names. The extra SQL argument is run too, which produces the (0, 'antes') row.
        db.Inserir(linhas, "lotes_odbc", l => (int)l[0] == 5 ? null : new object[] { l[0], "m" + l[1] }, "INSERT INTO lotes_odbc VALUES (0, 'antes')");
        Assert.Equal(new[] { "0|antes", "1|mn1", "2|mn2", "3|mn3", "4|mn4" },
            MariaDB.Linhas("select * from lotes_odbc order by id").Select(l => string.Join("|", l)));
        db.Desconectar();
    }

    [Fact]
    public void RollbackDeixaATabelaComoEstava()
    {
        var db = new ODBC();
        db.Conectar(MariaDB.ConexaoOdbc);
        db.IniciaTransacao();
        db.Executar("DELETE FROM produtos_odbc");
        // Inside the open transaction, the same connection already sees its own delete.
        Assert.Empty(db.Query("select * from produtos_odbc"));
        db.Inserir(new List<object[]> { new object[] { 9, "x", 1.5, new DateTime(2024, 1, 1) } }, "produtos_odbc");
        // Rollback returns true while a transaction is open and restores the three rows. The
        // Commit that follows has no transaction and returns false.
        Assert.True(db.Rollback());
        Assert.Equal(3, db.Query("select * from produtos_odbc").Count());
        Assert.False(db.Commit());
        db.Desconectar();
    }
}
