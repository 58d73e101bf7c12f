/*
 * Builds the in-memory lookup for a keyed join: origem is read once, eagerly, in the constructor,
 * and each row is stored under its key text with only the indicestrazer columns kept. ApplyJoin
 * wraps any row sequence in a JoinChaveadoIterador that shares this dictionary and reads the key
 * from the destination's own column positions, which need not match those used on origem. Keys
 * must be unique in origem.
 */
using Telviren.Extrator.Core.Drivers;
using System;
using System.Collections.Generic;
using System.Text;

namespace Telviren.Extrator.Core.Lib
{
    public class JoinChaveadoModel
    {

        private IEnumerable<object[]> origem;

        private int chave;
        private int[] indicestrazer;

        private int[] chaves;

        private Dictionary<string, object[]> dct;

        /// <summary>
        /// chaves are positions in destino and must give key parts in the same order as the columns
        /// the index was built on.
        /// </summary>
        public IEnumerable<object[]> ApplyJoin(IEnumerable<object[]> destino, int[] chaves)
        {
            return new JoinChaveadoIterador(destino, chaves, this.dct, this.indicestrazer);
        }

        /// <summary>
        /// One key column yields the same text as a one-element array, so this overload works with
        /// either constructor used with a single key.
        /// </summary>
        public IEnumerable<object[]> ApplyJoin(IEnumerable<object[]> destino, int chave)
        {
            return new JoinChaveadoIterador(destino, new int[] { chave }, this.dct, this.indicestrazer);
        }

        /// <summary>
        /// Indexes origem on one key column; a repeated key throws naming it, as does an
        /// indicestrazer position past a row's length. A progress line is logged every 5000 rows.
        /// </summary>
        public JoinChaveadoModel(IEnumerable<object[]> origem, int chave, int[] indicestrazer)
        {
            this.origem = origem;
            this.chave = chave;
            this.indicestrazer = indicestrazer;

            Dictionary<string, object[]> dct = new Dictionary<string, object[]>();

            int i = 0;
            foreach (object[] o in origem)
            {
                // A null key is stored as the text "null", the same form JoinChaveadoIterador uses
                // when looking up.
                string ochave = (o[chave] == null ? "null" : o[chave].ToString());

                if (dct.ContainsKey(ochave))
                {
                    throw new Exception("A chave '" + ochave + "' já existe no dicionario do join");
                }

                // conj keeps the brought columns in indicestrazer order: {4, 1} stores column 4
                // then column 1, and the iterator appends them after the destination row's
                // columns.
                object[] conj = new object[indicestrazer.Length];

                for (int x = 0; x < indicestrazer.Length; x++)
                {
                    if (o.Length <= indicestrazer[x])
                    {
                        throw new Exception("O indice " + indicestrazer[x].ToString() + " não existe no objeto de tamanho " + o.Length.ToString());
                    }
                    conj[x] = o[indicestrazer[x]];
                }

                dct.Add(ochave, conj);

                i++;

                if (i % 5000 == 0)
                {
                    Log.Info("Indexando linha " + i.ToString(), white: true);
                }

            }

            Log.Info("Indexado dados", white: true);

            this.dct = dct;
        }

        /// <summary>
        /// Same indexing with a composite key: each part's text, or "null", joined with "-", so 12
        /// and "A" give "12-A".
        /// </summary>
        public JoinChaveadoModel(IEnumerable<object[]> origem, int[] chaves, int[] indicestrazer)
        {
            this.origem = origem;
            this.chaves = chaves;
            this.indicestrazer = indicestrazer;

            Dictionary<string, object[]> dct = new Dictionary<string, object[]>();

            int i = 0;
            foreach (object[] o in origem)
            {
                StringBuilder sbChave = new StringBuilder();

                for (int x = 0; x < chaves.Length; x++)
                {
                    sbChave.Append(o[chaves[x]] == null ? "null" : o[chaves[x]].ToString());
                    if (x < chaves.Length - 1) sbChave.Append('-');
                }

                string ochave = sbChave.ToString();

                if (dct.ContainsKey(ochave))
                {
                    throw new Exception("A chave '" + ochave + "' já existe no dicionario do join");
                }

                object[] conj = new object[indicestrazer.Length];

                for (int x = 0; x < indicestrazer.Length; x++)
                {
                    if (o.Length <= indicestrazer[x])
                    {
                        throw new Exception("O indice " + indicestrazer[x].ToString() + " não existe no objeto de tamanho " + o.Length.ToString());
                    }
                    conj[x] = o[indicestrazer[x]];
                }

                dct.Add(ochave, conj);

                i++;

                if (i % 5000 == 0)
                {
                    Log.Info("Indexando linha " + i.ToString(), white: true);
                }
            }

            this.dct = dct;

        }
    }
}
