/*
 * Reads and writes one Parquet file at a fixed path. The column list comes from SetSchema text or,
 * lazily, from Webservice_old.GetDatamartFields, and maps to nullable double, DateTime or string
 * fields followed by any extra fields. WriteAsync buffers incoming rows column by column in typed
 * lists, flushes them as a row group every stride rows, and writes the remainder as a final group.
 * Read walks every row group and yields each row as an object[] in schema column order. The
 * low-level methods hand a single row group writer or reader to a caller's delegate, and the
 * class-based methods go through ParquetSerializer. ParquetUploadResult is the outcome type of the
 * upload call.
 */
using Telviren.Extrator.Core.Lib;
using Newtonsoft.Json;
using Parquet;
using Parquet.Data;
using Parquet.Schema;
using Parquet.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Telviren.Extrator.Core.Drivers
{
    /// <summary>
    /// Upload sets Id on success or Error on any caught failure.
    /// </summary>
    public class ParquetUploadResult
    {
        public string Id { get; internal set; }
        public string Error { get; internal set; }
    }

    public class ParquetDriver
    {
        /// <summary>
        /// Stays null until SetSchema runs or GetSchema fetches it, after which the fetched list is
        /// kept and reused.
        /// </summary>
        List<DmField> schema { get; set; }
        string ParquetFile { get; set; }
        public int TotalRows { get; private set; }

        /// <summary>
        /// Appended after the schema columns, so callers of WriteAsync must put their values in
        /// those trailing positions of each row.
        /// </summary>
        List<DataField> ExtraFields = new List<DataField>();

        /// <summary>
        /// Rows per row group in WriteAsync. It must be positive, because it is used as a modulo
        /// divisor.
        /// </summary>
        private int stride = 20000;

        /// <summary>
        /// Used only by LowLevelWrite; WriteAsync builds its own schema from GetParquetSchema.
        /// </summary>
        ParquetSchema _parquetSchema;

        public ParquetDriver(string _caminho)
        {
            ParquetFile = _caminho;
        }

        public void SetStride(int stride)
        {
            this.stride = stride;
        }

        public void SetParquetSchema(ParquetSchema sc)
        {
            _parquetSchema = sc;
        }

        public void AddExtraField(DataField field)
        {
            ExtraFields.Add(field);
        }

        public delegate void dlg_low_level(ParquetRowGroupWriter groupWriter);
        /// <summary>
        /// Writes exactly one row group with the schema from SetParquetSchema, which must be set
        /// first. An existing file is replaced.
        /// </summary>
        internal void LowLevelWrite(dlg_low_level dlg)
        {
            using (var fileStream = new FileStream(ParquetFile, FileMode.Create, FileAccess.Write))
            {
                // Gzip at optimal level. CreateAsync is blocked on with Result, so failures
                // surface wrapped in AggregateException.
                var parquetWriter = ParquetWriter.CreateAsync(_parquetSchema, fileStream, new ParquetOptions { CompressionMethod = CompressionMethod.Gzip, CompressionLevel = CompressionLevel.Optimal }).Result;

                using (ParquetRowGroupWriter groupWriter = parquetWriter.CreateRowGroup())
                {
                    // Escreva os dados usando o ParquetRowGroupWriter

                    dlg(groupWriter);
                }
                // Disposing the writer completes the file, so it must run inside the using while
                // the file stream is still open.
                parquetWriter.DisposeAsync().AsTask().Wait();
            }
        }

        public delegate void dlg_low_level_read(ParquetRowGroupReader groupReader, ParquetSchema schema);
        /// <summary>
        /// Opens only row group 0, so for a file with several groups, such as one WriteAsync wrote
        /// with more rows than stride, the delegate sees only the first group.
        /// </summary>
        public void LowLevelRead(dlg_low_level_read dlg)
        {
            using (Stream fileStream = System.IO.File.OpenRead(ParquetFile))
            {
                var parquetReader = ParquetReader.CreateAsync(fileStream).Result;
                using (ParquetRowGroupReader groupReader = parquetReader.OpenRowGroupReader(0))
                {
                    dlg(groupReader, parquetReader.Schema);
                }
                parquetReader.DisposeAsync().AsTask().Wait();
            }
        }

        /// <summary>
        /// Deserializes the whole file into memory as a list of T, mapping columns to T's
        /// properties by the serializer's rules.
        /// </summary>
        public IList<T> ReadToClass<T>() where T : class, new()
        {
            using (var fileStream = new FileStream(ParquetFile, FileMode.Open, FileAccess.Read))
            {
                var data = ParquetSerializer.DeserializeAsync<T>(fileStream).Result.Data;

                return data;
            }
        }

        /// <summary>
        /// Returns the schema ParquetSerializer inferred from T while writing, blocking until the
        /// write finishes.
        /// </summary>
        public ParquetSchema WriteFromClass<T>(IEnumerable<T> lista) where T : new()
        {
            // An existing file is replaced, so no stale bytes follow the new data.
            using (var fileStream = new FileStream(ParquetFile, FileMode.Create, FileAccess.Write))
            {
                var task = ParquetSerializer.SerializeAsync(lista, fileStream);

                task.Wait();

                return task.Result;
            }
        }

        /// <summary>
        /// Blocking wrapper; exceptions from WriteAsync arrive wrapped in AggregateException.
        /// </summary>
        public void Write(IEnumerable<object[]> DataList)
        {
            WriteAsync(DataList).Wait();
        }

        public async Task WriteAsync(IEnumerable<object[]> DataListInput)
        {
            // The order of this list fixes the meaning of index i in every input row: schema
            // columns first, then extra fields.
            var schema = GetParquetSchema();

            using (Stream fileStream = File.Create(ParquetFile))
            {
                
                // Built once per write and reused for every row group, so all groups share the
                // same columns.
                var parqschema= new ParquetSchema(schema);

                await using (var parquetWriter = await ParquetWriter.CreateAsync(parqschema, fileStream))
                {
                    int row = 0;
                    int offset = 0;

                    // Three parallel sets of per-column buffers indexed like schema. Each column
                    // fills only the set matching its type, and the other two stay empty for that
                    // column.
                    var dadosString = schema.Select(z => new List<string>()).ToArray();
                    var dadosDate = schema.Select(z => new List<DateTime?>()).ToArray();
                    var dadosNumber = schema.Select(z => new List<double?>()).ToArray();

                    

                    foreach (var _data in DataListInput)
                    {
                        // Loops over the row's own length, so each row must hold exactly one value
                        // per schema column. A longer row throws at schema[i], and a shorter one
                        // leaves that column's buffer behind the others.
                        for (int i = 0; i < _data.Length; i++)
                        {
                            var data__ = _data[i];
                            // Extra fields whose type is not double or DateTime fall into the
                            // string branch when buffered, and are converted back to their own
                            // type when a group is written.
                            var tipo = schema[i].ClrType;

                            // DataField<double?> reports ClrType double, so nullable NUMBER
                            // columns land in this branch.
                            if (tipo == typeof(double))
                            {
                                
                                
                                dadosNumber[i].Add((data__ != null && data__.GetType() != typeof(DBNull) && data__.ToString()  != string.Empty) ? Convert.ToDouble(data__) : (double?)null);
                            }
                            else if (tipo == typeof(DateTime))
                            {
                                DateTime? dt = null;

                                if (data__ != null && data__.GetType() != typeof(DBNull))
                                {
                                    // A boxed DateTime is used as is, and any other value, such as
                                    // a string, is passed to Lib.Helpers.ParseDate.
                                    if ((data__.GetType() == typeof(DateTime?) || data__.GetType() == typeof(DateTime)) && ((DateTime?)data__).HasValue == true)
                                        dt = ((DateTime?)data__);
                                    else
                                        dt = Lib.Helpers.ParseDate(data__);
                                   
                                }

                                dadosDate[i].Add(dt);
                            }
                            else
                            {
                                // Null becomes an empty string and other values are stored as
                                // trimmed text, so string columns never hold null, while extra
                                // value-type fields later turn that empty text back into null.
                                dadosString[i].Add(data__ == null ? string.Empty : data__.ToString().Trim());
                            }

                        }

                        row++;

                        // Counts rows buffered since the last flush, so the final block knows
                        // whether anything is left over.
                        offset = offset + 1;

                        // With a stride of 20000 and 45000 rows, groups of 20000 and 20000 are
                        // written here and the last 5000 after the loop.
                        if (row % stride == 0)
                        {
                            offset = 0;


                            using (ParquetRowGroupWriter groupWriter = parquetWriter.CreateRowGroup())
                            {
                                int col = 0;

                                foreach(var _schema in schema)
                                {
                                    if (_schema.ClrType == typeof(string))
                                    {
                                        

                                        // Writes the string list as is; a column's position in
                                        // schema equals its buffer index col.
                                        await groupWriter.WriteAsync(_schema, dadosString[col]);
                                    }
                                    else if(_schema.ClrType == typeof(DateTime))
                                    {
                                        await groupWriter.WriteAsync<DateTime>(_schema, dadosDate[col].ToArray());
                                    }
                                    else if(_schema.ClrType == typeof(double))
                                    {
                                        await groupWriter.WriteAsync<double>(_schema, dadosNumber[col].ToArray());
                                    }
                                    else
                                    {
                                        // Extra fields of other value types were buffered as text
                                        // and are converted back to their own type here.
                                        await EscreverConvertido(groupWriter, _schema, dadosString[col]);
                                    }

                                    col++;
                                }

                               
                            }

                            Log.Info("Carregando para parquet " + row.ToString("N0"));


                            // reset

                            dadosString = schema.Select(z => new List<string>()).ToArray();
                            dadosDate = schema.Select(z => new List<DateTime?>()).ToArray();
                            dadosNumber = schema.Select(z => new List<double?>()).ToArray();
                        }
                    }

                    // If the row count is an exact multiple of stride, offset was reset to 0 and
                    // no empty trailing group is written. With no input rows at all, the file gets
                    // the schema and no row groups.
                    if (offset > 0)
                    {
                        using (ParquetRowGroupWriter groupWriter = parquetWriter.CreateRowGroup())
                        {
                            int col = 0;

                            foreach (var _schema in schema)
                            {
                                if (_schema.ClrType == typeof(string))
                                {
                                    await groupWriter.WriteAsync(_schema, dadosString[col]);
                                }
                                else if (_schema.ClrType == typeof(DateTime))
                                {
                                    await groupWriter.WriteAsync<DateTime>(_schema, dadosDate[col].ToArray());
                                }
                                else if (_schema.ClrType == typeof(double))
                                {
                                    await groupWriter.WriteAsync<double>(_schema, dadosNumber[col].ToArray());
                                }
                                else
                                {
                                    await EscreverConvertido(groupWriter, _schema, dadosString[col]);
                                }

                                col++;
                            }

                        }

                        Log.Info("Carregando para parquet " + row.ToString("N0"));
                    }

                    // Set only after every group is written, so a failed write leaves the previous
                    // value.
                    TotalRows = row;

                }
            }

        }

        /// <summary>
        /// Each line must hold exactly a name and a type separated by whitespace, and both are
        /// upper-cased. For example, '  cliente\tvarchar2(10) ' gives CLIENTE / VARCHAR2(10). A
        /// three-token line such as 'valor number(10, 2)' is dropped. Empty text yields an empty
        /// list rather than null, so GetSchema will not fetch.
        /// </summary>
        public void SetSchema(string sch)
        {
            schema = sch.Trim().Replace("\r", "").Split("\n").Where(z => Regex.Replace(z.Trim().Replace('\t', ' '), @"\s+", " ").Split(" ").Length == 2).Select(z =>
            {
                var array = Regex.Replace(z.Trim().Replace('\t', ' '), @"\s+", " ").Split(" ");

                var col = array[0].ToUpper();
                var tipo = array[1].ToUpper();

                return new DmField { ALIAS = col, TIPO = tipo };

            }).ToList();
        }

        /// <summary>
        /// Only the exact types NUMBER and DATE map to double and DateTime. Any other type,
        /// including 'NUMBER(10)', becomes a string column.
        /// </summary>
        public List<DataField> GetParquetSchema()
        {
            var _schema = GetSchema().Select<DmField, DataField>(z =>
            {
                if (z.TIPO == "NUMBER")
                    return new DataField<double?>(z.ALIAS, true);
                else if (z.TIPO == "DATE")
                    return new DataField<DateTime?>(z.ALIAS, true);
                else
                    return new DataField<string>(z.ALIAS, true);
            }).ToList();

            foreach (var extra in ExtraFields)
                _schema.Add(extra);

            return _schema;
        }

        /// <summary>
        /// Fetches once when no schema was set and keeps the fetched list for later calls; a null
        /// fetch throws.
        /// </summary>
        public List<DmField> GetSchema()
        {
            if (schema == null)
            {
                schema = Webservice_old.GetDatamartFields();

                if (schema == null)
                    throw new Exception("Nenhum schema definido para parquet ou nenhum datamart vinculado.");
            }

            return schema;
        }

        /// <summary>
        /// Lazy iterator: the file is opened on the first MoveNext and stays open until enumeration
        /// ends or the enumerator is disposed, when the finally block disposes the reader.
        /// </summary>
        public IEnumerable<object[]> Read()
        {

            

            using (Stream fileStream = System.IO.File.OpenRead(ParquetFile))
            {
                var parquetReader = ParquetReader.CreateAsync(fileStream).Result;
                try
                {
                for (int i = 0; i < parquetReader.RowGroupCount; i++)
                {
                    using (var rowGroupReader = parquetReader.OpenRowGroupReader(i))
                    {
                        // Process each column in the row group

                        var columns = parquetReader.Schema.GetDataFields().Select(z => LerColuna(rowGroupReader, z)).ToArray();

                        // The row count is taken from the first column, so the file must have at
                        // least one data field.
                        for (int j = 0; j < columns[0].Data.Length; j++)
                        {
                            object[] data = new object[columns.Length];

                            for (int c = 0; c < columns.Length; c++)
                            {

                                if(columns[c].Field.ClrType == typeof(double))
                                {

                                    

                                    // LerColuna returns double?[] for nullable fields. A null
                                    // entry leaves data[c] at its default null, and a plain
                                    // double[] is taken by the else branch.
                                    if(columns[c].Field.IsNullable == true && columns[c].Data.GetType() != typeof(double[]))
                                    {
                                        var _data = (double?[])columns[c].Data;
                                        if (_data != null && _data.Length > j && _data[j].HasValue)
                                            data[c] = _data[j];
                                       
                                    }
                                    else
                                    {
                                        var _data = (double[])columns[c].Data;

                                        if (_data != null && _data.Length > j)
                                            data[c] = _data[j];
                                        
                                    }

                                    
                                }
                                else if (columns[c].Field.ClrType == typeof(DateTime))
                                {
                                    

                                    // Same split as for doubles: DateTime?[] entries without a
                                    // value stay null, and plain DateTime[] values are copied as
                                    // is.
                                    if (columns[c].Field.IsNullable == true && columns[c].Data.GetType() != typeof(DateTime[]))
                                    {
                                        var _data = (DateTime?[])columns[c].Data;

                                        if (_data != null && _data.Length > j && _data[j].HasValue)
                                            data[c] = _data[j];   
                                        
                                    }
                                    else
                                    {
                                        var _data = (DateTime[])columns[c].Data;

                                        if (_data != null && _data.Length > j)
                                            data[c] = _data[j];                                    
                                    }
                                }
                                else 
                                {
                                    // Strings and other types (int?[], long?[], ...) are read
                                    // through Array, so value-type arrays work too.
                                    var _data = columns[c].Data;

                                    // A column shorter than the first one yields null for the
                                    // missing positions instead of throwing.
                                    if (_data != null && _data.Length > j)
                                        data[c] = _data.GetValue(j);
                                    else
                                        data[c] = null;
                                    
                                }
                            }

                            // The array is new for every row, so callers may keep yielded rows.
                            yield return data;
                        }
                    }
                }
                }
                finally
                {
                    parquetReader.DisposeAsync().AsTask().Wait();
                }
            }
        }

        /// <summary>
        /// Uma coluna lida de um row group: o campo e os valores (double?[]/double[], DateTime?[]/DateTime[] ou string[]).
        /// </summary>
        private class ColunaLida
        {
            /// <summary>
            /// The field read, kept so Read can branch on its ClrType and IsNullable.
            /// </summary>
            public DataField Field;
            /// <summary>
            /// Typed as Array so one holder can carry any of the element types LerColuna produces.
            /// </summary>
            public Array Data;
        }

        /// <summary>
        /// Allocates an array of the group's RowCount with the element type matching the field and
        /// fills it. Types other than double, DateTime and string are read by calling LerTipado
        /// through reflection with the field's ClrType.
        /// </summary>
        private static ColunaLida LerColuna(ParquetRowGroupReader rowGroupReader, DataField campo)
        {
            // The cast to int limits a single row group to int.MaxValue rows.
            int n = (int)rowGroupReader.RowCount;
            Array dados;
            if (campo.ClrType == typeof(double) && campo.IsNullable)
            { var a = new double?[n]; rowGroupReader.ReadAsync<double>(campo, a).AsTask().Wait(); dados = a; }
            else if (campo.ClrType == typeof(double))
            { var a = new double[n]; rowGroupReader.ReadAsync<double>(campo, a).AsTask().Wait(); dados = a; }
            else if (campo.ClrType == typeof(DateTime) && campo.IsNullable)
            { var a = new DateTime?[n]; rowGroupReader.ReadAsync<DateTime>(campo, a).AsTask().Wait(); dados = a; }
            else if (campo.ClrType == typeof(DateTime))
            { var a = new DateTime[n]; rowGroupReader.ReadAsync<DateTime>(campo, a).AsTask().Wait(); dados = a; }
            else if (campo.ClrType == typeof(string))
            { var a = new string[n]; rowGroupReader.ReadAsync(campo, a).AsTask().Wait(); dados = a; }
            else
                dados = (Array)typeof(ParquetDriver).GetMethod(nameof(LerTipado), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    .MakeGenericMethod(campo.ClrType).Invoke(null, new object[] { rowGroupReader, campo, n });
            return new ColunaLida { Field = campo, Data = dados };
        }

        /// <summary>
        /// Lê uma coluna de outro tipo de valor (int, long, decimal...) como T?[].
        /// </summary>
        private static Array LerTipado<T>(ParquetRowGroupReader rowGroupReader, DataField campo, int n) where T : struct
        {
            // Always returns T?[], whatever the field's nullability, so an int field comes back as
            // int?[] and Read copies it through Array.GetValue.
            var a = new T?[n];
            rowGroupReader.ReadAsync<T>(campo, a).AsTask().Wait();
            return a;
        }

        /// <summary>
        /// Escreve um campo extra de outro tipo de valor (int, long, decimal...) a partir do texto
        /// guardado no buffer; texto vazio vira nulo.
        /// </summary>
        private static Task EscreverConvertido(ParquetRowGroupWriter groupWriter, DataField campo, List<string> valores)
            => (Task)typeof(ParquetDriver).GetMethod(nameof(EscreverTipado), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .MakeGenericMethod(campo.ClrType).Invoke(null, new object[] { groupWriter, campo, valores });

        /// <summary>
        /// Converts each buffered text with Convert.ChangeType in the current culture, so "42"
        /// becomes 42 for an int field. The text was produced by ToString in the same culture,
        /// which keeps the round trip consistent within one process. Text that does not convert
        /// throws and ends the write.
        /// </summary>
        private static Task EscreverTipado<T>(ParquetRowGroupWriter groupWriter, DataField campo, List<string> valores) where T : struct
            => groupWriter.WriteAsync<T>(campo, valores.Select(v => v == string.Empty ? (T?)null : (T)Convert.ChangeType(v, typeof(T))).ToArray());


    }
}
