/*
 * Lazily left-joins rows against a prebuilt key index: each source row is copied and widened with
 * the looked-up columns, or with nulls when its key is absent. The source enumerator is opened
 * once in the constructor and shared by Row, ToList and GetEnumerator; the first full read stores
 * every result in _cache, and later calls replay the cache instead of reading the source again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Telviren.Extrator.Core.Lib
{
    public class JoinChaveadoIterador : IEnumerable<object[]>
    {
        List<object[]> _cache;
        private int[] chaves;
        private IEnumerable<object[]> origem;
        private Dictionary<string, object[]> dct;
        private int[] indicestrazer;
        IEnumerator<object[]> _enum = null;

        public JoinChaveadoIterador(IEnumerable<object[]> origem, int[] chaves, Dictionary<string, object[]> dct, int[] indicestrazer)
        {
            this.chaves = chaves;
            this.origem = origem;
            this.dct = dct;
            this.indicestrazer = indicestrazer;

            _enum = origem.GetEnumerator();
        }

        /// <summary>
        /// Returns the next joined row, or null at the end of the source; a null row from the
        /// source also ends the sequence.
        /// </summary>
        public object[] Row()
        {
            try
            {

                if (_enum.MoveNext() == false) {
                    return null;
                }

                object[] o =  _enum.Current;

                if (o == null)
                {
                    return null;
                }

                // Key text has the same form JoinChaveadoModel builds: each value's ToString,
                // "null" for null, with "-" between parts, so an int 7 and a string "7" match.
                StringBuilder sbChave = new StringBuilder();

                for (int i = 0; i < chaves.Length; i++)
                {
                    sbChave.Append(o[chaves[i]] == null ? "null" : o[chaves[i]].ToString());
                    if (i < chaves.Length - 1) sbChave.Append('-');
                }

                string chave = sbChave.ToString();

                // Example: a 5-column row with 2 brought columns becomes 7 columns, slots 5 and 6
                // filled from the match or left null.
                object[] n = new object[o.Length + indicestrazer.Length];

                Array.Copy(o, 0, n, 0, o.Length);

                if (dct.ContainsKey(chave))

                    Array.Copy(dct[chave], 0, n, o.Length, dct[chave].Length);

                return n;
            }
            catch (Exception ex )
            {
                throw new Exception("Join Iterador Row: " + ex.Message);
            }
        }


        public List<object[]> ToList()
        {
            if (_cache != null) return _cache;

            _cache = new List<object[]>();

            object[] o = null;
            while ((o = Row()) != null) { 
                _cache.Add(o);
            }

            return _cache;
        }

        public IEnumerator<object[]> GetEnumerator()
        {
            if (_cache != null) {
                foreach (object[] o in _cache) {
                    yield return o;
                }
                yield break;
            }

            _cache = new List<object[]>();

            object[] o2 = null;
            while ((o2 = Row()) != null) {
                _cache.Add(o2);
                yield return o2;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
