/*
 * Runs the hub stub as a child process on a free loopback port, with a private data folder seeded
 * from stubs/Hub/data. Tests configure it by rewriting files in that folder (extratores.json,
 * datamart.json). They observe it by reading registro.jsonl, where each line's "dados" object is
 * one recorded request, and Esperar polls that file. Ambiente builds the variables that point a
 * container at this hub; UsarNoProcesso points the test process itself at it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace Telviren.Extrator.Tests;

/// <summary>
/// Um stub do hub (stubs/Hub) numa porta livre, com os dados numa pasta própria; os extratores de
/// cada chave são escritos pelos testes em extratores.json.
/// </summary>
public sealed class Hub : IDisposable
{
    /// <summary>
    /// Binds port 0 to let the system pick a port, then releases it for the stub to take.
    /// </summary>
    public readonly int Porta = PortaLivre();
    public readonly string Dados = Programas.NovaPasta();
    public string Url => $"http://127.0.0.1:{Porta}/";
    private readonly string registro;
    private readonly Process processo;
    private readonly JObject extratores = new JObject();

    public Hub()
    {
        foreach (var f in Directory.GetFiles(Path.Combine(Programas.Raiz, "stubs", "Hub", "data")))
            File.Copy(f, Path.Combine(Dados, Path.GetFileName(f)));
        registro = Path.Combine(Dados, "registro.jsonl");
        processo = Programas.Iniciar(Path.Combine("stubs", "Hub", "Telviren.Stub.Hub"),
            new Dictionary<string, string> { ["HUB_DATA"] = Dados, ["HUB_REGISTRO"] = registro }, Porta.ToString());
        // Stdout is read and discarded so the child can keep writing to it.
        processo.OutputDataReceived += (_, _) => { };
        processo.BeginOutputReadLine();
        using var http = new HttpClient();
        // Polls GET security up to 100 times, 200 ms apart (about 20 s), until the body is "OK".
        // Errors raised while the stub is not yet listening are swallowed.
        for (int i = 0; i < 100; i++)
        {
            try { if (http.GetStringAsync(Url + "security").Result == "OK") return; } catch { }
            Thread.Sleep(200);
        }
        throw new Exception("Hub não iniciou");
    }

    public static int PortaLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>
    /// Uma chave de 64 caracteres com um extrator (id 1 por padrão) de código e programações dados.
    /// </summary>
    public string NovaChave(string nome, string source, string programacoes = "[]", int id = 1)
    {
        // Pads the name with 'x' to 64 characters, e.g. "query" becomes "query" followed by 59
        // x's. The whole object is rewritten on each call, so keys registered earlier remain.
        var chave = nome.PadRight(64, 'x');
        extratores[chave] = JObject.Parse($"{{ \"Lista\": [ {{ \"ID\": {id}, \"Descricao\": \"Teste {nome}\", \"Programacoes\": {programacoes} }} ] }}");
        // Source is assigned after parsing so that JObject escapes the quotes and newlines in the
        // code.
        extratores[chave]["Lista"][0]["Source"] = source;
        File.WriteAllText(Path.Combine(Dados, "extratores.json"), extratores.ToString());
        return chave;
    }

    /// <summary>
    /// Os campos do datamart de um ETL (GET /getdm), como em data/datamart.json.
    /// </summary>
    public void Datamart(int etl, string campos)
    {
        var arquivo = Path.Combine(Dados, "datamart.json");
        var dm = JObject.Parse(File.ReadAllText(arquivo));
        dm[etl.ToString()] = JArray.Parse(campos);
        File.WriteAllText(arquivo, dm.ToString());
    }

    /// <summary>
    /// Aponta o processo de teste (Webservice_old, OracleParquet, HIPA, OracleDB) para este hub.
    /// </summary>
    public void UsarNoProcesso(int etl)
    {
        // Ambiente(null) leaves TMPDIR null, so it is skipped and the process keeps its own
        // temporary folder.
        foreach (var kv in Ambiente(null)) if (kv.Key != "TMPDIR") Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        Telviren.Extrator.Core.Webservice_old.etl_id = etl;
        Telviren.Extrator.Core.Webservice_old.SetSerial("serial-teste");
        Telviren.Extrator.Core.Webservice_old.SetDll("dll-teste-" + etl);
        Telviren.Extrator.Core.Webservice_old.ClearDatamartFields();
    }

    public List<JObject> Registros()
    {
        if (!File.Exists(registro)) return new List<JObject>();
        // Rereads the whole file on each call; before the first record, the missing file gives an
        // empty list.
        return File.ReadAllLines(registro).Select(l => (JObject)JObject.Parse(l)["dados"]).ToList();
    }

    /// <summary>
    /// Espera até um registro satisfazer o filtro.
    /// </summary>
    public JObject Esperar(Func<JObject, bool> filtro, int segundos = 90)
    {
        var fim = DateTime.Now.AddSeconds(segundos);
        while (DateTime.Now < fim)
        {
            var r = Registros().FirstOrDefault(filtro);
            if (r != null) return r;
            Thread.Sleep(300);
        }
        throw new Exception("Nenhum registro esperado chegou ao hub");
    }

    public void Comando(string json)
    {
        using var http = new HttpClient();
        // A non-success status throws, failing the calling test.
        http.PostAsync(Url + "command", new StringContent(json)).Result.EnsureSuccessStatusCode();
    }

    public Dictionary<string, string> Ambiente(string tmp) => new()
    {
        ["TMPDIR"] = tmp,
        ["WEBSERVICE_URL"] = $"ws://127.0.0.1:{Porta}/",
        ["WEBSERVICE_OLD_URL"] = Url,
        ["SECURITY_URL"] = Url,
        ["HIPA_URL"] = Url,
        ["DATAWAREHOUSE_URL"] = Url,
        ["ORACLEPARQUET_URL"] = Url,
    };

    public void Dispose()
    {
        if (!processo.HasExited) processo.Kill(true);
        processo.Dispose();
    }
}
