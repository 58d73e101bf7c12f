// STAND-IN (stub) do serviço de carga por trás do OracleParquet e do serviço de datas do warehouse:
// recebe arquivos Parquet e os carrega num MariaDB no lugar do Oracle. Parte de stubs/Hub.
using System.Collections.Concurrent;
using System.Text.Json;
using MySqlConnector;
using Parquet.Serialization;

static class Carga
{
    private record Envio(string Arquivo, string Tabela, bool Delta, string[] Chaves);
    private static readonly ConcurrentDictionary<string, Envio> envios = new();
    // tableName → realTableName dos envios: a data de criação é pedida pelo tableName.
    private static readonly ConcurrentDictionary<string, string> tabelasReais = new(StringComparer.OrdinalIgnoreCase);

    public static void Mapear(WebApplication app, string conexao)
    {
        var pasta = Directory.CreateTempSubdirectory("hub-carga-").FullName;

        app.MapPost("/upload", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var id = Guid.NewGuid().ToString("N");
            var arquivo = Path.Combine(pasta, id + ".parquet");
            using (var fs = File.Create(arquivo)) await form.Files["file"].CopyToAsync(fs);
            var linhas = (await ParquetSerializer.DeserializeUntypedAsync(File.OpenRead(arquivo))).Data.Count;
            if (linhas.ToString() != form["totalRows"].ToString())
                return Results.Json(new { error = $"O arquivo tem {linhas} linhas, mas totalRows é {form["totalRows"]}" });
            var tabela = string.IsNullOrEmpty(form["realTableName"]) ? form["tableName"].ToString() : form["realTableName"].ToString();
            tabelasReais[form["tableName"].ToString()] = tabela;
            envios[id] = new Envio(arquivo, tabela, form["isDelta"] == "1", form["deltaKeys"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries));
            return Results.Json(new { id });
        });

        app.MapPost("/sendToDatabase", async (HttpContext ctx) =>
        {
            var corpo = await JsonDocument.ParseAsync(ctx.Request.Body);
            var id = corpo.RootElement.GetProperty("id").GetString();
            var antes = corpo.RootElement.TryGetProperty("ExecuteBefore", out var eb) && eb.ValueKind == JsonValueKind.String ? eb.GetString() : null;
            ctx.Response.ContentType = "text/event-stream";
            async Task Evento(object o) { await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize(o) + "\n\n"); await ctx.Response.Body.FlushAsync(); }
            try
            {
                if (!envios.TryRemove(id ?? "", out var envio)) throw new Exception("Upload " + id + " não encontrado");
                await Evento(new { message = "Carregando " + envio.Tabela });
                var linhas = await Carregar(conexao, envio, antes);
                await Evento(new { message = linhas + " linhas processadas" });
                await Evento(new { success = true, rows = linhas });
            }
            catch (Exception ex) { await Evento(new { error = ex.Message }); }
        });

        app.MapPost("/tableCreation", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var criada = await DataCriacao(conexao, tabelasReais.GetValueOrDefault(form["tableName"].ToString(), form["tableName"]));
            return criada == null ? Results.Json(new { error = "Tabela " + form["tableName"] + " não existe" })
                : Results.Json(new { creation_date = criada.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss") });
        });

        app.MapGet("/api/internal/datawarehousedate/getDate/{user}/{table}", async (string user, string table) =>
        {
            var criada = await DataCriacao(conexao, table);
            return criada == null ? Results.Json(new { error = "Tabela " + table + " não existe" })
                : Results.Json(new { date = criada.Value.ToString("yyyy-MM-dd HH:mm:ss") });
        });
    }

    private static async Task<MySqlConnection> Abrir(string conexao)
    {
        var con = new MySqlConnection(conexao);
        await con.OpenAsync();
        // O cliente escreve os nomes entre aspas duplas, como no Oracle.
        await new MySqlCommand("SET SESSION sql_mode = CONCAT(@@sql_mode, ',ANSI_QUOTES')", con).ExecuteNonQueryAsync();
        return con;
    }

    private static async Task<DateTime?> DataCriacao(string conexao, string tabela)
    {
        using var con = await Abrir(conexao);
        var cmd = new MySqlCommand("SELECT CREATE_TIME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND UPPER(TABLE_NAME) = UPPER(@t)", con);
        cmd.Parameters.AddWithValue("@t", tabela);
        var r = await cmd.ExecuteScalarAsync();
        return r is DateTime d ? d : null;
    }

    /// <summary>
    /// Cria a tabela com as colunas do arquivo se faltar; sem delta, roda o DELETE de ExecuteBefore e
    /// insere tudo; com delta, a última coluna (OP) diz 1 inserir, 2 atualizar e 3 excluir pelas chaves.
    /// </summary>
    private static async Task<int> Carregar(string conexao, Envio envio, string antes)
    {
        DeserializationResult<Dictionary<string, object>> arquivo;
        using (var fs = File.OpenRead(envio.Arquivo)) arquivo = await ParquetSerializer.DeserializeUntypedAsync(fs);
        var campos = arquivo.Schema.GetDataFields().Select(f => f.Name).ToList();
        var colunas = envio.Delta ? campos.Take(campos.Count - 1).ToList() : campos;
        string Q(string n) => "\"" + n.Replace("\"", "") + "\"";

        using var con = await Abrir(conexao);
        using var trans = await con.BeginTransactionAsync();
        var tipos = arquivo.Schema.GetDataFields().ToDictionary(f => f.Name, f => f.ClrType == typeof(double) ? "DOUBLE" : f.ClrType == typeof(DateTime) ? "DATETIME" : "VARCHAR(4000)");
        await new MySqlCommand($"CREATE TABLE IF NOT EXISTS {Q(envio.Tabela)} ({string.Join(", ", colunas.Select(c => Q(c) + " " + tipos[c]))})", con, trans).ExecuteNonQueryAsync();
        if (!envio.Delta && !string.IsNullOrWhiteSpace(antes))
            await new MySqlCommand($"DELETE FROM {Q(envio.Tabela)} WHERE {antes}", con, trans).ExecuteNonQueryAsync();

        var inserir = $"INSERT INTO {Q(envio.Tabela)} ({string.Join(", ", colunas.Select(Q))}) VALUES ({string.Join(", ", colunas.Select((c, i) => "@p" + i))})";
        var porChave = string.Join(" AND ", envio.Chaves.Select((c, i) => $"{Q(c)} = @k{i}"));
        var atualizar = $"UPDATE {Q(envio.Tabela)} SET {string.Join(", ", colunas.Select((c, i) => $"{Q(c)} = @p{i}"))} WHERE {porChave}";
        var excluir = $"DELETE FROM {Q(envio.Tabela)} WHERE {porChave}";
        foreach (var linha in arquivo.Data)
        {
            var op = envio.Delta ? Convert.ToInt32(linha[campos[^1]]) : 1;
            var cmd = new MySqlCommand(op == 1 ? inserir : op == 2 ? atualizar : excluir, con, trans);
            if (op != 3)
                for (int i = 0; i < colunas.Count; i++) cmd.Parameters.AddWithValue("@p" + i, linha.GetValueOrDefault(colunas[i]));
            if (op != 1)
                for (int i = 0; i < envio.Chaves.Length; i++) cmd.Parameters.AddWithValue("@k" + i, linha.GetValueOrDefault(envio.Chaves[i]));
            await cmd.ExecuteNonQueryAsync();
        }
        await trans.CommitAsync();
        File.Delete(envio.Arquivo);
        return arquivo.Data.Count;
    }
}
