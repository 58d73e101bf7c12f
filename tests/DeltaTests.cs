/*
 * Exercises the core delta and Datawarehouse code inside the test process itself. PrepararEtl sets
 * static state on Webservice_old (etl id, dll name, datamart fields ID and NOME), so each test
 * uses its own etl number to keep files and state apart. Every Insert that gets as far as Oracle
 * is expected to throw "Oracle connect:". The tests therefore decide which path ran from the log
 * lines captured through Log.setLogCallback.
 */
using Telviren.Extrator.Core;
using Telviren.Extrator.Core.Drivers;
using Telviren.Extrator.Core.Lib;
using System.IO.Compression;

namespace Telviren.Extrator.Tests;

public class DeltaTests : IClassFixture<Hub>
{
    private readonly Hub hub;
    public DeltaTests(Hub hub) => this.hub = hub;

    public const string ConexaoOracle = "User Id=usuario;Password=senha;Data Source=127.0.0.1:9/XE";

    public static void PrepararEtl(int etl)
    {
        Webservice_old.etl_id = etl;
        Webservice_old.SetDll("teste-" + etl);
        Webservice_old.ClearDatamartFields();
        Webservice_old.AddDatamartField("ID", "NUMBER");
        Webservice_old.AddDatamartField("NOME", "VARCHAR2");
    }

    [Fact]
    public void SnapshotPorModoApagaAntigosESomaTamanho()
    {
        PrepararEtl(901);
        // Seeds the delta folder with an older full snapshot of etl 901 and a file of another
        // mode.
        var pasta = Path.GetDirectoryName(Delta.GetDeltaFile("full", "-"));
        var antigo = Path.Combine(pasta, "d-901_full_antigo.pb.gz");
        File.WriteAllText(antigo, "x");
        File.WriteAllText(Path.Combine(pasta, "d901_mes202401_h.pb.gz"), "outro modo");

        // "Full" yields a lower-case "full" name ending in the SHA-256 of "teste-901". Writing
        // that file removes the older full snapshot of the same etl.
        var arquivo = Delta.GetDeltaFile("Full", "-");
        File.WriteAllBytes(arquivo, new byte[10]);

        Assert.Equal("d-901_full_" + DeltaUtils.ComputeSha256Hash("teste-901") + ".pb.gz", Path.GetFileName(arquivo));
        Assert.False(File.Exists(antigo));
        Assert.Equal(10, Delta.GetDeltaSize("full"));
        Assert.True(Datawarehouse.ExisteDeltaIncremental());

        var outroEtl = Path.Combine(pasta, "d1901_full_h.pb.gz");
        File.WriteAllBytes(outroEtl, new byte[7]);
        var unico = Delta.GetDeltaFile("", "-");
        File.WriteAllBytes(unico, new byte[5]);
        // 15 = 10 + 5: the empty-mode snapshot counts toward "full", while the 7 bytes of etl 1901
        // do not.
        Assert.Equal(15, Delta.GetDeltaSize("full"));
        File.Delete(arquivo);
        File.Delete(outroEtl);
        File.Delete(unico);
    }

    [Fact]
    public void SemSnapshotFazCargaClassicaAteAConexaoOracle()
    {
        PrepararEtl(902);
        var linhas = new List<object[]> { new object[] { 1, "a" }, new object[] { 2, "b" } };
        var logs = new List<string>();
        Log.setLogCallback((tp, m) => logs.Add(m));
        // No snapshot exists for etl 902, so the delta-loading log line must never appear before
        // the Oracle failure.
        var ex = Assert.Throws<Exception>(() => Datawarehouse.Insert(new { conexao = ConexaoOracle, tabela = "T", modo = "full", dados = linhas, chaves = new[] { "id" } }));
        Log.setLogCallback(null);
        Assert.Contains("Oracle connect:", ex.Message);
        Assert.DoesNotContain("Carregando dados de delta...", logs);
    }

    [Fact]
    public void ChaveForaDoDatamartEDeltaSemChavesFalham()
    {
        PrepararEtl(903);
        var linhas = new List<object[]>();
        // The key is reported upper-case because it is not among the datamart fields. Setting
        // delta=true with no chaves fails on its own.
        var ex = Assert.Throws<Exception>(() => Datawarehouse.Insert(new { conexao = ConexaoOracle, tabela = "T", modo = "full", dados = linhas, chaves = new[] { "codigo" } }));
        Assert.Equal("A chave CODIGO não existe no datamart", ex.Message);
        ex = Assert.Throws<Exception>(() => Datawarehouse.Insert(new { conexao = ConexaoOracle, tabela = "T", modo = "full", dados = linhas, delta = true }));
        Assert.Equal("Não é possivel fazer um delta sem chaves", ex.Message);
    }

    [Fact]
    public void ComSnapshotValidoEscolheDeltaOuCargaClassicaPeloLimite()
    {
        // Points the process environment at this hub and creates T_DELTA in MariaDB for etl 904.
        hub.UsarNoProcesso(904);
        PrepararEtl(904);
        MariaDB.Executar("DROP TABLE IF EXISTS T_DELTA; CREATE TABLE T_DELTA (ID INT)");
        var arquivo = Delta.GetDeltaFile("full", "");
        // Writes an empty gzip protobuf snapshot, plus a .md5 file holding its hash, so the
        // snapshot counts as valid.
        using (var gz = new GZipStream(File.Create(arquivo), CompressionLevel.Optimal)) ProtoBuf.Serializer.Serialize(gz, new DctTemporalDelta { Items = new() });
        File.WriteAllText(arquivo + ".md5", DeltaUtils.CalculateMD5(arquivo));
        var linhas = new List<object[]> { new object[] { 1, "a" }, new object[] { 2, "b" } };
        var logs = new List<string>();
        Log.setLogCallback((tp, m) => logs.Add(m));
        try
        {
            // With default limits, the delta path logs "Verificando alterações...".
            var ex = Assert.Throws<Exception>(() => Datawarehouse.Insert(new { conexao = ConexaoOracle, tabela = "T_DELTA", modo = "full", dados = linhas, chaves = new[] { "id" } }));
            Assert.Contains("Oracle connect:", ex.Message);
            Assert.Contains("Verificando alterações...", logs);
            Assert.DoesNotContain(logs, l => l.Contains("passam do limite"));

            // Against the empty snapshot, both rows count as changes: 2 exceeds maxalteracoes 1,
            // so a full load is logged.
            ex = Assert.Throws<Exception>(() => Datawarehouse.Insert(new { conexao = ConexaoOracle, tabela = "T_DELTA", modo = "full", dados = linhas, chaves = new[] { "id" }, maxalteracoes = 1, taxa = 0.1 }));
            Assert.Contains("Oracle connect:", ex.Message);
            Assert.Contains("2 alterações passam do limite, executando carga completa", logs);
        }
        finally { Log.setLogCallback(null); }
    }
}
