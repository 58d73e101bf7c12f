/*
 * Turns a load request into a write to an Oracle table; the request is an object whose named
 * properties are read one by one. Insert reads the options, builds a DELETE statement and, for
 * dated loads, gets a start and end date from ProcessarModo. It then checks the keys and the date
 * column against the datamart field list from Webservice_old and streams rows through lazy local
 * filters. Without a delta it deletes and inserts inside one transaction; with keys it hands the
 * rows to TemporalDelta when a date column is set, and to Delta otherwise. The static UtcMode and
 * DataLimiteInicio shape every range ProcessarModo returns.
 */
using MongoDB.Driver.Core.Connections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Telviren.Extrator.Core.Lib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telviren.Extrator.Core.Drivers
{
    public class Datawarehouse
    {
        /// <summary>
        /// True when Delta.GetDeltaFile gives a path for the lowercase "full" mode and that file
        /// exists on disk; a null path counts as absent.
        /// </summary>
        public static bool ExisteDeltaIncremental()
        {
            var df = Delta.GetDeltaFile("full", "-");
            return df != null && File.Exists(df);
        }

        /// <summary>
        /// Turns a mode string such as "mes:2024-03" into a date range. A null mode, an unknown
        /// keyword or more than one colon leaves the default range of 1900-01-01 to 2100-01-01. The
        /// keyword is matched after lowercasing, so "ANO:2020" works like "ano:2020".
        /// </summary>
        public static InicioFim ProcessarModo(string modo)
        {

            var Inicio = new DateTime(1900, 1, 1);
            var Fim = new DateTime(2100, 1, 1);

            if (modo!=null)
            {
                string[] partesParams = modo.ToLower().Split(":");

                // Only "keyword" or "keyword:value" is parsed; "mes:2024:03" splits into three
                // parts and falls through to the default range.
                if (partesParams.Length <= 2)
                {
                    switch (partesParams[0])
                    {
                        case "anos":
                            // A keyword given without a value, such as "anos" alone, has nothing
                            // to parse and is rejected here and in each case below.
                            if (partesParams.Length == 1)
                            {
                                throw new Exception("Passe um parametro temporável válido");
                            }
                            var partesDoPrazo = partesParams[1].Split("-");
                            if (partesDoPrazo.Length != 2)
                            {
                                throw new Exception("Passe 2 Anos válido, foi passado " + partesParams[1] + " (Formato deve ser AAAA-AAAA)");
                            }

                            // Years below 1000 are rejected, so a two-digit year like "21" fails
                            // instead of becoming year 21.
                            if (!int.TryParse(partesDoPrazo[0], out int AnoInicialPrazo) || AnoInicialPrazo < 1000)
                            {
                                throw new Exception("Passe um ano válido, foi passado " + partesDoPrazo[0]);

                            }

                            if (!int.TryParse(partesDoPrazo[1], out int AnoFinalPrazo) || AnoFinalPrazo < 1000)
                            {
                                throw new Exception("Passe um ano válido, foi passado " + partesDoPrazo[1]);
                            }

                            if (AnoFinalPrazo < AnoInicialPrazo)
                            {
                                throw new Exception("O segundo ano deve ser menor que o primeiro, foram passados " + partesDoPrazo[0] + " e " + partesDoPrazo[1]);
                            }

                            // Both years are inclusive: "anos:2019-2021" gives 2019-01-01 to
                            // 2021-12-31.
                            Inicio = new DateTime(AnoInicialPrazo, 1, 1);
                            Fim = new DateTime(AnoFinalPrazo, 12, 31);

                            break;
                        case "ano":
                        case "anual":
                            if (partesParams.Length == 1)
                            {
                                throw new Exception("Passe um parametro temporável válido");
                            }
                            // The words "atual" and "anterior" become the current or the previous
                            // calendar year before parsing, so "ano:anterior" covers January 1 to
                            // December 31 of last year.
                            if (partesParams[1] == "atual")
                            {
                                partesParams[1] = DateTime.Today.Year.ToString();
                            }
                            else if (partesParams[1] == "anterior")
                            {
                                partesParams[1] = DateTime.Today.AddYears(-1).Year.ToString();
                            }
                            if (!int.TryParse(partesParams[1], out int Ano) || Ano < 1000)
                            {
                                throw new Exception("Passe um ano válido, foi passado " + partesParams[1]);

                            }
                            Inicio = new DateTime(Ano, 1, 1);
                            Fim = new DateTime(Ano, 12, 31);
                            break;
                        case "mes":
                        case "mensal":
                            if (partesParams.Length == 1)
                            {
                                throw new Exception("Passe um parametro temporável válido");
                            }
                            var partes = partesParams[1].Split("-");
                            if (partes.Length != 2)
                            {
                                throw new Exception("Passe um Mês e Ano válido, foi passado " + partesParams[1] + " (Formato deve ser AAAA-MM)");
                            }

                            if (!int.TryParse(partes[0], out int AnoMes) || AnoMes < 1000)
                            {
                                throw new Exception("Passe um ano válido, foi passado " + partes[0]);

                            }


                            // Month must be 1 to 12; the year gets the same lower bound of 1000 as
                            // the other cases.
                            if (!int.TryParse(partes[1], out int Mes) || Mes < 1 || Mes > 12)
                            {
                                throw new Exception("Passe um mês válido, foi passado " + partes[1]);
                            }
                            Inicio = new DateTime(AnoMes, Mes, 1);
                            // Fim is the last day of the month: for "mes:2024-02", Inicio
                            // 2024-02-01 plus one month is 2024-03-01, and minus a day gives
                            // 2024-02-29, so leap years come out right.
                            Fim = Inicio.AddMonths(1).AddDays(-1);
                            break;
                        case "dia":
                        case "dias":
                        case "temporal":
                            if (partesParams.Length == 1)
                            {
                                throw new Exception("Passe um parametro temporável válido");
                            }
                            if (!int.TryParse(partesParams[1], out int Dia))
                            {
                                throw new Exception("Passe um parametro temporável válido, foi passado " + partesParams[1]);
                            }
                            // Only the start moves: "dia:30" sets Inicio to midnight thirty days
                            // before today, while Fim stays at the 2100-01-01 default. Any integer
                            // parses, so a negative count puts Inicio in the future.
                            Inicio = DateTime.Today.AddDays(-Dia);
                            break;
                        case "incremental":
                            // When the full-load delta file exists, both ends become the single
                            // instant returned by Webservice_old.LastETLDate; without the file,
                            // both ends are set to 1900-01-01.
                            var df = Delta.GetDeltaFile("Full", "-");
                            if (df != null && File.Exists(df))
                            {
                                Inicio = Fim = Webservice_old.LastETLDate();
                                break;
                            }
                            Fim = new DateTime(1900, 1, 1);
                            Inicio = Fim;
                            break;
                        default:

                            break;
                    }
                }
            }

            // UtcMode is static, so setting it changes every later call. ToUniversalTime treats
            // the Unspecified values built here as local time, so the shift depends on the
            // machine's time zone.
            if (UtcMode)
            {
                Inicio = Inicio.ToUniversalTime();
                Fim = Fim.ToUniversalTime();
            }
            // Only the start is clamped: with DataLimiteInicio at 2020-01-01, the default 1900
            // start becomes 2020-01-01 while Fim is left as it was.
            if(Inicio< DataLimiteInicio)
            {
                Inicio = DataLimiteInicio;
            }
            return new InicioFim() {  Inicio = Inicio, Fim = Fim };
        }

        /// <summary>
        /// Process-wide settings read by ProcessarModo: UtcMode converts returned ranges to UTC,
        /// and DataLimiteInicio is the earliest start any range can have.
        /// </summary>
        public static bool UtcMode = false;
        public static DateTime DataLimiteInicio = new DateTime(1900, 1, 1);

        /// <summary>
        /// Forwards to Insert with the same argument object.
        /// </summary>
        public static void Inserir(object args)
        {
            Insert(args);
        }
        /// <summary>
        /// Reads every option by property name from args, so callers can pass an anonymous object.
        /// conexao, tabela, modo and dados are read without an existence check; every other option
        /// is read only when present and otherwise keeps the default assigned beside it.
        /// </summary>
        public static void Insert(object args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("Argumentos de Inserção");
            }
            string conexao = Helpers.GetPropertyAsType<string>(args, "conexao");
            string tabela = Helpers.GetPropertyAsType<string>(args, "tabela");
            string modo = Helpers.GetPropertyAsType<string>(args, "modo");
            IEnumerable<object[]> data = Helpers.GetPropertyAsType<IEnumerable<object[]>>(args, "dados");

            //Mapeador para simples

            dlg_map dlg = null;
            if (Helpers.PropertyExists(args, "map"))
            {
                dlg = Helpers.GetPropertyAsType<dlg_map>(args, "map");
            }


            dlg_map_unfold dlg_many = null;
            if (Helpers.PropertyExists(args, "mapmany"))
            {
                dlg_many = Helpers.GetPropertyAsType<dlg_map_unfold>(args, "mapmany");
            }

            string[] chaves = null;
            if (Helpers.PropertyExists(args, "chaves"))
            {
                chaves = Helpers.GetPropertyAsType<string[]>(args, "chaves");
            }

            // Keys are upper-cased and trimmed so that " id" matches the datamart ALIAS "ID" in
            // the check further down.
            if (chaves != null)
            {
                for (int i = 0; i < chaves.Length; i++)
                {
                    chaves[i] = chaves[i].ToUpper().Trim();
                }
            }


            string campodata = null;
            if (Helpers.PropertyExists(args, "campodata"))
            {
                campodata = Helpers.GetPropertyAsType<string>(args, "campodata");
            }

            string executarapos = null;
            if (Helpers.PropertyExists(args, "executarapos"))
            {

                executarapos = Helpers.GetPropertyAsType<string>(args, "executarapos");
            }


            // The date column is normalized the same way, because it is compared with ALIAS values
            // and quoted as an uppercase name in the dated DELETE.
            if (!string.IsNullOrEmpty(campodata))
            {
                campodata = campodata.ToUpper().Trim();
            }


            //opção de podermos mudar o prefix da tabela delta
            string customdelta = "";
            if (Helpers.PropertyExists(args, "customdelta"))
            {
                customdelta = Helpers.GetPropertyAsType<string>(args, "customdelta");
            }



            // Vai ser usado para tabelas
            bool delta = true;
            // Without an explicit "delta" flag, at least one key turns on the keyed delta path; a
            // null or empty key array leaves it off.
            if (Helpers.PropertyExists(args, "delta"))
            {
                delta = Helpers.GetPropertyAsType<bool>(args, "delta");
            }
            else
            {
                delta = chaves != null && chaves.Length > 0;
            }


            // deltadelete, singledelta and deltaupdate below reach only the Delta object; the
            // TemporalDelta path never receives them.
            bool deleteFromDelta = true;
            if (Helpers.PropertyExists(args, "deltadelete"))
            {
                deleteFromDelta = Helpers.GetPropertyAsType<bool>(args, "deltadelete");
            }

            bool singleDelta = false;
            if (Helpers.PropertyExists(args, "singledelta"))
            {
                singleDelta = Helpers.GetPropertyAsType<bool>(args, "singledelta");
            }
            // Vai ser usado para tabelas


            //Aqui esta a opção de não dar update quando for maior que X porcento
            bool allow_update = true;
            if (Helpers.PropertyExists(args, "deltaupdate"))
            {
                allow_update = Helpers.GetPropertyAsType<bool>(args, "deltaupdate");
            }


            bool filtrardata = true; // por padrão tem que filtrar
            if (Helpers.PropertyExists(args, "filtrardata"))
            {
                filtrardata = Helpers.GetPropertyAsType<bool>(args, "filtrardata");
            }

            // taxa and maxalteracoes default to 0.5 and 10000 and are passed to
            // Delta.SetUpdateLimit only on the keyed path without a date column.
            double taxa = 0.5;
            if (Helpers.PropertyExists(args, "taxa"))
            {
                taxa = Helpers.GetPropertyAsType<double>(args, "taxa");
            }

            int maxalteracoes = 10000;
            if (Helpers.PropertyExists(args, "maxalteracoes"))
            {
                maxalteracoes = Helpers.GetPropertyAsType<int>(args, "maxalteracoes");
            }


            bool deletetable = true;
            if (Helpers.PropertyExists(args, "delete"))
            {
                deletetable = Helpers.GetPropertyAsType<bool>(args, "delete");
            }


            bool temFuncaoUnfold = dlg_many != null;

            string customdelete = "";
            if (Helpers.PropertyExists(args, "customdelete"))
            {
                customdelete = Helpers.GetPropertyAsType<string>(args, "customdelete");
            }


            string filterdelete = "";
            if (Helpers.PropertyExists(args, "FilterDelete"))
            {
                filterdelete = Helpers.GetPropertyAsType<string>(args, "filterdelete");
            }


            // Statistic counts are forwarded only when above zero, so 0 or a negative value turns
            // that collection off.
            int statsupdate = 0;
            if (Helpers.PropertyExists(args, "statsupdate"))
            {
                statsupdate = Helpers.GetPropertyAsType<int>(args, "statsupdate");
            }
            int statsinsert = 0;
            if (Helpers.PropertyExists(args, "statsinsert"))
            {
                statsinsert = Helpers.GetPropertyAsType<int>(args, "statsinsert");
            }
            int statsdelete = 0;
            if (Helpers.PropertyExists(args, "statsdelete"))
            {
                statsdelete = Helpers.GetPropertyAsType<int>(args, "statsdelete");
            }

            bool desduplicar = false;
            // desduplicar and ignorarduplicados are read only when delta is on; in a plain load
            // they stay false even when supplied.
            if (delta && Helpers.PropertyExists(args, "desduplicar"))
            {
                desduplicar = Helpers.GetPropertyAsType<bool>(args, "desduplicar");
            }

            bool useDelta = true;
            if (Helpers.PropertyExists(args, "usedelta"))
            {
                useDelta = Helpers.GetPropertyAsType<bool>(args, "usedelta");
            }

            bool ignorarduplicados = false;
            if (delta && Helpers.PropertyExists(args, "ignorarduplicados"))
            {
                ignorarduplicados = Helpers.GetPropertyAsType<bool>(args, "ignorarduplicados");
            }


            // The extractdata and deletefilter delegates are used only by TemporalDelta, that is,
            // when a date column is set.
            dlg_extra_data dlgdata = null;
            if (Helpers.PropertyExists(args, "extractdata"))
            {
                dlgdata = Helpers.GetPropertyAsType<dlg_extra_data>(args, "extractdata");
            }


            dlg_delete dlgdelete = null;
            if (Helpers.PropertyExists(args, "deletefilter"))
            {
                dlgdelete = Helpers.GetPropertyAsType<dlg_delete>(args, "deletefilter");
            }



            // These bounds cover all dates unless explicit inicio and fim replace them; they drive
            // OnlyValidDates and are given to TemporalDelta.
            var Inicio = new DateTime(1900, 1, 1);
            var Fim = new DateTime(2100, 1, 1);

            // Without a dated mode, the delete removes every row of the table, or only the rows
            // matching filterdelete when it is given.
            string sqlDeleteTabela = "DELETE FROM " + tabela;
            if (!string.IsNullOrEmpty(filterdelete))
            {
                sqlDeleteTabela += " WHERE " + filterdelete;
            }

            if (Helpers.PropertyExists(args, "inicio"))
            {
                Inicio = Helpers.GetPropertyAsType<DateTime>(args, "inicio");
            }


            if (Helpers.PropertyExists(args, "fim"))
            {
                Fim = Helpers.GetPropertyAsType<DateTime>(args, "fim");
            }


            // For a dated load, the mode sets the range and explicit inicio and fim then override
            // each end. The comparison with "Full" is case-sensitive, so only that exact spelling
            // skips this step. For modo "mes:2024-03" and campodata "DT", the delete is DELETE
            // FROM tabela WHERE "DT" between cast('2024-03-01' as date) and cast('2024-03-31' as
            // date); only the date part of each bound is kept.
            if (modo != null && modo != "Full" && campodata != null)
            {
                var inicioFim = ProcessarModo(modo);
                Inicio = inicioFim.Inicio;
                Fim = inicioFim.Fim;
                if (Helpers.PropertyExists(args, "inicio"))
                {
                    Inicio = Helpers.GetPropertyAsType<DateTime>(args, "inicio");
                }


                if (Helpers.PropertyExists(args, "fim"))
                {
                    Fim = Helpers.GetPropertyAsType<DateTime>(args, "fim");
                }

                sqlDeleteTabela = $"DELETE FROM {tabela} WHERE \"{campodata.ToUpper()}\" between cast('{Inicio.ToString("yyyy-MM-dd")}' as date) and cast('{Fim.ToString("yyyy-MM-dd")}' as date)";
                if (!string.IsNullOrEmpty(filterdelete))
                {
                    sqlDeleteTabela += " AND " + filterdelete;
                }
            }


            // The field list is used to validate names and to find the date column; when it is
            // null, both checks and the date filtering are skipped.
            var fld = Webservice_old.GetDatamartFields();



            if (delta && chaves != null && fld != null)
            {
                // Every key must be an ALIAS in the datamart, and this is checked before any
                // connection is opened, so a bad key fails without touching the database.
                foreach (var chave in chaves)
                {
                    if (!fld.Any(z => z.ALIAS == chave))
                    {
                        throw new Exception("A chave " + chave + " não existe no datamart");
                    }
                }
            }

            if (!string.IsNullOrEmpty(campodata) && fld != null)
            {
                if (!fld.Any(z => z.ALIAS == campodata))
                {
                    throw new Exception("O campo de data " + campodata + " não existe no datamart");
                }
                // Filtering wraps data lazily, so rows are dropped only when the insert later
                // enumerates them.
                if (filtrardata)
                {
                    data = OnlyValidDates(data);
                }
            }
            // The connection opens only after every name check has passed.
            OracleDB BD = new OracleDB();
            BD.Conectar(conexao, delta);

            //Função Simples
            if (!delta)
            {
                // The plain path runs the delete, the insert and executarapos inside one
                // transaction and commits only after all three; customdelete, when given, replaces
                // the built delete.
                BD.IniciaTransacao();
                if (deletetable)
                {
                    if (!string.IsNullOrEmpty(customdelete))
                    {
                        sqlDeleteTabela = customdelete;
                    }
                    BD.Executar(sqlDeleteTabela);
                }

                // Here the unfold or map delegate goes to OracleDB itself, unlike the delta path,
                // which applies it to the rows first; unfold wins when both are set.
                if (temFuncaoUnfold)
                {

                    BD.InserirUnfold(data, tabela, dlg_many);
                }
                else
                {
                    BD.Inserir(data, tabela, dlg);
                }

                if (!string.IsNullOrEmpty(executarapos))
                {
                    BD.Executar(executarapos);
                }
                BD.Commit();
                BD.Desconectar();
                return;
            }



            // Começa daqui
            if (chaves == null || chaves.Count() == 0)
            {
                // A delta needs keys to match rows, so delta forced on through the "delta"
                // property with no keys ends here.
                throw new Exception("Não é possivel fazer um delta sem chaves");
            }

            // In the delta path each row is replaced by the map delegate's result, and rows where
            // it returns null are dropped. When an unfold delegate is present, the map delegate is
            // ignored.
            if (!temFuncaoUnfold && dlg != null)
            {
                data = MapearDados(data);
            }
            if (temFuncaoUnfold)
            {
                data = DesdobrarDados(data);
            }

            // customdelete also replaces the delete text given to both delta classes.
            if (!string.IsNullOrEmpty(customdelete))
            {
                sqlDeleteTabela = customdelete;
            }

            // A date column selects TemporalDelta, which receives the Inicio and Fim range;
            // otherwise Delta is built with the mode string instead.
            if (!string.IsNullOrEmpty(campodata))
            {
                var TemporalDelta = new TemporalDelta(data, chaves, campodata, BD, tabela, sqlDeleteTabela, Inicio, Fim);
                TemporalDelta.CustomPrefix = customdelta;

                // Every option is applied before Run, which performs the load; the duplicate,
                // stats and after-SQL settings mirror the Delta path below.
                if (!useDelta)
                {
                    TemporalDelta.NoDelta();
                }

                if (ignorarduplicados)
                {
                    TemporalDelta.IgnorarDuplicados();
                }
                if (dlgdata != null)
                {
                    TemporalDelta.SetExtraData(dlgdata);
                }


                //Controle da função de deletar


                if (dlgdelete != null)
                {
                    TemporalDelta.SetDeleteFilter(dlgdelete);
                }

                if (statsdelete > 0)
                {
                    TemporalDelta.CollectStatDelete(statsdelete);
                }

                if (statsinsert > 0)
                {
                    TemporalDelta.CollectStatInsert(statsinsert);
                }

                if (statsupdate > 0)
                {
                    TemporalDelta.CollectStatUpdate(statsupdate);
                }

                // executarapos is passed even when it is null, that is, when the property was not
                // supplied.
                TemporalDelta.ExecuteAfter(executarapos);

                if (desduplicar)
                {
                    TemporalDelta.Desduplicar();
                }


                //Roda daqui
                TemporalDelta.Run();
                BD.Desconectar();
                return;
            }

            // Besides the shared settings, Delta also gets the single-delta, update-limit, delete
            // and update switches, which TemporalDelta never receives.
            var Delta = new Delta(data, chaves, modo, BD, tabela, sqlDeleteTabela);
            Delta.CustomPrefix = customdelta;


            if (!useDelta)
            {
                Delta.NoDelta();
            }

            if (ignorarduplicados)
            {
                Delta.IgnorarDuplicados();
            }




            if (statsdelete > 0)
            {
                Delta.CollectStatDelete(statsdelete);
            }

            if (statsinsert > 0)
            {
                Delta.CollectStatInsert(statsinsert);
            }

            if (statsupdate > 0)
            {
                Delta.CollectStatUpdate(statsupdate);
            }

            // NoSingleDelta runs when singledelta is absent or false, so it applies by default.
            if (!singleDelta)
            {
                Delta.NoSingleDelta();
            }

            Delta.SetUpdateLimit(taxa, maxalteracoes);

            if (!deleteFromDelta)
            {
                Delta.SetDelete(false); //Função utilizada para evitar o delete das tabelas, isso ainda possibilita você alterar regras manualmente com a criação de deltas com códigos
            }


            if (!allow_update)
            {
                Delta.DisableUpdate();
            }

            Delta.ExecuteAfter(executarapos);

            if (desduplicar)
            {
                Delta.Desduplicar();
            }
            // On both delta paths Desconectar follows Run directly, with no Commit in this method,
            // unlike the plain path.
            Delta.Run();
            BD.Desconectar();
            return;

            // Reads each row's date from the column whose position in the datamart field list
            // matches campodata, so rows must follow that field order. Rows whose date can't be
            // read or falls outside Inicio to Fim inclusive are dropped. Inicio and Fim are
            // captured variables, read at enumeration time.
            IEnumerable<object[]> OnlyValidDates(IEnumerable<object[]> origem)
            {
                int indiceData = fld.ToList().FindIndex(z => z.ALIAS == campodata);
                DmField fieldDate = fld.ToList().FirstOrDefault(z => z.ALIAS == campodata);
                foreach (var linha in origem)
                {
                    DateTime? dataLinha = Helpers.DateFromObject(linha[indiceData], fieldDate);
                    if (dataLinha.HasValue && dataLinha.Value >= Inicio && dataLinha.Value <= Fim)
                    {
                        yield return linha;
                    }
                }
            }

            // Runs lazily, so the map delegate is called only as Delta or TemporalDelta reads
            // rows, and only after OnlyValidDates has filtered the raw rows.
            IEnumerable<object[]> MapearDados(IEnumerable<object[]> tomap)
            {
                foreach (var linha in tomap)
                {
                    var mapeada = dlg(linha);
                    if (mapeada != null)
                    {
                        yield return mapeada;
                    }
                }
            }

            // Flattens each source row into the rows the unfold delegate returns, in order; a null
            // result contributes nothing, so one row can yield zero, one or many rows.
            IEnumerable<object[]> DesdobrarDados(IEnumerable<object[]> tomap)
            {
                foreach (var linha in tomap)
                {
                    var desdobradas = dlg_many(linha);
                    if (desdobradas != null)
                    {
                        foreach (var item in desdobradas)
                        {
                            yield return item;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Plain pair of start and end dates returned by ProcessarModo.
    /// </summary>
    public class InicioFim
    {
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
    }

}
