/*
 * Combines row sets: Join left-joins primary rows to secondary rows on composite keys and appends
 * chosen secondary columns, while Union streams one set after the other without removing
 * duplicates.
 */
using Telviren.Extrator.Core.Lib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telviren.Extrator.Core.Lib
{
    public class Transform
    {
        /// <summary>
        /// The secondary set is fully read into a lookup first, and primary rows are then streamed.
        /// Keys are the chosen columns' ToString values joined by "|", with null as an empty
        /// string, so 5 and "5" match. Example: keys {0,1} on ["A", 5, "x"] give "A|5". Each match
        /// yields its own row, primary columns first and then the trazerSec columns in order; a
        /// primary row with no match yields one row padded with nulls.
        /// </summary>
        public static IEnumerable<object[]> Join(IEnumerable<object[]> pri, IEnumerable<object[]> sec, int[] chavesPri, int[] chavesSec, int[] trazerSec)
        {

            Log.Info("Indexando dados para join", true, false);
            var secLookup = sec.ToLookup(x => string.Join("|", chavesSec.Select(i => x[i]?.ToString() ?? "")));
            Log.Info("Dados indexados", true, false);

            bool first = true;
            bool firstSec = true;
            foreach (var row in pri)
            {
                //validação das chaves no primeiro row
                if (first)
                {
                    // Index bounds are checked only on the first primary row and the first
                    // matching secondary row; later rows are expected to have the same width.
                    foreach (var k in chavesPri)
                        if (k >= row.Length)
                            throw new Exception($"Chave {k} não existe na linha primária (Chaves))");
                    first = false;
                }

                var chave = string.Join("|", chavesPri.Select(i => row[i]?.ToString() ?? ""));

                var matches = secLookup[chave];

                if (matches.Any())
                {
                    foreach (var secRow in matches)
                    {
                        //validação das chaves no primeiro match
                        if (firstSec)
                        {
                            foreach (var k in trazerSec)
                                if (k >= secRow.Length)
                                    throw new Exception($"Chave {k} não existe na linha secundária (Chaves a Trazer)");
                            foreach (var k in chavesSec)
                                if (k >= secRow.Length)
                                    throw new Exception($"Chave {k} não existe na linha secundária (Chaves)");
                            firstSec = false;
                        }
                        yield return row.Concat(trazerSec.Select(i => secRow[i])).ToArray();
                    }
                }
                else
                {
                    yield return row.Concat(trazerSec.Select(i => (object)null)).ToArray();
                }
            }
        }

        /// <summary>
        /// Lazy: nothing is read until enumeration starts, and sec is read only after pri is
        /// exhausted.
        /// </summary>
        public static IEnumerable<object[]> Union(IEnumerable<object[]> pri, IEnumerable<object[]> sec)
        {
            foreach (var r in pri)
                yield return r;

            foreach (var r in sec)
                yield return r;
        }
    }
}
