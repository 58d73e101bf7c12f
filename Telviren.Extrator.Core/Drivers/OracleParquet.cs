/*
 * Talks to a remote HTTP service that receives Parquet files and loads them into a database,
 * blocking on every call. GetTableCreationDate and Upload post multipart forms, parse the JSON
 * reply and turn any failure into the Error field of their result object. SendParquetToDatabase
 * posts JSON and reads a streamed reply line by line until a success or error event arrives. All
 * three build their endpoint URLs from ServiceUrl. ProgressStreamContent is an HttpContent that
 * copies a stream in 1 MiB chunks and logs the running total.
 */
using Flurl.Http;
using Telviren.Extrator.Core.Lib;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Telviren.Extrator.Core.Drivers
{
    public class OracleParquet
    {
        /// <summary>
        /// Read on every access, so a change to ORACLEPARQUET_URL takes effect on the next call,
        /// and an unset or empty variable falls back to the built-in base. Endpoint names are
        /// appended with no separator, so an override must end with a slash: a base ending in
        /// '/api/' yields '/api/upload'.
        /// </summary>
        private static string ServiceUrl
        {
            get
            {
                var _url = Environment.GetEnvironmentVariable("ORACLEPARQUET_URL");

                if (string.IsNullOrEmpty(_url))
                    return "https://parquet-api.example/";

                return _url;
            }
        }

        /// <summary>
        /// Returns a result with Date set on success. Any exception is caught and only its message
        /// is kept in Error, so callers must check Error rather than catch. This covers network
        /// errors, the non-success statuses Flurl throws on, and unparsable replies.
        /// </summary>
        public static TableCreationResult GetTableCreationDate(string token, string extratorId, string tableName)
        {
            try
            {
                var request = new Dictionary<string, string>() {
                    { "token", token },
                    { "extratorId", extratorId }
                };

                // A null or empty tableName leaves the field out of the form entirely.
                if (!string.IsNullOrEmpty(tableName))
                    request.Add("tableName", tableName);

                JObject result;

                using (var response = (ServiceUrl + "tableCreation").PostMultipartAsync(mp =>
                {
                    foreach (var kv in request)
                        mp.AddString(kv.Key, kv.Value);
                }).Result)
                {
                    result = JObject.Parse(response.GetStringAsync().Result);
                }

                // An 'error' key wins even when 'creation_date' is also present, and the thrown
                // message reaches Error through the catch below.
                if (result.ContainsKey("error"))
                    throw new Exception(result["error"].ToString());
                else if (!result.ContainsKey("creation_date"))
                    throw new Exception("Erro ao buscar data de criação");

                // Value<DateTime> converts the JSON token, so a date the converter cannot read
                // also ends up in the catch.
                return new TableCreationResult()
                {
                    Date = result["creation_date"].Value<DateTime>()
                };
            }
            catch (Exception e)
            {
                return new TableCreationResult()
                {
                    Error = e.Message
                };
            }
        }

        /// <summary>
        /// Streams the file from disk as the 'file' part and returns either the server's id or the
        /// caught error message. rows is sent as totalRows and is not checked against the file, and
        /// isDelta is sent as '1' or '0'.
        /// </summary>
        public static ParquetUploadResult Upload(string token, string extratorId, string tableName, string parquetFile,
            int rows, bool isDelta = false, string chaves = "", string tabelaReal = "")
        {
            long fileSize;

            try
            {
                using (var fs = new FileStream(parquetFile, FileMode.Open))
                {
                    var pcontent = new ProgressStreamContent(fs);

                    // The byte length at open time, sent as a form field next to the file.
                    fileSize = fs.Length;

                    JObject result;


                    using (var content = (ServiceUrl + "upload").PostMultipartAsync(mp =>
                    {
                        mp.AddFile("file", fs, Path.GetFileName(parquetFile));
                        mp.AddString("token", token);
                        mp.AddString("extratorId", extratorId);
                        mp.AddString("fileSize", fileSize.ToString());
                        mp.AddString("totalRows", rows.ToString());
                        mp.AddString("isDelta", isDelta ? "1" : "0");

                        if (!string.IsNullOrEmpty(tableName))
                            mp.AddString("tableName", tableName);

                        // Each of the three optional fields is left out, not sent empty, when its
                        // string is null or empty.
                        if (!string.IsNullOrEmpty(tabelaReal))
                            mp.AddString("realTableName", tabelaReal);

                        if (!string.IsNullOrEmpty(chaves))
                            mp.AddString("deltaKeys", chaves);
                    }).Result)
                    {
                        result = JObject.Parse(content.GetStringAsync().Result);
                    }



                    // Same reply check as GetTableCreationDate: 'error' first, then the required
                    // 'id'.
                    if (result.ContainsKey("error"))
                        throw new Exception(result["error"].ToString());
                    else if (!result.ContainsKey("id"))
                        throw new Exception("Id não encontrado no upload");

                    return new ParquetUploadResult()
                    {
                        Id = result["id"].ToString()
                    };
                }
            }
            catch (Exception e)
            {
                return new ParquetUploadResult()
                {
                    Error = e.Message
                };
            }
        }

        /// <summary>
        /// Unlike the other two calls this one does not catch, so an 'error' event or a transport
        /// failure throws to the caller.
        /// </summary>
        public static JObject SendParquetToDatabase(string token, string id, string ExecuteBefore, bool isDelta = false)
        {
            JObject result = null;

            Log.Info("Iniciando processo de inserção...");

            // A timeout of -1 ms means no client timeout, so a long streamed reply is never cut
            // off.
            using (var response = (ServiceUrl + "sendToDatabase").WithTimeout(TimeSpan.FromMilliseconds(-1))
                .PostJsonAsync(new
                {
                    token,
                    id,
                    ExecuteBefore,
                    isDelta
                }, cancellationToken: CancellationToken.None).Result)
            using(var reader = new StreamReader(response.GetStreamAsync().Result))
            {
                // Events arrive as lines prefixed with 'data: ', and every other line, such as a
                // blank separator, is skipped.
                while(!reader.EndOfStream)
                {
                    var line = reader.ReadLine();

                    if (!string.IsNullOrEmpty(line) && line.StartsWith("data: "))
                    {
                        // Substring(6) drops the six characters of 'data: ', so 'data:
                        // {"success":1}' parses to {"success":1}.
                        result = JObject.Parse(line.Substring(6));

                        // Keys are checked in this order, so an event carrying both 'message' and
                        // 'success' is only logged and reading goes on.
                        if (result.ContainsKey("message"))
                        {
                            Log.Info(result["message"].ToString());
                        }
                        else if (result.ContainsKey("error"))
                            throw new Exception(result["error"].ToString());
                        else if (result.ContainsKey("success"))
                            return result;                       
                    }
                }
            }

            // Reached only when the stream ends without a success event. It returns the last
            // parsed event, or null if no 'data: ' line arrived.
            return result;
        }

    }

    /// <summary>
    /// Filled by GetTableCreationDate with either Date or Error; when Error is set, Date stays at
    /// DateTime.MinValue.
    /// </summary>
    public class TableCreationResult
    {
        public string Id { get; set; }
        public string Error { get; internal set; }
        public DateTime Date { get; internal set; }
    }

    public class Constraints
    {
        public Constraints()
        {

        }
    }

    public class ParquetData
    {
        public string FileName { get; set; }
        public int Rows { get; set; }
        public int FileSize { get; set; }
    }

    /// <summary>
    /// Copies the wrapped stream into the request body in 1 MiB chunks and logs the cumulative size
    /// after each chunk. A 2.5 MiB file logs 1.00, 2.00 and 2.50.
    /// </summary>
    public class ProgressStreamContent : HttpContent
    {
        const int BufferSize = 1048576;

        private System.IO.Stream InnerStream { get; set; }

        public ProgressStreamContent(System.IO.Stream stream)
        {
            // The wrapped stream is required; null fails at construction rather than at send time.
            InnerStream = stream ?? throw new ArgumentNullException("stream");
        }

        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext context)
        {
            byte[] buffer = new byte[BufferSize];

            long totalBytesWritten = 0;
            int bytesRead;

            while ((bytesRead = await this.InnerStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                totalBytesWritten += bytesRead;

                Log.Info($"Enviando {((decimal)totalBytesWritten / 1048576):N2} Mb");

                await stream.WriteAsync(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// Reports the wrapped stream's full Length. The stream must therefore be seekable and sit
        /// at its start for the declared length to match the bytes actually copied.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = this.InnerStream.Length;
            return true;
        }
    }

}
