/*
 * Converts each record from a TextFieldParser into an object array by per-column rules, dropping
 * ignored columns and parsing dates and numbers. Row reads one record per call and returns null
 * once the data ends, closing the parser. ToList and the enumerator both drive Row and store the
 * rows in a shared cache, so the parser is read once and later passes replay the cache.
 */
using Telviren.Extrator.Core.Lib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Telviren.Extrator.Core.Drivers
{
    public class CSVIterador : IEnumerable<object[]>
    {
        /// <summary>
        /// Shared by ToList and GetEnumerator; null until one of them first runs.
        /// </summary>
        List<object[]> _cache;

        /// <summary>
        /// Count of records read by Row, starting at 1. It is used only in error messages and does
        /// not include lines skipped before loading.
        /// </summary>
        int _linha;

        private Microsoft.VisualBasic.FileIO.TextFieldParser _parser;
        private Dictionary<int, CSVCampos> _defs;
        /// <summary>
        /// Number of Ignorar rules, computed once; when it is zero, Row skips counting ignored
        /// columns for each row.
        /// </summary>
        private int totalIgnorar;

        public CSVIterador(Microsoft.VisualBasic.FileIO.TextFieldParser p, Dictionary<int, CSVCampos> defs)
        {
            _linha = 0;
            _parser = p;
            _defs = defs;
            totalIgnorar = defs.Values.Where(x => x.Tipo == TipoColuna.Ignorar).Count();
        }


        /// <summary>
        /// Returns null at end of data. Any failure, a conversion error included, is rethrown with
        /// the prefix "Iterador CSV Row: " and keeps only the original message.
        /// </summary>
        public object[] Row()
        {
            try
            {
                if (_parser.EndOfData)
                {
                    _parser.Close();
                    return null;
                }
                _linha++;



                string[] read = _parser.ReadFields();
                // With no definitions the row keeps its full width. Otherwise its width is the
                // field count minus the ignored columns that this line has.
                var retorno = new object[read.Length - (totalIgnorar == 0 ? 0 : _defs.Count(x => x.Value.Tipo == TipoColuna.Ignorar && x.Key < read.Length))];

                //Customizar das colunas
                if (_defs.Keys.Count == 0)
                {
                    for (int i = 0; i < read.Length; i++)
                    {
                        retorno[i] = read[i];
                    }
                    return retorno;
                }
                else
                {
                    // co is the output index: it advances for every source column except ignored
                    // ones, so later values shift left. Example: with 4 fields and column 1
                    // ignored, fields 0, 2 and 3 go into slots 0, 1 and 2.
                    int co = 0;
                    for (int i = 0; i < read.Length; i++)
                    {
                        if (_defs.ContainsKey(i))
                        {
                            switch (_defs[i].Tipo)
                            {
                                case TipoColuna.Ignorar:
                                    continue;
                                case TipoColuna.Data:
                                    retorno[co] = ProcessarData(_linha, read[i], _defs[i], i);
                                    break;
                                case TipoColuna.Tratamento:
                                    retorno[co] = _defs[i].Tratamento(read[i]);
                                    break;
                                case TipoColuna.Numero:
                                    retorno[co] = ProcessarNumero(_linha, read[i], _defs[i], i);
                                    break;
                                // A rule of any other kind leaves its slot null but still advances
                                // co.
                                default:
                                    break;
                            }
                        }
                        else
                            retorno[co] = read[i];

                        co++;
                    }
                    return retorno;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Iterador CSV Row: " + ex.Message);
            }
        }

        private object ProcessarData(int linha, string v, CSVCampos c, int col)
        {
            // Surrounding blanks are removed first; an empty field or a lone dash means no date
            // and yields null.
            v = v.Trim();

            if (v == "" || v == "-")
                return null;

            try
            {
                // The format must match exactly, and the invariant culture is used whatever
                // Cultura the column has.
                return System.DateTime.ParseExact(v, c.Formato, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                throw new Exception("Erro ao processar data na linha " + linha.ToString() + " e coluna " + col.ToString() + " - Dado Original: " + v + ", Formato: " + c.Formato);
            }
        }

        /// <summary>
        /// Keeps only digits, '.', ',' and '-', then parses with the column's culture, whose
        /// separators decide what '.' and ',' mean. Example with pt-BR: "R$ 1.234,56" is filtered
        /// to "1.234,56" and parsed as 1234.56. A field with none of those characters yields null,
        /// and a lone dash yields 0.
        /// </summary>
        private object ProcessarNumero(int linha, string v, CSVCampos c, int col)
        {
            char[] arr = new char[v.Length];
            int pos = 0;
            for (int i = 0; i < v.Length; i++)
            {
                if (v[i] == '.' ||
                    v[i] == ',' ||
                    v[i] == '-' ||
                    (v[i] >= '0' && v[i] <= '9'))
                {
                    arr[pos] = v[i];
                    pos++;
                }
            }

            if (pos == 0)
                return null;

            var vNm = new string(arr, 0, pos);
            if (vNm == "-")
                vNm = "0";

            try
            {
                return double.Parse(vNm, c.Cultura);
            }
            catch
            {
                throw new Exception("Erro ao processar numero na linha " + linha.ToString() + " e coluna " + col.ToString() + "- Dado Original: " + v + ", Processado: " + vNm);
            }
        }

        /// <summary>
        /// Reads all remaining rows on the first call; any later call returns the same list without
        /// touching the parser.
        /// </summary>
        public List<object[]> ToList()
        {
            if (_cache != null)
                return _cache;

            _cache = new List<object[]>();
            object[] lin = null;
            while ((lin = Row()) != null)
            {
                _cache.Add(lin);
            }
            return _cache;
        }

        /// <summary>
        /// On the first pass, rows are yielded as they are read and added to the cache; once the
        /// cache exists, its rows are replayed instead.
        /// </summary>
        public IEnumerator<object[]> GetEnumerator()
        {
            if (_cache != null)
            {
                foreach (var item in _cache)
                    yield return item;
            }
            else
            {
                _cache = new List<object[]>();
                object[] lin = null;
                while ((lin = Row()) != null)
                {
                    _cache.Add(lin);
                    yield return lin;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
