/*
 * Reads a worksheet from an existing workbook file into rows of cell values, using the EPPlus
 * package. The constructor opens the file, SelecionarAba picks the sheet, and Carregar walks rows
 * from a start row and column, bounded by the sheet's used range. Each cell becomes a value either
 * directly or through a caller's delegate. The selected sheet is shared state, so SelecionarAba
 * must run before any Carregar call.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Telviren.Extrator.Core.Lib;
using Newtonsoft.Json;
using System.Transactions;
using System.IO;
using OfficeOpenXml;


namespace Telviren.Extrator.Core.Drivers
{
    /// <summary>
    /// Position and context of one cell, handed to the dlg_map_excel delegate together with the
    /// package and the sheet so the delegate can read beyond that cell.
    /// </summary>
    public class ExcelCedula
    {
        public int Coluna;
        public int Linha;
        public string Endereco;
        public ExcelPackage Pacote;
        public ExcelWorksheet Planilha;

    }
    public class Excel
    {
        string _caminho;
        ExcelPackage xlPackage;
        ExcelWorksheet myWorksheet;


        /// <summary>
        /// Fails fast when the file is missing; the package is opened once and kept for every later
        /// call.
        /// </summary>
        public Excel(string caminho)
        {
            if (!File.Exists(caminho))
            {
                throw new Exception("Arquivo Excel não Localizado - " + caminho.ToString());
            }
            _caminho = caminho;
            xlPackage = new ExcelPackage(new FileInfo(caminho));
        }

        public ExcelWorksheet GetPlanilha()
        {
            return myWorksheet;
        }

        public ExcelPackage GetPacote()
        {
            return xlPackage;
        }

        /// <summary>
        /// Both overloads replace the current sheet, one by name and one by position; later
        /// Carregar calls read the new sheet.
        /// </summary>
        public void SelecionarAba(string nomeaba)
        {
            myWorksheet = xlPackage.Workbook.Worksheets[nomeaba];
        }

        public void SelecionarAba(int indice)
        {
            myWorksheet = xlPackage.Workbook.Worksheets[indice];
        }



        /// <summary>
        /// Converts a 1-based column number to its letters. For 28, (27 % 26) = 1 gives 'B' and the
        /// number becomes (28 - 2) / 26 = 1, then 0 gives 'A', so the result is "AB"; 26 gives "Z".
        /// Zero or less gives an empty string.
        /// </summary>
        string ExcelColumnFromNumber(int column)
        {
            string columnString = "";
            decimal columnNumber = column;
            while (columnNumber > 0)
            {
                decimal currentLetterNumber = (columnNumber - 1) % 26;
                char currentLetter = (char)(currentLetterNumber + 65);
                columnString = currentLetter + columnString;
                columnNumber = (columnNumber - (currentLetterNumber + 1)) / 26;
            }
            return columnString;
        }



        /// <summary>
        /// Reads up to the first empty row, and no further right than colunaFinal.
        /// </summary>
        public IEnumerable<object[]> Carregar(int linhainicial, int colunaInicial, int colunaFinal)
        {
            return Carregar(linhainicial, colunaInicial, -1, colunaFinal, null);
        }


        /// <summary>
        /// Reads every used column from colunaInicial up to the first empty row.
        /// </summary>
        public IEnumerable<object[]> Carregar(int linhainicial, int colunaInicial)
        {
            return Carregar(linhainicial, colunaInicial, -1, -1, null);
        }

        /// <summary>
        /// Builds the whole result in memory before returning. A linhafinal of -1 means stop at the
        /// first row whose values are all null and leave that row out. Any other value keeps empty
        /// rows and stops once row linhafinal is added. colunafinal can only narrow the used range,
        /// never widen it.
        /// </summary>
        public IEnumerable<object[]> Carregar(int linhainicial, int colunaInicial, int linhafinal, int colunafinal, dlg_map_excel _dlg)
        {
            if (myWorksheet == null)
            {
                throw new Exception("Aba não selecionada para o objeto excel");
            }

            var dados = new List<object[]>();
            // Bounds come from the used range, so cells past it are never read. A sheet with no
            // cells has no used range and gives no rows.
            int qtd_linhas = myWorksheet.Dimension?.End.Row ?? 0;
            int qtd_col = myWorksheet.Dimension?.End.Column ?? 0;

            if (colunafinal > 0)
            {
                if (colunafinal < qtd_col)
                {
                    qtd_col = colunafinal;
                }
            }


            for (int i = linhainicial; i <= qtd_linhas; i++)
            {
                try
                {

                    bool isEmptyRow = true;
                    object[] linhavalida = new object[qtd_col - colunaInicial + 1];

                    // The cells of a row are fetched once and looked up by address; a cell with no
                    // entry comes back as null.
                    var linhadict = myWorksheet.Cells[i, colunaInicial, i, qtd_col].ToDictionary(z => z.Address, z => z);
                    for (int j = colunaInicial; j <= qtd_col; j++)
                    {

                        string cellAdress = ExcelColumnFromNumber(j) + i.ToString();
                        var celula = linhadict.ContainsKey(cellAdress) ? linhadict[cellAdress] : null;

                        object value = null;
                        // A delegate decides every value and is called even for cells with no
                        // entry, receiving null; without a delegate the raw cell value is used.
                        if (_dlg != null)
                        {
                            value = _dlg(new ExcelCedula
                            {
                                Coluna = j,
                                Linha = i,
                                Endereco = cellAdress,
                                Pacote = xlPackage,
                                Planilha = myWorksheet

                            }, celula);
                        }
                        else
                        {
                            value = celula == null ? null : celula.Value;
                        }



                        linhavalida[j - colunaInicial] = value;
                        if (value != null)
                        {
                            isEmptyRow = false;
                        }
                    }


                    if (isEmptyRow && linhafinal == -1)
                    {
                        break;
                    }

                    dados.Add(linhavalida);
                    if (linhafinal == i)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in a row is rethrown with the row number and file path, and only
                    // the inner message is kept.
                    throw new Exception($"Erro ao processar linha '{i} do Arquivo Excel '{_caminho}': {ex.Message}");
                }
            }
            return dados;

        }

    }

}
