/*
 * Turns a period mode string into a start and end date, and runs an insert of rows into a datamart
 * table. Insert reads named properties from a loosely typed args object, works out the period and
 * a delete condition, and checks the keys and the date field against the datamart fields. It then
 * filters rows by date, applies the optional mapping, and passes the rows to either
 * TelvirenDWDelta or SendTelvirenDW.Inserir. UtcMode and DataLimiteInicio are static settings that
 * ProcessarModo applies to every range it returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Telviren.Extrator.Core.Lib;

namespace Telviren.Extrator.Core.Drivers
{
    public class TelvirenDW
    {
        public static bool UtcMode = false;
        public static DateTime DataLimiteInicio  = new DateTime(1900, 01, 01);

        /// <summary>
        /// The mode has the form "tipo:valor". A null mode, an unknown tipo, or more than one colon
        /// leaves the default range of 1900-01-01 to 2100-01-01.
        /// </summary>
        public static InicioFim ProcessarModo(string modo){
            DateTime di = new DateTime(1900, 01, 01);
            DateTime df = new DateTime(2100, 01, 01);
            if(modo != null){
                // Lowercasing lets "Dias:30" and "dias:30" both work. The year words "atual" and
                // "anterior" are compared after this step.
                var p = modo.ToLower().Split(":");
                if(p.Length <=2 ){
                    switch(p[0]){
                        case "dias":
                        case "dia":
                        case "temporal":{
                            if(p.Length == 1) throw new Exception("Passe um parametro temporável válido");
                            if(!int.TryParse(p[1], out int DIAS)) throw new  Exception("Passe um parametro temporável válido, foi passado " + p[1]);
                            var agora = DateTime.Today;
                            // For "dias:30" the start is midnight 30 days before today, and the
                            // end stays at the default.
                            di = agora.AddDays(DIAS * -1);
                            break;
                        }
                        case "anual":
                        case "ano":{
                            if(p.Length == 1) throw new Exception("Passe um parametro temporável válido");
                            if(p[1] == "atual") p[1] = DateTime.Today.Year.ToString();
                            else if(p[1] == "anterior") p[1] = DateTime.Today.AddYears(-1).Year.ToString();

                            if(!int.TryParse(p[1], out int ANO) || ANO < 1000) throw new Exception("Passe um ano válido, foi passado " + p[1]);

                            di = new DateTime(ANO, 01, 01);
                            // Both ends fall at midnight, so Fim is the start of the last day of
                            // the year.
                            df = new DateTime(ANO, 12, 31);
                            break;
                        }
                        case "anos":{
                            if(p.Length == 1) throw new Exception("Passe um parametro temporável válido");
                            var anos = p[1].Split("-");
                            if(anos.Length != 2) throw new Exception("Passe 2 Anos válido, foi passado " + p[1] + " (Formato deve ser AAAA-AAAA)");
                            
                            if(!int.TryParse(anos[0], out int anoinicio) || anoinicio < 1000) throw new Exception("Passe um ano válido, foi passado " + anos[0]);
                            if(!int.TryParse(anos[1], out int anofim) || anofim < 1000) throw new Exception("Passe um ano válido, foi passado " + anos[1]);
                            // The end year may equal the start year but not be lower than it.
                            if(anofim < anoinicio) throw new Exception("O segundo ano deve ser menor que o primeiro, foram passados " + anos[0] + " e " + anos[1]);

                            di = new DateTime(anoinicio, 01, 01);
                            df = new DateTime(anofim, 12, 31);

                            break;
                        }
                        case "mensal":
                        case "mes":{
                            if(p.Length == 1) throw new Exception("Passe um parametro temporável válido");
                            
                            var anomes = p[1].Split("-");
                            if(anomes.Length != 2) throw new Exception("Passe um Mês e Ano válido, foi passado " + p[1] + " (Formato deve ser AAAA-MM)");
                            
                            if(!int.TryParse(anomes[0], out int ano) || ano < 1000) throw new Exception("Passe um ano válido, foi passado " + anomes[0]);
                            if(!int.TryParse(anomes[1], out int mes) || mes < 1 || mes > 12) throw new Exception("Passe um mês válido, foi passado " + anomes[1]);

                            var dt = new DateTime(ano, mes, 01);
                            di = dt;
                            // The last day is found by adding one month and subtracting one day.
                            // For February of a leap year this gives day 29.
                            df = dt.AddMonths(1).AddDays(-1);
                            break;
                        }
                        case "periodo":{
                            if(p.Length == 1) throw new Exception("Passe um parametro temporável válido");
                            var datas = p[1].Split(",");
                            if(datas.Length != 2) throw new Exception("Passe 2 datas válidas, foi passado " + p[1] + " (Formato deve ser AAAA-MM-DD,AAAA-MM-DD)");

                            string dominicial = datas[0];
                            // Both dates must match yyyy-MM-dd exactly. Their order is not
                            // checked.
                            if(!DateTime.TryParseExact(dominicial, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt1)) throw new  Exception("Passe uma data válida, foi passado " + dominicial);
                            string dfim = datas[1];
                            if(!DateTime.TryParseExact(dfim, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt2)) throw new  Exception("Passe uma data válida, foi passado " + dfim);

                            di = dt1;
                            df = dt2;

                            break;
                        }
                        case "incremental":{
                            //Somente dia da execução
                            var f = Delta.GetDeltaFile("Full", "-");
                            // If the delta file exists, both ends are set to the last ETL date.
                            // Otherwise both ends fall on the lower default.
                            if(f != null && File.Exists(f)){
                                di = df = Webservice_old.LastETLDate();
                            }else{
                                df = di = new DateTime(1900, 01, 01);
                            }
                            break;
                        }
                    }
                }
            }
            if(UtcMode){
                // Dates built here have an unspecified kind, which ToUniversalTime treats as local
                // time.
                di = di.ToUniversalTime();
                df = df.ToUniversalTime();
            }

            // Only the start is clamped, and this happens after the UTC shift.
            if(di < DataLimiteInicio) di = DataLimiteInicio;

            return new InicioFim(){ Inicio = di, Fim = df };
        }

        public static void Inserir(object args){
            Insert(args);
        }

        
        
        /// <summary>
        /// Options are read from args by property name. "modo" and "dados" are always read, and
        /// every other option only when the property exists.
        /// </summary>
        public static void Insert(object args){

            if(args == null) throw new ArgumentNullException("Argumentos de Inserção");

            string modo = Helpers.GetPropertyAsType<string>(args, "modo");
            string tabela = null;
            if(Helpers.PropertyExists(args, "tabela")) tabela = Helpers.GetPropertyAsType<string>(args, "tabela");
            IEnumerable<object[]> origem = Helpers.GetPropertyAsType<IEnumerable<object[]>>(args, "dados");
            dlg_map map = null;
            if(Helpers.PropertyExists(args, "map")) map = Helpers.GetPropertyAsType<dlg_map>(args, "map");
            dlg_map_unfold map_unfold = null;
            if(Helpers.PropertyExists(args, "mapmany")) map_unfold = Helpers.GetPropertyAsType<dlg_map_unfold>(args, "mapmany");
            
            string[] chaves = null;
            if(Helpers.PropertyExists(args, "chaves")) chaves = Helpers.GetPropertyAsType<string[]>(args, "chaves");
            // The keys are uppercased and trimmed inside the array that args supplied.
            if(chaves != null) for(int i = 0; i < chaves.Length; i++) chaves[i] = chaves[i].ToUpper().Trim();
            bool doDelta = true;
            if(Helpers.PropertyExists(args, "delta")) doDelta = Helpers.GetPropertyAsType<bool>(args, "delta");
            else doDelta = chaves != null && chaves.Length > 0;
            string campodata = null;
            if(Helpers.PropertyExists(args, "campodata")) campodata = Helpers.GetPropertyAsType<string>(args, "campodata");
            string customdeltaname = null;
            if(Helpers.PropertyExists(args, "customdeltaname")) customdeltaname = Helpers.GetPropertyAsType<string>(args, "customdeltaname");
            
            if(!string.IsNullOrEmpty(campodata)) campodata = campodata.ToUpper().Trim();

            bool filtrardata = true;
            if(Helpers.PropertyExists(args, "filtrardata")) filtrardata = Helpers.GetPropertyAsType<bool>(args, "filtrardata");

            string tabelareal = "";
            if(Helpers.PropertyExists(args, "tabelareal")) tabelareal = Helpers.GetPropertyAsType<string>(args, "tabelareal");

            DateTime Inicio = new DateTime(1900, 1, 1);
            DateTime Fim = new DateTime(2100, 1, 1);

            string filterdelete = "";
            if(Helpers.PropertyExists(args, "FilterDelete")) filterdelete =  Helpers.GetPropertyAsType<string>(args, "filterdelete");
            // By default the delete condition matches every row, or it uses the given filter
            // instead.
            string delwhere = " 1=1";
            if(!string.IsNullOrEmpty(filterdelete)){
                delwhere = " " + filterdelete;
            }
            
            // The comparison with "Full" is case-sensitive. A date range and a date-based delete
            // condition are built only when campodata is also given. Otherwise Inicio and Fim keep
            // the wide defaults used by the date filter below.
            if(modo != null && modo != "Full"){
                if(campodata != null){
                    InicioFim data_ = ProcessarModo(modo);
                    Inicio = data_.Inicio;
                    Fim = data_.Fim;

                    // Explicit "inicio" and "fim" properties override the range computed from the
                    // mode.
                    if(Helpers.PropertyExists(args, "inicio")) Inicio = Helpers.GetPropertyAsType<DateTime>(args, "inicio");
                    if(Helpers.PropertyExists(args, "fim")) Fim = Helpers.GetPropertyAsType<DateTime>(args, "fim");

                    // Example: campodata "DT_VENDA" gives a condition of the form "DT_VENDA"
                    // between cast('start' as date) and cast('end' as date), with both dates
                    // written as yyyy-MM-dd.
                    delwhere = $" \"{campodata.ToUpper()}\" between cast('{Inicio.ToString("yyyy-MM-dd")}' as date) and cast('{Fim.ToString("yyyy-MM-dd")}' as date)";
                    if(!string.IsNullOrEmpty(filterdelete)){
                        delwhere = delwhere + " AND " + filterdelete;
                    }
                }
            }
            if(Helpers.PropertyExists(args, "dontDelete")){
                if((bool) Helpers.GetPropertyAsType<bool>(args, "dontDelete")){
                    // A null condition is passed on to both insert paths.
                    delwhere = null;
                }
            }

            // When the field list is null, the key check, the date-field check and the date filter
            // are all skipped.
            List<DmField> fld = Webservice_old.GetDatamartFields();

            //Valida se as chaves existem no datamart
            if(doDelta && chaves != null){
                if(fld != null){
                    foreach(var chave in chaves){
                        if(!fld.Any(z => z.ALIAS == chave)) throw new Exception("A chave " + chave + " não existe no datamart");
                    }
                }
            }

            //Valida se o campo de data existe
            if(!string.IsNullOrEmpty(campodata)){
                if(fld != null){
                    if(!fld.Any(z => z.ALIAS == campodata)) throw new Exception("O campo de data " + campodata + " não existe no datamart");
                    
                    if(filtrardata){
                        // The field's position in the datamart list is used as the column index
                        // into each source row. The filter runs before any mapping, so this index
                        // applies to the raw rows.
                        int indiceData = fld.ToList().FindIndex(z => z.ALIAS == campodata);
                        DmField dmField = fld.ToList().FirstOrDefault(z => z.ALIAS == campodata);
                        // Where is lazy, so rows are filtered only as the insert path reads them.
                        origem = origem.Where(b => {
                            DateTime? data = Helpers.DateFromObject(b[indiceData], dmField);
                            return data.HasValue && data >= Inicio && data <= Fim;
                        });
                    }
                }
            }
            

            if(map != null){
                // Each row is replaced by what the map returns, and rows it maps to null are
                // dropped. "mapmany" is used only when "map" is absent.
                origem = origem.Select(b => map(b)).Where(b => b != null);
            }else if(map_unfold != null){
                // A null result from the unfold is treated as no rows.
                origem = origem.SelectMany(b => map_unfold(b) ?? Enumerable.Empty<object[]>());
            }
            
            // Delta mode needs delta switched on and at least one key. All the derived settings go
            // to TelvirenDWDelta, which runs at once.
            if(doDelta && chaves != null && chaves.Length >= 1){ //Delta
                var c = new TelvirenDWDelta(new TelvirenDWDeltaParameters(){
                    Delete = delwhere,
                    Tabela = tabela,
                    RealTableName = tabelareal,
                    Modo = modo,
                    Input = origem,
                    Inicio = Inicio,
                    Fim = Fim,
                    CampoData = campodata,
                    Chaves = chaves,
                    CustomDeltaName = customdeltaname
                });
                c.Run();
            }else{
                // The plain insert returns a file path, and that file is deleted afterwards if it
                // exists.
                string arq = SendTelvirenDW.Inserir(origem, tabela, chaves, delta: false, delwhere, tabelareal);
                if(File.Exists(arq)){
                    File.Delete(arq);
                }
            }
        }
    }
}
