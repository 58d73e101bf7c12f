/*
 * Shared static helpers for the extractor: a process-wide batch size, converters that turn raw
 * cell values into dates and numbers, public-property lookups by name, row checks against the
 * datamart field list held by Webservice_old, and day-by-day gap filling of stock rows. The
 * converters treat null, and for text input an empty value, as no value and return null; bad input
 * throws a Portuguese message quoting the value. The Verificar checks map row column i to model
 * field i and stop at the first problem with an exception. The gap fillers give each item key a
 * row per day up to today, copying the latest earlier row into missing days, and
 * BuscarPorUltimaData with bisect_left is the same earlier-row lookup PorUltimaDataModel uses.
 */
using Telviren.Extrator.Core.Drivers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Telviren.Extrator.Core.Lib
{
    public static class Helpers
    {
        /// <summary>
        /// Separates an explicit SetBatchSize call from the built-in default, so StrideIsSet is
        /// true even when the value passed equals 10000.
        /// </summary>
        private static bool strideSet = false;
        /// <summary>
        /// Static, so one batch size is shared by every caller in the process; stays 10000 until
        /// SetBatchSize replaces it.
        /// </summary>
        private static int stride = 10000;

        public static void SetBatchSize(int _stride)
        {
            stride = _stride;
            strideSet = true;
        }

        public static bool StrideIsSet()
        {
            return strideSet;
        }

        public static int GetStride()
        {
            return stride;
        }

        [Obsolete("Função antiga")]
        public static DateTime UltimaAtualizacaoEtl()
        {
            return Webservice_old.LastETLDate();
        }

        public static DateTime LastETLDate()
        {
            return Webservice_old.LastETLDate();
        }

        /// <summary>
        /// Picks the pattern by length: 10-character text must match yyyy-MM-dd and gives midnight
        /// of that day, any other length must match yyyy-MM-dd HH:mm:ss, both under the invariant
        /// culture so the machine's locale has no effect.
        /// </summary>
        public static DateTime? ParseDate(object v)
        {
            string v2;
            if (v == null)
            {
                // if is it null, sets to null
                return null;
            }
            v2 = v.ToString();
            if (v2.Trim() == "")
            {
                // if is it emtpy, sets to null
                return null;
            }
            // now, try witht hte two formats
            DateTime res;
            // Example: a 16-character value with hours and minutes but no seconds goes to the else
            // branch and throws, because that pattern requires seconds.
            if (v2.Length == 10)
            {
                // se the date has Only 10 characters, try to parse it as a date only (yyyy-MM-dd)
                if (!DateTime.TryParseExact(v2, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out res))
                {
                    throw new Exception("O dado deveria ser uma data mas recebeu um dado inválido, dado recebido: '" + v2 + "' (O formato de entrada deve ser AAAA-MM-DD ou AAAA-MM-DD HH:MM:SS)");
                }
            }
            else
            {
                // try to parse full date with time (yyyy-MM-dd HH:mm:ss)
                if (!DateTime.TryParseExact(v2, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out res))
                {
                    throw new Exception("O dado deveria ser uma data mas recebeu um dado inválido, dado recebido: '" + v2 + "' (O formato de entrada deve ser AAAA-MM-DD ou AAAA-MM-DD HH:MM:SS)");
                }
            }
            return res;
        }

        /// <summary>
        /// Same null and blank rules as the overload above, but the caller gives the one exact
        /// pattern; any mismatch throws with both the value and the pattern in the message.
        /// </summary>
        public static DateTime? ParseDate(object v, string format)
        {
            string v2;
            DateTime res;
            if (v == null)
            {
                // if is it null, sets to null
                return null;
            }
            v2 = v.ToString();
            if (v2.Trim() == "")
            {
                // if is it emtpy, sets to null
                return null;
            }
            if (!DateTime.TryParseExact(v2, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out res))
            {
                throw new Exception($"O dado deveria ser uma data mas recebeu um dado inválido, dado recebido: '{v2}' (O formato de entrada deve ser {format})");
            }
            return res;
        }

        public static double? ToDouble(object obj, bool isBrDouble = false)
        {
            string v;
            IConvertible convertible;
            CultureInfo en;
            double res;
            if (obj == null)
            {
                // if is it null, sets to null
                return null;
            }
            // is it a string
            if (obj.GetType() != typeof(string))
            {
                // if is not a string, try to copnvert it to double
                convertible = obj as IConvertible;
                // Values whose text is empty skip Convert and reach the empty check below, which
                // returns null.
                if (convertible != null && obj.ToString() != "")
                {
                    return Convert.ToDouble(convertible);
                }
            }
            v = obj.ToString();
            if (v == "")
            {
                // if is it emtpy, sets to null
                return null;
            }
            // try to convert it to double
            en = isBrDouble ? new CultureInfo("pt-BR") : CultureInfo.InvariantCulture;
            if (!double.TryParse(v, NumberStyles.Any, en, out res))
            {
                throw new Exception("A coluna deveria receber um número decimal mas recebeu um dado inválido, dado recebido: '" + v + "'");
            }
            return res;
        }

        /// <summary>
        /// Always works from the value's text; null and empty text give null, and thousands
        /// separators are accepted under the invariant culture, so "1,000" gives 1000.
        /// </summary>
        public static int? ToInt(object obj)
        {
            string v;
            int res;
            if (obj == null)
            {
                // if is it null, sets to null
                return null;
            }
            v = obj.ToString();
            if (v == "")
            {
                // if is it emtpy, sets to null
                return null;
            }
            if (!int.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out res))
            {
                throw new Exception("A coluna deveria receber um número mas recebeu um dado inválido, dado recebido: '" + v + "'");
            }
            return res;
        }

        [Obsolete("Função antiga")]
        public static void ClearDatamartFields()
        {
            Webservice_old.ClearDatamartFields();
        }

        [Obsolete("Função antiga")]
        public static void AddDatamartField(string ALIAS, string TIPO, int? SIZE = null)
        {
            Webservice_old.AddDatamartField(ALIAS, TIPO, SIZE);
        }

        /// <summary>
        /// Runs the checks in this order: column count, numbers, string lengths, then dates.
        /// Because the count check runs first, a row wider than the model gets the column-count
        /// message, not an index error from the other checks.
        /// </summary>
        [Obsolete("Função antiga")]
        public static void VerificaPossiveisProblemas(IEnumerable<object[]> tabela, bool showLinha = false)
        {
            // Each check enumerates tabela again from the start, so a lazily produced table is
            // read up to four times; with no field model loaded every check returns at once.
            VerificarErroQtdeColunas(tabela, showLinha);
            VerificarErroInvalidNumber(tabela, showLinha);
            VerificarErroValueTooLong(tabela, showLinha);
            VerificarErroInvalidDateTime(tabela, showLinha);
        }

        [Obsolete("Função antiga")]
        public static void SetFieldsModel(string js)
        {
            try
            {
                // Replaces Webservice_old.lstFields with the list parsed from js, which must be a
                // JSON array of DmField objects.
                Webservice_old.lstFields = JsonConvert.DeserializeObject<List<DmField>>(js);
            }
            catch (Exception ex)
            {
                // Only the original message text is carried over; the original exception is not
                // attached.
                throw new Exception("Erro ao converter modelo de campos do datamart: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops at the first row whose width differs from the model, wider or narrower; linhaId
        /// counts from 1, so the third row reports (Linha 3) when showLinha is set.
        /// </summary>
        [Obsolete("Função antiga")]
        public static void VerificarErroQtdeColunas(IEnumerable<object[]> tabela, bool showLinha = false)
        {
            List<DmField> lstTableColumns = Webservice_old.GetDatamartFields();
            if (lstTableColumns == null)
            {
                // ignore if there is no model
                return;
            }
            DmField[] columns = lstTableColumns.ToArray();
            int linhaId = 1;
            foreach (object[] linha in tabela)
            {
                if (linha.Length != columns.Length)
                {
                    string linhaText = showLinha ? $"(Linha {linhaId})" : "";
                    throw new Exception($"Erro de quantidade de colunas no datamart, tentativa de inserção de dados com {linha.Length} coluna(s), mas o datamart possui {columns.Length} coluna(s). Favor verificar e recriar a tabela. {linhaText}");
                }
                linhaId++;
            }
        }

        /// <summary>
        /// Measures only STRING columns with a non-null value, in UTF-8 bytes rather than
        /// characters: "ação" has 4 characters but 6 bytes, so it fails a SIZE of 5. A null SIZE
        /// means no limit, since a lifted comparison with null is false.
        /// </summary>
        [Obsolete("Função antiga")]
        public static void VerificarErroValueTooLong(IEnumerable<object[]> tabela, bool showLinha = false)
        {
            List<DmField> lstTableColumns = Webservice_old.GetDatamartFields();
            if (lstTableColumns == null)
            {
                // ignore if there is no model
                return;
            }
            DmField[] columns = lstTableColumns.ToArray();
            int linhaId = 1;
            foreach (object[] linha in tabela)
            {
                for (int i = 0; i < linha.Length; i++)
                {
                    DmField column = columns[i];
                    // Verifica se a coluna é do tipo string
                    if (column.TIPO == "STRING" && linha[i] != null)
                    {
                        string value = linha[i].ToString();
                        // Verifica se o tamanho da string é maior que o tamanho máximo permitido
                        int tamanhoUTF16LE = Encoding.UTF8.GetBytes(value).Length;
                        int? SIZE = column.SIZE;
                        if (tamanhoUTF16LE > SIZE && SIZE != null)
                        {
                            string linhaText = showLinha ? $"(Linha {linhaId})" : "";
                            throw new Exception($"A coluna '{column.ALIAS}' tem um tamanho máximo de {column.SIZE} octets, foi tentado inserir o valor '{value}' ({tamanhoUTF16LE} octets) {linhaText}");
                        }
                    }
                }
                linhaId++;
            }
        }

        /// <summary>
        /// Boxed int, decimal and double values pass unchecked; anything else is checked by its
        /// ToString text. Empty text passes; other text must parse with NumberStyles.Float under
        /// the invariant culture, which takes a sign, one dot and an exponent but no thousands
        /// separator: "1.5e3" passes, "1,5" and "1,000" fail.
        /// </summary>
        [Obsolete("Função antiga")]
        public static void VerificarErroInvalidNumber(IEnumerable<object[]> tabela, bool showLinha = false)
        {
            int linhaId;
            List<DmField> lstTableColumns = Webservice_old.GetDatamartFields();
            if (lstTableColumns == null)
            {
                // ignore if there is no model
                return;
            }
            DmField[] columns = lstTableColumns.ToArray();
            linhaId = 1;
            foreach (object[] linha in tabela)
            {
                for (int i = 0; i < linha.Length; i++)
                {
                    DmField column = columns[i];
                    // Verifica se a coluna é do tipo NUMBER
                    if (column.TIPO == "NUMBER" && linha[i] != null && !(linha[i] is int) && !(linha[i] is decimal) && !(linha[i] is double))
                    {
                        string value = linha[i].ToString();
                        // Verifica se o valor é ser um numero
                        double result;
                        if (value != "" && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                        {
                            string linhaText = showLinha ? $"(Linha {linhaId})" : "";
                            throw new Exception($"A coluna '{column.ALIAS}' deveria receber um número mas recebeu um dado inválido, dado recebido: '{value}' (O formato de entrada deve ser sem virgulas e com um ponto no separador decimal)  {linhaText}");
                        }
                    }
                }
                linhaId++;
            }
        }

        /// <summary>
        /// Case-insensitive lookup of a public instance property, so "nome" finds Nome; fields do
        /// not count. A null object or a null or empty name throws instead of returning false.
        /// </summary>
        public static bool PropertyExists(object obj, string propertyName)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException(nameof(propertyName));
            }

            var property = obj.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);

            return property != null;
        }

        /// <summary>
        /// The type test needs the declared property type to be T or to derive from or implement
        /// it: an int property reads as int or object but not as long, though int widens to long. A
        /// missing property also throws.
        /// </summary>
        public static T GetPropertyAsType<T>(object obj, string propertyName)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException(nameof(propertyName));
            }

            var property = obj.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);

            if (property == null)
            {
                throw new InvalidOperationException($"A propriedade '{propertyName}' não existe na lista de argumentos.");
            }

            if (!typeof(T).IsAssignableFrom(property.PropertyType))
            {
                throw new InvalidOperationException($"O tipo da propriedade '{propertyName}' é '{property.PropertyType.Name}', mas o tipo esperado é '{typeof(T).Name}'.");
            }

            return (T)property.GetValue(obj);
        }

        /// <summary>
        /// Checks DATE values that are neither null nor DateTime: non-empty text must match
        /// yyyy-MM-dd or yyyy-MM-dd HH:mm:ss exactly, the same two patterns ParseDate accepts;
        /// empty text passes.
        /// </summary>
        [Obsolete("Função antiga")]
        public static void VerificarErroInvalidDateTime(IEnumerable<object[]> tabela, bool showLinha = false)
        {
            int linhaId;
            List<DmField> lstTableColumns = Webservice_old.GetDatamartFields();
            if (lstTableColumns == null)
            {
                // ignore if there is no model
                return;
            }
            DmField[] columns = lstTableColumns.ToArray();
            linhaId = 1;
            foreach (object[] linha in tabela)
            {
                for (int i = 0; i < linha.Length; i++)
                {
                    DmField column = columns[i];
                    if (column.TIPO == "DATE" && linha[i] != null && !(linha[i] is DateTime))
                    {
                        string value = linha[i].ToString();
                        if (value != "")
                        {
                            // Verifica se a data é no formato AAAA-MM-DD ou AAAA-MM-DD HH:MM:SS
                            DateTime result;
                            bool parseInDay = DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
                            bool parseInTIme = DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
                            if (!parseInDay && !parseInTIme)
                            {
                                string linhaText = showLinha ? $"(Linha {linhaId})" : "";
                                throw new Exception($"A coluna '{column.ALIAS}' deveria receber uma data mas recebeu um dado inválido, dado recebido: '{value}' (O formato de entrada deve ser AAAA-MM-DD ou AAAA-MM-DD HH:MM:SS) {linhaText}");
                            }
                        }
                    }
                }
                linhaId++;
            }
        }

        /// <summary>
        /// Calls action with each item, its zero-based index and the whole source; being dynamic,
        /// the call binds at run time, so an action that cannot take those three arguments throws
        /// only then. A progress line is logged after every 2500th item.
        /// </summary>
        public static void each<T>(this IEnumerable<T> source, dynamic action)
        {
            int i = 0;
            foreach (T item in source)
            {
                action(item, i++, source);
                if (i % 2500 == 0)
                {
                    Log.Info("Carregado " + i.ToString("N0") + " linhas.", white: true);
                }
            }
        }

        /// <summary>
        /// Always throws, putting the value into the exception message: an object[] row prints its
        /// cells joined by " | " with nulls as NULL, so {1, null, "a"} gives "1 | NULL | a"; any
        /// other type, string[] included, prints its own ToString.
        /// </summary>
        public static void Dump(object o)
        {
            if (o.GetType() == typeof(object[]))
            {
                object[] arr = (object[])o;
                string[] arr2 = new string[arr.Length];
                for (int i = 0; i < arr.Length; i++)
                {
                    arr2[i] = arr[i] == null ? "NULL" : arr[i].ToString();
                }
                throw new Exception(string.Join(" | ", arr2));
            }
            else
            {
                throw new Exception(o.ToString());
            }
        }

        /// <summary>
        /// null and DBNull.Value give null; Convert.ToInt32 rounds fractions to the nearest even
        /// integer (2.5 gives 2, 3.5 gives 4) and throws on text that is not an integer.
        /// </summary>
        public static int? ToNullableInt(object t)
        {
            if (t == null || t == DBNull.Value)
            {
                return null;
            }
            return Convert.ToInt32(t);
        }

        public static decimal? ToNullableDecimal(object t)
        {
            if (t == null || t == DBNull.Value)
            {
                return null;
            }
            if (t.GetType() == typeof(decimal)) return (decimal)t;
            return Convert.ToDecimal(t);
        }

        /// <summary>
        /// Unlike ParseDate's fixed patterns, Convert.ToDateTime parses strings with the current
        /// culture.
        /// </summary>
        public static DateTime? ToNullableDateTime(object t)
        {
            if (t == null || t == DBNull.Value)
            {
                return null;
            }
            return Convert.ToDateTime(t);
        }

        /// <summary>
        /// Lazily yields lista with fill rows, keeping only each key's last row instead of indexing
        /// the whole input. The key joins the key columns' text with "-", null counting as empty;
        /// indiceData must hold a DateTime. A row dated past the day after its key's last row first
        /// gets one copy of that last row per day in between; a row on the same or an earlier date
        /// gets none.
        /// </summary>
        public static IEnumerable<object[]> CompletarGapsEstoqueOrdenado(IEnumerable<object[]> lista, int indiceData, int[] indicesChaves)
        {

            Dictionary<string, object[]> UltimoSaldo = new Dictionary<string, object[]>();

            foreach (var x in lista)
            {
                string[] lstChaveItens = new string[indicesChaves.Length];
                DateTime data = (DateTime)x[indiceData];

                for (int i = 0; i < indicesChaves.Length; i++)
                {
                    lstChaveItens[i] = x[indicesChaves[i]] == null ? "" : x[indicesChaves[i]].ToString();
                }

                string chave = string.Join("-", lstChaveItens);

                // A key's first row is stored as its own last balance, so no gap is found for it.
                if (!UltimoSaldo.ContainsKey(chave))
                {
                    UltimoSaldo.Add(chave, x);
                }

                // Example: last row on day 1 and current row on day 4: ultData starts at day 2, so
                // copies for days 2 and 3 come before the current row.
                var ultData = ((DateTime)UltimoSaldo[chave][indiceData]).AddDays(1);

                if (data > ultData)
                {
                    while (ultData < data)
                    {
                        // Each filler copies the previous balance, as CompletarGapsEstoque does,
                        // with only the date changed.
                        var dummy = (object[])UltimoSaldo[chave].Clone();
                        dummy[indiceData] = ultData;
                        yield return dummy;

                        ultData = ultData.AddDays(1);
                    }
                }

                UltimoSaldo[chave] = x;

                yield return x;
            }

            // Today is read once, after the whole input is consumed; each key is then extended
            // through today, and a key whose last row is today or later gets no fill.
            var hoje = DateTime.Today;

            foreach (var x in UltimoSaldo)
            {
                var ultData = ((DateTime)x.Value[indiceData]).AddDays(1);

                while (ultData <= hoje)
                {
                    // Clone is shallow, so a filler shares its cell objects with the copied row.
                    var dummy = (object[])x.Value.Clone();
                    dummy[indiceData] = ultData;
                    yield return dummy;

                    ultData = ultData.AddDays(1);
                }
            }
        }
        
        /// <summary>
        /// Returns false for dates CompletarGapsEstoque must skip; no row, original or filled, is
        /// emitted for them.
        /// </summary>
        public delegate bool dlg_notignore_date(DateTime x);

        /// <summary>
        /// Indexes all of lst on the first MoveNext, by item key and then by an integer yyyyMMdd
        /// date, then walks each key from its earliest date through today. A day with its own row
        /// yields that row unchanged; a day without one yields a copy of the nearest earlier row.
        /// Rows dated after today are never emitted.
        /// </summary>
        public static IEnumerable<object[]> CompletarGapsEstoque(IEnumerable<object[]> lst, int indiceData, int[] chavesItem, dlg_notignore_date _dlg_notignore = null)
        {

            Dictionary<string, SortedDictionary<int, object[]>> dct = new Dictionary<string, SortedDictionary<int, object[]>>();

            Log.Info("Indexando dados", white: true);

            foreach (object[] x in lst)
            {
                StringBuilder sbChave = new StringBuilder();

                for (int i = 0; i < chavesItem.Length; i++)
                {
                    // Every key part is followed by "-", so key values 5 and "A" give "5-A-".
                    sbChave.Append(x[chavesItem[i]].ToString());
                    sbChave.Append('-');
                }

                string chave = sbChave.ToString();

                if (!dct.ContainsKey(chave))
                {
                    dct.Add(chave, new SortedDictionary<int, object[]>());
                }

                int data = 0;
                if (x[indiceData].GetType() == typeof(DateTime))
                {
                    DateTime? dtBase = (DateTime?)x[indiceData];
                    // Year*10000 + Month*100 + Day gives an integer whose order matches date
                    // order; month 3 day 5 adds 305. Text in yyyy-MM-dd form gives the same number
                    // below once its dashes are removed.
                    data = (dtBase.Value.Year * 10000) + (dtBase.Value.Month * 100) + (dtBase.Value.Day);
                }
                else
                {
                    data = Convert.ToInt32(x[indiceData].ToString().Replace("-", ""));
                }

                // A second row with the same key and date makes SortedDictionary.Add throw
                // ArgumentException.
                dct[chave].Add(data, x);
            }

            Log.Info("Reconstruindo gaps de dados", white: true);

            foreach (var el in dct)
            {
                var firstData = DateTime.ParseExact(el.Value.Keys.First().ToString(), "yyyyMMdd", CultureInfo.InvariantCulture);
                var lastData = DateTime.Today;

                while (firstData <= lastData)
                {

                    if (_dlg_notignore != null && !_dlg_notignore(firstData))
                    {
                        firstData = firstData.AddDays(1);
                        continue;
                    }

                    int key = (firstData.Year * 10000) + (firstData.Month * 100) + (firstData.Day);

                    // An exact day keeps the original row, including its original date value,
                    // DateTime or text.
                    if (el.Value.ContainsKey(key))
                    {
                        yield return el.Value[key];
                    }
                    else
                    {

                        // The walk starts on the key's earliest date, so every later day finds an
                        // earlier row.
                        var obj = BuscarPorUltimaData(el.Value, key);

                        if (obj != null)
                        {
                            object[] clone = new object[obj.Length];
                            Array.Copy(obj, clone, obj.Length);
                            clone[indiceData] = firstData;
                            yield return clone;
                        }
                    }

                    firstData = firstData.AddDays(1);
                }
            }

        }

        /// <summary>
        /// Métodos para busca binária por chave  
        /// https://www.geeksforgeeks.org/binary-search-bisect-function-in-python/
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="_data"></param>
        /// <returns>Objeto[] de resposta (NULL SE NÃO EXISTIR CHAVE ANTERIOR)</returns>
        /// 
        public static object[] BuscarPorUltimaData(SortedDictionary<int,object[]>obj,int _data)
        {
            // bisect_left gives the index of _data or of the first larger key; one less is the
            // last key strictly before it. Keys 10, 20, 30 with _data 25: bisect_left gives 2, so
            // the row for 20 returns; _data 20 returns the row for 10.
            var ultData = bisect_left(_data, obj.Keys) - 1;
            if (ultData < 0)
            {
                return null;
            }
            int resposta = obj.Keys.ElementAt(ultData);
            return obj[resposta];
        }

        /// <summary>
        /// Binary search over ascending keys: returns chave's index when present, else the index of
        /// the smallest larger key, or the count when all are smaller. Keys 10, 20, 30: chave 5
        /// gives 0, 25 gives 2, 35 gives 3; no keys gives 0.
        /// </summary>
        public static int bisect_left(int chave, IEnumerable<int> _keys)
        {
            int low = 0;
            int high = _keys.Count() - 1;
            int last_cnt = -1;

            while (low <= high)
            {
                int mid = (low + high) / 2;

                if (chave > _keys.ElementAt(mid))
                {
                    low = mid + 1;
                }
                else if (chave < _keys.ElementAt(mid))
                {
                    high = mid - 1;
                    // Each step left records mid, so the last one recorded is the smallest key
                    // above chave.
                    last_cnt = mid;
                }
                else
                {
                    return mid;
                }
            }

            if (last_cnt != -1)
            {
                return last_cnt;
            }

            return _keys.Count();
        }
    }
}
