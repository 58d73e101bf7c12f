/*
 * Runs end-to-end tests that start the container against the shared hub fixture. Results are
 * checked through two channels: console lines captured by Container, and records the hub stub
 * appends to its registry, read with hub.Esperar. Each test registers its own key with NovaChave,
 * and the filters on "key" or "serial" pick out that test's records among those of other tests on
 * the same hub. Commands are pushed as JSON through hub.Comando. Some tests also write into the
 * shared out/ folder (key.dat, DLL, Log), so they affect one another through those files.
 */
using Newtonsoft.Json.Linq;

namespace Telviren.Extrator.Tests;

public class ContainerTests : IClassFixture<Hub>
{
    private readonly Hub hub;
    public ContainerTests(Hub hub) => this.hub = hub;

    public const string ScriptOk = "void Processar(string parametro) { Log.Info(\"rodou \" + parametro); }";
    private const string CadaCincoSegundos = "[ { \"Tipo\": \"s\", \"Valor\": 5, \"Parametro\": \"agendado\" } ]";

    [Fact]
    public void IniciaComAChaveDoAmbienteEConecta()
    {
        var chave = hub.NovaChave("ambiente", ScriptOk);
        var tmp = Programas.NovaPasta();
        // A file the container did not create is placed in the temporary folder passed as TMPDIR.
        // The final assertion requires it to survive the container's startup.
        var alheio = Path.Combine(tmp, "de-outro-programa.txt");
        File.WriteAllText(alheio, "x");
        using var c = new Container(hub, new Dictionary<string, string> { ["CHAVE_ACESSO"] = chave, ["TMPDIR"] = tmp });
        c.Esperar("-- Conectado --");
        c.Esperar("Container iniciado!");
        // A heartbeat carrying this key shows that the connection reached the hub, not only the
        // console.
        hub.Esperar(r => r["key"]?.ToString() == chave && r["rota"]?.ToString() == "heartbeat");
        Assert.True(File.Exists(alheio));
    }

    [Fact]
    public void IniciaComAChaveDoKeyDat()
    {
        var chave = hub.NovaChave("keydat", ScriptOk);
        var keyDat = Path.Combine(Programas.Out, "key.dat");
        // With no CHAVE_ACESSO set, the key has to come from key.dat in out/. The finally block
        // deletes the file so later containers started with an empty environment do not pick up
        // this key.
        File.WriteAllText(keyDat, chave + "\n");
        try
        {
            using var c = new Container(hub, new Dictionary<string, string>());
            c.Esperar("-- Conectado --");
        }
        finally { File.Delete(keyDat); }
    }

    [Fact]
    public void SerialComoArgumentoPrefixaLinhasERodaOJobDaLinhaDeComando()
    {
        var chave = hub.NovaChave("argumento", ScriptOk);
        // The arguments key, id "1" and parameter "manual" make the container run that job at
        // once. Its console lines are then prefixed with the key and " - ".
        using var c = new Container(hub, new Dictionary<string, string>(), chave, "1", "manual");
        Assert.StartsWith(chave + " - ", c.Esperar("-- Conectado --"));
        var sucesso = hub.Esperar(r => r["serial"]?.ToString() == chave && r["sucesso"] != null);
        Assert.Equal("manual", sucesso["parametro"].ToString());
    }

    [Fact]
    public void ChaveErradaMostraAMensagemDoHub()
    {
        using var c = new Container(hub, "chave-que-nao-existe");
        c.Esperar("Chave de acesso inválida: chave-que-nao-existe");
        Assert.False(c.Processo.HasExited);
    }

    [Fact]
    public void AgendamentoCompilaUmaVezRodaNoWorkerEInformaOHub()
    {
        // The schedule has type "s", value 5 and parameter "agendado", under extractor id 41.
        var chave = hub.NovaChave("agendado", ScriptOk + "\n// agendado", CadaCincoSegundos, id: 41);
        // Deletes DLLs for id 41 left by earlier runs. After that, exactly one 41_*.dll and a
        // single "Compilando" line prove that this run compiled exactly once.
        foreach (var dll in Directory.CreateDirectory(Path.Combine(Programas.Out, "DLL")).GetFiles("41_*")) dll.Delete();
        using var c = new Container(hub, chave);
        // The heartbeat's "fila" field must start with "41;agendado;" before any run is reported.
        hub.Esperar(r => r["key"]?.ToString() == chave && r["rota"]?.ToString() == "heartbeat" && r["fila"].ToString().StartsWith("41;agendado;"));
        hub.Esperar(r => r["serial"]?.ToString() == chave && r["start"] != null);
        var sucesso = hub.Esperar(r => r["serial"]?.ToString() == chave && r["sucesso"] != null);
        foreach (var campo in new[] { "rows", "memory", "deltasize", "extraData", "dur" }) Assert.NotNull(sucesso[campo]);
        // A second success with a different guid means the schedule fired again. By then, the
        // single compile line shows that the second run reused the first compilation.
        hub.Esperar(r => r["serial"]?.ToString() == chave && r["sucesso"] != null && r["guid"].ToString() != sucesso["guid"].ToString());
        Assert.Single(c.Linhas, l => l.Contains("Compilando Teste agendado"));
        Assert.Single(Directory.GetFiles(Path.Combine(Programas.Out, "DLL"), "41_*.dll"));
    }

    [Fact]
    public void ErroDeCompilacaoEExcecaoViramRelatorioDeErroEAFilaSegue()
    {
        // The script throws only for "falha". Forcing it yields an "erro" record; forcing "ok"
        // afterwards shows the queue keeps processing after a failure.
        var chave = hub.NovaChave("erros", "void Processar(string parametro) { if (parametro == \"falha\") throw new Exception(\"falhou de propósito\"); }", id: 42);
        using var c = new Container(hub, chave);
        c.Esperar("Container iniciado!");
        hub.Comando("{\"acao\":\"forcar\",\"id\":\"42\",\"parametro\":\"falha\"}");
        var erro = hub.Esperar(r => r["serial"]?.ToString() == chave && r["erro"] != null);
        Assert.Contains("falhou de propósito", erro["erro"].ToString());
        hub.Comando("{\"acao\":\"forcar\",\"id\":\"42\",\"parametro\":\"ok\"}");
        hub.Esperar(r => r["serial"]?.ToString() == chave && r["sucesso"] != null && r["parametro"].ToString() == "ok");

        var quebrado = hub.NovaChave("naocompila", "void Processar(string parametro) { int x = \"a\"; }", id: 43);
        // Id 43 cannot compile. Run from the command line, it must report the compiler message on
        // the hub's "erro" route, and that text must contain no "$".
        using var c2 = new Container(hub, new Dictionary<string, string>(), quebrado, "43", "full");
        var erroCompilacao = hub.Esperar(r => r["key"]?.ToString() == quebrado && r["rota"]?.ToString() == "erro");
        Assert.Contains("Cannot implicitly convert type 'string' to 'int'", erroCompilacao["erro"].ToString());
        Assert.DoesNotContain("$", erroCompilacao["erro"].ToString());

        // Writes 200000 'e' characters to stderr. The error record must still include stderr
        // content.
        var saidaDeErro = hub.NovaChave("stderr", "void Processar(string parametro) { Console.Error.Write(new string('e', 200000)); }", id: 44);
        using var c3 = new Container(hub, new Dictionary<string, string>(), saidaDeErro, "44", "full");
        Assert.Contains("eeee", hub.Esperar(r => r["key"]?.ToString() == saidaDeErro && r["rota"]?.ToString() == "erro")["erro"].ToString());
    }

    [Fact]
    public void ComandoQueryComDriverCsvDevolveLinhas()
    {
        var chave = hub.NovaChave("query", ScriptOk);
        using var c = new Container(hub, chave);
        c.Esperar("Container iniciado!");
        // exemplo.csv reaches hub.Dados because the Hub constructor copies stubs/Hub/data there.
        // The pipeline sets ";" as the delimiter and skips the header line. With Limit 2, Item4
        // holds two rows, and column 1 of the first row is "Arroz".
        var csv = Path.Combine(hub.Dados, "exemplo.csv");
        hub.Comando("{\"acao\":\"query\",\"query\":{\"ID\":\"q1\",\"Driver\":\"CSV\",\"Limit\":2,\"ParametrosConstrutor\":[" + Newtonsoft.Json.JsonConvert.SerializeObject(csv) + "],"
            + "\"Pipeline\":[{\"Metodo\":\"Delimitador\",\"Parametros\":[\";\"]},{\"Metodo\":\"IgnorarLinhaNome\",\"Parametros\":[true]}],\"Saida\":{\"Metodo\":\"Carregar\"}}}");
        var q = hub.Esperar(r => r["key"]?.ToString() == chave && r["rota"]?.ToString() == "query");
        var resposta = JObject.Parse(q["query"].ToString());
        Assert.Equal("q1", resposta["Item1"].ToString());
        Assert.Equal(2, ((JArray)resposta["Item4"]).Count);
        Assert.Equal("Arroz", resposta["Item4"][0][1].ToString());

        // An unknown driver still produces a "query" record. The filter looks for "q2" inside that
        // record to tell it apart from the q1 answer.
        hub.Comando("{\"acao\":\"query\",\"query\":{\"ID\":\"q2\",\"Driver\":\"Inexistente\",\"Saida\":{\"Metodo\":\"X\"}}}");
        var erro = hub.Esperar(r => r["key"]?.ToString() == chave && r["rota"]?.ToString() == "query" && r["query"].ToString().Contains("q2"));
        Assert.Contains("Driver Inexistente não encontrado", erro["query"].ToString());
    }

    [Fact]
    public void ComandoQueryEmMySQLEODBCDevolveColunasELinhas()
    {
        // Recreates the table with ids 1 to 3. Limit 2 therefore returns ids 1 and 2 through both
        // the MySQL and the ODBC driver. Column names come back upper-case in Item5.
        MariaDB.Produtos("produtos_query");
        var chave = hub.NovaChave("querybanco", ScriptOk);
        using var c = new Container(hub, chave);
        c.Esperar("Container iniciado!");
        foreach (var (driver, cs) in new[] { ("MySQL", MariaDB.Conexao), ("ODBC", MariaDB.ConexaoOdbc) })
        {
            hub.Comando("{\"acao\":\"query\",\"query\":{\"ID\":\"" + driver + "\",\"Driver\":\"" + driver + "\",\"Limit\":2,"
                + "\"Pipeline\":[{\"Metodo\":\"Conectar\",\"Parametros\":[" + Newtonsoft.Json.JsonConvert.SerializeObject(cs) + "]}],"
                + "\"Saida\":{\"Metodo\":\"Query\",\"Parametros\":[\"select id, nome from produtos_query order by id\"]}}}");
            // Both answers use the same key, so the Item1 value, which equals the driver name used
            // as ID, is what separates them.
            var q = hub.Esperar(r => r["key"]?.ToString() == chave && r["rota"]?.ToString() == "query" && r["query"].ToString().Contains("\"Item1\":\"" + driver + "\""));
            var resposta = JObject.Parse(q["query"].ToString());
            Assert.Equal(new[] { "1|Arroz", "2|Feijão" }, resposta["Item4"].Select(l => l[0] + "|" + l[1]));
            Assert.Equal(new[] { "ID", "NOME" }, resposta["Item5"].Select(col => col["Nome"].ToString()));
        }
    }

    [Fact]
    public void ComandoRestartTerminaComZero()
    {
        var chave = hub.NovaChave("restart", ScriptOk);
        using var c = new Container(hub, chave);
        c.Esperar("Container iniciado!");
        hub.Comando("{\"acao\":\"restart\"}");
        // After the restart command, the process must exit by itself with code 0 within the
        // default 60 s.
        Assert.Equal(0, c.EsperarFim());
    }

    [Fact]
    public void LogsVaoParaArquivosDoDiaEParaOHub()
    {
        var chave = hub.NovaChave("logs", ScriptOk);
        using var c = new Container(hub, chave);
        c.Esperar("Container iniciado!");
        // The same startup line must reach the hub on the "log" route and also appear in
        // out/Log/<today>.txt. The -Er file for today must contain the no-errors marker.
        hub.Esperar(r => r["key"]?.ToString() == chave && r["rota"]?.ToString() == "log" && r["log"].ToString() == "Container iniciado!");
        var dia = DateTime.Today.ToString("yyyy-MM-dd");
        Assert.Contains("Container iniciado!", File.ReadAllText(Path.Combine(Programas.Out, "Log", dia + ".txt")));
        Assert.Contains("-- TelvirenETL - sem erros --", File.ReadAllText(Path.Combine(Programas.Out, "Log", dia + "-Er.txt")));
    }
}

/// <summary>
/// A verificação de segurança é de todo o hub: fica num hub próprio.
/// </summary>
public class SegurancaTests
{
    [Fact]
    public void SegurancaRestartTerminaOContainer()
    {
        // Fetches security/restart before the container starts. The container must then exit with
        // code 0 within 90 s, having printed "-- Conectado --" first.
        using var hub = new Hub();
        var chave = hub.NovaChave("seguranca", ContainerTests.ScriptOk);
        using (var http = new HttpClient()) http.PostAsync(hub.Url + "security/restart", null).Result.EnsureSuccessStatusCode();
        using var c = new Container(hub, chave);
        Assert.Equal(0, c.EsperarFim(90));
        c.Esperar("-- Conectado --");
    }
}
