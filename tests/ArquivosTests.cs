/*
 * Tests of the file readers, run with a shared Hub stub fixture: CSV files on disk or over HTTP,
 * Excel sheets, JSON APIs, and a script run in the worker that chains CSV, Parquet, joins and
 * dates. Each case writes its input into a fresh folder from Programas.NovaPasta and checks the
 * rows or error text that come back.
 */
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Telviren.Extrator.Core.Drivers;

namespace Telviren.Extrator.Tests;

public class ArquivosTests : IClassFixture<Hub>
{
    private readonly Hub hub;
    public ArquivosTests(Hub hub) => this.hub = hub;

    /// <summary>
    /// Each call writes into its own new folder, so cases never share an input file.
    /// </summary>
    private static string Arquivo(string texto)
    {
        var p = Path.Combine(Programas.NovaPasta(), "dados.csv");
        File.WriteAllText(p, texto);
        return p;
    }

    [Fact]
    public void ScriptNoWorkerLeCsvEGravaParquet()
    {
        var csv = Arquivo("codigo;valor\n1;2,50\n2;3,00\n");
        var parquet = Path.Combine(Programas.NovaPasta(), "saida.parquet");
        // Double braces splice in the two paths while single braces stay script code. The rows
        // give 2.5 + 3.0 = 5.5, code "1" looks up "um", and the 2 read rows plus the 2-row self
        // join give 4.
        var (cod, saida) = Programas.RodarScript(hub, $$"""
            void Processar(string parametro)
            {
                var csv = new CSV("{{csv}}");
                csv.Delimitador(";");
                csv.IgnorarLinhaNome(true);
                csv.SetarNumero(1, "0,00");
                var p = new ParquetDriver("{{parquet}}");
                p.SetSchema("CODIGO VARCHAR2\nVALOR NUMBER");
                p.Write(csv.Carregar());
                var lidas = p.Read().ToList();
                var nomes = Joins.PrepareJoin(new List<object[]> { new object[] { "1", "um" } }, 0, new[] { 1 }).ApplyJoin(lidas, 0).ToList();
                var todas = Transform.Union(lidas, Transform.Join(lidas, lidas, new[] { 0 }, new[] { 0 }, new[] { 1 })).Count();
                Console.WriteLine("soma=" + lidas.Sum(l => (double)l[1]) + " nome=" + nomes[0][2] + " todas=" + todas + " data=" + Helpers.ParseDate("2024-01-02").Value.Day);
            }
            """);
        Assert.Equal(0, cod);
        Assert.Contains("soma=5.5 nome=um todas=4 data=2", saida);
    }

    [Fact]
    public void CsvComTiposComentariosEAspas()
    {
        // Line one is skipped by TotalLinhasPular, the header by IgnorarLinhaNome and the "#" line
        // as a comment; the quoted field keeps its semicolon.
        var csv = new CSV(Arquivo("relatório\nid;nome;valor;data;obs;extra\n# comentário\n1;\"Ana; Maria\";R$ 1.234,56;05/01/2024;a;x\n2;Bia;-;;b;y\n"));
        csv.Delimitador(";");
        csv.SetTokenComentario("#");
        csv.TotalLinhasPular(1);
        csv.IgnorarLinhaNome(true);
        // "R$ 1.234,56" becomes 1234.56 with format "0,00", column 4 is upper-cased and column 5
        // dropped, leaving five values per row.
        csv.SetarNumero(2, "0,00").SetarData(3, "dd/MM/yyyy").SetarTratamento(4, s => s.ToUpper()).IgnorarColuna(5);
        var linhas = csv.Carregar().ToList();
        Assert.Equal(new object[] { "1", "Ana; Maria", 1234.56, new DateTime(2024, 1, 5), "A" }, linhas[0]);
        // A "-" number reads as 0.0 and an empty date as null.
        Assert.Equal(new object[] { "2", "Bia", 0.0, null, "B" }, linhas[1]);

        // Rows are not padded: the short row "2" yields one value.
        var curta = new CSV(Arquivo("1;a;x\n2\n"));
        curta.Delimitador(";");
        Assert.Equal(new[] { "1|a", "2" }, curta.IgnorarColuna(2).Carregar().Select(l => string.Join("|", l)));

        var semAspas = new CSV(Arquivo("\"a\",b\n"));
        semAspas.EmAspas(false);
        Assert.Equal(new object[] { "\"a\"", "b" }, semAspas.Carregar().Single());
        // Without Delimitador the comma splits fields, and SetarNumero or SetarData with no format
        // read "1.5" and an ISO date.
        Assert.Equal(1.5, new CSV(Arquivo("x,1.5\n")).SetarNumero(1).Carregar().Single()[1]);
        Assert.Equal(new DateTime(2024, 2, 3), new CSV(Arquivo("2024-02-03\n")).SetarData(0).Carregar().Single()[0]);
    }

    [Fact]
    public void CsvPorHttp()
    {
        Assert.Equal("OK", new CSV(hub.Url + "security").Carregar().Single()[0]);
    }

    [Fact]
    public void CsvComNumeroOuDataInvalidosDizLinhaEColuna()
    {
        var ex = Assert.Throws<Exception>(() => new CSV(Arquivo("1,2\n3,1.2.3\n")).SetarNumero(1).Carregar());
        Assert.Contains("Erro ao processar numero na linha 2 e coluna 1", ex.Message);
        ex = Assert.Throws<Exception>(() => new CSV(Arquivo("2024-13-01\n")).SetarData(0).Carregar());
        Assert.Contains("Erro ao processar data na linha 1 e coluna 0", ex.Message);
        // Typing a column twice fails at setup, before Carregar.
        ex = Assert.Throws<Exception>(() => new CSV(Arquivo("1\n")).SetarNumero(0).SetarData(0));
        Assert.Equal("A coluna 0 já foi definida previamente! ", ex.Message);
    }

    [Fact]
    public void ExcelPorNomeEIndiceAteALinhaVaziaOuFinal()
    {
        var caminho = Path.Combine(Programas.NovaPasta(), "planilha.xlsx");
        using (var pacote = new ExcelPackage(new FileInfo(caminho)))
        {
            pacote.Workbook.Worksheets.Add("Capa").Cells["A1"].Value = "capa";
            pacote.Workbook.Worksheets.Add("Vazia");
            var aba = pacote.Workbook.Worksheets.Add("Dados");
            aba.Cells["A1"].Value = "id"; aba.Cells["B1"].Value = "nome"; aba.Cells["C1"].Value = "extra";
            aba.Cells["A2"].Value = 1; aba.Cells["B2"].Value = "Ana";
            aba.Cells["A3"].Value = 2; aba.Cells["B3"].Value = "Bia"; aba.Cells["C3"].Value = "x";
            aba.Cells["A5"].Value = 4; aba.Cells["B5"].Value = "Davi";
            pacote.Save();
        }
        var excel = new Excel(caminho);
        excel.SelecionarAba("Dados");
        // Reading from row 2 stops at blank row 4, so Davi is not reached; C2 is empty, giving the
        // trailing empty value.
        Assert.Equal(new[] { "1|Ana|", "2|Bia|x" }, excel.Carregar(2, 1).Select(l => string.Join("|", l)));
        // With end row 5 and end column 2 the blank row comes back as two nulls.
        Assert.Equal(new[] { "1|Ana", "2|Bia", "|", "4|Davi" }, excel.Carregar(2, 1, 5, 2, null).Select(l => string.Join("|", l)));
        // The mapper gets the cell descriptor and the EPPlus cell; here it returns "B2:Ana".
        Assert.Equal(new[] { "B2:Ana" }, excel.Carregar(2, 2, 2, 2, (c, celula) => c.Endereco + ":" + celula?.Value).Select(l => l[0]));

        // Sheets can also be chosen by 0-based index; the empty sheet yields no rows.
        excel.SelecionarAba(0);
        Assert.Equal("capa", excel.Carregar(1, 1).Single()[0]);
        excel.SelecionarAba("Vazia");
        Assert.Empty(excel.Carregar(1, 1));
        Assert.Equal("Aba não selecionada para o objeto excel", Assert.Throws<Exception>(() => new Excel(caminho).Carregar(1, 1)).Message);
    }

    public class Pagina { public int records { get; set; } }

    [Fact]
    public void JsonApiLeCaminhosPontuadosEFalhaForaDo200()
    {
        var api = new JsonAPI();
        var hipas = api.Get(hub.Url + "gethipas");
        // Dotted paths walk objects and a numeric segment indexes an array; missing items give
        // null.
        var lista = api.ParseList(new JArray(hipas, new JObject { ["forms"] = new JArray() }), new[] { "token", "forms.0.NOME", "forms.0.ID" });
        Assert.Equal(new object[] { "token-exemplo", "Visitas", "10" }, lista[0]);
        Assert.Equal(new object[] { null, null, null }, lista[1]);
        var itens = JArray.Parse("[{\"id\":1,\"cliente\":{\"nome\":\"Ana\"}},{\"id\":2,\"cliente\":null}]");
        // Integers come back as long, and a null object inside a path gives null.
        Assert.Equal(new object[] { 2L, null }, api.ParseList(itens, new[] { "id", "cliente.nome" })[1]);
        Assert.Equal("token-exemplo", api.GetAsync(hub.Url + "gethipas").Result["token"].ToString());
        Assert.Equal(5, api.get<Pagina>(hub.Url + "api/form/data/10.json?pagina=1&max=10").records);

        // The stub answers 404 for an unknown form; Get wraps the failure in an AggregateException
        // whose inner message names the status.
        var ex = Assert.Throws<AggregateException>(() => api.Get(hub.Url + "api/form/data/999.json?pagina=1&max=1"));
        Assert.Contains("status code 404", ex.InnerException.Message);
        Assert.ThrowsAny<Exception>(() => api.get<Pagina>(hub.Url + "api/form/data/999.json?pagina=1&max=1"));
    }
}
