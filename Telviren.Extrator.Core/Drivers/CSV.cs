/*
 * Reads a delimited text file, or one first downloaded over HTTP into a temporary file, and turns
 * its records into object arrays. The constructor opens a TextFieldParser at once. The fluent
 * column setters fill a dictionary of per-column rules keyed by zero-based source column, and the
 * remaining setters change the open parser or consume lines from it. Carregar then applies the
 * delimiter, hands the parser and the rules to CSVIterador, reads every row and deletes the
 * temporary file if one was made. Lines are skipped and options are set on the live parser, so all
 * setup must happen before Carregar.
 */
using Telviren.Extrator.Core.Lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Flurl.Http;
using Microsoft.VisualBasic.FileIO;

namespace Telviren.Extrator.Core.Drivers
{
    public class CSV
    {
        /// <summary>
        /// Created by the constructor through Abrir, so the parser-facing methods below run against
        /// an already opened file.
        /// </summary>
        private TextFieldParser csvParser = null;
        /// <summary>
        /// Set only when the source was downloaded; Carregar uses it to know there is a temporary
        /// file to remove.
        /// </summary>
        private String _arquivoADeletar;
        /// <summary>
        /// Kept here and applied to the parser only in Carregar, so Delimitador may be called at
        /// any point before loading.
        /// </summary>
        private string[] delimitador = { "," };
        /// <summary>
        /// Column rules keyed by zero-based position in the source record; SetarColuna allows at
        /// most one rule per position.
        /// </summary>
        private Dictionary<int, CSVCampos> lstDefs = new Dictionary<int, CSVCampos>();


        public CSV(string caminho)
        {
            // Any path starting with "http" in any letter case, https included, is treated as a
            // URL.
            if (caminho.ToLower().StartsWith("http"))
            {
                Download(caminho, Encoding.UTF8);
                return;
            }
            Abrir(caminho, Encoding.UTF8);
        }

        public CSV(string caminho, Encoding enc)
        {
            if (caminho.ToLower().StartsWith("http"))
            {
                Download(caminho, Encoding.UTF8);
                return;
            }
            Abrir(caminho, enc);
        }


        /// <summary>
        /// Blocks on the async download with a two-minute timeout, decodes the bytes into text,
        /// writes that text to a randomly named file in the temp folder and then opens it like a
        /// local file. A failure in either phase is rethrown as a plain Exception that carries only
        /// the inner message.
        /// </summary>
        private void Download(string caminho, Encoding enc)
        {
            String csvText = "";
            try
            {
                var url = caminho.WithTimeout(TimeSpan.FromMinutes(2));
                var fileBytes = url.GetBytesAsync();

                csvText = enc.GetString(fileBytes.Result);
            }
            catch (Exception ex)
            {
                throw new Exception("Falha no download csv: " + ex.Message);
            }

            // GetTempPath returns a path ending in a directory separator, so concatenating the
            // random name gives a full file path.
            var caminhoTmp = Path.GetTempPath();
            var arq = Path.GetRandomFileName();

            try
            {
                File.WriteAllText(caminhoTmp + arq, csvText);
                _arquivoADeletar = (caminhoTmp + arq);
            }
            catch (Exception ex)
            {
                throw new Exception("Falha em gravar csv: " + ex.Message);
            }

            Abrir(caminhoTmp + arq, enc);
        }

        private void Abrir(string caminho, Encoding enc)
        {
            if (!File.Exists(caminho))
            {
                throw new Exception("CSV não localizado - " + caminho);
            }

            csvParser = new TextFieldParser(caminho, enc);
            // Quoted-field handling is on by default, and EmAspas can turn it off afterwards.
            csvParser.HasFieldsEnclosedInQuotes = true;
        }


        public CSV IgnorarColuna(int coluna)
        {
            SetarColuna(coluna, new CSVCampos()
            {
                Tipo = TipoColuna.Ignorar
            });
            return this;
        }
        public CSV SetarNumero(int coluna)
        {
            SetarNumero(coluna, System.Globalization.CultureInfo.InvariantCulture);
            return this;
        }
        public CSV SetarNumero(int coluna, System.Globalization.CultureInfo cultura)
        {
            SetarColuna(coluna, new CSVCampos()
            {
                Tipo = TipoColuna.Numero,
                Cultura = cultura
            });
            return this;
        }
        public CSV SetarNumero(int coluna, string formato)
        {
            var d = System.Globalization.CultureInfo.InvariantCulture;
            // Only the exact string "0,00" selects pt-BR, where ',' is the decimal separator and
            // '.' groups thousands; every other format falls back to the invariant culture.
            if (formato == "0,00")
                d = new System.Globalization.CultureInfo("pt-BR");

            SetarNumero(coluna, d);
            return this;
        }

        public CSV SetarData(int coluna)
        {
            // Without a format the column must match yyyy-MM-dd exactly, because ProcessarData
            // uses an exact parse.
            SetarData(coluna, "yyyy-MM-dd");
            return this;
        }

        /// <summary>
        /// Custom converter for a column: it receives the raw field text, and whatever it returns
        /// goes into the row unchanged.
        /// </summary>
        public delegate object dlg_tratamento(string a);
        public CSV SetarTratamento(int coluna, dlg_tratamento trat)
        {
            SetarColuna(coluna, new CSVCampos()
            {
                Tipo = TipoColuna.Tratamento,
                Tratamento = trat
            });
            return this;
        }

        public CSV SetarData(int coluna, string formato)
        {
            SetarColuna(coluna, new CSVCampos()
            {
                Tipo = TipoColuna.Data,
                Formato = formato
            });
            return this;
        }


        /// <summary>
        /// Each column can be defined once. A second call for the same index throws, even when it
        /// is of a different kind, and does not replace the first rule.
        /// </summary>
        private void SetarColuna(int coluna, CSVCampos campo)
        {
            if (lstDefs.ContainsKey(coluna))
            {
                throw new Exception("A coluna " + coluna.ToString() + " já foi definida previamente! ");
            }
            lstDefs.Add(coluna, campo);
        }

        public void Delimitador(string delimiter)
        {
            delimitador = new string[] { delimiter };
        }
        public void Delimitador(string[] delimiter)
        {
            delimitador = delimiter;
        }

        public void SetTokenComentario(string ignorador)
        {
            // Lines starting with this token are skipped by the parser; the call replaces any
            // token set before.
            csvParser.CommentTokens = new string[] { ignorador };
        }

        public void EmAspas(bool parametro)
        {
            csvParser.HasFieldsEnclosedInQuotes = parametro;
        }

        /// <summary>
        /// Consumes one raw line at once, so it must be called before Carregar, and it advances the
        /// same read position that TotalLinhasPular does.
        /// </summary>
        public void IgnorarLinhaNome(bool parametro)
        {
            if (parametro)
                csvParser.ReadLine(); //Remove cabecalho
        }

        /// <summary>
        /// ReadLine consumes physical lines, not parsed records, so a quoted field spanning lines
        /// counts as several here. Lines skipped this way are not counted in the line numbers that
        /// CSVIterador reports.
        /// </summary>
        public void TotalLinhasPular(int linhas)
        {
            for (int i = 0; i < linhas; i++)
            {
                csvParser.ReadLine();
            }
        }

        /// <summary>
        /// Loads in one pass: the delimiter is applied, CSVIterador.ToList reads to the end and
        /// closes the parser when data runs out, and the list is returned. A conversion error
        /// surfaces as the iterator's exception only after the finally block has run.
        /// </summary>
        public IEnumerable<object[]> Carregar()
        {

            csvParser.SetDelimiters(delimitador);
            List<object[]> lstRetorno;
            try { lstRetorno = new CSVIterador(csvParser, lstDefs).ToList(); }
            finally
            {
                // Also when a row fails: the parser is closed so the downloaded file can go.
                if (_arquivoADeletar != null && File.Exists(_arquivoADeletar))
                    try { csvParser.Close(); File.Delete(_arquivoADeletar); } catch { }
            }

            return lstRetorno;
        }
    }


}
