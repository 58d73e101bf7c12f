/*
 * Connects the extractor to a remote HTTP hub and keeps the session state in static fields.
 * CarregarBase or SetSerial stores the serial key first, because every GET query and every POST
 * form carries it. SalvarInicio then records etl_id, which LastETLDate, GetDatamartFields and
 * GetHipas send with their requests. Reads go through DownloadString, which throws when a request
 * fails. Reports (start, success, error, log, heartbeat, query) go through PostData, which returns
 * "NONE" instead of throwing.
 */
using Telviren.Extrator.Core.Drivers;
using Flurl;
using Flurl.Http;
using Telviren.Extrator.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace Telviren.Extrator.Core
{
    /// <summary>
    /// All state is static, so it is shared by every caller in the process.
    /// </summary>
    public static class Webservice_old
    {
        /// <summary>
        /// The key sent as "key" in query strings and as "serial" in every POST. An empty value
        /// makes HabemosNovoExtrator skip its check.
        /// </summary>
        private static string _serial = "";
        /// <summary>
        /// The hash used as the baseline for change checks. It starts empty and is replaced by
        /// whatever CarregarBase receives, which may be null.
        /// </summary>
        private static string _hash = "";

        // WEBSERVICE_OLD_URL aponta o hub HTTP para outro endereço (termina em "/").
        private static string BaseUrl => string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSERVICE_OLD_URL")) ? "https://etl-hub.example/" : Environment.GetEnvironmentVariable("WEBSERVICE_OLD_URL");

        private static string _url => BaseUrl + "?key=";
        //URL para buscar informações do datamart
        private static string _urlgetdm => BaseUrl + "getdm?key=";

                        //URL para buscar informações de hipas
                        private static string _urlgethipas => BaseUrl + "gethipas?key=";

        /// <summary>
        /// Zero means no ETL id has been set yet. GetDatamartFields and GetHipas refuse to run in
        /// that state.
        /// </summary>
        public static int etl_id = 0;

        public static string AssemblyVersion
        {
            get
            {
                // This version string is appended to every GET and added to every POST.
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }
        public static void SetSerial(string serial)
        {
            _serial = serial;
        }

        /// <summary>
        /// Any failure here (network error, missing "DATA" field, bad cast) returns 1900-01-01
        /// instead of throwing.
        /// </summary>
        public static DateTime LastETLDate()
        {
            try
            {
                var drJson = new JsonAPI();
                var json = drJson.Get($"{BaseUrl}getat?etl_id={etl_id}&key={_serial}", null);
                var data = (DateTime)json["DATA"];
                return data;
            }
            catch
            {
                return new DateTime(1900, 1, 1);
            }
        }

        public static int GetEtlID() => etl_id;

        /// <summary>
        /// The URL must already contain a query string, because parameters are appended with
        /// "&amp;". The MAC comes from the first interface that is up and not loopback; if there is
        /// none, the value is empty.
        /// </summary>
        private static async Task<string> DownloadString(string url)
        {
            var macAddress = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up 
                        &&  nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault();

            url += $"&mac={macAddress}&version={AssemblyVersion}";

            var resp = await url.GetAsync();
            if (resp.StatusCode == 200)
            {
                return await resp.GetStringAsync();
            }

            // Callers catch this exception and wrap it in a message of their own.
            throw new Exception("Erro ao baixar os dados do servidor! Verifique a sua conexão com a internet!");
        }

        /// <summary>
        /// Returns the server's current hash only when it differs from the stored one, otherwise
        /// null; it never throws. The stored hash is not updated here, so a changed hash keeps
        /// being returned until CarregarBase stores a new one.
        /// </summary>
        public static async Task<string> HabemosNovoExtrator()
        {
            // A null hash, which CarregarBase leaves when called without one, makes this call
            // fetch and store the current hash as the new baseline and report no change.
            if (_hash == null)
            {
                try
                {
                    _hash = await DownloadString(_url + _serial + "&hash=1&schedule=1");
                    return null;
                }
                catch
                {
                    return null;
                }
            }

            // In the initial state, before CarregarBase, both fields are empty and no request is
            // made.
            if (_serial == "" || _hash == "") return null;
            try
            {
                var actHash = await DownloadString(_url + _serial + "&hash=1&schedule=1");
                if (actHash != _hash) return actHash;

                return null;
            }
            catch
            {
                return null;
            }
        }

        public static string GetSerial()
        {
            return _serial;
        }

        /// <summary>
        /// Blocks until the post finishes. Failures only reach the console, because PostData
        /// returns "NONE".
        /// </summary>
        public static void SalvarQuery(object query)
        {
            var json = JsonConvert.SerializeObject(query);
            _ = PostData(new Dictionary<string, string>() { { "query", json } }).Result;
        }

        public static void Log(string texto)
        {
            // The task is not awaited, so Log returns at once and the post finishes in the
            // background.
            PostData(new Dictionary<string, string>() { { "log", texto } });
        }

        /// <summary>
        /// etl_id is set before posting, so later calls that need the id can use it even if this
        /// post fails.
        /// </summary>
        public static void SalvarInicio(string guid, int id, string parametro)
        {
            etl_id = id;
            _ = PostData(new Dictionary<string, string>() {
                { "start", "1"},
                {"guid", guid },
                {"parametro", parametro },
                {"idextr", id.ToString() }
            }).Result;
        }

        /// <summary>
        /// The serial is stored before the download, so it persists even when loading throws. Every
        /// failure is rethrown with a user-facing message.
        /// </summary>
        public static async Task<ModeloWebService> CarregarBase(string serial, string hash = null)
        {
            _serial = serial;

            var str = "";
            try
            {
                str = await DownloadString(_url + serial + "&schedule=1");
            }
            catch (Exception ex)
            {
                throw new Exception("Erro ao carregar os extratores! Verifique a sua conexão com a internet!\n" + ex.Message);
            }

            // The hash is stored once the download succeeds, before parsing, so it is kept even if
            // the JSON turns out to be invalid.
            _hash = hash;

            ModeloWebService modelo = null;

            try
            {
                modelo = JsonConvert.DeserializeObject<ModeloWebService>(str);
            }
            catch (Exception ex)
            {
                throw new Exception("Erro ao processar os extratores! Verifique a conexão com a internet!\n" + ex.Message);
            }

            if (modelo == null)
            {
                throw new Exception("Erro ao processar os extratores! Verifique a conexão com a internet");
            }
            // A server-reported error raises the server's own message.
            if (modelo.Erro)
            {
                throw new Exception(modelo.Mensagem);
            }

            return modelo;
        }

        /// <summary>
        /// Deserialized schedules have no link back to their owner, so each one's Pai is set to the
        /// extractor that lists it.
        /// </summary>
        public static async Task<List<ExtratorModel>> CarregaExtratores(string serial, string hash = null)
        {
            var modelo = await CarregarBase(serial, hash);
            var lst = modelo.Lista;

            foreach (var extrator in lst)
            {
                foreach (var prog in extrator.Programacoes)
                {
                    prog.Pai = extrator;
                }
            }

            return lst;
        }

        internal static async Task<string> HeartBeat()
        {
            return await PostData(new Dictionary<string, string>() { { "heartbeat", "1" } });
        }

        /// <summary>
        /// Accumulated for the whole process and never cleared here. Every SalvarSucesso call sends
        /// everything added so far.
        /// </summary>
        private static Dictionary<string, object> extraData = new Dictionary<string, object>();
        public static void AddExtraData(string key, object value)
        {
            // Adding an existing key overwrites its value instead of throwing.
            if (extraData.ContainsKey(key)) extraData[key] = value;
            else
                extraData.Add(key, value);
        }
        /// <summary>
        /// Blocks until the post completes, and sends the extra data as one JSON string.
        /// </summary>
        public static void SalvarSucesso(string guid, int id, string parametro, string msg, long totalMilliseconds, int rows, long memoria, long deltaSize)
        {
            Console.WriteLine($"Salvando extração bem sucedida do extrator {id} com carga {parametro}");
            _ = PostData(new Dictionary<string, string>() {
                { "sucesso", msg},
                {"guid", guid },
                {"parametro", parametro },
                {"idextr", id.ToString() },
                {"dur", totalMilliseconds.ToString() },
                {"rows", rows.ToString() },
                { "deltasize", deltaSize.ToString()},
                { "extraData", JsonConvert.SerializeObject(extraData) },
                { "memory", memoria.ToString()}
            }).Result;
        }

        /// <summary>
        /// Adds "versao" and "serial" to the caller's dictionary itself. If either key is already
        /// present, Add throws, and the catch turns that into "NONE".
        /// </summary>
        public static async Task<string> PostData(Dictionary<string, string> data)
        {
            try
            {
                data.Add("versao", AssemblyVersion);
                data.Add("serial", _serial);

                // Sends the data as a form-encoded POST to BaseUrl + "post" and returns the
                // response body on status 200.
                string url = BaseUrl + "post";
                var resp = await url
                    .WithHeaders(new { content_type = "application/x-www-form-urlencoded" })
                    .PostUrlEncodedAsync(data);

                if (resp.StatusCode == 200)
                {
                    var result = await resp.GetStringAsync();

                    return result;
                }
                else
                {
                    Console.WriteLine($"Erro no postdata com statuscode: {resp.StatusCode} - {data}");
                    return "NONE";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erro no postdata: {ex.Message} - {data}");
                return "NONE";
            }
        }

        /// <summary>
        /// Messages and stack traces are each joined by newlines in array order; exceptions A and B
        /// give "A\nB". An exception that was never thrown has no stack trace and adds an empty
        /// line.
        /// </summary>
        public static void SalvarErro(string guid, int id, string parametro, Exception[] ex, long tempo)
        {
            var errosErro = string.Join("\n", ex.Select(z => z.Message));
            var stackErros = string.Join("\n", ex.Select(z => z.StackTrace));

            _ = PostData(new Dictionary<string, string>
            {
                { "erro", errosErro},
                {"guid", guid},
                {"stack", stackErros},
                {  "dur", tempo.ToString()},
                { "parametro", parametro },
                {"idextr", id.ToString() }
            }).Result;
        }

        #region LerDatamart

        /// <summary>
        /// After this, the next GetDatamartFields call downloads the fields again.
        /// </summary>
        public static void ClearDatamartFields()
        {
            lstFields = null;
        }
        /// <summary>
        /// Fields added here form a local list that GetDatamartFields returns without contacting
        /// the server.
        /// </summary>
        public static void AddDatamartField(string ALIAS, string TIPO, int? SIZE = null)
        {
            if (lstFields == null) lstFields = new List<DmField>();
            lstFields.Add(new DmField { ALIAS = ALIAS, TIPO = TIPO, SIZE = SIZE });
        }

        /// <summary>
        /// A cache shared by the local builders and the server download. A non-null value always
        /// wins.
        /// </summary>
        public static List<DmField> lstFields = null;

        /// <summary>
        /// Blocks on the download. Returns null, without caching, when the server error mentions
        /// "vinculado", so the next call asks again.
        /// </summary>
        public static List<DmField> GetDatamartFields()
        {
            if (lstFields != null) return lstFields;
            if(etl_id == 0)
            {
                throw new Exception("Erro ao buscar dados do datamart! ID do ETL não definido!");
            }

            var str = "";
            try
            {
                str = DownloadString(_urlgetdm + _serial + "&etl_id=" + etl_id.ToString()).Result;
            }
            catch (Exception ex)
            {
                // The wait wraps the download error in an AggregateException, so this walks the
                // inner exceptions to collect every message.
                var errors = new List<string> { ex.Message };
                var innerEx = ex;
                while (innerEx.InnerException != null)
                {
                    innerEx = innerEx.InnerException;
                    errors.Add(innerEx.Message);
                }

                throw new Exception("Erro ao carregar os dados do datamart! Verifique a sua conexão com a internet!\n" + string.Join("\n", errors));
            }

            RootGetdm retorno = null;

            try
            {
                retorno = JsonConvert.DeserializeObject<RootGetdm>(str);
            }
            catch (Exception ex)
            {
                throw new Exception("Erro ao processar dados do datamart! Verifique a conexão com a internet!\n" + ex.Message);
            }

            if (retorno == null)
            {
                throw new Exception("Erro ao processar dados do datamart! Verifique a conexão com a internet");
            }
            if (retorno.Erro)
            {
                if (retorno.Mensagem.Contains("vinculado")) return null;
                throw new Exception(retorno.Mensagem);
            }

            // Only a successful answer is cached; later calls return it until ClearDatamartFields
            // runs.
            lstFields = retorno.Lista;

            return retorno.Lista;
        }
        #endregion

        #region Hipas
                /// <summary>
                /// Not cached; every call downloads again. Any "mensagem" key in the response
                /// counts as an error. A body that is not valid JSON throws from JObject.Parse
                /// without being wrapped.
                /// </summary>
                public static JObject GetHipas()
        {
            if(etl_id == 0)
            {
                throw new Exception("Erro ao buscar dados de hipas! ID do ETL não definido!");
            }

            var str = "";
            try
            {
                str = DownloadString(_urlgethipas + _serial + "&etl_id=" + etl_id.ToString()).Result;
            }
            catch (Exception ex)
            {
                throw new Exception("Erro ao carregar os dados do hipa! Verifique a sua conexão com a internet!\n" + ex.Message);
            }                      

            JObject obj = JObject.Parse(str);

            if(obj.ContainsKey("mensagem")){
                throw new Exception(obj["mensagem"].ToString());
            }

            return obj;
        }
        #endregion

        /// <summary>
        /// Stored and returned as it is; nothing else in this class reads it.
        /// </summary>
        private static string _dll;

                public static void SetDll(string v)
                {
                    _dll = v;
                }

                public static string GetDll()
                {
                    return _dll;
                }
    }
}
