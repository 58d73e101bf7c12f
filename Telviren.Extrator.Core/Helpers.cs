/*
 * Static helpers for loading data: case-insensitive reflection lookups of a public property,
 * SHA-256 hashing, building a SQL value tuple from one row, and converting raw column values to
 * nullable double, decimal or DateTime. The converters return typed values as they are and
 * otherwise parse text with the invariant culture, naming the column's ALIAS in any error.
 * PreparaComando renders each value as a SQL literal, with dates written either through CAST as
 * datetime or through Oracle TO_DATE, and can cut strings to the byte sizes of the datamart
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Data.Common;
using System.Security.Cryptography;
using System.Data;
using System.Reflection;
using System.Globalization;

namespace Telviren.Extrator.Core
{
    public class Helpers
    {
        public static T GetPropertyAsType<T>(object obj, string propertyName)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            if (string.IsNullOrEmpty(propertyName)) throw new ArgumentNullException(nameof(propertyName));

            // Looks up a public instance property ignoring case. T may be the property's own type
            // or any type it can be assigned to, for example object for every property. Two
            // properties that differ only by case make GetProperty throw AmbiguousMatchException.
            PropertyInfo propInfo = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

            if (propInfo == null) throw new InvalidOperationException($"A propriedade '{propertyName}' não existe na lista de argumentos.");
            if (!typeof(T).IsAssignableFrom(propInfo.PropertyType)) throw new InvalidOperationException($"O tipo da propriedade '{propertyName}' é '{propInfo.PropertyType.Name}', mas o tipo esperado é '{typeof(T).Name}'.");

            return (T)propInfo.GetValue(obj);
        }
        public static bool PropertyExists(object obj, string propertyName)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            if (string.IsNullOrEmpty(propertyName)) throw new ArgumentNullException(nameof(propertyName));

            // Uses the same case-insensitive lookup as GetPropertyAsType, without the type check.
            PropertyInfo propInfo = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

            if (propInfo == null) return false;

            return true;
        }
        public static string Sha256Hash(string rawData)
        {
            using (SHA256 sha256Hash = SHA256.Create())
            {
                // The result is the lowercase hex of the SHA-256 of the UTF-8 bytes, always 64
                // characters.
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++) builder.Append(bytes[i].ToString("x2"));
                return builder.ToString();
            }
        }

        public static string PreparaComando(object[] tabela, bool _isAutoTruncate, bool isOracle = false)
        {
            // Builds "(v1,v2,...)" with one SQL literal for each element of tabela, in order.
            var fields_size = new Dictionary<int, int>();
            if (_isAutoTruncate)
            {
                var d_fields = Webservice_old.GetDatamartFields();
                // Sizes are keyed by the field's position in the datamart field list, so tabela
                // must hold its columns in that same order for the right limit to apply.
                var posicao = 0;
                foreach (var field in d_fields)
                {
                    if (field.TIPO == "STRING")
                        if (field.SIZE != null)
                            if (field.SIZE > 0)
                                fields_size.Add(posicao, field.SIZE.Value);

                    posicao++;
                }
            }

            var ret = new StringBuilder("(");

            for (var coluna_indice = 0; coluna_indice < tabela.Length; coluna_indice++)
            {
                var update_obj_coluna = tabela[coluna_indice];
                var updatetipo = update_obj_coluna == null ? null : update_obj_coluna.GetType();
                if (updatetipo == null)
                {
                    ret.Append("NULL");
                }
                else if (updatetipo == typeof(DateTime))
                {
                    // Dates are written as yyyy-MM-dd HH:mm:ss, zero-padded by hand, and
                    // milliseconds are dropped.
                    if (!isOracle)
                        ret.Append("CAST('");
                    else
                        ret.Append("TO_DATE('");

                    var updatedate = (DateTime)update_obj_coluna;
                    ret.Append(updatedate.Year);
                    ret.Append('-');
                    if (updatedate.Month < 10)
                        ret.Append('0');
                    ret.Append(updatedate.Month);
                    ret.Append('-');
                    if (updatedate.Day < 10)
                        ret.Append('0');
                    ret.Append(updatedate.Day);
                    ret.Append(' ');
                    if (updatedate.Hour < 10)
                        ret.Append('0');
                    ret.Append(updatedate.Hour);
                    ret.Append(':');
                    if (updatedate.Minute < 10)
                        ret.Append('0');
                    ret.Append(updatedate.Minute);
                    ret.Append(':');
                    if (updatedate.Second < 10)
                        ret.Append('0');
                    ret.Append(updatedate.Second);
                    if (!isOracle)
                        ret.Append("' as datetime)");
                    else
                        ret.Append("', 'YYYY-MM-DD HH24:MI:SS')");
                }
                else if (updatetipo == typeof(int))
                {
                    // Integers are quoted, for example 42 becomes '42'.
                    ret.Append('\'');
                    ret.Append(((int)update_obj_coluna).ToString(CultureInfo.InvariantCulture));
                    ret.Append('\'');
                }
                else if (updatetipo == typeof(double) || updatetipo == typeof(float))
                {
                    ret.Append('\'');
                    // Written with the invariant culture, so 1.5 becomes '1.5' whatever the
                    // current culture.
                    ret.Append(((IFormattable)update_obj_coluna).ToString(null, CultureInfo.InvariantCulture));
                    ret.Append('\'');
                }
                else if (updatetipo == typeof(decimal))
                {
                    ret.Append('\'');
                    ret.Append(((decimal)update_obj_coluna).ToString(CultureInfo.InvariantCulture));
                    ret.Append('\'');
                }
                else
                {
                    // Every other type, such as long or bool, falls back to ToString, and an empty
                    // result becomes NULL.
                    var txt = update_obj_coluna.ToString();
                    if (txt.Length == 0)
                    {
                        ret.Append("NULL");
                    }
                    else
                    {

                        ret.Append('\'');
                        var str = txt.ToString();

                        if (_isAutoTruncate && fields_size.ContainsKey(coluna_indice))
                        {
                            // faz verificação de tamanho pra não quebrar tudo
                            var bts = Encoding.UTF8.GetBytes(str);
                            // The limit is in UTF-8 bytes; the cut moves back to the start of a
                            // multi-byte character so no partial character is left at the end.
                            if (bts.Length > fields_size[coluna_indice])
                            { //trunca na mão
                                // With a 2-byte limit, "éa" (bytes C3 A9 61) has bts[2] = 61,
                                // which isn't a continuation byte, so both bytes of é are kept.
                                // "aé" (61 C3 A9) has bts[2] = A9, so the cut moves back to 1 and
                                // only "a" is kept.
                                int corte = fields_size[coluna_indice];
                                while (corte > 0 && (bts[corte] & 0xC0) == 0x80) corte--;
                                str = Encoding.UTF8.GetString(bts, 0, corte);
                            }
                        }

                        // Single quotes are doubled, so it's becomes 'it''s'.
                        ret.Append(str.Replace("'", "''"));
                        ret.Append('\'');
                    }
                }
                // Commas go between values only, never after the last one.
                if (coluna_indice < tabela.Length - 1) ret.Append(',');
            }

            ret.Append(')');
            return ret.ToString();
        }

        public static double? DoubleFromObject(object v, DmField f)
        {
            // A null input gives null, and a boxed double is returned as it is.
            if (v == null) return null;

            if (v is double)
                return (double)v;

            if (v is double?)
                return (double?)v;

            try
            {
                // The fast path uses Convert with the invariant culture, so a "." is always the
                // decimal separator; the NumberStyles.Any parse is tried only if it throws.
                return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            }
            catch
            {
                // DBNull.Value lands here: Convert throws, its ToString is empty, and so the
                // result is null.
                var str = v.ToString();
                if (str == "") return null;

                // NumberStyles.Any also accepts surrounding whitespace, parentheses for negatives
                // and thousands separators. Text that still fails throws with the column's ALIAS,
                // which is blank when f is null.
                if (!Double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var ret))
                    throw new Exception($"A coluna '{f?.ALIAS}' deveria receber um número decimal mas recebeu um dado inválido, dado recebido: '{str}'");

                return ret;
            }
        }
        /// <summary>
        /// Follows the same steps as DoubleFromObject, for decimal.
        /// </summary>
        public static decimal? DecimalFromObject(object v, DmField f)
        {
            if (v == null) return null;
            if (v is decimal)
                return (decimal)v;
            if (v is decimal?)
                return (decimal?)v;

            try
            {
                return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
            }
            catch
            {
                var str = v.ToString();
                if (str == "") return null;

                if (!Decimal.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var ret))
                    throw new Exception($"A coluna '{f?.ALIAS}' deveria receber um número decimal mas recebeu um dado inválido, dado recebido: '{str}'");

                return ret;
            }
        }

        public static DateTime? DateFromObject(object v, DmField f)
        {
            if (v == null) return null;

            if (v is DateTime)
                return (DateTime)v;

            if (v is DateTime?)
                return (DateTime?)v;

            // Non-DateTime values go through ToString. Text is then parsed exactly: 10 characters
            // must match yyyy-MM-dd and anything else must match yyyy-MM-dd HH:mm:ss, so
            // fractional seconds or another separator throw.
            var str = v.ToString();
            // Empty text, as from DBNull.Value, gives null.
            if (str == "") return null;

            if (str.Length == 10)
            {
                if (!DateTime.TryParseExact(str, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var retdt))
                    throw new Exception($"A coluna '{f?.ALIAS}' deveria receber uma data mas recebeu um dado inválido, dado recebido: '{str}' (O formato de entrada deve ser AAAA-MM-DD ou AAAA-MM-DD HH:MM:SS)");
                return retdt;
            }

            if (!DateTime.TryParseExact(str, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var ret))
                throw new Exception($"A coluna '{f?.ALIAS}' deveria receber uma data mas recebeu um dado inválido, dado recebido: '{str}' (O formato de entrada deve ser AAAA-MM-DD ou AAAA-MM-DD HH:MM:SS)");

            return ret;
        }
    }
}
