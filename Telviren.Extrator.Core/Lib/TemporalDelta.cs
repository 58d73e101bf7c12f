/*
 * Compares the rows of the current extraction with the snapshot saved by the previous run and
 * applies only the differences to the destination table. The snapshot is a gzip-compressed
 * protobuf file holding, for each key, the row date, a hash of the row and optional extra data.
 * Run fixes the snapshot path and then either loads the table in full or runs GetDelta to fill
 * novaLista, Alteracoes and Exclusoes. It then applies them in one transaction as a MERGE, an
 * insert and a DELETE. The setters must be called before Run. Keys are the SQL literals built by
 * PreparaValor, so the same string serves as the snapshot key and as the value in DELETE
 * statements.
 */
using ProtoBuf;
using System.IO.Hashing;
using System.IO.Compression;
using System.Text;
using System.Reflection;
using Telviren.Extrator.Core.Drivers;

namespace Telviren.Extrator.Core.Lib
{
    public class TemporalDelta
    {
        #region Attributes
        /// <summary>
        /// Path of the snapshot file, set by Run through ArquivoDelta. The .md5 and .min side files
        /// use this path plus a suffix.
        /// </summary>
        private String Arquivo;
        private readonly string Tabela;
        /// <summary>
        /// Handed to Destino.Inserir in the classic load and to GetDeltaFile.
        /// </summary>
        private readonly String Delete;
        /// <summary>
        /// In GetTemporalList, a snapshot entry dated outside the window is still checked for
        /// deletion when this returns true for its extra data.
        /// </summary>
        private dlg_delete _deleteFilter = null;
        /// <summary>
        /// Produces the string stored in RowDelta.Data for each row. It is null when no delegate is
        /// set.
        /// </summary>
        private dlg_extra_data dlg_Extra_Data = null;
        private bool ExisteDelta;
        /// <summary>
        /// Enumerated by GetDelta and again by LeESerialize when the change limit sends a delta run
        /// to the classic load, so the sequence must allow a second pass.
        /// </summary>
        private readonly IEnumerable<Object[]> Lista;
        public DmField[] Chaves { get; }
        /// <summary>
        /// Positions of the key columns in the datamart field list. Rows are indexed by the same
        /// positions, so each row's columns must follow the order of fields.
        /// </summary>
        private readonly int[] IndicePK;
        /// <summary>
        /// Read at construction. Its positions give the column names and types that PreparaValor
        /// and the MERGE use for each row position.
        /// </summary>
        private List<DmField> fields = Webservice_old.GetDatamartFields();
        /// <summary>
        /// Counts every row read by GetDelta, including rows outside the date window. It stays 0 on
        /// the classic path.
        /// </summary>
        public int TotalLinhas { get; private set; }
        public string CustomPrefix { get; set; }
        /// <summary>
        /// Filled by LeESerialize while the classic load consumes the rows, then saved by
        /// RunClassic.
        /// </summary>
        internal Dictionary<string, RowDelta> ListaSerialize { get; private set; }
        /// <summary>
        /// VerificaExisteDelta lowers this to an earlier date read from the .min file, and
        /// Serialize writes it back there, so the file keeps the earliest start seen.
        /// </summary>
        public DateTime MinDate { get; private set; }

        private readonly OracleDB Destino;
        /// <summary>
        /// Rows whose hash differs from the snapshot, filled by GetDelta and sent to the MERGE.
        /// </summary>
        private List<object[]> Alteracoes;
        /// <summary>
        /// Keys in BuildChave form that are in the snapshot window but absent from the extraction.
        /// </summary>
        private List<string> Exclusoes;
        /// <summary>
        /// Rows whose key is not in the snapshot, inserted as new.
        /// </summary>
        private List<object[]> novaLista;
        /// <summary>
        /// FindIndex gives -1 when the alias is not a datamart field, and DataLinha checks for a
        /// negative value.
        /// </summary>
        private int dateColumn;
        private DateTime dtInicio;
        private DateTime dtFim;
        /// <summary>
        /// Cleared by NoDelta, which forces the classic load even when a valid snapshot exists.
        /// </summary>
        private bool useDelta = true;
        #endregion

        #region Instance
        /// <summary>
        /// Resolves key and date aliases to field positions. An alias missing from the datamart
        /// gives null in Chaves and -1 in IndicePK.
        /// </summary>
        public TemporalDelta(IEnumerable<Object[]> lista, String[] indicePk, String indiceData, OracleDB dest, String tabela, String delete, DateTime inicio, DateTime fim)
        {
            if (fields.Count == 0)
                throw new Exception("Nenhum campo encontrado - vincule o datamart antes de executar a carga");
            Chaves = indicePk.Select(z => fields.FirstOrDefault(t => t.ALIAS == z)).ToArray();
            Lista = lista;

            IndicePK = (from t in indicePk
                        select fields.FindIndex(z => z.ALIAS == t)).ToArray();

            dateColumn = fields.FindIndex(t => t.ALIAS == indiceData);
            Delete = delete;
            Tabela = tabela;
            Destino = dest;
            dtInicio = inicio;
            MinDate = inicio;
            dtFim = fim;
        }
        public TemporalDelta(IEnumerable<Object[]> lista, int[] indicePk, int indiceData, OracleDB dest, String tabela, String delete, DateTime inicio, DateTime fim)
        {
            if (fields.Count == 0)
                throw new Exception("Nenhum campo encontrado - vincule o datamart antes de executar a carga");
            // An index beyond the field list throws ArgumentOutOfRangeException here.
            Chaves = indicePk.Select(z => fields[z]).ToArray();
            Lista = lista;

            IndicePK = indicePk;

            dateColumn = indiceData;
            Delete = delete;
            Tabela = tabela;
            Destino = dest;
            dtInicio = inicio;
            dtFim = fim;
        }
        #endregion

        #region Public Methods
        public void SetDeleteFilter(dlg_delete deleteFilter)
        {
            _deleteFilter = deleteFilter;
        }
        public void SetExtraData(dlg_extra_data extraData)
        {
            dlg_Extra_Data = extraData;
        }
        /// <summary>
        /// Number of deleted keys reported in the extra data after the delete step. Zero reports
        /// none.
        /// </summary>
        public void CollectStatDelete(int a)
        {
            _statsDelete = a;
        }
        /// <summary>
        /// Number of inserted rows reported in the extra data after the insert. Zero reports none.
        /// </summary>
        public void CollectStatInsert(int a)
        {
            _statsInsert = a;
        }
        /// <summary>
        /// Number of changed rows reported in the extra data after the MERGE. Zero reports none.
        /// </summary>
        public void CollectStatUpdate(int a)
        {
            _statsUpdate = a;
        }
        /// <summary>
        /// Rows per MERGE statement. With 0 or less, DoUpdateMerge's loop would never advance.
        /// </summary>
        public void SetUpdateBatch(int bt) => _updateBatch = bt;

        #endregion

        #region Static Methods
        public static long GetDeltaSize(string modo)
        {
            try
            {
                // The normalized mode is not used by the size calculation. The sum covers every
                // snapshot for this ETL whatever its custom prefix or hash (a digit just before
                // the ETL id means another ETL), and any failure reports 0.
                modo = modo.ToLowerInvariant().Replace(":", "");
                string deltaRoot = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Delta");
                if (!Directory.Exists(deltaRoot))
                    Directory.CreateDirectory(deltaRoot);

                // For ETL id 12: "tp12_h.pb.gz" and "tpA12_h.pb.gz" match, while "tp112_h.pb.gz"
                // does not, because the optional group must end in a non-digit.
                var nome = new System.Text.RegularExpressions.Regex(@"^tp(.*\D)?" + Webservice_old.GetEtlID() + "_");
                return Directory.GetFiles(deltaRoot, "tp*.pb.gz")
                                .Where(x => nome.IsMatch(Path.GetFileName(x)))
                                .Sum(x => new FileInfo(x).Length);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Deletes every file whose full path starts with fileRoot, except targetFile and side
        /// files, together with that file's .md5 and .min. Example: with root ".../tp12_" and
        /// target ".../tp12_H2.pb.gz", ".../tp12_H1.pb.gz" and its side files are removed. The
        /// trailing "_" keeps ".../tp123_..." from matching.
        /// </summary>
        private protected static void LimparPasta(string fileRoot, string targetFile)
        {
            // fileRoot is a path ending in the file-name prefix, so its directory is the Delta
            // folder.
            string? deltaRoot = Path.GetDirectoryName(fileRoot);
            if (!Directory.Exists(deltaRoot)) return;

            foreach (string k in Directory.GetFiles(deltaRoot))
            {
                // Pula o arquivo correto imediatamente
                if (k.Equals(targetFile, StringComparison.Ordinal)) continue;

                // Verifica se pertence a este campanha/ETL
                if (k.StartsWith(fileRoot, StringComparison.Ordinal))
                {
                    // Não apagar metadados
                    if (k.EndsWith(".md5") || k.EndsWith(".min")) continue;

                    try
                    {
                        File.Delete(k);
                        // File.Delete does not throw when the file is absent, so side files that
                        // were never written are harmless here.
                        File.Delete(k + ".md5");
                        File.Delete(k + ".min");
                    }
                    catch (Exception ex)
                    {
                        Log.Erro($"Erro excluindo delta {k}: {ex.Message}");
                    }
                }
            }
        }
        /// <summary>
        /// The file name contains a SHA-256 hash of the bytes Webservice_old.GetDll returns.
        /// Different bytes give a new name, and LimparPasta removes the older snapshots for the
        /// same prefix and ETL, so the next run finds no file and does a full load. Example: Custom
        /// "A" and ETL 7 give Delta/tpA7_&lt;hash&gt;.pb.gz.
        /// </summary>
        public static string GetDeltaFile(string delete, string Custom = "")
        {
            // 1. Gera o hash da DLL
            string hashDLL = DeltaUtils.ComputeSha256Hash(Webservice_old.GetDll());

            // 2. Cria estrutura de pastas (leve)
            string deltaRoot = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Delta");
            if (!Directory.Exists(deltaRoot))
                Directory.CreateDirectory(deltaRoot);

            // 3. Constrói caminhos
            string fileRoot = $"{Path.Combine(deltaRoot, "tp" + Custom + Webservice_old.GetEtlID().ToString() + "_")}";
            string targetFile = fileRoot + hashDLL + ".pb.gz";

            // 4. Remove os deltas antigos deste ETL
            LimparPasta(fileRoot, targetFile);

            return targetFile;
        }
        #endregion

        #region Credits Methods
        /// <summary>
        /// With false, GetDelta leaves Exclusoes empty, and snapshot entries missing from the
        /// extraction stay in the saved snapshot.
        /// </summary>
        public TemporalDelta SetDelete(bool b)
        {
            WillRunDelete = b;
            return this;
        }
        public void Run()
        {
            // Must come first: VerificaExisteDelta, Unserialize and Serialize all read Arquivo.
            Arquivo = ArquivoDelta();
            RunDelta();
        }
        /// <summary>
        /// Derived types in this assembly can override the path choice.
        /// </summary>
        private protected virtual string ArquivoDelta() => GetDeltaFile(Delete, CustomPrefix);

        /// <summary>
        /// Data da linha; sem campo de data (Delta, sobre a extração inteira) toda linha entra na janela.
        /// </summary>
        private DateTime? DataLinha(object[] t) => dateColumn < 0 ? DateTime.MinValue : Helpers.ToNullableDateTime(t[dateColumn]);
        /// <summary>
        /// True only when the snapshot exists and its UTC write time is not earlier than the date
        /// Destino.GetCreatedDate returns for the table. A table created after the last snapshot
        /// therefore gets a full load.
        /// </summary>
        public bool VerificaExisteDelta()
        {
            if (!System.IO.File.Exists(Arquivo))
                return false;
            DateTime minDate;

            if (System.IO.File.Exists(Arquivo + ".min"))
            {
                // The .min content must be exactly yyyy-MM-dd. Other text leaves MinDate
                // unchanged, and so does a date that is not before dtInicio.
                if (DateTime.TryParseExact(System.IO.File.ReadAllText(Arquivo + ".min"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out minDate)
                    && minDate < dtInicio)
                    MinDate = minDate;
            }
            DateTime lastModified = File.GetLastWriteTimeUtc(Arquivo);
            DateTime createdTime = Destino.GetCreatedDate(Tabela);

            return (lastModified >= createdTime);
        }
        #endregion

        #region Delta Core
        private void RunDelta()
        {
            ExisteDelta = VerificaExisteDelta();

            // No usable snapshot, or delta disabled: full load, which also writes a fresh
            // snapshot.
            if ((!ExisteDelta) || (!useDelta))
            {
                RunClassic();
                return;
            }
            // Enumerates Lista and fills novaLista, Alteracoes and Exclusoes. The returned
            // dictionary is the snapshot to save.
            Dictionary<string, RowDelta> novaLst = GetDelta();

            Webservice_old.AddExtraData("totalDelta", novaLst.Count);

            // Returns without touching the table or rewriting the snapshot.
            if (TotalLinhas == 0) // Nenhuma linha extraída: nada a alterar
                return;
            // The changed rows are not applied, but their new hashes are already in novaLst. A
            // later run will not see them as changed unless they change again.
            if (!_permitirUpdate)
                Alteracoes.Clear();
            int totalAlteracoes = novaLista.Count + Alteracoes.Count + Exclusoes.Count;
            // Acima do limite (quantidade e taxa das linhas extraídas) a carga clássica é mais barata que o delta.
            if (_maxAlteracoes >= 0 && totalAlteracoes > _maxAlteracoes && totalAlteracoes > _taxaAlteracoes * TotalLinhas)
            {
                Log.Info($"{totalAlteracoes:N0} alterações passam do limite, executando carga completa");
                RunClassic();
                return;
            }
            Log.Info("Executando delta...");

            // With nothing to change, no transaction is opened and the snapshot file is left as it
            // was.
            if (novaLista.Count() > 0 || Alteracoes.Count() > 0 || Exclusoes.Count() > 0)
            {
                // Update, insert and delete run in this order inside one transaction, and
                // Serialize runs after Commit. A failure before the commit leaves the previous
                // snapshot in place.
                Destino.IniciaTransacao();

                if (Alteracoes.Count() > 0)
                {
                    Log.Info($"Iniciando {Alteracoes.Count:N0} alterações");
                    Webservice_old.AddExtraData("updateCount", Alteracoes.Count);
                    DoUpdateMerge();
                    if (_statsUpdate > 0)
                        Webservice_old.AddExtraData("Updated", Alteracoes.Take(_statsUpdate).ToList());
                }

                if (novaLista.Count() > 0)
                {
                    Log.Info($"Inserindo {novaLista.Count:N0} novos registros");
                    Webservice_old.AddExtraData("insertCount", novaLista.Count);
                    Destino.Inserir(novaLista, Tabela, (dlg_map)null, null);
                    if (_statsInsert > 0)
                        Webservice_old.AddExtraData("Inserted", novaLista.Take(_statsInsert).ToList());
                }

                if (Exclusoes.Count() > 0)
                {
                    Webservice_old.AddExtraData("deleteCount", Exclusoes.Count);
                    Log.Info($"Excluindo {Exclusoes.Count():N0} registros");
                    DoDelete();
                    if (_statsDelete > 0)
                        Webservice_old.AddExtraData("Deleted", Exclusoes.Take(_statsDelete).ToList());
                }

                // Rodar o updateAfter necessário para executar o parse correto mesmo sendo Delta.
                if (!string.IsNullOrEmpty(_executarapos))
                    Destino.Executar(_executarapos);

                // Removes duplicate rows by the key columns, inside the same transaction.
                if (_desduplicar)
                    Destino.Desduplicar(Tabela, Chaves.Select(x => x.ALIAS).ToArray());

                Destino.Commit();
                Serialize(novaLst); // salvar nova maneira de ser...
            }
        }

        /// <summary>
        /// Single-key keys are already SQL literals (quoted text, numbers or TO_DATE calls), so
        /// they are joined straight into the IN list. Batches of 1,000 match Oracle's limit on
        /// IN-list expressions. Example: 2,500 keys give three statements of 1,000, 1,000 and 500.
        /// </summary>
        private void DoDeleteSingleKey(int Pk, string Field)
        {
            int chunkSize = 1000;

            // Items are numbered, then grouped by index / chunkSize, so each group holds up to
            // chunkSize consecutive keys.
            string[][] lotes = Exclusoes.Select((s, index) => new { s, index }).GroupBy(s => s.index / chunkSize)
                            .Select(g => g.Select(t => t.s).ToArray()).ToArray();
            int excluidos = 0;

            foreach (string[] lote in lotes)
            {
                excluidos += lote.Length;
                Log.Info("Excluindo " + excluidos.ToString("N0") + " de " + Exclusoes.Count.ToString("N0"));
                var clean = new string[lote.Length];
                int pos = 0;
                foreach (string chave in lote)
                {
                    clean[pos] = chave == null ? "" : chave;
                    pos++;
                }
                string sql = $"DELETE FROM {Tabela} WHERE \"{Field}\" IN ({string.Join(" , ", clean)})";
                try
                {
                    Destino.Executar(sql);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Erro ao executar: ({ex.Message}) {sql}");
                }
            }
        }
        /// <summary>
        /// For a composite key, each stored key is split into its literals and becomes one SELECT
        /// ... FROM DUAL row. The rows are joined with UNION ALL and matched as a column tuple.
        /// </summary>
        private void DoDelete()
        {
            // Positions in IndicePK index into this list, the same one the keys were built from.
            List<DmField> fields = Webservice_old.GetDatamartFields();
            if (IndicePK.Length == 1)
            {
                DoDeleteSingleKey(IndicePK[0], fields[IndicePK[0]].ALIAS);
                return;
            }
            // A exclusão com chave composta é feita em lotes de 100, pois gera select união.
            int chunkSize = 100;
            string[][] lotes = Exclusoes
                .Select((s, index) => new { s, index })
                .GroupBy(s => s.index / chunkSize)
                .Select(g => g.Select(t => t.s).ToArray())
                .ToArray();

            int excluidos = 0;
            foreach (string[] lote in lotes)
            {
                excluidos += lote.Length;
                Log.Info($"Excluindo {excluidos.ToString("N0")} de {Exclusoes.Count.ToString("N0")}");
                // no banco oracle tenho o nome dos campos.
                List<string> projection = new List<string>();
                int campoAtual = 0;
                // Builds the column tuple, for example ("COD", "NUM").
                foreach (int x in IndicePK)
                {
                    projection.Add($"\"{fields[x].ALIAS}\"");
                    campoAtual++;
                }
                List<string> valor = new List<string>();

                foreach (string linha in lote)
                {
                    string[] colunas = SplitChave(linha);
                    // A key with a '|' outside quotes, or with a different number of parts, cannot
                    // be matched to the key columns.
                    if (colunas.Length != IndicePK.Length)
                        throw new Exception("Chave inválida para exclusão: " + linha);
                    StringBuilder select = new StringBuilder();
                    select.Append(" SELECT ");
                    int campoQtde = 0;
                    foreach (int x in IndicePK)
                    {
                        // Example: key "'A'|10" with key fields COD and NUM gives " SELECT 'A' AS
                        // "COD", 10 AS "NUM" FROM DUAL".
                        select.Append($"{colunas[campoQtde]} AS \"{fields[x].ALIAS}\"");
                        if (campoQtde < IndicePK.Length - 1)
                            select.Append(", ");
                        campoQtde++;
                    }
                    select.Append(" FROM DUAL");
                    valor.Add(select.ToString());
                }
                string cmd = $"DELETE FROM {Tabela} WHERE ({string.Join(", ", projection)}) IN ({string.Join(" UNION ALL ", valor)})";
                try
                {
                    Destino.Executar(cmd);
                }
                catch (Exception ex)
                {
                    throw new Exception("Erro ao executar: " + cmd);
                }
            }
        }
        
        /// <summary>
        /// Example: "'a|b'|5" gives ["'a|b'", "5"]. A doubled quote inside text toggles the flag
        /// twice, so "'it''s'|1" also splits correctly. An unbalanced quote throws.
        /// </summary>
        private static string[] SplitChave(string chave)
        {
            // Separa os valores da chave composta pelo '|' que está fora dos literais entre aspas.
            List<string> partes = new List<string>();
            StringBuilder atual = new StringBuilder();
            bool emTexto = false;
            foreach (char c in chave)
            {
                if (c == '\'')
                    emTexto = !emTexto;
                if (c == '|' && !emTexto)
                {
                    partes.Add(atual.ToString());
                    atual.Clear();
                    continue;
                }
                atual.Append(c);
            }
            if (emTexto)
                throw new Exception("Chave inválida para exclusão: " + chave);
            partes.Add(atual.ToString());
            return partes.ToArray();
        }

        /// <summary>
        /// Example: 250 changes with batch 100 give three MERGEs of 100, 100 and 50 rows.
        /// </summary>
        private void DoUpdateMerge()
        {
            List<DmField> fields = Webservice_old.GetDatamartFields();
            int i = 0;

            while (i < Alteracoes.Count)
            {
                List<Object[]> listaBatch = (from t in Alteracoes.Skip(i).Take(_updateBatch)
                                             select t).ToList();
                ExecuteUpdateMerge(listaBatch);

                Log.Info($"Atualizado {i:N0} de {Alteracoes.Count:N0}");
                i += _updateBatch;
            }
        }
        /// <summary>
        /// Builds one MERGE whose source is a UNION ALL of single-row SELECTs from DUAL. It joins
        /// on the key columns and updates every non-key column. Each row must hold one value per
        /// datamart field, in field order, because names and types come from fields by position.
        /// </summary>
        private void ExecuteUpdateMerge(List<object[]> listaBatch)
        {
            List<DmField> fields = Webservice_old.GetDatamartFields();
            StringBuilder sb = new StringBuilder();

            sb.Append($"MERGE INTO {Tabela} t USING (");

            foreach (object[] regs in listaBatch)
            {
                sb.Append(" SELECT ");
                for (int i = 0; i < regs.Length; i++)
                {
                    string valor = PreparaValor(regs[i], i);
                    sb.Append($"{valor} AS \"{fields[i].ALIAS}\", ");
                }
                // Removes the ", " after the last column of the row.
                sb.Length -= ", ".Length;
                sb.Append(" FROM DUAL UNION ALL");
            }
            // Removes the last "UNION ALL", leaving the row's " FROM DUAL " in place.
            sb.Length -= "UNION ALL".Length;

            sb.Append(") s ON (");

            foreach (int k in IndicePK)
            {
                sb.Append($" t.\"{fields[k].ALIAS}\" = s.\"{fields[k].ALIAS}\" AND");
            }
            // Removes the last "AND", closing the ON condition.
            sb.Length -= "AND".Length;
            sb.Append(") WHEN MATCHED THEN UPDATE SET ");

            for (int i = 0; i < fields.Count; i++)
            {
                // Key columns are left out of SET because Oracle does not allow updating columns
                // referenced in the ON clause.
                if (IndicePK.Contains(i))
                    continue;
                sb.Append($" t.\"{fields[i].ALIAS}\" = s.\"{fields[i].ALIAS}\", ");
            }
            sb.Length -= ", ".Length; // Removes the last ", "

            string command = sb.ToString();
            try
            {
                Destino.Executar(command);
            }
            catch (Exception ex)
            {
                throw new Exception("Erro no update: " + command + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Turns a value into an Oracle literal by the field's type. Because BuildChave uses it
        /// too, the snapshot keys and the DELETE values share one form. A null or blank value gives
        /// NULL whatever the type.
        /// </summary>
        private string PreparaValor(object? x, int indice)
        {
            if ((x == null) || (x.ToString().Trim() == ""))
                return "NULL";

            // Checked after the null test, so a null value at any index still gives NULL.
            if (fields.Count <= indice)
                throw new Exception($"Indice {indice} fora do range de campos do datamart.");

            switch (fields[indice].TIPO)
            {
                case "DATE":
                    DateTime? data = Helpers.ToNullableDateTime(x);
                    if (data.HasValue)
                        return "TO_DATE('" + data.Value.ToString("yyyy-MM-dd HH:mm:ss") + "', 'YYYY-MM-DD HH24:MI:SS')";
                    return "NULL";
                case "NUMBER":
                    decimal? numero = Helpers.ToNullableDecimal(x);
                    if (numero.HasValue)
                    {
                        // Fixed ten decimals with invariant culture, then trailing zeros and the
                        // dot are trimmed. Example: 12.5 gives "12.5" and 100 gives "100". Values
                        // with more than ten decimals are rounded by F10.
                        string texto = numero.Value.ToString("F10", System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
                        return texto == "" ? "0" : texto;
                    }
                    return "NULL";
                default:
                    // Example: it's becomes 'it''s'. Surrounding spaces are trimmed.
                    return "'" + x.ToString().Trim().Replace("'", "''") + "'";
            }
        }
        /// <summary>
        /// Percorre as linhas extraídas dentro do período, registrando a chave, a data e o hash de cada linha
        /// para gravação posterior do delta, e devolve as linhas para a carga.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Object[]> LeESerialize()
        {
            // As an iterator, this runs only while the consumer reads it. ListaSerialize is
            // complete only after Destino.Inserir has read every row. Rows outside the window are
            // neither yielded nor recorded.
            ListaSerialize = new Dictionary<string, RowDelta>();

            foreach (Object[] t in Lista)
            {
                // The key is built before the window check, so a composite key with a null part
                // throws even for a row that would be skipped.
                String chave = BuildChave(t);

                DateTime? x = DataLinha(t);

                if (x == null || x < dtInicio || x > dtFim)
                    continue;

                byte[] lineToEncode = ObjectArrayToBytes(t);

                byte[] hash = CalculateHash(lineToEncode);

                // When duplicates are ignored, the first row's entry is kept but the duplicate is
                // still yielded for insertion.
                if (!ListaSerialize.TryAdd(chave, new RowDelta
                {
                    Date = x.Value,
                    Hash = hash,
                    Data = dlg_Extra_Data?.Invoke(t)
                }))
                {
                    if (!_ignorarDuplicados)
                    {
                        throw new Exception("Chave duplicada encontrada: " + chave);
                    }
                }
                yield return t;
            }
        }

        /// <summary>
        /// Reuses the chaveBuilder field, so calls must not overlap. A single key returns its
        /// literal as is, even NULL. A composite key joins its literals with '|', for example ('A',
        /// 10) gives "'A'|10", and throws if any part is NULL.
        /// </summary>
        private string BuildChave(object[] t)
        {
            // Feito isto para obter o máximo de desempenho, sem ToArray, etc...
            chaveBuilder.Clear();
            if (IndicePK.Length == 1)
            {
                return PreparaValor(t[IndicePK[0]], IndicePK[0]);
            }

            bool hasNull = false;
            for (int i = 0; i < IndicePK.Length; i++)
            {
                if (i > 0)
                    chaveBuilder.Append("|");
                string valorPreparado = PreparaValor(t[IndicePK[i]], IndicePK[i]);
                if (valorPreparado == "NULL")
                    hasNull = true;

                chaveBuilder.Append(valorPreparado);
            }
            if (hasNull)
            {
                throw new Exception("Chave com valor nulo: " + chaveBuilder.ToString());
            }

            return chaveBuilder.ToString();
        }

        private static byte[] CalculateHash(byte[] read)
        {
            // XxHash64 yields 8 bytes, which is the length HashAreEqual compares.
            return XxHash64.Hash(read);
        }

        /// <summary>
        /// Loads the table through Destino.Inserir with the Delete argument and the windowed rows.
        /// It then runs the after-load SQL, commits and saves a snapshot built from the rows
        /// loaded.
        /// </summary>
        private void RunClassic()
        {
            Webservice_old.AddExtraData("classico", true);
            Destino.IniciaTransacao();
            Destino.Inserir(LeESerialize(), Tabela, Delete);
            // Sempre executar após a carga.
            if (!string.IsNullOrEmpty(_executarapos))
                Destino.Executar(_executarapos);
            Destino.Commit();
            Serialize(ListaSerialize);
        }

        /// <summary>
        /// Writes each field as UTF-8 text followed by a zero byte. A null field adds only the
        /// separator, so null and "" hash alike. ToString uses the current culture, so the hash of
        /// a date or decimal depends on it.
        /// </summary>
        private byte[] ObjectArrayToBytes(object[] row)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                foreach (object? field in row)
                {
                    if (field != null)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(field.ToString());
                        ms.Write(bytes, 0, bytes.Length);
                    }                   
                    ms.WriteByte((byte)0);
                }
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Both arrays must have at least 8 bytes; a shorter stored hash throws
        /// IndexOutOfRangeException.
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
        #endregion

        #region Delta Methods

        private Dictionary<string, RowDelta> GetDelta()
        {
            Dictionary<string, RowDelta> delta;

            try
            {
                delta = Unserialize();
            }
            catch (Exception ex)
            {
                // A message with this text, such as an ArgumentNullException's, yields an empty
                // snapshot, so every row counts as new. Other read failures are rethrown as
                // IOException.
                if (ex.Message.Contains("Value cannot be null"))
                    delta = new Dictionary<string, RowDelta>();
                else
                    throw new IOException("Erro ao ler o arquivo delta: " + ex.Message);
            }
            novaLista = new List<object[]>();

            Log.Info("Verificando alterações...");
            Alteracoes = new List<object[]>();
            Exclusoes = new List<string>();

            // Holds the first entry for each key in the window. It drives duplicate detection, the
            // snapshot overwrite and the deletion check.
            Dictionary<string, RowDelta> dctAtualDuplicates = new Dictionary<string, RowDelta>();

            TotalLinhas = 0;
            foreach (Object[] t in Lista)
            {
                TotalLinhas++;

                if (TotalLinhas % 10000 == 0)
                    Log.Info("Verificando alterações " + TotalLinhas.ToString("N0"));

                DateTime? x = DataLinha(t);
                // Rows outside the window are counted in TotalLinhas but neither compared nor
                // recorded.
                if (x == null || x < dtInicio || x > dtFim)
                    continue;

                String key = BuildChave(t);
                // With duplicates ignored, a repeated key is still compared, so a new key can
                // reach novaLista twice, but only its first entry is recorded.
                var dupControl = dctAtualDuplicates.ContainsKey(key);
                if (dupControl && _ignorarDuplicados == false)
                {
                    throw new Exception("Chave duplicada encontrada: " + key + ".");
                }

                byte[] temp = ObjectArrayToBytes(t);
                byte[] hash = CalculateHash(temp);

                if (!delta.ContainsKey(key))
                {
                    // Registro é criação no telviren com data <= T
                    novaLista.Add(t);
                }
                else
                {
                    // registro existe no telviren e no delta.
                    RowDelta linhaAntiga = delta[key];
                    if (!HashAreEqual(linhaAntiga.Hash, hash))
                    {
                        Alteracoes.Add(t);
                        // The snapshot entry is updated in place when a row changes, and replaced
                        // again after the loop by the entry for the current extraction.
                        delta[key].Data = dlg_Extra_Data?.Invoke(t);
                        delta[key].Hash = hash;
                    }
                }

                if (!dupControl)
                    dctAtualDuplicates.TryAdd(key, new RowDelta
                    {
                        Date = x.Value,
                        Hash = hash,
                        Data = dlg_Extra_Data?.Invoke(t),
                    });
            }

            // atualizar o delta com todos os registros da extração atual
            foreach (var kv in dctAtualDuplicates)
            {
                // Every key extracted in the window overwrites its snapshot entry, so the saved
                // hash and extra data match the current row even when it was unchanged.
                delta[kv.Key] = kv.Value;
            }

            // percorrer os registros do delta no período e remover os que já não fazem parte da extração atual
            Log.Info("Verificando exclusões...");
            int qtde = 0;
            // GetTemporalList returns a copy, so removing entries from delta inside this loop is
            // allowed.
            foreach (var linhaDelta in GetTemporalList(delta))
            {
                qtde++;
                if (qtde % 100_000 == 0)
                    Log.Info("Verificando exclusões " + qtde.ToString("N0"));
                // A snapshot key in the window that is missing from this extraction is queued for
                // deletion and dropped from the snapshot to be saved.
                if (WillRunDelete && !dctAtualDuplicates.ContainsKey(linhaDelta.Key))
                {
                    Exclusoes.Add(linhaDelta.Key);
                    delta.Remove(linhaDelta.Key);
                }
            }
            return delta; // Que deverá ser persistido no término
        }
        private List<KeyValuePair<string, RowDelta>> GetTemporalList(Dictionary<string, RowDelta> delta)
        {
            // An entry dated outside the window is included only when the delete filter exists and
            // returns true for its extra data.
            return delta.Where(t => (t.Value.Date >= dtInicio && t.Value.Date <= dtFim) || (_deleteFilter != null && _deleteFilter(t.Value.Data))).ToList();
        }
        /// <summary>
        /// Writes the gzip-compressed protobuf, then the MD5 of the compressed file to .md5 and
        /// MinDate to .min. Unserialize checks that MD5 before reading. File.Create replaces an
        /// existing file.
        /// </summary>
        private void Serialize(Dictionary<string, RowDelta> novaLst)
        {
            try
            {
                Log.Info("Salvando dados de delta...");

                DctTemporalDelta data = new DctTemporalDelta
                {
                    Items = novaLst.ToList()
                };
                using (FileStream output = File.Create(Arquivo))
                using (GZipStream gzip = new GZipStream(output, CompressionLevel.Optimal))
                {
                    Serializer.Serialize(gzip, data);
                }
                // Gerar codificação hash para o arquivo
                string md5 = DeltaUtils.CalculateMD5(Arquivo);
                File.WriteAllText(Arquivo + ".md5", md5);
                File.WriteAllText(Arquivo + ".min", MinDate.ToString("yyyy-MM-dd"));
                Webservice_old.AddExtraData("serializado", md5);
            }
            catch (Exception ex)
            {
                throw new Exception("Erro ao salvar arquivo de delta " + Arquivo + ": " + ex.Message);
            }
        }
        /// <summary>
        /// On an MD5 mismatch, the snapshot and its .md5 are deleted before throwing, so a later
        /// run finds no file and does a full load. All errors are rethrown with the file path.
        /// </summary>
        private Dictionary<String, RowDelta> Unserialize()
        {
            Log.Info("Carregando dados de delta...");

            try
            {
                // Ler o MD5 do arquivo principal e comparar com o que está no arquivo.
                if (!DeltaUtils.IsMD5Matching(Arquivo))
                {
                    try { File.Delete(Arquivo); } catch { };
                    try { File.Delete(Arquivo + ".md5"); } catch { };
                    throw new Exception("Arquivo de delta " + Arquivo + " corrompido!");
                }
                DctTemporalDelta data;
                using (FileStream input = File.OpenRead(Arquivo))
                using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
                {
                    data = Serializer.Deserialize<DctTemporalDelta>(gzip);
                }
                // Turns the stored pair list back into a dictionary keyed by BuildChave strings.
                return data.Items.Any() ? data.Items.ToDictionary(x => x.Key, x => x.Value) : new Dictionary<string, RowDelta>();
            }
            catch (Exception ex)
            {
                throw new Exception("Erro ao ler arquivo de delta " + Arquivo + ": " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// SQL run after the load and before Commit. In the delta path it runs only when something
        /// changed.
        /// </summary>
        private String _executarapos = null;
        internal void ExecuteAfter(string executarapos)
        {
            _executarapos = executarapos;
        }

        private int _statsUpdate = 0;
        private int _statsInsert = 0;
        private int _statsDelete = 0;
        /// <summary>
        /// Default number of rows per MERGE.
        /// </summary>
        private int _updateBatch = 100;
        private bool WillRunDelete = true;
        /// <summary>
        /// When false, changed rows are not applied; see RunDelta.
        /// </summary>
        private protected bool _permitirUpdate = true;
        /// <summary>
        /// Changes above this count may switch to the full load; a negative value disables the
        /// limit.
        /// </summary>
        private protected int _maxAlteracoes = -1;
        /// <summary>
        /// Fraction of TotalLinhas that changes must also pass before the full load is chosen.
        /// </summary>
        private protected double _taxaAlteracoes = 0;
        private StringBuilder chaveBuilder = new StringBuilder();

        private bool _desduplicar = false;
        /// <summary>
        /// When set, repeated keys in the extraction no longer throw; the first occurrence's entry
        /// is kept.
        /// </summary>
        private bool _ignorarDuplicados = false;

        internal void Desduplicar() => _desduplicar = true;
        internal void IgnorarDuplicados() => _ignorarDuplicados = true;
        internal void NoDelta() => useDelta = false;
    }

    /// <summary>
    /// Conteúdo persistido do delta: para cada chave, a data e o hash da linha.<br/>
    /// Chaves ausentes no delta são inseridas, hashes diferentes geram update e
    /// chaves do delta no período que não vêm na extração atual são excluídas.
    /// </summary>
    [ProtoContract]
    public class DctTemporalDelta
    {
        /// <summary>
        /// Protobuf field number 1 identifies the list in saved files, so changing it makes
        /// existing snapshots unreadable.
        /// </summary>
        [ProtoMember(1)]
        public List<KeyValuePair<string, RowDelta>> Items { get; set; }
    }

    /// <summary>
    /// Field numbers 1 to 3 identify the members in saved snapshots and must stay stable for
    /// existing files to load.
    /// </summary>
    [ProtoContract]
    public class RowDelta
    {
        /// <summary>
        /// Data do registro.
        /// </summary>
        [ProtoMember(1)]
        public DateTime Date { get; set; }
        /// <summary>
        /// Hash XxHash64 (8 bytes) da linha extraída.
        /// </summary>
        [ProtoMember(2)]
        public byte[] Hash { get; set; }
        /// <summary>
        /// Dados extras disponibilizados no delta, usados pelo filtro de exclusão.
        /// </summary>
        [ProtoMember(3)]
        public string Data { get; set; }


    }
}
