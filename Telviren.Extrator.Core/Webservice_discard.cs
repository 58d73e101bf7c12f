/*
 * Keeps a shared websocket link to the extractor hub behind a static request/reply API. Request
 * opens the connection through Conectar and sends one JSON object holding the serial, assembly
 * version, MAC address and the caller's fields. Replies are parsed by ProcessarMensagem into
 * shared fields that RequestList and RequestHash poll, or dispatched by name to registered
 * handlers. A dedicated thread pings the hub every 2.5 seconds and, when the client is not
 * running, disposes it and builds a new one.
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
using System.Threading;
using Websocket.Client;

namespace Telviren.Extrator.Core
{
    public static class Webservice_discard
    {
        private static WebsocketClient wc;
        private static ModeloWebService _lista;
        private static string _serial = "";
        private static bool _conectando;
        /// <summary>
        /// Created by the first Conectar and never replaced; the thread outlives Dispose.
        /// </summary>
        private static Thread thPing;
        private static string _hash = "";
        private static string _url = "wss://extractor-hub.example/";
        private static string _mac = null;
        public static string AssemblyVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// Cached physical address of the first interface that is up and not loopback, as
        /// unseparated hex. It stays null, and is looked up again, while no such interface exists.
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
        /// Sets the serial and hash, fetches the list, and throws with the reply's Mensagem if Erro
        /// is set. A null hash makes the first HabemosNovoExtrator call store the hub's hash
        /// instead of comparing.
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
        /// Set by DontSubscribe; from then on every request includes dont_subscribe=1.
        /// </summary>
        private static bool _dontSubscribe;

        public static void DontSubscribe()
        {
            _dontSubscribe = true;
        }

        /// <summary>
        /// Sets each schedule's Pai to its extractor, which HeartBeat needs in order to report
        /// extractor IDs.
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


        /// <summary>
        /// Callers wait on _conectando in 10 ms steps with no time limit, and a client is built
        /// only when wc is null. wc.Start is not awaited, so _conectando clears before the socket
        /// is up; Request then waits for IsRunning itself.
        /// </summary>
        private static void Conectar()
        {
            while (_conectando)
            {
                Thread.Sleep(10);
            }
            if (wc == null)
            {
                _conectando = true;
                Func<ClientWebSocket> factory = () => new System.Net.WebSockets.ClientWebSocket
                {
                    Options =
                    {
                        KeepAliveInterval =new TimeSpan(0, 0, 5, 0),
                    }
                };
                wc = new WebsocketClient(new Uri(_url), factory);
                // The client reconnects itself when no message is received for 10 seconds.
                wc.ReconnectTimeout = TimeSpan.FromSeconds(10);
                wc.DisconnectionHappened.Subscribe(x =>
                {
                    // An error disconnect logs the type and exception, then exits the process with
                    // code 1.
                    if (x.Type.ToString() == "Error" || x.Exception != null)
                    {
                        Lib.Log.Erro("Erro de webocket " + x.Type.ToString() + " " + x.Exception + "!");
                        Environment.Exit(1);
                        throw x.Exception != null ? new Exception("Erro de timeout") : x.Exception;
                    }
                });
                wc.MessageReceived.Subscribe(x =>
                {
                    try
                    {
                        // Only JSON objects and JSON strings are parsed. An empty message or a
                        // failing handler throws, and the error is logged.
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
                wc.Start();
                    _conectando = false;
                // Started only once. On each pass it pings a running client, or, when wc is null
                // or not running, disposes it and calls Conectar to build a new one; it then
                // sleeps 2500 ms.
                if (thPing==null)
                {
                    thPing = new Thread(new ParameterizedThreadStart(x =>
                    {
                        while (true)
                        {
                            if (wc != null && wc.IsRunning)
                            {
                                wc.Send("ping");
                            }
                            else
                            {
                                Lib.Log.Erro("Tentativa de reconectar ao webservice!");
                                Dispose();
                                Conectar();
                            }
                            Thread.Sleep(5000/2);
                        }
                   
                }));
                    thPing.Start();
                }
            }
        }

        /// <summary>
        /// Replaces the handler table with an empty one, so commands are ignored until handlers are
        /// registered again.
        /// </summary>
        internal static void LimparMetodos()
        {
            _dctMetodos = new Dictionary<string, dlg_metodo>();
        }

        /// <summary>
        /// Goes through Request like any other call, so a log line can open the connection itself
        /// and wait for it.
        /// </summary>
        internal static void Log(string x)
        {
            Request(new Dictionary<string, string>
            {
                {"rota","log" },
                {"log",x }
            });
        }

        /// <summary>
        /// Sends getList and busy-waits for ProcessarMensagem to set _lista, checking the clock
        /// every 1000 spins. After 10 seconds it resends, and the call with j = 10 throws, so about
        /// ten 10-second rounds run before it gives up.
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
                {"rota","getList" }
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
        /// Uses the same rounds as RequestList with hash=1 added, and waits for a bare JSON string
        /// reply, which ProcessarMensagem stores in _req_hash.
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
        /// The query object travels as a JSON string inside the outer JSON message.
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
        /// Joins the messages and the stack traces of all given exceptions with |-| in array order;
        /// two exceptions with messages A and B send erro=A|-|B. string.Join turns a null stack
        /// trace into an empty piece.
        /// </summary>
        public static void SalvarErro(string guid, int id, string parametro, Exception[] ex)
        {
            var msg = string.Join("|-|", ex.Select(z => z.Message));
            var stack = string.Join("|-|", ex.Select(z => z.StackTrace));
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
        /// Drops the call while the serial is null or empty. Otherwise it connects and waits in 10
        /// ms steps, with no time limit, until the client runs, then sends the identity fields plus
        /// the caller's fields as one JSON object.
        /// </summary>
        private static void Request(Dictionary<string, string> dct)
        {
            if (_serial == null || _serial == "")
            {
                return;
            }
            Conectar();
            while (wc == null || !wc.IsRunning)
            {
                Thread.Sleep(10);
            }
            // Caller fields are added after the identity keys. Reusing key, version, mac or
            // dont_subscribe makes Add throw ArgumentException.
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
            wc.Send(t);
        }

        /// <summary>
        /// The ping thread also calls this before rebuilding. Nulling wc is what lets Conectar
        /// create a new client.
        /// </summary>
        public static void Dispose()
        {
            if (wc != null)
            {
                wc.Dispose();
                wc = null;
            }
        }

        public delegate void dlg_metodo(JObject obj);

        private static Dictionary<string, dlg_metodo> _dctMetodos;
        /// <summary>
        /// Creates the table on first use. A duplicate name throws ArgumentException.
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
        /// A bare JSON string answers RequestHash. An object with both metodo and data is a command
        /// dispatched by data.acao, with unknown names ignored. Every other object is deserialized
        /// into _lista. For example {"metodo":1,"data":{"acao":"sync"}} runs the handler registered
        /// as sync.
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
            var mtd=data["acao"].ToString();
                if (_dctMetodos.ContainsKey(mtd))
                {
                    _dctMetodos[mtd](data);
                }
                return;
            }

            _lista = j.ToObject<ModeloWebService>();

        }

        private static void _getList(bool hash = false)
        {
        }
        /// <summary>
        /// Sets only the serial, keeps _hash, and returns the list without checking Erro.
        /// </summary>
        public static ModeloWebService CarregarBase(string serial)
        {
            _serial = serial;
            return RequestList();
        }
        /// <summary>
        /// Each queued item becomes extractor ID;parameter;getUnix value, and items are joined with
        /// |, so extractors 3 and 5 give 3;p1;u1|5;p2;u2. The return value is always empty.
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
        /// Returns the hub's hash when it differs from _hash, else null. A null _hash is first
        /// filled from the hub, and an empty serial or hash skips the check. _hash stays unchanged
        /// after a change is found. Any exception, such as the RequestHash timeout, gives null.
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
