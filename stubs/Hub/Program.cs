// STAND-IN (stub), não o serviço real: um pequeno programa ASP.NET Core em 127.0.0.1 que faz as
// vezes dos serviços com que o Telviren Extrator fala e que não se têm aqui:
//  - o hub websocket (/) do Container: lista de extratores por chave, hash da lista, registro de
//    heartbeat/log/start/sucesso/erro/query, e comandos enviados por POST /command;
//  - o hub HTTP (Webservice_old): POST /post, GET /getdm, /gethipas, /getat;
//  - a verificação de segurança (GET /security; POST /security/restart passa a responder RESTART);
//  - o serviço de carga do OracleParquet (POST /upload, /sendToDatabase, /tableCreation), que
//    carrega os arquivos Parquet num MariaDB (HUB_MYSQL), e o serviço de datas do warehouse;
//  - a API de formulários do HIPA (GET /api/form/etlgetdata/{id}.json, /api/form/data/{id}.json).
// Dados em data/ (ou HUB_DATA); o que recebe é impresso e anexado a HUB_REGISTRO (registro.jsonl).
// Porta: primeiro argumento ou HUB_PORT (padrão 5080).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var porta = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("HUB_PORT") ?? "5080";
var pastaDados = Environment.GetEnvironmentVariable("HUB_DATA") ?? Path.Combine(AppContext.BaseDirectory, "data");
var arquivoRegistro = Environment.GetEnvironmentVariable("HUB_REGISTRO") ?? "registro.jsonl";

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{porta}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

var conexoes = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();
var ultimoSucesso = new ConcurrentDictionary<string, DateTime>();
var reiniciar = false;
var travaRegistro = new object();

void Registrar(string origem, JsonObject dados)
{
    var linha = new JsonObject { ["quando"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ["origem"] = origem, ["dados"] = dados }.ToJsonString();
    Console.WriteLine(linha);
    lock (travaRegistro) File.AppendAllText(arquivoRegistro, linha + "\n");
    if (dados["sucesso"] != null && dados["idextr"] != null)
        ultimoSucesso[dados["idextr"].ToString()] = DateTime.Now;
}

JsonNode LerDados(string arquivo) => JsonNode.Parse(File.ReadAllText(Path.Combine(pastaDados, arquivo)));

// A lista de extratores de uma chave; o Source vem do arquivo SourceArquivo, com %DATA% trocado pela pasta de dados.
JsonObject ListaDaChave(string chave)
{
    var lista = LerDados("extratores.json")[chave ?? ""]?.DeepClone().AsObject();
    if (lista == null) return null;
    foreach (var e in lista["Lista"].AsArray())
    {
        var arq = e["SourceArquivo"]?.ToString();
        if (arq != null) e["Source"] = File.ReadAllText(Path.Combine(pastaDados, arq)).Replace("%DATA%", Path.GetFullPath(pastaDados));
    }
    return lista;
}

async Task Enviar(WebSocket ws, string texto)
{
    if (!conexoes.TryGetValue(ws, out var trava)) return;
    await trava.WaitAsync();
    try { await ws.SendAsync(Encoding.UTF8.GetBytes(texto), WebSocketMessageType.Text, true, CancellationToken.None); }
    catch { }
    finally { trava.Release(); }
}

async Task Responder(WebSocket ws, string texto)
{
    if (texto == "ping") { await Enviar(ws, "pong"); return; }
    var msg = JsonNode.Parse(texto).AsObject();
    var chave = msg["key"]?.ToString();
    switch (msg["rota"]?.ToString())
    {
        case "getListSchedule":
            var lista = ListaDaChave(chave) ?? new JsonObject { ["Erro"] = true, ["Mensagem"] = "Chave de acesso inválida: " + chave };
            await Enviar(ws, lista.ToJsonString());
            break;
        case "getList":
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ListaDaChave(chave)?.ToJsonString() ?? "")));
            await Enviar(ws, JsonSerializer.Serialize(hash));
            break;
        default:
            Registrar("ws", msg);
            break;
    }
}

app.Map("/", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    conexoes[ws] = new SemaphoreSlim(1);
    var buffer = new byte[1 << 16];
    var mensagem = new MemoryStream();
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) break;
            mensagem.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            var texto = Encoding.UTF8.GetString(mensagem.ToArray());
            mensagem.SetLength(0);
            try { await Responder(ws, texto); } catch (Exception ex) { Console.WriteLine("Mensagem inválida: " + ex.Message); }
        }
    }
    catch (WebSocketException) { }
    conexoes.TryRemove(ws, out _);
});

// Envia {"metodo":"comando","data":<corpo>} a todos os Containers conectados; o corpo traz "acao" (forcar, query, restart).
app.MapPost("/command", async (HttpContext ctx) =>
{
    var data = await JsonNode.ParseAsync(ctx.Request.Body);
    var texto = new JsonObject { ["metodo"] = "comando", ["data"] = data }.ToJsonString();
    foreach (var ws in conexoes.Keys) await Enviar(ws, texto);
    return Results.Ok(new { enviados = conexoes.Count });
});

app.MapPost("/post", async (HttpContext ctx) =>
{
    // O cliente manda o corpo codificado como formulário.
    var form = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
    var dados = new JsonObject();
    foreach (var kv in form) dados[kv.Key] = kv.Value.ToString();
    Registrar("post", dados);
    return Results.Text("OK");
});

app.MapGet("/getdm", (string etl_id) =>
{
    var campos = LerDados("datamart.json")[etl_id ?? ""];
    if (campos == null)
        return Results.Text(new JsonObject { ["Erro"] = true, ["Mensagem"] = "Nenhum datamart vinculado ao ETL " + etl_id }.ToJsonString(), "application/json");
    return Results.Text(new JsonObject { ["Erro"] = false, ["Lista"] = campos.DeepClone() }.ToJsonString(), "application/json");
});

app.MapGet("/gethipas", () => Results.Text(LerDados("hipas.json").ToJsonString(), "application/json"));

app.MapGet("/getat", (string etl_id) =>
        Results.Text(new JsonObject { ["DATA"] = ultimoSucesso.TryGetValue(etl_id ?? "", out var quando) ? quando.ToString("yyyy-MM-ddTHH:mm:ss") : null }.ToJsonString(), "application/json"));

app.MapGet("/security", () => Results.Text(reiniciar ? "RESTART" : "OK"));
app.MapPost("/security/restart", () => { reiniciar = true; return Results.Text("RESTART"); });

Carga.Mapear(app, Environment.GetEnvironmentVariable("HUB_MYSQL") ?? "Server=127.0.0.1;Port=3306;Database=telviren;User=telviren;Password=telviren;");
Formularios.Mapear(app, () => LerDados("formularios.json"));

app.Run();
