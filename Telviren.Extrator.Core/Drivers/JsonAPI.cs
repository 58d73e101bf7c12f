/*
 * Loads JSON from HTTP endpoints through Flurl and turns it into tokens, typed objects or flat
 * rows. GetAsync streams the response body into memory, logs progress while it reads, and parses
 * the result as a JObject. Get blocks on GetAsync. ParseList flattens a token's children into
 * object arrays by dotted paths. get<T> deserializes the response straight into T.
 */
using Flurl.Http;
using Telviren.Extrator.Core.Lib;
using Newtonsoft.Json.Linq;

namespace Telviren.Extrator.Core.Drivers {
    public class JsonAPI {
        public JsonAPI() {

        }

        public JToken Get(string url, string log = null) {
            // Blocks on the task. Because it uses Result, failures reach the caller wrapped in an
            // AggregateException.
            return GetAsync(url, log).Result;
        }

        public async Task<JToken> GetAsync(string url, string log = null) {
			if(log == null) {
				log = "Carregando dados da API... Aguardando...";
			}
            Log.Info(log);
            try {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body can be
                // read as a stream below. The whole request is limited to two minutes.
                var response = await url.WithTimeout(TimeSpan.FromMinutes(2)).GetAsync(HttpCompletionOption.ResponseHeadersRead);

                // Any status other than exactly 200, including other 2xx codes such as 204, goes
                // to the else branch and throws.
                if (response.StatusCode == 200) {
                    using (var stream = await response.GetStreamAsync()) {
                        using (var memoryStream = new MemoryStream()) {
                            byte[] buffer = new byte[81920];
                            int bytesRead;
                            long totalBytesRead = 0;

                            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                                await memoryStream.WriteAsync(buffer, 0, bytesRead);
                                totalBytesRead += bytesRead;
                                // Progress is logged each time the running total crosses a
                                // megabyte boundary.
                                if (totalBytesRead / (1024 * 1024) > (totalBytesRead - bytesRead) / (1024 * 1024)) {
                                    Log.Info($"Recebidos {totalBytesRead / 1024 / 1024} Mb...");
                                }
                            }

                            // The whole body is decoded as UTF-8 and parsed with JObject.Parse, so
                            // the top level must be a JSON object. A top-level array is rejected.
                            return Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(memoryStream.ToArray()));
                        }
                    }
                } else {
                    throw new Exception($"Request error code {response.StatusCode} Method get JSONApi URL {url}");
                }
            } catch (FlurlHttpException ex) {
                // Only Flurl errors are wrapped here. The status exception thrown above and any
                // parse errors pass through unchanged.
                throw new Exception("Request failed: " + ex.Message, ex);
            }
        }

        public JToken Parse(string str) {
            return JObject.Parse(str);
        }

        /// <summary>
        /// Each child of jtok becomes one row with one cell per path. In a path such as
        /// "cliente.itens.0.valor", the segment "0" takes the first element, or null when the
        /// element is empty, and any other segment indexes by name.
        /// </summary>
        public List<object[]> ParseList(JToken jtok, string[] paths){
            List<object[]> ret = new List<object[]>();

            foreach(JToken item in jtok){
                object[] arr = new object[paths.Length];
                for(int i = 0; i < (paths.Length); i++){
                    string[] paths_nav = paths[i].Split('.');
                    JToken current_ = item[paths_nav[0]];
                    if(paths_nav.Length > 1){
                        for(int x = 1; x < (paths_nav.Length); x++){
                            // Once a step gives null or a JSON null, the remaining segments are
                            // skipped and the cell takes that value.
                            if(current_ != null && current_.Type != JTokenType.Null){
                                current_ = paths_nav[x] == "0" ? current_.Count() == 0 ? null : current_[0] : current_[paths_nav[x]];
                            }
                        }
                    }

                    // JSON values are converted to their CLR values through ToObject, and a
                    // missing path leaves the cell null.
                    arr[i] = current_ == null ? null : current_.ToObject<object>();
                }
                ret.Add(arr);
            }

            return ret;
        }

        /// <summary>
        /// Realiza uma requisição get na url passada como parâmetro
        /// </summary>
        /// <typeparam name="T">Esperado do método</typeparam>
        /// <returns></returns>
        public T get<T>(string url) {
            Log.Info("Carregando dados API");
            try {
                // The whole body is buffered, deserialized into T, and waited on synchronously.
                var ret = url.WithTimeout(TimeSpan.FromMinutes(2)).GetJsonAsync<T>(HttpCompletionOption.ResponseContentRead).GetAwaiter().GetResult();
                Log.Info("Transformando dados API");
                return ret;
            } catch (FlurlHttpException ex) {
                // StatusCode is null when no response arrived, for example on timeout, so the
                // message then shows no code.
                throw new Exception($"Request error code {ex.StatusCode} Method get JSONApi URL {url}");
            }
        }
    }
}
