// STAND-IN (stub), não um MongoDB: um servidor simples em 127.0.0.1 que guarda os documentos em
// memória e fala do protocolo de rede do MongoDB o que o MongoDB.Driver 2.30 usa no driver Mongo:
// handshake (OP_QUERY legado e OP_MSG), autenticação SCRAM-SHA-256, insert, find/getMore, delete,
// sessões e transações (responde como um replica set de um membro) e os filtros por igualdade,
// comparações, $in, $and e $or.
// Uso: dotnet Telviren.Stub.Mongo.dll [porta] (ou MONGO_PORT, padrão 27017); o único usuário é
// MONGO_USUARIO/MONGO_SENHA (padrão telviren/telviren).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

// Serves each TCP connection on its own thread. Each connection decodes OP_QUERY or OP_MSG frames
// into one command and answers from collections, cursors and queued transaction writes that all
// connections share under one lock.
var porta = int.Parse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("MONGO_PORT") ?? "27017");
var servidor = new Servidor(porta, Environment.GetEnvironmentVariable("MONGO_USUARIO") ?? "telviren", Environment.GetEnvironmentVariable("MONGO_SENHA") ?? "telviren");
servidor.Rodar();

class Servidor
{
    private readonly int porta;
    private readonly string usuario, senha;
    private readonly string endereco;
    private readonly object trava = new();
    private readonly Dictionary<string, List<BsonDocument>> colecoes = new();
    private readonly Dictionary<long, (string ns, Queue<BsonDocument> resto)> cursores = new();
    // Escritas de cada transação (sessão + txnNumber), aplicadas só no commit.
    private readonly Dictionary<string, List<Action>> transacoes = new();
    private readonly ObjectId eleicao = ObjectId.GenerateNewId();
    private long proximoCursor = 1;
    private int proximaConexao = 1;

    public Servidor(int porta, string usuario, string senha)
    {
        this.porta = porta; this.usuario = usuario; this.senha = senha;
        endereco = "127.0.0.1:" + porta;
    }

    public void Rodar()
    {
        var ouvinte = new TcpListener(IPAddress.Loopback, porta);
        ouvinte.Start();
        Console.WriteLine("Mongo stand-in em " + endereco);
        while (true)
        {
            var cliente = ouvinte.AcceptTcpClient();
            var id = Interlocked.Increment(ref proximaConexao);
            new Thread(() => Atender(cliente, id)) { IsBackground = true }.Start();
        }
    }

    private void Atender(TcpClient cliente, int conexao)
    {
        var conversa = new Scram(usuario, senha);
        try
        {
            using var s = cliente.GetStream();
            var cabecalho = new byte[16];
            while (true)
            {
                s.ReadExactly(cabecalho);
                int tamanho = BitConverter.ToInt32(cabecalho, 0), requisicao = BitConverter.ToInt32(cabecalho, 4), op = BitConverter.ToInt32(cabecalho, 12);
                var corpo = new byte[tamanho - 16];
                s.ReadExactly(corpo);
                if (op == 2004) // OP_QUERY legado: só o handshake
                {
                    int p = 4;
                    while (corpo[p] != 0) p++;
                    var comando = BsonSerializer.Deserialize<BsonDocument>(corpo.AsSpan(p + 9).ToArray());
                    Enviar(s, requisicao, 1, Concat(BitConverter.GetBytes(0), BitConverter.GetBytes(0L), BitConverter.GetBytes(0), BitConverter.GetBytes(1), Responder(comando, conexao, conversa).ToBson()));
                }
                else if (op == 2013) // OP_MSG
                {
                    var comando = LerMsg(corpo);
                    Enviar(s, requisicao, 2013, Concat(BitConverter.GetBytes(0), new byte[] { 0 }, Responder(comando, conexao, conversa).ToBson()));
                }
                else throw new Exception("opCode não suportado: " + op);
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        catch (Exception ex) { Console.WriteLine("Conexão " + conexao + ": " + ex.Message); }
        cliente.Dispose();
    }

    private static byte[] Concat(params byte[][] partes) => partes.SelectMany(x => x).ToArray();

    private static void Enviar(Stream s, int respostaA, int op, byte[] corpo)
    {
        s.Write(Concat(BitConverter.GetBytes(16 + corpo.Length), BitConverter.GetBytes(0), BitConverter.GetBytes(respostaA), BitConverter.GetBytes(op), corpo));
    }

    // Seção 0 é o comando; cada seção 1 (sequência de documentos) vira um array do comando.
    private static BsonDocument LerMsg(byte[] corpo)
    {
        int flags = BitConverter.ToInt32(corpo, 0), fim = corpo.Length - ((flags & 1) != 0 ? 4 : 0), p = 4;
        BsonDocument comando = null;
        var sequencias = new List<(string, BsonArray)>();
        while (p < fim)
        {
            var tipo = corpo[p++];
            int tam = BitConverter.ToInt32(corpo, p);
            if (tipo == 0) { comando = BsonSerializer.Deserialize<BsonDocument>(corpo.AsSpan(p, tam).ToArray()); p += tam; continue; }
            int q = p + 4, ini = q;
            while (corpo[q] != 0) q++;
            var nome = Encoding.UTF8.GetString(corpo, ini, q - ini);
            var docs = new BsonArray();
            for (q++; q < p + tam;) { int t = BitConverter.ToInt32(corpo, q); docs.Add(BsonSerializer.Deserialize<BsonDocument>(corpo.AsSpan(q, t).ToArray())); q += t; }
            sequencias.Add((nome, docs));
            p += tam;
        }
        foreach (var (nome, docs) in sequencias) comando[nome] = docs;
        return comando;
    }

    private static BsonDocument Erro(int codigo, string nome, string msg) => new() { { "ok", 0.0 }, { "errmsg", msg }, { "code", codigo }, { "codeName", nome } };

    private BsonDocument Responder(BsonDocument cmd, int conexao, Scram conversa)
    {
        var nome = cmd.GetElement(0).Name;
        try
        {
            switch (nome.ToLowerInvariant())
            {
                case "hello":
                case "ismaster":
                    var hello = new BsonDocument
                    {
                        { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true }, { "secondary", false },
                        { "setName", "rs0" }, { "setVersion", 1 }, { "electionId", eleicao }, { "hosts", new BsonArray { endereco } },
                        { "primary", endereco }, { "me", endereco }, { "maxBsonObjectSize", 16 * 1024 * 1024 },
                        { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
                        { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", conexao }, { "minWireVersion", 0 }, { "maxWireVersion", 17 }, { "ok", 1.0 },
                    };
                    if (cmd.Contains("saslSupportedMechs")) hello["saslSupportedMechs"] = new BsonArray { "SCRAM-SHA-256" };
                    return hello;
                case "ping":
                case "endsessions":
                // killCursors answers ok without removing anything from the cursor table, and
                // without the cursorsKilled lists a real server returns.
                case "killcursors":
                    return new BsonDocument("ok", 1.0);
                case "buildinfo":
                    // Always reports version 6.0.0, where a real server reports its own build.
                    return new BsonDocument { { "version", "6.0.0" }, { "versionArray", new BsonArray { 6, 0, 0, 0 } }, { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "ok", 1.0 } };
                case "saslstart":
                    if (cmd["mechanism"].AsString != "SCRAM-SHA-256") return Erro(334, "MechanismUnavailable", "Mecanismo não suportado: " + cmd["mechanism"]);
                    return Sasl(conversa.Inicio(Payload(cmd)), false);
                case "saslcontinue":
                    if (conversa.Concluida) return Sasl("", true);
                    var final = conversa.Final(Payload(cmd));
                    return final == null ? Erro(18, "AuthenticationFailed", "Authentication failed.") : Sasl(final, false);
                // No command checks that the SCRAM conversation finished, so clients that never
                // authenticated can read and write, unlike a real server with access control
                // enabled.
                case "insert":
                    var docs = cmd["documents"].AsBsonArray.Select(d => d.AsBsonDocument).ToList();
                    // Duplicate _id values are stored without error here, whereas a real server
                    // rejects them with a duplicate key error (code 11000).
                    foreach (var d in docs) if (!d.Contains("_id")) d.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                    Escrever(cmd, () => Colecao(cmd, cmd["insert"].AsString).AddRange(docs));
                    return new BsonDocument { { "n", docs.Count }, { "ok", 1.0 } };
                case "delete":
                    int n = 0;
                    foreach (var d in cmd["deletes"].AsBsonArray.Select(x => x.AsBsonDocument))
                    {
                        var filtro = d["q"].AsBsonDocument;
                        bool um = d.GetValue("limit", 0).ToInt32() == 1;
                        int casam;
                        lock (trava) casam = Colecao(cmd, cmd["delete"].AsString).Count(x => Filtro.Casa(x, filtro));
                        n += um ? Math.Min(casam, 1) : casam;
                        Escrever(cmd, () =>
                        {
                            var col = Colecao(cmd, cmd["delete"].AsString);
                            if (um) { var i = col.FindIndex(x => Filtro.Casa(x, filtro)); if (i >= 0) col.RemoveAt(i); }
                            else col.RemoveAll(x => Filtro.Casa(x, filtro));
                        });
                    }
                    return new BsonDocument { { "n", n }, { "ok", 1.0 } };
                case "find":
                    List<BsonDocument> achados;
                    // sort and projection are ignored, so documents come back whole and in
                    // insertion order; a real server applies both.
                    lock (trava)
                        achados = Colecao(cmd, cmd["find"].AsString).Where(x => Filtro.Casa(x, cmd.GetValue("filter", new BsonDocument()).AsBsonDocument))
                            .Skip(cmd.GetValue("skip", 0).ToInt32()).ToList();
                    if (cmd.GetValue("limit", 0).ToInt32() > 0) achados = achados.Take(cmd["limit"].ToInt32()).ToList();
                    return Cursor(cmd, cmd["find"].AsString, new Queue<BsonDocument>(achados), "firstBatch", cmd.GetValue("batchSize", 101).ToInt32());
                case "getmore":
                    var id = cmd["getMore"].ToInt64();
                    (string ns, Queue<BsonDocument> resto) cursor;
                    lock (trava) if (!cursores.Remove(id, out cursor)) return Erro(43, "CursorNotFound", "cursor id " + id + " not found");
                    // Without batchSize, getMore returns 101 documents here, while a real server
                    // fills the batch up to its message size limit.
                    return Cursor(cmd, cmd["collection"].AsString, cursor.resto, "nextBatch", cmd.GetValue("batchSize", 101).ToInt32());
                case "committransaction":
                case "aborttransaction":
                    List<Action> acoes;
                    lock (trava) transacoes.Remove(Transacao(cmd), out acoes);
                    // Queued writes are replayed at commit with no write-conflict check, and reads
                    // inside the transaction don't see its pending writes, both unlike a real
                    // server.
                    if (nome.ToLowerInvariant() == "committransaction" && acoes != null)
                        lock (trava) foreach (var a in acoes) a();
                    return new BsonDocument("ok", 1.0);
                default:
                    // update, aggregate, count and any other unlisted command answer
                    // CommandNotFound here, though a real server supports them.
                    Console.WriteLine("Comando não suportado: " + cmd.ToJson());
                    return Erro(59, "CommandNotFound", "no such command: '" + nome + "'");
            }
        }
        catch (Exception ex)
        {
            return Erro(1, "InternalError", ex.Message);
        }
    }

    private static string Payload(BsonDocument cmd) => Encoding.UTF8.GetString(cmd["payload"].AsBsonBinaryData.Bytes);

    private static BsonDocument Sasl(string payload, bool feito) =>
        new() { { "conversationId", 1 }, { "done", feito }, { "payload", new BsonBinaryData(Encoding.UTF8.GetBytes(payload)) }, { "ok", 1.0 } };

    private List<BsonDocument> Colecao(BsonDocument cmd, string nome)
    {
        var ns = cmd["$db"].AsString + "." + nome;
        if (!colecoes.TryGetValue(ns, out var l)) colecoes[ns] = l = new List<BsonDocument>();
        return l;
    }

    private static string Transacao(BsonDocument cmd) => Convert.ToBase64String(cmd["lsid"]["id"].AsBsonBinaryData.Bytes) + ":" + cmd["txnNumber"].ToInt64();

    // Numa transação (autocommit: false) a escrita espera o commit; fora dela, vale já.
    private void Escrever(BsonDocument cmd, Action escrita)
    {
        lock (trava)
        {
            if (cmd.Contains("autocommit") && !cmd["autocommit"].ToBoolean())
            {
                var t = Transacao(cmd);
                if (!transacoes.TryGetValue(t, out var l)) transacoes[t] = l = new List<Action>();
                l.Add(escrita);
            }
            else escrita();
        }
    }

    private BsonDocument Cursor(BsonDocument cmd, string colecao, Queue<BsonDocument> resto, string lote, int tamanho)
    {
        var docs = new BsonArray();
        while (resto.Count > 0 && docs.Count < tamanho) docs.Add(resto.Dequeue());
        long id = 0;
        if (resto.Count > 0 && !cmd.GetValue("singleBatch", false).ToBoolean())
            lock (trava) { id = proximoCursor++; cursores[id] = (colecao, resto); }
        return new BsonDocument { { "cursor", new BsonDocument { { lote, docs }, { "id", id }, { "ns", cmd["$db"].AsString + "." + colecao } } }, { "ok", 1.0 } };
    }
}

/// <summary>
/// Lado servidor do SCRAM-SHA-256 (RFC 5802/7677) para um usuário.
/// </summary>
class Scram
{
    private readonly string usuario, senha;
    private string primeiraCliente, primeiraServidor, nonce;
    /// <summary>
    /// The salt is drawn anew for each connection, where a real server keeps one stored salt per
    /// user.
    /// </summary>
    private readonly byte[] sal = RandomNumberGenerator.GetBytes(16);
    private const int Iteracoes = 4096;
    public bool Concluida { get; private set; }

    public Scram(string usuario, string senha) { this.usuario = usuario; this.senha = senha; }

    private static Dictionary<string, string> Campos(string msg) =>
        msg.Split(',').Where(p => p.Length > 1 && p[1] == '=').ToDictionary(p => p[..1], p => p[2..]);

    public string Inicio(string payload)
    {
        primeiraCliente = payload[(payload.IndexOf(",,") + 2)..];
        var c = Campos(primeiraCliente);
        if (c["n"] != usuario) nonce = null;
        else nonce = c["r"] + Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
        primeiraServidor = $"r={nonce ?? c["r"] + "x"},s={Convert.ToBase64String(sal)},i={Iteracoes}";
        return primeiraServidor;
    }

    public string Final(string payload)
    {
        var c = Campos(payload);
        if (nonce == null || c["r"] != nonce) return null;
        var semProva = payload[..payload.LastIndexOf(",p=")];
        var salgada = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(senha), sal, Iteracoes, HashAlgorithmName.SHA256, 32);
        var chaveCliente = HMACSHA256.HashData(salgada, Encoding.UTF8.GetBytes("Client Key"));
        var autenticacao = Encoding.UTF8.GetBytes(primeiraCliente + "," + primeiraServidor + "," + semProva);
        var assinatura = HMACSHA256.HashData(SHA256.HashData(chaveCliente), autenticacao);
        var prova = Convert.FromBase64String(c["p"]);
        for (int i = 0; i < prova.Length; i++) prova[i] ^= assinatura[i];
        if (!SHA256.HashData(prova).SequenceEqual(SHA256.HashData(chaveCliente))) return null;
        Concluida = true;
        var chaveServidor = HMACSHA256.HashData(salgada, Encoding.UTF8.GetBytes("Server Key"));
        return "v=" + Convert.ToBase64String(HMACSHA256.HashData(chaveServidor, autenticacao));
    }
}

/// <summary>
/// Filtros de consulta: igualdade, $eq/$ne/$gt/$gte/$lt/$lte, $in/$nin, $exists, $and, $or, $nor.
/// </summary>
static class Filtro
{
    public static bool Casa(BsonDocument doc, BsonDocument filtro) => filtro.All(e => e.Name switch
    {
        "$and" => e.Value.AsBsonArray.All(f => Casa(doc, f.AsBsonDocument)),
        "$or" => e.Value.AsBsonArray.Any(f => Casa(doc, f.AsBsonDocument)),
        "$nor" => !e.Value.AsBsonArray.Any(f => Casa(doc, f.AsBsonDocument)),
        _ => Campo(Valor(doc, e.Name), e.Value),
    });

    private static BsonValue Valor(BsonDocument doc, string caminho)
    {
        BsonValue v = doc;
        foreach (var parte in caminho.Split('.'))
            v = v is BsonDocument d && d.TryGetValue(parte, out var x) ? x : null;
        return v;
    }

    private static bool Campo(BsonValue valor, BsonValue condicao)
    {
        if (condicao is not BsonDocument ops || ops.ElementCount == 0 || !ops.GetElement(0).Name.StartsWith("$"))
            return Igual(valor, condicao);
        return ops.All(op => op.Name switch
        {
            "$eq" => Igual(valor, op.Value),
            "$ne" => !Igual(valor, op.Value),
            "$gt" => Comparar(valor, op.Value) is > 0,
            "$gte" => Comparar(valor, op.Value) is >= 0,
            "$lt" => Comparar(valor, op.Value) is < 0,
            "$lte" => Comparar(valor, op.Value) is <= 0,
            "$in" => op.Value.AsBsonArray.Any(v => Igual(valor, v)),
            "$nin" => !op.Value.AsBsonArray.Any(v => Igual(valor, v)),
            "$exists" => (valor != null) == op.Value.ToBoolean(),
            _ => throw new Exception("Operador não suportado: " + op.Name),
        });
    }

    private static bool Igual(BsonValue a, BsonValue b)
    {
        if (a == null || a.IsBsonNull) return b == null || b.IsBsonNull;
        if (a is BsonArray arr && b is not BsonArray) return arr.Any(x => Igual(x, b));
        return Comparar(a, b) == 0 || a.Equals(b);
    }

    // Só compara valores da mesma classe (números entre si, textos, datas); o resto não casa.
    private static int? Comparar(BsonValue a, BsonValue b)
    {
        if (a == null || b == null) return null;
        if (a.IsNumeric && b.IsNumeric) return a.ToDouble().CompareTo(b.ToDouble());
        if (a.IsString && b.IsString) return string.CompareOrdinal(a.AsString, b.AsString);
        if (a.IsValidDateTime && b.IsValidDateTime) return a.ToUniversalTime().CompareTo(b.ToUniversalTime());
        if (a.BsonType == b.BsonType) return a.CompareTo(b);
        return null;
    }
}
