/*
 * Unit tests of the library helpers, the core converters, the scheduler and the Oracle load modes,
 * run in process without the Hub. Several cases fill the datamart field list kept in
 * Webservice_old, which is static, and clear it at the end so other cases start with no fields.
 * The Oracle cases use a connection that cannot be opened, so getting the "Oracle connect: " error
 * shows a load reached the connecting step.
 */
using System.Data;
using System.Globalization;
using Telviren.Extrator.Core;
using Telviren.Extrator.Core.Drivers;
using Telviren.Extrator.Core.Internals;
using Telviren.Extrator.Core.Lib;
using LibHelpers = Telviren.Extrator.Core.Lib.Helpers;
using Helpers = Telviren.Extrator.Core.Helpers;

namespace Telviren.Extrator.Tests;

#pragma warning disable CS0618 // funções marcadas como antigas, que os scripts ainda chamam
public class BibliotecaTests
{
    /// <summary>
    /// Client rows laid out as id, state, name; the join cases look them up by id or by id and
    /// state.
    /// </summary>
    private static readonly List<object[]> Clientes = new() { new object[] { 1, "SP", "Ana" }, new object[] { 2, "RJ", "Bia" } };

    [Fact]
    public void JoinsPorChaveSimplesEComposta()
    {
        var vendas = new List<object[]> { new object[] { 1, "SP", 10 }, new object[] { 2, "SP", 20 }, new object[] { 3, null, 30 } };
        // Clients are indexed by column 0 and their column 2 is appended to each sale with the
        // same column 0; sale 3 has no client, so null is appended and printed as empty.
        var join = Joins.PrepareJoin(Clientes, 0, new[] { 2 }).ApplyJoin(vendas, 0).ToList();
        Assert.Equal(new[] { "1|SP|10|Ana", "2|SP|20|Bia", "3||30|" }, join.Select(l => string.Join("|", l)));

        // With the composite key only sale 1 (1, SP) matches: sale 2 is (2, SP) while the client
        // is (2, RJ), and sale 3 has a null state.
        var composto = Joins.PrepareJoin(Clientes, new[] { 0, 1 }, new[] { 2 }).ApplyJoin(vendas, new[] { 0, 1 });
        Assert.Equal(new[] { "Ana", null, null }, composto.Select(l => (string)l[3]));

        // Duplicate keys and value columns out of range are rejected while the index is built,
        // before it is applied.
        var ex = Assert.Throws<Exception>(() => Joins.PrepareJoin(Clientes.Concat(Clientes), 0, new[] { 2 }));
        Assert.Equal("A chave '1' já existe no dicionario do join", ex.Message);
        ex = Assert.Throws<Exception>(() => Joins.PrepareJoin(Clientes, 0, new[] { 5 }));
        Assert.Equal("O indice 5 não existe no objeto de tamanho 3", ex.Message);
    }

    [Fact]
    public void PorUltimaDataBuscaADataExataOuAAnterior()
    {
        var tabela = new DataTable();
        tabela.Columns.Add("produto", typeof(string));
        tabela.Columns.Add("data", typeof(DateTime));
        tabela.Columns.Add("preco", typeof(double));
        tabela.Rows.Add("p1", new DateTime(2024, 1, 1), 10.0);
        tabela.Rows.Add("p1", new DateTime(2024, 3, 1), 12.0);
        // Rows are keyed by column 0 and dated by column 1; Buscar returns the row with the latest
        // date not after the one asked, which may be given as text. 2024-02-15 lies between the
        // rows, so the January price 10 comes back; a date before the first row or an unknown
        // product gives null.
        var modelo = Joins.PorUltimaData(new Iterador(tabela.CreateDataReader(), null), 0, 1);
        Assert.Equal(12.0, modelo.Buscar("p1", new DateTime(2024, 3, 1))[2]);
        Assert.Equal(10.0, modelo.Buscar("p1", "2024-02-15")[2]);
        Assert.Null(modelo.Buscar("p1", new DateTime(2023, 12, 31)));
        Assert.Null(modelo.Buscar("p2", new DateTime(2024, 3, 1)));
    }

    [Fact]
    public void TransformJoinEUnion()
    {
        var vendas = new List<object[]> { new object[] { 1, 10 }, new object[] { 9, 30 } };
        var clientes = new List<object[]> { new object[] { 1, "Ana" }, new object[] { 1, "Outra" } };
        // A left join: each left row repeats per matching right row and a row with no match gets
        // null, so key 1 yields two rows and 9 yields one.
        Assert.Equal(new[] { "1|10|Ana", "1|10|Outra", "9|30|" }, Transform.Join(vendas, clientes, new[] { 0 }, new[] { 0 }, new[] { 1 }).Select(l => string.Join("|", l)));
        // Union only concatenates: 2 + 2 rows.
        Assert.Equal(4, Transform.Union(vendas, clientes).Count());
        // The bad key index is only found while the result is enumerated, so ToList must run
        // inside the lambda.
        var ex = Assert.Throws<Exception>(() => Transform.Join(vendas, clientes, new[] { 5 }, new[] { 0 }, new[] { 1 }).ToList());
        Assert.StartsWith("Chave 5 não existe na linha primária", ex.Message);
    }

    [Fact]
    public void CompletarGapsDeEstoqueAteHoje()
    {
        var hoje = DateTime.Today;
        var saldos = new List<object[]> { new object[] { "p1", hoje.AddDays(-3), 5 }, new object[] { "p1", hoje.AddDays(-1), 7 } };
        // p1 has balances three days ago (5) and yesterday (7); every missing day up to today
        // takes the last known balance, giving days -3 to 0 with 5, 5, 7, 7.
        var completo = LibHelpers.CompletarGapsEstoque(saldos, 1, new[] { 0 }).ToList();
        Assert.Equal(new[] { 5, 5, 7, 7 }, completo.Select(l => (int)l[2]));
        Assert.Equal(Enumerable.Range(0, 4).Select(i => hoje.AddDays(i - 3)), completo.Select(l => (DateTime)l[1]));
        // The predicate drops the filled day two days ago, leaving 5, 7, 7.
        Assert.Equal(new[] { 5, 7, 7 }, LibHelpers.CompletarGapsEstoque(saldos, 1, new[] { 0 }, d => d != hoje.AddDays(-2)).Select(l => (int)l[2]));

        // The ordered variant gives the same balances and also ends on today.
        var ordenado = LibHelpers.CompletarGapsEstoqueOrdenado(saldos, 1, new[] { 0 }).ToList();
        Assert.Equal(new[] { 5, 5, 7, 7 }, ordenado.Select(l => (int)l[2]));
        Assert.Equal(hoje, ordenado.Last()[1]);
    }

    [Fact]
    public void ConversoesDaBiblioteca()
    {
        // ISO dates with or without time need no format; other layouts need one, and without it
        // the error quotes the received text; blank text gives null.
        Assert.Equal(new DateTime(2024, 1, 2), LibHelpers.ParseDate("2024-01-02"));
        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), LibHelpers.ParseDate("2024-01-02 03:04:05"));
        Assert.Equal(new DateTime(2024, 1, 2), LibHelpers.ParseDate("02/01/2024", "dd/MM/yyyy"));
        Assert.Null(LibHelpers.ParseDate(" "));
        Assert.Contains("dado recebido: '02/01/2024'", Assert.Throws<Exception>(() => LibHelpers.ParseDate("02/01/2024")).Message);

        // With the flag true the dot groups thousands and the comma is the decimal, so "1.234,5"
        // is 1234.5; without it "1.5" reads with the dot. Numbers convert directly, empty gives
        // null and non-numeric text throws.
        Assert.Equal(1234.5, LibHelpers.ToDouble("1.234,5", true));
        Assert.Equal(1.5, LibHelpers.ToDouble("1.5"));
        Assert.Equal(2.0, LibHelpers.ToDouble(2));
        Assert.Null(LibHelpers.ToDouble(""));
        Assert.Throws<Exception>(() => LibHelpers.ToDouble("x"));
        Assert.Equal(42, LibHelpers.ToInt("42"));
        Assert.Null(LibHelpers.ToInt(null));
        Assert.Throws<Exception>(() => LibHelpers.ToInt("4.2x"));

        var vistos = new List<string>();
        // The cast picks the overload that passes element, index and the whole sequence, so the
        // callback sees "a" at 0 and "b" at 1.
        new[] { "a", "b" }.each((Action<string, int, IEnumerable<string>>)((x, i, _) => vistos.Add(i + x)));
        Assert.Equal(new[] { "0a", "1b" }, vistos);
    }

    [Fact]
    public void VerificaPossiveisProblemasComOModeloDoDatamart()
    {
        // ID is a number, NOME a string of at most 3 bytes and DATA a date; the first row fits all
        // three.
        LibHelpers.SetFieldsModel("[{\"ALIAS\":\"ID\",\"TIPO\":\"NUMBER\"},{\"ALIAS\":\"NOME\",\"TIPO\":\"STRING\",\"SIZE\":3},{\"ALIAS\":\"DATA\",\"TIPO\":\"DATE\"}]");
        LibHelpers.VerificaPossiveisProblemas(new List<object[]> { new object[] { "1.5", "abc", "2024-01-02" } });
        // A comma decimal is not a number here; "ação" is 6 bytes in UTF-8 (a 1, ç 2, ã 2, o 1),
        // over the limit of 3; a day-first date is refused.
        Assert.Contains("'ID' deveria receber um número", Assert.Throws<Exception>(() => LibHelpers.VerificaPossiveisProblemas(new List<object[]> { new object[] { "1,5", "a", null } })).Message);
        Assert.Contains("'NOME' tem um tamanho máximo de 3 octets", Assert.Throws<Exception>(() => LibHelpers.VerificaPossiveisProblemas(new List<object[]> { new object[] { 1, "ação", null } })).Message);
        Assert.Contains("'DATA' deveria receber uma data", Assert.Throws<Exception>(() => LibHelpers.VerificaPossiveisProblemas(new List<object[]> { new object[] { 1, "a", "02/01/2024" } })).Message);
        // With the flag true the error for the second row carries its 1-based row number.
        Assert.Contains("(Linha 2)", Assert.Throws<Exception>(() => LibHelpers.VerificaPossiveisProblemas(new List<object[]> { new object[] { 1, "a", null }, new object[] { 1 } }, true)).Message);
        Webservice_old.ClearDatamartFields();
    }

    [Fact]
    public void PreparaComandoParaOracleEGenerico()
    {
        var linha = new object[] { new DateTime(2024, 1, 2, 3, 4, 5), 7, 1.5, 2.25m, "O'Neil", "", null };
        // In generic mode a date becomes CAST(... as datetime), numbers become quoted text with a
        // dot decimal, a quote is doubled, and both empty text and null become NULL; the third
        // argument switches dates to Oracle TO_DATE.
        Assert.Equal("(CAST('2024-01-02 03:04:05' as datetime),'7','1.5','2.25','O''Neil',NULL,NULL)", Helpers.PreparaComando(linha, false));
        Assert.StartsWith("(TO_DATE('2024-01-02 03:04:05', 'YYYY-MM-DD HH24:MI:SS'),", Helpers.PreparaComando(linha, false, true));

        Webservice_old.ClearDatamartFields();
        // With the second argument true, text is cut to the field's byte size: "abcdef" keeps
        // "abc", and "aação" keeps "aa" since adding ç (2 bytes) would make 4.
        Webservice_old.AddDatamartField("NOME", "STRING", 3);
        Assert.Equal("('abc')", Helpers.PreparaComando(new object[] { "abcdef" }, true));
        Assert.Equal("('aa')", Helpers.PreparaComando(new object[] { "aação" }, true));
        Webservice_old.ClearDatamartFields();
    }

    [Fact]
    public void ConversoesDoCore()
    {
        // The alias only names the field in error messages.
        var campo = new DmField { ALIAS = "VALOR" };
        Assert.Equal(1.5, Helpers.DoubleFromObject("1.5", campo));
        Assert.Equal(3.0, Helpers.DoubleFromObject(3, campo));
        Assert.Null(Helpers.DoubleFromObject(null, campo));
        Assert.Contains("'VALOR' deveria receber um número decimal", Assert.Throws<Exception>(() => Helpers.DoubleFromObject("x", campo)).Message);
        Assert.Equal(2.25m, Helpers.DecimalFromObject("2.25", campo));
        Assert.Equal(4m, Helpers.DecimalFromObject(4, campo));
        // The culture is switched to one with a comma decimal to show "1.5" and "2.25" still parse
        // with the dot; finally restores it because the culture belongs to the thread and later
        // cases depend on it.
        var cultura = CultureInfo.CurrentCulture;
        var virgula = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        virgula.NumberFormat.NumberDecimalSeparator = ",";
        virgula.NumberFormat.NumberGroupSeparator = ".";
        CultureInfo.CurrentCulture = virgula;
        try
        {
            Assert.Equal(1.5, Helpers.DoubleFromObject("1.5", campo));
            Assert.Equal(2.25m, Helpers.DecimalFromObject("2.25", campo));
        }
        finally { CultureInfo.CurrentCulture = cultura; }
        Assert.Throws<Exception>(() => Helpers.DecimalFromObject("x", campo));
        // Dates follow ParseDate's rules: ISO with or without time, empty gives null, and
        // day-first text throws naming the alias.
        Assert.Equal(new DateTime(2024, 1, 2), Helpers.DateFromObject("2024-01-02", campo));
        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), Helpers.DateFromObject("2024-01-02 03:04:05", campo));
        Assert.Null(Helpers.DateFromObject("", campo));
        Assert.Contains("'VALOR' deveria receber uma data", Assert.Throws<Exception>(() => Helpers.DateFromObject("02/01/2024", campo)).Message);
    }
}

/// <summary>
/// ShouldRun takes the unit letter, the grid start, the interval and the last run, reports whether
/// a run is due and outputs the slot it computed.
/// </summary>
public class SchedulerTests
{
    [Fact]
    public void ProximaExecucaoPorTipo()
    {
        var inicio = DateTime.Now.Date.AddDays(-10);
        foreach (var (tipo, passo) in new (string, TimeSpan)[] { ("s", TimeSpan.FromSeconds(30)), ("m", TimeSpan.FromMinutes(5)), ("h", TimeSpan.FromHours(2)), ("d", TimeSpan.FromDays(1)) })
        {
            var ultima = DateTime.Now.AddTicks(-passo.Ticks * 2);
            // The interval is counted in the unit of the type, so 5 minutes is 300 / 60 = 5. With
            // the last run two steps back a run is due, and the slot lies after it, not in the
            // future and a whole number of steps from the start.
            Assert.True(Scheduler.ShouldRun(tipo, inicio, (int)(passo.TotalSeconds / (tipo == "s" ? 1 : tipo == "m" ? 60 : tipo == "h" ? 3600 : 86400)), ultima, out var proxima), tipo);
            Assert.True(proxima > ultima && proxima <= DateTime.Now && (proxima - inicio).Ticks % passo.Ticks == 0, tipo);
            // A run just now with interval 1 is not due.
            Assert.False(Scheduler.ShouldRun(tipo, inicio, 1, DateTime.Now, out _), tipo);
        }
        Assert.Throws<ArgumentException>(() => Scheduler.ShouldRun("x", inicio, 1, null, out _));
    }

    [Fact]
    public void MensalVoltaAoDiaDoInicioDepoisDeMesCurto()
    {
        // Monthly from Jan 31: February has no 31st, so the slot is Feb 29 (2024 is a leap year);
        // the next is Mar 31, taken from the start day and not from the shortened date.
        Assert.True(Scheduler.ShouldRun("M", new DateTime(2024, 1, 31, 8, 0, 0), 1, new DateTime(2024, 1, 31, 8, 0, 0), out var fev));
        Assert.Equal(new DateTime(2024, 2, 29, 8, 0, 0), fev);
        Scheduler.ShouldRun("M", new DateTime(2024, 1, 31, 8, 0, 0), 1, fev, out var mar);
        Assert.Equal(new DateTime(2024, 3, 31, 8, 0, 0), mar);
    }

    [Fact]
    public void SemIniciarEmAGradeComecaNoAno()
    {
        // With no start the grid begins at the start of the current year: hourly slots fall on the
        // hour, and a daily schedule that never ran reports Jan 2.
        Assert.True(Scheduler.ShouldRun("h", null, 1, DateTime.Now.AddHours(-2), out var proxima));
        Assert.Equal(0, proxima.Minute + proxima.Second);
        Assert.True(Scheduler.ShouldRun("d", null, 1, null, out var primeira));
        Assert.Equal(new DateTime(DateTime.Today.Year, 1, 2), primeira);
    }
}

public class OracleTests
{
    [Fact]
    public void DriverEAsCargasSemChaveOuComDataChegamAConexao()
    {
        // PrepararEtl from DeltaTests sets the ETL id these loads use.
        DeltaTests.PrepararEtl(905);
        var ex = Assert.Throws<Exception>(() => new OracleDB().Conectar(DeltaTests.ConexaoOracle));
        Assert.StartsWith("Oracle connect: ", ex.Message);
        var linhas = new List<object[]> { new object[] { 1, "a" } };
        // A load with no keys and no date field goes straight to connecting and fails there.
        ex = Assert.Throws<Exception>(() => Datawarehouse.Insert(new { conexao = DeltaTests.ConexaoOracle, tabela = "T", modo = "Full", dados = linhas }));
        Assert.StartsWith("Oracle connect: ", ex.Message);

        // Adding the DATA field makes "data" a valid date column, matched regardless of case.
        Webservice_old.AddDatamartField("DATA", "DATE");
        linhas = new List<object[]> { new object[] { 1, "a", new DateTime(2024, 1, 1) } };
        ex = Assert.Throws<Exception>(() => Datawarehouse.Insert(new { conexao = DeltaTests.ConexaoOracle, tabela = "T", modo = "ano:2024", campodata = "data", chaves = new[] { "id" }, dados = linhas }));
        Assert.Contains("Oracle connect: ", ex.Message);
        // An unknown date field is refused before any connection, with its name upper-cased in the
        // message.
        ex = Assert.Throws<Exception>(() => Datawarehouse.Insert(new { conexao = DeltaTests.ConexaoOracle, tabela = "T", modo = "ano:2024", campodata = "outra", dados = linhas }));
        Assert.Equal("O campo de data OUTRA não existe no datamart", ex.Message);
    }

    /// <summary>
    /// Each case gives a mode and the period it must map to; modes with no date keep the range
    /// 1900-01-01 to 2100-01-01.
    /// </summary>
    public static IEnumerable<object[]> Modos()
    {
        var hoje = DateTime.Today;
        yield return new object[] { null, new DateTime(1900, 1, 1), new DateTime(2100, 1, 1) };
        yield return new object[] { "Full", new DateTime(1900, 1, 1), new DateTime(2100, 1, 1) };
        yield return new object[] { "dias:7", hoje.AddDays(-7), new DateTime(2100, 1, 1) };
        yield return new object[] { "ano:atual", new DateTime(hoje.Year, 1, 1), new DateTime(hoje.Year, 12, 31) };
        // The prefix is read regardless of case; "mes:2024-02" ends on Feb 29, "a:b:c" falls back
        // to the full range and "incremental" starts and ends on 1900-01-01.
        yield return new object[] { "ANO:anterior", new DateTime(hoje.Year - 1, 1, 1), new DateTime(hoje.Year - 1, 12, 31) };
        yield return new object[] { "anual:2020", new DateTime(2020, 1, 1), new DateTime(2020, 12, 31) };
        yield return new object[] { "anos:2020-2022", new DateTime(2020, 1, 1), new DateTime(2022, 12, 31) };
        yield return new object[] { "mes:2024-02", new DateTime(2024, 2, 1), new DateTime(2024, 2, 29) };
        yield return new object[] { "a:b:c", new DateTime(1900, 1, 1), new DateTime(2100, 1, 1) };
        yield return new object[] { "incremental", new DateTime(1900, 1, 1), new DateTime(1900, 1, 1) };
    }

    [Theory]
    [MemberData(nameof(Modos))]
    public void ProcessarModoNosDoisDestinos(string modo, DateTime inicio, DateTime fim)
    {
        DeltaTests.PrepararEtl(906);
        // Both destinations must give the same period for every mode.
        foreach (var r in new[] { Datawarehouse.ProcessarModo(modo), TelvirenDW.ProcessarModo(modo) })
        {
            Assert.Equal(inicio, r.Inicio);
            Assert.Equal(fim, r.Fim);
        }
    }

    [Fact]
    public void PeriodoSoNoTelvirenDWEErrosDeModo()
    {
        // "periodo" takes two dates separated by a comma and is checked only on TelvirenDW.
        var r = TelvirenDW.ProcessarModo("periodo:2024-01-05,2024-02-10");
        Assert.Equal((new DateTime(2024, 1, 5), new DateTime(2024, 2, 10)), (r.Inicio, r.Fim));
        Assert.Equal("Passe uma data válida, foi passado 2024-13-01", Assert.Throws<Exception>(() => TelvirenDW.ProcessarModo("periodo:2024-13-01,2024-02-10")).Message);
        // Both destinations give the same texts for a mode without a value, a two-digit year, a
        // reversed year range, a month without its number and a non-numeric day count.
        foreach (Func<string, InicioFim> processar in new Func<string, InicioFim>[] { Datawarehouse.ProcessarModo, TelvirenDW.ProcessarModo })
        {
            Assert.Equal("Passe um parametro temporável válido", Assert.Throws<Exception>(() => processar("mes")).Message);
            Assert.Equal("Passe um ano válido, foi passado 99", Assert.Throws<Exception>(() => processar("ano:99")).Message);
            Assert.Equal("O segundo ano deve ser menor que o primeiro, foram passados 2022 e 2020", Assert.Throws<Exception>(() => processar("anos:2022-2020")).Message);
            Assert.Equal("Passe um Mês e Ano válido, foi passado 2024 (Formato deve ser AAAA-MM)", Assert.Throws<Exception>(() => processar("mes:2024")).Message);
            Assert.Equal("Passe um parametro temporável válido, foi passado x", Assert.Throws<Exception>(() => processar("dias:x")).Message);
        }
    }
}
