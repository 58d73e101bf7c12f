/*
 * Keeps one shared websocket connection to the extractor hub and uses it as a request/reply
 * channel behind a static API. Every outgoing call goes through Request. Request opens the
 * connection on first use through Conectar, waits for it to run, and sends a JSON object of string
 * pairs stamped with the serial, assembly version and MAC address. Replies arrive on the socket's
 * message handler. ProcessarMensagem either stores them in shared fields that RequestList and
 * RequestHash poll, or dispatches them by name to registered delegates. SetSerial or CarregarBase
 * must run first, because Request sends nothing while the serial is empty.
 */
using Flurl.Http;
using Telviren.Extrator.Core.Lib;
using Telviren.Extrator.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Websocket.Client;

namespace Telviren.Extrator.Core
{
    public static class Webservice
    {
        private static WebsocketClient wc;
        private static ModeloWebService _lista;
        private static string _serial = "";
        private static bool _conectando;
        /// <summary>
        /// Time of the last message received from the hub. It starts at class load and is refreshed
        /// by the message handler for every message, including ones that are not parsed.
        /// </summary>
        public static DateTime LastTick => lastTick;
        private static DateTime lastTick = DateTime.Now;
        private static string _hash = "";
        // WEBSERVICE_URL aponta o hub websocket para outro endereço.
        private static string _url => string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSERVICE_URL")) ? "wss://extractor-hub.example/" : Environment.GetEnvironmentVariable("WEBSERVICE_URL");
        private static string _mac = null;
        public static string AssemblyVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// Computed on first read: the physical address of the first interface that is up and not
        /// loopback, as unseparated hex from PhysicalAddress.ToString. It stays null, and is looked
        /// up again on the next read, while no such interface exists.
        /// </summary>
        public static string MacAddr
        {
            get
            {
                if (_mac == null)
                {
                    _mac = NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(nic => nic.GetPhysicalAddress().ToString()).FirstOrDefault();
                }
                return _mac;
            }
        }

        /// <summary>
        /// Stores the serial and hash used by later requests and by HabemosNovoExtrator, then
        /// fetches the schedule list. A reply with Erro set becomes an exception carrying its
        /// Mensagem. Passing no hash leaves _hash null, so the first HabemosNovoExtrator call
        /// records the hub's hash instead of comparing.
        /// </summary>
        public static ModeloWebService CarregarBase(string serial, string hash = null)
        {

            _serial = serial;
            _hash = hash;
            var ret = RequestList();
            if (ret.Erro)
            {
                throw new Exception(ret.Mensagem);
            }
            return ret;
        }

        /// <summary>
        /// Once DontSubscribe sets it, every later request carries dont_subscribe=1; nothing clears
        /// it.
        /// </summary>
        private static bool _dontSubscribe;

        public static void DontSubscribe()
        {
            _dontSubscribe = true;
        }

        /// <summary>
        /// Links each schedule entry back to its extractor through Pai, which HeartBeat reads to
        /// report extractor IDs.
        /// </summary>
        public static List<ExtratorModel> CarregaExtratores(string serial, string hash = null)
        {
            var ret = CarregarBase(serial, hash).Lista;
            foreach (var e in ret)
            {
                foreach (var p in e.Programacoes)
                {
                    p.Pai = e;
                }
            }
            return ret;
        }

        public static void SetSerial(string serial)
        {
            _serial = serial;
        }
        private static bool thPing = false;
        /// <summary>
        /// Runs for the life of the process and sends the text ping once a second. Reading wc into
        /// a local first means a concurrent Dispose that nulls wc cannot slip in between the check
        /// and the send.
        /// </summary>
        private async static Task StartSendingPing()
        {
            while (true)
            {
                await Task.Delay(1000);
                var cliente = wc;
                if (cliente != null && cliente.IsRunning)
                {
                    cliente.Send("ping");
                }
            }
        }
        /// <summary>
        /// Builds a client only while wc is null, so after Dispose the next request builds a fresh
        /// one. Callers that arrive while another thread is connecting wait on _conectando in 200
        /// ms steps, and the process exits with code 0 if that wait passes two minutes.
        /// </summary>
        private static void Conectar()
        {
            DateTime t = DateTime.Now;
            while (_conectando)
            {
                if (DateTime.Now.Subtract(t).TotalMinutes > 2)
                {
                    Environment.Exit(0);
                };
                Thread.Sleep(200);
            }
            if (wc == null)
            {
                _conectando = true;
                Func<ClientWebSocket> factory = () => new System.Net.WebSockets.ClientWebSocket()
                {
                    Options =
                    {
                        KeepAliveInterval=TimeSpan.FromSeconds(5),
                    }
                };
                wc = new WebsocketClient(new Uri(_url), factory);
                // With ReconnectTimeout the client reconnects itself when no message arrives for
                // 10 seconds. ErrorReconnectTimeout is the wait before retrying after a failed
                // connection.
                wc.ReconnectTimeout = TimeSpan.FromSeconds(10);

                wc.ErrorReconnectTimeout = TimeSpan.FromSeconds(10);
                wc.ReconnectionHappened.Subscribe(info =>
        {
            Lib.Log.Info($"Reconexão realizada, tipo: {info.Type}");
        });

                wc.DisconnectionHappened.Subscribe(x =>
                {
                    Lib.Log.Info($"Desconexão realizada, tipo: {x.Type}");
                    // An error disconnect ends the process with exit code 1 instead of leaving it
                    // to the library's reconnect; other disconnect types are only logged.
                    if (x.Type.ToString() == "Error" || x.Exception != null)
                    {
                        Lib.Log.Erro("Erro de webocket " + x.Type.ToString() + " " + x.Exception + "!");
                        Environment.Exit(1);
                    }
                });
                wc.MessageReceived.Subscribe(x =>
                {
                    lastTick = DateTime.Now;
                    try
                    {
                        // Only JSON objects and JSON strings are parsed, and other text is
                        // ignored. An empty message or a failing command handler throws here, and
                        // the error is logged.
                        if (x.ToString()[0] == '{' || x.ToString()[0] == '\"')
                        {
                            ProcessarMensagem(x.ToString());
                        }

                    }
                    catch (Exception ex)
                    {
                        Lib.Log.Erro("Mensagem do hub: " + ex.Message);
                    }
                });
                
                Lib.Log.Info($"Iniciando conexão com Telviren...");
                // Blocks until the first start attempt finishes. The ping task is started once per
                // process even if the client is rebuilt later, and it reads the current wc on each
                // pass.
                wc.Start().Wait();                
                if (!thPing)
                {
                    Task.Run(() => StartSendingPing());
                    thPing = true;
                }
                _conectando = false;
                Lib.Log.Info($"Conexão realizada com sucesso...", true);
            }
        }

        /// <summary>
        /// Drops every registered handler, so hub commands are ignored until RegistrarMetodo adds
        /// them again.
        /// </summary>
        internal static void LimparMetodos()
        {
            _dctMetodos = new Dictionary<string, dlg_metodo>();
        }

        internal static void Log(string x)
        {
            // Só com o socket aberto: durante a conexão ou a reconexão, Request esperaria pela mesma
            // conexão que está registrando o log.
            if (_conectando || wc == null || !wc.IsRunning) return;
            Request(new Dictionary<string, string>
            {
                {"rota","log" },
                {"log",x }
            });
        }

        /// <summary>
        /// Clears _lista, sends getListSchedule and spins until ProcessarMensagem fills _lista. The
        /// clock is checked every 1000 iterations. After more than 10 seconds the request is
        /// resent, and the call with j = 10 throws, so about ten 10-second rounds pass before the
        /// exception.
        /// </summary>
        public static ModeloWebService RequestList(int j = 0)
        {
            if (j >= 10)
            {
                throw new Exception("Timeout aguardando dados");
            }
            _lista = null;
            Request(new Dictionary<string, string>
            {
                {"rota","getListSchedule" }
            });
            DateTime tm = DateTime.Now;
            int k = 0;
            while (_lista == null)
            {
                k++;
                if (k % 1000 == 0)
                {
                    if (DateTime.Now.Subtract(tm).TotalSeconds > 10)
                    {
                        break;
                    }
                }
            }
            if (_lista == null)
            {
                return RequestList(j + 1);
            }

            return _lista;
        }
        private static string _req_hash;
        /// <summary>
        /// Uses the same round-and-retry scheme as RequestList, but sends getList with hash=1 and
        /// waits for a bare JSON string reply, which ProcessarMensagem stores in _req_hash.
        /// </summary>
        public static string RequestHash(int j = 0)
        {
            if (j >= 10)
            {
                throw new Exception("Timeout aguardando dados");
            }
            _req_hash = null;
            Request(new Dictionary<string, string>
            {
                {"rota","getList" },
                {"hash","1"}
            });
            DateTime tm = DateTime.Now;
            int k = 0;
            while (_req_hash == null)
            {
                k++;
                if (k % 1000 == 0)
                {
                    if (DateTime.Now.Subtract(tm).TotalSeconds > 10)
                    {
                        break;
                    }
                }
            }
            if (_req_hash == null)
            {
                return RequestHash(j + 1);
            }

            return _req_hash;
        }


        /// <summary>
        /// The object is serialized first and sent as a string value, so the hub receives it as
        /// JSON text nested inside the outer JSON message.
        /// </summary>
        public static void SalvarQuery(object query)
        {
            string t = JsonConvert.SerializeObject(query);
            Request(new Dictionary<string, string>
            {
                { "rota","query" },
                {"query", t}                
            });
        }

        public static string GetSerial()
        {
            return _serial;
        }
        public static void SalvarInicio(string guid, int id, string parametro)
        {
            Request(new Dictionary<string, string>
            {
                { "rota","start" },
                {"parametro", parametro},
                {"guid",guid },
                {"idextr",id.ToString()}
            });
        }

        /// <summary>
        /// dur carries the elapsed milliseconds as decimal text.
        /// </summary>
        public static void SalvarSucesso(string guid, int id, string parametro, string msg, long totalMilliseconds)
        {
            Request(new Dictionary<string, string>
            {
                { "rota","sucesso" },
                {"sucesso", msg},
                {"parametro", parametro},
                {"guid",guid },
                {"idextr",id.ToString()},
                {"dur",totalMilliseconds.ToString()}
            });
        }

        /// <summary>
        /// Only the outer exception's message and stack trace are sent; inner exceptions are not
        /// included.
        /// </summary>
        public static void SalvarErro(string guid, int id, string parametro, Exception ex)
        {
            var msg = ex.Message;
            var stack = ex.StackTrace.ToString();
            Request(new Dictionary<string, string>
            {
                { "rota","erro" },
                {"erro", msg},
                {"parametro", parametro},
                {"guid",guid },
                {"idextr",id.ToString()},
                {"stack",stack}
            });
        }

        /// <summary>
        /// Returns without sending while the serial is null or empty, so calls made before
        /// SetSerial or CarregarBase are dropped. Otherwise it connects if needed and waits up to
        /// two minutes for the client to run, exiting the process with code 0 past that.
        /// </summary>
        private static void Request(Dictionary<string, string> dct)
        {
            if (_serial == null || _serial == "")
            {
                return;
            }
            Conectar();
            DateTime n = DateTime.Now;
            while (wc == null || !wc.IsRunning)
            {
                if (DateTime.Now.Subtract(n).TotalMinutes > 2)
                {
                    Environment.Exit(0);
                };
                Thread.Sleep(200);
            }

            // Identity fields go in first. A caller key that repeats key, version, mac or
            // dont_subscribe makes Dictionary.Add throw ArgumentException.
            Dictionary<string, string> dict = new Dictionary<string, string>
             {
                     { "key", _serial},
                     { "version", AssemblyVersion},
                     { "mac", MacAddr}
             };

            if (_dontSubscribe)
            {
                dict.Add("dont_subscribe", "1");
            }
            foreach (var d in dct)
            {
                dict.Add(d.Key, d.Value);
            }
            var t = JsonConvert.SerializeObject(dict);
            // Send returns without a reply; any answer arrives later through the MessageReceived
            // handler.
            wc.Send(t);
        }

        /// <summary>
        /// Setting wc to null is what lets Conectar build a new client. The ping task keeps running
        /// and skips its sends while wc is null.
        /// </summary>
        public static void Dispose()
        {
            if (wc != null)
            {
                wc.Dispose();
                wc = null;
            }
        }

        /// <summary>
        /// Handler for a hub command; it receives the data object of the message.
        /// </summary>
        public delegate void dlg_metodo(JObject obj);

        private static Dictionary<string, dlg_metodo> _dctMetodos;

        /// <summary>
        /// Creates the table on first use. Registering the same name twice throws ArgumentException
        /// from Dictionary.Add.
        /// </summary>
        public static void RegistrarMetodo(string metodo, dlg_metodo met)
        {
            if (_dctMetodos == null)
            {
                _dctMetodos = new Dictionary<string, dlg_metodo>();
            }
            _dctMetodos.Add(metodo, met);
        }

        /// <summary>
        /// Sorts a reply by its shape. A bare JSON string answers RequestHash. An object with both
        /// metodo and data is a command routed by data.acao; for example
        /// {"metodo":1,"data":{"acao":"reload"}} calls the handler registered as reload with the
        /// data object, and an unknown acao is dropped.
        /// </summary>
        private static void ProcessarMensagem(string v)
        {
            var j = JToken.Parse(v);
            if (j.Type == JTokenType.String)
            {
                _req_hash = j.ToString();
                return;
            }
            if (((JObject)j).ContainsKey("metodo") && ((JObject)j).ContainsKey("data"))
            {
                var data = (JObject)j["data"];
                var mtd = data["acao"].ToString();
                if (_dctMetodos.ContainsKey(mtd))
                {
                    _dctMetodos[mtd](data);
                }
                return;
            }
            
            // Any other object lands here and overwrites _lista, whether or not a RequestList is
            // waiting.
            _lista = j.ToObject<ModeloWebService>();
            
        }

        private static void _getList(bool hash = false)
        {
           
        }
        /// <summary>
        /// Unlike the two-argument overload, this one keeps _hash as it is and returns the list
        /// even when Erro is set.
        /// </summary>
        public static ModeloWebService CarregarBase(string serial)
        {

            _serial = serial;
            return RequestList();
        }
        /// <summary>
        /// Encodes each queued item as extractor ID;parameter;getUnix value and joins the items
        /// with |. For example, items of extractors 3 and 5 give 3;p1;u1|5;p2;u2. The return value
        /// is always an empty string.
        /// </summary>
        internal static string HeartBeat(Queue<Coracao.ModelFila> que)
        {
            Request(new Dictionary<string, string>
            {
                {"rota","heartbeat" },
                {"fila",string.Join("|",que.Select(z=>z.prog.Pai.ID+";"+z.prog.Parametro+";"+z.getUnix())) }
            });

            return "";
        }
        /// <summary>
        /// Returns the hub's current hash only when it differs from _hash, otherwise null. If _hash
        /// is null, the first call just stores the hub's hash. If the serial or hash is empty, it
        /// returns null without asking. _hash is not updated when a change is reported, so the same
        /// new hash keeps coming back. Any failure, such as the RequestHash timeout, gives null.
        /// </summary>
        internal static string HabemosNovoExtrator()
        {
            try
            {

                if (_hash == null)
                {
                    _hash = RequestHash();
                    
                    return null;
                }
                if (_serial == "" || _hash == "")
                {
                    return null;
                }
                var hash= RequestHash();
                if (hash!=_hash)
                {
                    return hash;
                }

                return null;
            }catch
            {
                return null;
            }
        }
    }
}
