/*
 * Tests TelvirenDW.Insert and SendTelvirenDW against MariaDB, using datamart 50, which the Hub
 * fixture registers with four fields. Insert is called in three ways: in-process, from a script in
 * the Worker, and through a Container. Tables are read back with Tabela, which formats the date
 * and joins the columns so rows compare as strings. The tests cover full and month reloads, the
 * load options, key-based deltas with state files under the Delta folder, errors reported to the
 * Hub, paged HIPA forms and the last ETL date.
 */
using Telviren.Extrator.Core;
using Telviren.Extrator.Core.Drivers;

namespace Telviren.Extrator.Tests;

public class WarehouseTests : IClassFixture<Hub>
{
    private readonly Hub hub;
    /// <summary>
    /// The datamart field list in JSON. Its column order matches the row arrays in Linhas and
    /// Dados.
    /// </summary>
    private const string Campos = "[{\"ALIAS\":\"CODIGO\",\"TIPO\":\"NUMBER\"},{\"ALIAS\":\"NOME\",\"TIPO\":\"VARCHAR2\"},{\"ALIAS\":\"DATA\",\"TIPO\":\"DATE\"},{\"ALIAS\":\"VALOR\",\"TIPO\":\"NUMBER\"}]";
    /// <summary>
    /// The same rows as Dados, but as C# source text, so they can be spliced into scripts that are
    /// compiled for the Worker.
    /// </summary>
    public const string Linhas = "new List<object[]> { new object[] { 1, \"Ana\", new DateTime(2024, 1, 10), 5.5 }, new object[] { 2, \"Bia\", new DateTime(2024, 2, 10), 7 }, new object[] { 3, \"Caio\", new DateTime(2024, 2, 20), null } }";

    public WarehouseTests(Hub hub)
    {
        this.hub = hub;
        // Registers datamart 50 and makes this process use it, so in-process Insert calls pick up
        // these fields.
        hub.Datamart(50, Campos);
        hub.UsarNoProcesso(50);
    }

    private static List<object[]> Dados() => new() { new object[] { 1, "Ana", new DateTime(2024, 1, 10), 5.5 }, new object[] { 2, "Bia", new DateTime(2024, 2, 10), 7 }, new object[] { 3, "Caio", new DateTime(2024, 2, 20), null } };

    /// <summary>
    /// Sorting by CODIGO and then NOME keeps rows with a duplicate code, as in the dontDelete case,
    /// in a fixed order.
    /// </summary>
    private static string[] Tabela(string tabela) =>
        MariaDB.Linhas($"select CODIGO, NOME, DATE_FORMAT(DATA, '%Y-%m-%d'), VALOR from {tabela} order by CODIGO, NOME").Select(l => string.Join("|", l)).ToArray();

    [Fact]
    public void ContainerRodaCargaCompletaEOWorkerRecarregaSoOMes()
    {
        MariaDB.Executar("DROP TABLE IF EXISTS VENDAS_DW");
        var chave = hub.NovaChave("warehouse", "void Processar(string parametro) { TelvirenDW.Insert(new { modo = parametro, tabela = \"VENDAS_DW\", campodata = \"data\", dados = " + Linhas + " }); }", id: 50);
        // The container is disposed once Esperar finds a report for this serial with success and
        // three rows.
        using (var c = new Container(hub, new Dictionary<string, string>(), chave, "50", "Full"))
            hub.Esperar(r => r["serial"]?.ToString() == chave && r["sucesso"] != null && r["rows"].ToString() == "3");
        Assert.Equal(new[] { "1|Ana|2024-01-10|5.5", "2|Bia|2024-02-10|7", "3|Caio|2024-02-20|" }, Tabela("VENDAS_DW"));

        // Setting every name to 'velho' shows which rows the month reload rewrites. Only rows in
        // the chosen month get their names back, and the other row keeps 'velho'.
        MariaDB.Executar("UPDATE VENDAS_DW SET NOME = 'velho'");
        var (cod, saida) = Programas.RodarScript(hub, "void Processar(string parametro) { TelvirenDW.Insert(new { modo = parametro, tabela = \"VENDAS_DW\", campodata = \"data\", dados = " + Linhas + " }); }", "mes:2024-02", 50);
        Assert.True(cod == 0 && saida.Contains("Salvando extração bem sucedida"), saida);
        Assert.Equal(new[] { "1|velho|2024-01-10|5.5", "2|Bia|2024-02-10|7", "3|Caio|2024-02-20|" }, Tabela("VENDAS_DW"));
    }

    [Fact]
    public void OpcoesDeCargaSemChaves()
    {
        MariaDB.Executar("DROP TABLE IF EXISTS OPCOES_DW; DROP TABLE IF EXISTS OPCOES_REAL");
        TelvirenDW.Insert(new { modo = "Full", tabela = "OPCOES_DW", dados = Dados() });
        // dontDelete keeps the first load. The map returns a row only for code 1, so one mapped
        // row is added and the other rows are dropped.
        TelvirenDW.Insert(new { modo = "Full", tabela = "OPCOES_DW", dados = Dados(), dontDelete = true, map = (dlg_map)(l => (int)l[0] == 1 ? new object[] { l[0], "mapeada", l[2], l[3] } : null) });
        Assert.Equal(new[] { "1|Ana|2024-01-10|5.5", "1|mapeada|2024-01-10|5.5", "2|Bia|2024-02-10|7", "3|Caio|2024-02-20|" }, Tabela("OPCOES_DW"));

        // FilterDelete limits the delete to code 1 before the single row is inserted. Both code-1
        // rows are removed and one comes back.
        TelvirenDW.Insert(new { modo = "Full", tabela = "OPCOES_DW", dados = Dados().Take(1), FilterDelete = "\"CODIGO\" = 1" });
        Assert.Equal(new[] { "1|Ana|2024-01-10|5.5", "2|Bia|2024-02-10|7", "3|Caio|2024-02-20|" }, Tabela("OPCOES_DW"));

        // mapmany turns each source row into two, and tabelareal sends them to OPCOES_REAL instead
        // of OPCOES_DW.
        TelvirenDW.Insert(new { modo = "Full", tabela = "OPCOES_DW", tabelareal = "OPCOES_REAL", dados = Dados().Take(1), mapmany = (dlg_map_unfold)(l => new[] { l, new object[] { 9, "Zé", l[2], 1 } }) });
        Assert.Equal(new[] { "1|Ana|2024-01-10|5.5", "9|Zé|2024-01-10|1" }, Tabela("OPCOES_REAL"));

        // Month 13 is rejected, and the message carries the number that was passed.
        var ex = Assert.Throws<Exception>(() => TelvirenDW.Insert(new { modo = "mes:2024-13", tabela = "OPCOES_DW", campodata = "DATA", dados = Dados() }));
        Assert.Equal("Passe um mês válido, foi passado 13", ex.Message);
    }

    [Fact]
    public void DeltaComChavesEnviaSoAsMudancasEFazCargaCompletaSeATabelaForRecriada()
    {
        MariaDB.Executar("DROP TABLE IF EXISTS DELTA_DW");
        // Deletes the Delta files for datamart 50, so the first keyed load has no earlier state.
        foreach (var f in Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Delta")).GetFiles("50_*")) f.Delete();
        var linhas = Dados();
        TelvirenDW.Insert(new { modo = "ano:2024", tabela = "DELTA_DW", campodata = "DATA", chaves = new[] { "codigo" }, dados = linhas });
        Assert.Equal(3, Tabela("DELTA_DW").Length);

        linhas[0][1] = "Ana Maria";
        linhas.RemoveAt(1);
        linhas.Add(new object[] { 4, "Duda", new DateTime(2024, 3, 1), 2 });
        MariaDB.Executar("INSERT INTO DELTA_DW (CODIGO, NOME) VALUES (99, 'fora do delta')");
        // On the second keyed load, the changed name is updated, the removed code 2 is deleted and
        // code 4 is added. The row 99 inserted by hand survives.
        TelvirenDW.Insert(new { modo = "ano:2024", tabela = "DELTA_DW", campodata = "DATA", chaves = new[] { "codigo" }, dados = linhas });
        Assert.Equal(new[] { "1|Ana Maria|2024-01-10|5.5", "3|Caio|2024-02-20|", "4|Duda|2024-03-01|2", "99|fora do delta||" }, Tabela("DELTA_DW"));

        linhas.Add(new object[] { null, "sem código", new DateTime(2024, 4, 1), 3 });
        TelvirenDW.Insert(new { modo = "ano:2024", tabela = "DELTA_DW", campodata = "DATA", chaves = new[] { "codigo" }, dados = linhas });
        linhas.RemoveAt(linhas.Count - 1);
        TelvirenDW.Insert(new { modo = "ano:2024", tabela = "DELTA_DW", campodata = "DATA", chaves = new[] { "codigo" }, dados = linhas });

        Thread.Sleep(1100);
        // The table is recreated empty, and the next keyed load writes all three rows again
        // instead of sending only the changes.
        MariaDB.Executar("DROP TABLE DELTA_DW; CREATE TABLE DELTA_DW (CODIGO DOUBLE, NOME VARCHAR(4000), DATA DATETIME, VALOR DOUBLE)");
        TelvirenDW.Insert(new { modo = "ano:2024", tabela = "DELTA_DW", campodata = "DATA", chaves = new[] { "codigo" }, dados = linhas });
        Assert.Equal(new[] { "1|Ana Maria|2024-01-10|5.5", "3|Caio|2024-02-20|", "4|Duda|2024-03-01|2" }, Tabela("DELTA_DW"));

        MariaDB.Executar("INSERT INTO DELTA_DW (CODIGO, NOME, DATA) VALUES (99, 'fora da carga', '2024-05-01')");
        // With delta = false, the year is loaded plainly. This removes the hand-inserted row 99
        // dated inside the year and leaves three rows.
        TelvirenDW.Insert(new { modo = "ano:2024", tabela = "DELTA_DW", campodata = "DATA", chaves = new[] { "codigo" }, delta = false, dados = linhas });
        Assert.Equal(3, Tabela("DELTA_DW").Length);
    }

    [Fact]
    public void SendTelvirenDWUsaOsCamposDoDatamartEUmErroDeCargaViraRelatorioDeErro()
    {
        MariaDB.Executar("DROP TABLE IF EXISTS ENVIO_DW");
        // Inserir returns a file path, which the test deletes. The " 1=1" filter matches every
        // row.
        File.Delete(SendTelvirenDW.Inserir(Dados(), "ENVIO_DW", null, false, " 1=1", ""));
        Assert.Equal(3, Tabela("ENVIO_DW").Length);

        // A FilterDelete that names a missing column makes the Worker's load fail. The failure
        // reaches the Hub as an error report, and the table keeps its three rows.
        var (_, saida) = Programas.RodarScript(hub, "void Processar(string parametro) { TelvirenDW.Insert(new { modo = \"Full\", tabela = \"ENVIO_DW\", FilterDelete = \"COLUNA_INEXISTENTE = 1\", dados = " + Linhas + " }); }", "full", 50);
        var erro = hub.Esperar(r => r["erro"] != null && r["idextr"]?.ToString() == "50");
        Assert.Contains("COLUNA_INEXISTENTE", erro["erro"].ToString());
        Assert.Equal(3, Tabela("ENVIO_DW").Length);
    }

    [Fact]
    public void FormulariosHipaPaginaFiltraELimitaPaginas()
    {
        var form = new HIPA().GetHipa("visitas");
        // With a page size of 2, the five records come back across several pages, and all five are
        // returned.
        form.SetPageSize(2);
        var linhas = form.GetAsObject().ToList();
        Assert.Equal(new[] { "Ana|Recife|3", "Bruno|Natal|1", "Carla|Recife|5", "Davi|Olinda|", "Eva|Recife|2" }, linhas.Select(l => string.Join("|", l)));
        Assert.Equal(5, form.GetRawData().Count());

        form.SetFilters("{\"CIDADE\":\"Recife\"}");
        Assert.Equal(3, form.GetAsObject().Count());
        // MaxPages(1) cuts the filtered read down to a single page of two rows.
        form.MaxPages(1);
        Assert.Equal(2, form.GetAsObject().Count());

        var ex = Assert.Throws<Exception>(() => new HIPA().GetHipa("inexistente"));
        Assert.Equal("Cadastro 'inexistente' não encontrado", ex.Message);
    }

    [Fact]
    public void UltimaDataDoEtlVemDoHub()
    {
        Webservice_old.etl_id = 51;
        // Before any run for ETL 51, the Hub gives the default date. After a successful run, the
        // date is within two minutes of now.
        Assert.Equal(new DateTime(1900, 1, 1), Telviren.Extrator.Core.Lib.Helpers.LastETLDate());
        var (cod, _) = Programas.RodarScript(hub, ContainerTests.ScriptOk, "full", 51);
        Assert.Equal(0, cod);
        Assert.True(DateTime.Now.Subtract(Telviren.Extrator.Core.Lib.Helpers.LastETLDate()).TotalMinutes < 2);
    }
}
