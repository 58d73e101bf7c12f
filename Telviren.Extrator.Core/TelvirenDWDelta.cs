/*
 * Sends either a full load or only the changes since the last run, by keeping a local snapshot
 * that maps each row key to a hash of the row and an optional control date. Run picks the path:
 * without a usable snapshot it sends every row and saves a new snapshot. With one, ProcessarDelta
 * sorts the input into inserts, updates and deletes, and RunDelta uploads them with an OP column
 * and saves the merged snapshot. The snapshot is a gzip-compressed protobuf file with an .md5
 * sidecar, and its name includes a SHA-256 of the DLL from Webservice_old.GetDll(), so a different
 * DLL starts from a full load. Rows are read by position, so row[i] must match Colunas[i].
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Collections;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;
using Parquet.Schema;
using ProtoBuf;
using System.IO.Hashing;
using System.Reflection;
using System.Runtime;
using Telviren.Extrator.Core.Lib;
using System.Dynamic;
using Telviren.Extrator.Core;
using Telviren.Extrator.Core.Drivers;
using Telviren.Extrator.Core.Internals;
using Helpers = Telviren.Extrator.Core.Helpers;

public class TelvirenDWDelta
{
    public string ModoStr { get; }
    public TelvirenDWDeltaParameters Parameters { get; }
    public List<DmField> Colunas { get; }
    public string Arquivo { get; private set; }
    public bool ExisteDelta { get; private set; }
    public int[] Chaves { get; }
    public List<object[]> LstInsert { get; private set; }
    public Dictionary<string, object[]> LstUpdate { get; private set; }
    public List<string> LstDelete { get; private set; }

    private DateTime StartDate { get; set; }
    private DateTime EndDate { get; set; }
    public int TotalLinhas { get; private set; }
    public DateTime Started { get; private set; }
    private string CustomDeltaName = "";
    private StringBuilder chaveBuilder = new StringBuilder();
    private bool _disableUpdate = false;

    /// <summary>
    /// StartDate and EndDate are set only when a control date field is given; they bound the window
    /// in which deletions are detected.
    /// </summary>
    public TelvirenDWDelta(TelvirenDWDeltaParameters parameters)
    {
        if (!string.IsNullOrEmpty(parameters.CampoData))
        {
            StartDate = parameters.Inicio;
            EndDate = parameters.Fim;
        }

        if (!string.IsNullOrEmpty(parameters.CustomDeltaName))
        {
            CustomDeltaName = parameters.CustomDeltaName;
        }



        Parameters = parameters;
        Colunas = Webservice_old.GetDatamartFields();

        // Chaves holds positions in Colunas, not names: if "ID" is the third datamart field, keys
        // ["ID"] give [2]. An unknown key name throws.
        Chaves = new int[parameters.Chaves.Length];
        for (var i = 0; i < parameters.Chaves.Length; i++)
        {
            var index = Colunas.FindIndex(x => x.ALIAS == parameters.Chaves[i]);
            if (index == -1)
                throw new Exception("Coluna " + parameters.Chaves[i] + " não encontrada");
            Chaves[i] = index;
        }
    }

    /// <summary>
    /// Builds the snapshot path in a Delta folder beside the entry assembly. For ETL 42 with custom
    /// name "X", the name is "42X_" plus the DLL hash plus ".pb.gz". Other files with the same
    /// prefix are removed first, so a snapshot left by a different DLL is never read.
    /// </summary>
    public string GetDeltaFile()
    {
        string existingBehavior = Parameters.Delete.ToLowerInvariant();
        var deltaPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Delta");
        if (!Directory.Exists(deltaPath))
        {
            Directory.CreateDirectory(deltaPath);
        }

        string currentDllHash = DeltaUtils.ComputeSha256Hash(Webservice_old.GetDll());
        var preFileName = Path.Combine(deltaPath, ETLId + CustomDeltaName + "_");
        var fileName = preFileName + currentDllHash + ".pb.gz";

        LimparPasta(preFileName, fileName);

        return fileName;
    }

    private int ETLId => Webservice_old.GetEtlID();

    /// <summary>
    /// Deletes files that share the prefix, except the target and the .md5 files themselves; each
    /// deleted file's .md5 is removed with it. Failures are logged and not rethrown.
    /// </summary>
    void LimparPasta(string fileRoot, string targetFile)
    {
        var folder = Path.GetDirectoryName(fileRoot);
        if (!Directory.Exists(folder))
            return;

        var files = Directory.GetFiles(folder);
        foreach (var file in files)
        {
            if (file.StartsWith(fileRoot, StringComparison.Ordinal) && !file.Equals(targetFile, StringComparison.Ordinal) && !file.EndsWith(".md5"))
            {
                try
                {
                    System.IO.File.Delete(file);
                    System.IO.File.Delete(file + ".md5");
                }
                catch (Exception ex)
                {
                    Log.Info("Erro excluindo delta " + file + ": " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// A snapshot is usable only if it was last written at or after the table's creation date
    /// returned by the server, so recreating the table forces a full load. A non-null error from
    /// that call throws.
    /// </summary>
    public bool VerificaExisteDelta()
    {
        if (!File.Exists(Arquivo))
            return false;

        var deltaModifiedTime = File.GetLastWriteTimeUtc(Arquivo);

        var tableCreationDateResult = Telviren.Extrator.Core.Drivers.OracleParquet.GetTableCreationDate(
            Webservice_old.GetSerial(),
            Webservice_old.GetEtlID().ToString(),
            Parameters.Tabela
        );

        if (tableCreationDateResult.Error != null)
        {
            throw new Exception(tableCreationDateResult.Error ?? "");
        }

        var tableCreationDate = tableCreationDateResult.Date;

        return deltaModifiedTime >= tableCreationDate;
    }

    /// <summary>
    /// Arquivo must be set first, because VerificaExisteDelta, Unserialize and Serialize all use
    /// it.
    /// </summary>
    public void Run()
    {
        Arquivo = GetDeltaFile();
        ExisteDelta = VerificaExisteDelta();
        

        if (!ExisteDelta)
        {
            Dictionary<string, RowDelta> ListaSerialize = new Dictionary<string, RowDelta>();

            int campoDataIndex = -1;
            if (!string.IsNullOrEmpty(Parameters.CampoData))
            {
                campoDataIndex = Colunas.FindIndex(x => x.ALIAS == Parameters.CampoData);
                if (campoDataIndex == -1)
                    throw new Exception("Campo de data " + Parameters.CampoData + " não encontrado");
            }

            // This iterator builds the snapshot while Inserir writes the rows, so ListaSerialize
            // is complete only after Inserir returns. A duplicate key throws during the write,
            // Inserir deletes its temporary file, and no snapshot is saved.
            IEnumerable<object[]> Run()
            {
                foreach (var linha in Parameters.Input)
                {

                    var chave = BuildChave(linha);
                    var hash = CalculateHash(ObjectArrayToBytes(linha));


                    var serialRow = new RowDelta();
                    serialRow.Hash = hash;

                    if (campoDataIndex != -1)
                    {
                        var dat = Helpers.DateFromObject(linha[campoDataIndex], Colunas[campoDataIndex]);
                        if (!dat.HasValue)
                            throw new Exception("Campo de data de controle " + Parameters.CampoData + " não pode ser nulo");
                        serialRow.Date = dat.Value;
                    }

                    if (!ListaSerialize.TryAdd(chave, serialRow))
                        throw new Exception("Chave duplicada: " + chave);

                    yield return linha;
                }
            }

            // The full load is sent with delta false, and Parameters.Delete is passed through to
            // the database step.
            SendTelvirenDW.Inserir(Run(), Parameters.Tabela, Parameters.Chaves, false, Parameters.Delete,Parameters.RealTableName);
            Serialize(ListaSerialize);
            return;
        }

        var arqDelta = ProcessarDelta();
        RunDelta(arqDelta);
    }

    /// <summary>
    /// Each uploaded row gets one extra last column: 1 for insert, 2 for update and 3 for delete. A
    /// delete row fills only its key columns, rebuilt from the key string. For example, key
    /// "10|ABC" over a NUMBER and a text key gives 10.0 and "ABC", and a "NULL" part becomes null.
    /// </summary>
    private void RunDelta(Dictionary<string, RowDelta> arqDelta)
    {
        IEnumerable<object[]> EnviarDeltaDados()
        {
            foreach (var novaLinha in LstInsert)
            {
                var nl = new object[novaLinha.Length + 1];
                novaLinha.CopyTo(nl, 0);
                nl[novaLinha.Length] = 1;
                yield return nl;
            }

            foreach (var novaLinha in LstUpdate.Values)
            {
                var nl = new object[novaLinha.Length + 1];
                novaLinha.CopyTo(nl, 0);
                nl[novaLinha.Length] = 2;
                yield return nl;
            }

            List<DmField> fields = Colunas;
            foreach (var d in LstDelete)
            {
                var row = new object[fields.Count + 1];
                var values = d.Split('|');
                for (var i = 0; i < Chaves.Length; i++)
                {
                    object chaveValue = values[i];

                    if (values[i] == "NULL")
                        chaveValue = null;

                    if (fields[Chaves[i]].TIPO == "DATE")
                    {
                        chaveValue = Helpers.DateFromObject(chaveValue, fields[Chaves[i]]);
                    }
                    else if (fields[Chaves[i]].TIPO == "NUMBER")
                    {
                        chaveValue = Helpers.DoubleFromObject(chaveValue, fields[Chaves[i]]);
                    }

                    // The converted value is stored: a date, a number or null for the marker.
                    row[Chaves[i]] = chaveValue;
                }

                row[fields.Count] = 3;
                yield return row;
            }
        }


        // When nothing changed, nothing is uploaded and the snapshot is not rewritten.
        if (LstInsert.Count() == 0 && LstUpdate.Count() == 0 && LstDelete.Count() == 0)
            return;

        Webservice_old.AddExtraData("updateCount", LstUpdate.Count);

        PoolConexoes.AddRows(LstInsert.Count);

        Webservice_old.AddExtraData("insertCount", LstInsert.Count);
        Webservice_old.AddExtraData("deleteCount", LstDelete.Count);
    
        // Sent as a delta with an empty delete behaviour, plus a nullable double column named OP
        // that carries the 1/2/3 codes.
        var path = SendTelvirenDW.Inserir(EnviarDeltaDados(), Parameters.Tabela, Parameters.Chaves,
true, "",Parameters.RealTableName,
        new List<DataField>() { new DataField<double>("OP", true) });

        // Inserir leaves its temporary file behind on success, so it is removed here.
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        // The snapshot is saved only after the upload and load succeed, so a failure keeps the old
        // snapshot and the next run computes the same changes again.
        Serialize(arqDelta);
    }

    /// <summary>
    /// A new key goes to LstInsert, and a known key whose hash differs goes to LstUpdate. Every
    /// input row's hash and date are merged into the loaded snapshot. If loading fails with a
    /// null-argument message, the snapshot is treated as empty and every row becomes an insert.
    /// </summary>
    private Dictionary<string, RowDelta> ProcessarDelta()
    {
        Dictionary<string, RowDelta> arq;
        try
        {
            arq = Unserialize();
        }
        catch (Exception ex)
        {
            if (ex.Message.Contains("Value cannot be null"))
            {
                arq = new Dictionary<string, RowDelta>();
            }
            else throw new IOException("Erro ao ler o arquivo delta: " + ex.Message);
        }


        LstInsert = new List<object[]>();

        Log.Info("Verificando alterações...");
        LstUpdate = new Dictionary<string, object[]>();
        LstDelete = new List<string>();
        var newOriginalLst = new Dictionary<string, RowDelta>();
        TotalLinhas = 0;

        int campoDataIndex = -1;
        if (!string.IsNullOrEmpty(Parameters.CampoData))
        {
            campoDataIndex = Colunas.FindIndex(x => x.ALIAS == Parameters.CampoData);
            if (campoDataIndex == -1)
                throw new Exception("Campo de data " + Parameters.CampoData + " não encontrado");
        }

        foreach (var linha in Parameters.Input)
        {
            TotalLinhas = TotalLinhas + 1;

            if (TotalLinhas % 10000 == 0)
                Log.Info($"Verificando alterações {TotalLinhas:N0}");


            var chave = BuildChave(linha);
            // With a control date a duplicate key gets this explicit message; without one,
            // newOriginalLst.Add below still rejects the second occurrence.
            if (WillRunDelete() && newOriginalLst.ContainsKey(chave))
            {
                throw new Exception("Chave duplicada: " + chave);
            }
            
            var hash = CalculateHash(ObjectArrayToBytes(linha));
                        
            if (!arq.ContainsKey(chave))
            {
                LstInsert.Add(linha);
            }
            else
            {
                var valor = arq[chave];
                if (!HashAreEqual(valor.Hash,hash))
                {
                    LstUpdate.Add(chave, linha);
                }
            }

            var r = new RowDelta();
            r.Hash = hash;
            if (campoDataIndex > -1)
            {
                var dat = Helpers.DateFromObject(linha[campoDataIndex], Colunas[campoDataIndex]);
                if (!dat.HasValue)
                    throw new Exception("Campo de data de controle " + Parameters.CampoData + " não pode ser nulo");
                r.Date = dat.Value;
            } 

            newOriginalLst.Add(chave, r );
        }

        //acrescenta novos itens
        foreach (var v in newOriginalLst)
        {
            // Keys missing from this input keep their old snapshot entries; the entries are
            // removed only through the deletion check below.
            arq[v.Key] = v.Value;
        }

        //executa delete apenas quando tem campo de data
        if (WillRunDelete())
        {
            Log.Info("Verificando exclusões...");
            int exclusionsTotalRows = 0;
            // Only snapshot entries whose stored date falls inside the inclusive window are
            // considered. For example, with a window from the 1st to the 10th, an entry dated the
            // 5th that is absent from the input is deleted, while one dated the 20th is kept.
            // ToList takes a copy, so arq.Remove inside the loop does not change the sequence
            // being enumerated.
            IEnumerable<KeyValuePair<string, RowDelta>> itensnotdeleted = (campoDataIndex > -1) ? arq.Where(t => t.Value.Date >= StartDate && t.Value.Date <= EndDate).ToList() : arq;

            foreach (var item in itensnotdeleted)
            {
                exclusionsTotalRows = exclusionsTotalRows + 1;

                if (exclusionsTotalRows % 100000 == 0)
                    Log.Info($"Verificando exclusões {exclusionsTotalRows:N0}");

                if (!newOriginalLst.ContainsKey(item.Key))
                {
                    LstDelete.Add(item.Key);
                    arq.Remove(item.Key);
                }
            }
        }
        return arq;
    }

    /// <summary>
    /// Compares the first 8 bytes, which is the length of an XxHash64 result; a shorter array
    /// throws IndexOutOfRangeException.
    /// </summary>
    public bool HashAreEqual(byte[] a, byte[] b)
    {
        for (int i = 0; i < 8; i++)
        {
            if (a[i] != b[i])
                return false;
        }

        return true;
    }

    private bool WillRunDelete()
    {
        return !string.IsNullOrEmpty(Parameters.CampoData);
    }

    /// <summary>
    /// A missing .md5 file counts as a mismatch. The first line of the saved hash is trimmed and
    /// compared without regard to case.
    /// </summary>
    public bool IsMD5Matching(string filePath)
    {
        string md5File = filePath + ".md5";
        // Verificar se o arquivo MD5 existe
        if (!File.Exists(md5File))
            return false;

        string savedMd5Hash;

        // Ler o hash MD5 do arquivo
        using (var reader = new StreamReader(md5File))
        {
            savedMd5Hash = reader.ReadLine();
        }

        // Calcular o hash MD5 do arquivo em questão
        string calculatedMd5Hash = DeltaUtils.CalculateMD5(filePath);

        // Comparar os hashes MD5
        return savedMd5Hash.Trim().Equals(calculatedMd5Hash, StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// If the MD5 check fails, both files are deleted and the thrown error is rewrapped by the
    /// catch below. An exception whose message mentions parameter 'source' is treated as an empty
    /// snapshot; LINQ reports a null Items list that way.
    /// </summary>
    private Dictionary<string, RowDelta> Unserialize()
    {
        Log.Info("Carregando dados de delta...");

        try
        {
           
            if (!IsMD5Matching(Arquivo))
            {
                try
                {
                    File.Delete(Arquivo);                   
                }
                catch
                {

                }
                try
                {
                    File.Delete(Arquivo + ".md5");
                }
                catch
                {

                }

                throw new Exception("Arquivo de delta " + Arquivo + " corrompido!");
            }


            DctDeltaInsertDatawarehouse obj;

            using (FileStream fs = File.OpenRead(Arquivo))
            {
                using (var decompressionStream = new GZipStream(fs, CompressionMode.Decompress))
                {
                    obj = Serializer.Deserialize<DctDeltaInsertDatawarehouse>(decompressionStream);
                }
            }

            if (obj.Items.Any())
                return obj.Items.ToDictionary(x => x.Key, x => x.Value);
            else
                return new Dictionary<string, RowDelta>();
        }
        catch (Exception ex)
        {
            if (ex.Message.Contains("(Parameter 'source')"))
            {
                return new Dictionary<string, RowDelta>();
            }
            throw new Exception("Erro ao ler arquivo de delta " + Arquivo + ": " + ex.Message);
        }
    }



    /// <summary>
    /// A single key is returned as is, so a null value there becomes the literal "NULL". Composite
    /// parts are joined with '|', for example 7 and "A" give "7|A", and any NULL part throws.
    /// chaveBuilder is reused across calls and cleared first.
    /// </summary>
    private string BuildChave(object[] t)
    {
        chaveBuilder.Clear();
        if (Chaves.Length == 1)
        {
            return this.PreparaValor(t[Chaves[0]], Colunas[Chaves[0]]);
        }

        bool hasNull = false;

        for (int i = 0; i < Chaves.Length; i++)
        {
            if (i > 0)
                chaveBuilder.Append("|");

            var v = PreparaValor(t[Chaves[i]], Colunas[Chaves[i]]);
            if (v == "NULL")
            {
                hasNull = true;
            }
            chaveBuilder.Append(v);
        }
        if (hasNull)
            throw new Exception($"Chave com valor nulo: {chaveBuilder.ToString()}");

        return chaveBuilder.ToString();
    }

    /// <summary>
    /// Converts a value to a canonical text, so keys and hashes stay stable across runs. Null or
    /// empty becomes "NULL". A NUMBER is formatted with the invariant culture, so 3.50 gives "3.5".
    /// A DATE, or any DateTime value, gives "yyyy-MM-dd HH:mm:ss". Any other value is trimmed.
    /// </summary>
    private string PreparaValor(object? x, DmField col)
    {
        if (x == null || x.ToString() == "")
            return "NULL";

        var tipo = x.GetType();

        switch (col.TIPO)
        {
            case "NUMBER":
                var doub = Helpers.DoubleFromObject(x, col);
                if (doub.HasValue)
                    return doub.Value.ToString(CultureInfo.InvariantCulture);
                else
                    return "NULL";
            case "DATE":
                var date = Helpers.DateFromObject(x, col);
                if (date.HasValue)
                    return $"{date.Value.ToString("yyyy-MM-dd HH:mm:ss")}";
                else
                    return "NULL";

        }

        if (tipo == typeof(DateTime))
        {
            return $"{((DateTime)x).ToString("yyyy-MM-dd HH:mm:ss")}";
        }

        return $"{x.ToString().Trim()}";
    }

    /// <summary>
    /// The MD5 is computed after the gzip and file streams are disposed, so it covers the complete
    /// compressed file that Unserialize will check.
    /// </summary>
    private void Serialize(Dictionary<string, RowDelta> novaLst)
    {
        try
        {
            Log.Info("Salvando dados de delta...");

            var dct = new DctDeltaInsertDatawarehouse();

            dct.Items = novaLst.ToList();

            using (FileStream fs = File.Create(Arquivo))
            {
                using (var gzipStream = new GZipStream(fs, CompressionLevel.Optimal))
                {
                    Serializer.Serialize(gzipStream, dct);
                }
            }

            // Calcular o hash MD5 do arquivo
            string md5Hash = DeltaUtils.CalculateMD5(Arquivo);

            // Gravar o hash MD5 em um arquivo .md5
            File.WriteAllText(Arquivo + ".md5", md5Hash);
        }
        catch (Exception ex)
        {
            throw new Exception("Erro ao salvar arquivo de delta " + Arquivo + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Each field's canonical text is followed by a 0x00 separator, and a null field adds only the
    /// separator. So [1, null, "a"] gives the bytes "1", 0, 0, "a", 0, and a value cannot shift
    /// into the next field unnoticed.
    /// </summary>
    private byte[] ObjectArrayToBytes(object[] row)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            int i = 0;
            foreach (var field in row)
            {
                if (field != null)
                {
                    byte[] fieldBytes = Encoding.UTF8.GetBytes(PreparaValor(field, Colunas[i]));
                    ms.Write(fieldBytes, 0, fieldBytes.Length);
                }

                ms.WriteByte(0x00); // Adiciona o separador ao final de cada campo
                i++;
            }
            return ms.ToArray();
        }
    }
    /// <summary>
    /// XxHash64 returns an 8-byte hash, which HashAreEqual relies on.
    /// </summary>
    static byte[] CalculateHash(byte[] read)
    {
        return XxHash64.Hash(read);
    }

}

public class TelvirenDWDeltaParameters
{
    public string Modo { get; set; }
    public string CampoData { get; set; }
    public IEnumerable<object[]> Input { get; internal set; }
    public DateTime Inicio { get; internal set; }
    public DateTime Fim { get; internal set; }
    public string[] Chaves { get; internal set; }
    public string CustomDeltaName { get; internal set; }
    public string Delete { get; internal set; }
    public string Tabela { get; internal set; }
    public string RealTableName { get; internal set; }
}

/// <summary>
/// Protobuf wrapper for the snapshot. The list of pairs is stored as field 1 and read back by
/// Unserialize.
/// </summary>
[ProtoContract]
public class DctDeltaInsertDatawarehouse
{
    [ProtoMember(1)]
    public List<KeyValuePair<string, RowDelta>> Items { get; set; }
}

/// <summary>
/// Date keeps its default value when no control date field is configured, and Hash holds the 8-byte
/// row hash.
/// </summary>
[ProtoContract]
public class RowDelta
{
    [ProtoMember(1)]
    public DateTime Date { get; set; }

    [ProtoMember(2)]
    public byte[] Hash { get; set; }
}
