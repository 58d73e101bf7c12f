/*
 * Static logger that writes each message to a dated text file in a Log folder beside the entry
 * assembly, can forward it to a web service, and can pass it to a registered callback for display.
 * Info, Erro and Sucesso each write the file first, then call LogInternet, then the callback. Only
 * Info adds the prefix from SetPrefix. All state here (cached folder, prefix, callback,
 * web-service switch, timeout) is static, so it is shared by the whole process with no locking.
 */
using System;
using System.IO;
using System.Text;

namespace Telviren.Extrator.Core.Lib;
 public static class Log
    {
        /// <summary>
        /// Set on the first write by LogTxt or LogTxtWs and reused after that. LogTxt appends
        /// "/Log" and LogTxtWs appends "\\Log", so the separator kept is whichever method ran
        /// first.
        /// </summary>
        private static string? logDir = null;
        private static DateTime dataUltimoInfo = DateTime.Now;

        /// <summary>
        /// Checked only by Info; Erro and Sucesso still forward to the web service when it is true.
        /// </summary>
        public static bool NaoSalvarLog = false;
        /// <summary>
        /// Decides whether LogInternet calls Webservice_old or Webservice; it is set through
        /// UsarWebservicePost.
        /// </summary>
        private static bool _usarWebServicePost = false;

    public enum EnumLog
        {
            Info = 0,
            Erro = -1,
            Sucesso = 1,
            Warning = 2
        }

        
        // iniciado pela TelvirenGestor para ter um iterator. caso contrário é null
        public static dlg_log_interface? CallBackLog { get; set; } = null;

        public delegate void dlg_log_interface( EnumLog tp_msg, string mensagem);

        public static bool ShowWindow { get; set; } = false;

        public static void setLogCallback(dlg_log_interface? _cb)
        {

            CallBackLog = _cb;

        } // setLogCallback( dlg_log_interface _cb){

        private static string? _pref = null;
        public static void SetPrefix(string pref)
        {
            _pref = pref;

        } // SetPrefix( string pref){

        /// <summary>
        /// The prefix is added before the file write, so the file, the web service and the callback
        /// all get the prefixed text.
        /// </summary>
        public static void Info(string mensagem, bool usarNet = true, bool debounce = false, bool white = false, bool _ConsoleOut = true, bool _FileOut = true)
        {
            
            mensagem = string.IsNullOrEmpty(_pref) ? mensagem : _pref + " - " + mensagem; 
            if (_FileOut) LogTxt( EnumLog.Info, mensagem );
            if ( !NaoSalvarLog & usarNet){
                LogInternet(EnumLog.Info, mensagem);
                dataUltimoInfo = DateTime.Now;
            }

            // white: a linha sai sem cor (Warning, que os programas imprimem simples).
            if (_ConsoleOut) CallBackLog?.Invoke( white ? EnumLog.Warning : EnumLog.Info, mensagem );

        } // Info(string mensagem, bool usarNet = true, bool debounce = false)     
        public static void UsarWebservicePost(bool v)
        {
                 _usarWebServicePost = v;
        }
        /// <summary>
        /// Errors get no prefix. The file write and the callback happen whatever usarNet is.
        /// </summary>
        public static void Erro(string mensagem, bool usarNet = true)
        {
            LogTxt( EnumLog.Erro, mensagem );
            // Lines starting with "-- TelvirenETL" stay local and never reach the web service.
            if (!mensagem.StartsWith("-- TelvirenETL") & usarNet)
            {
                LogInternet(EnumLog.Erro, mensagem);
            }

            CallBackLog?.Invoke( EnumLog.Erro, mensagem );

        } // Erro(string mensagem, bool usarNet = true)
                
        /// <summary>
        /// Has no usarNet switch, so every message is sent to the web service unless it starts with
        /// the "-- TelvirenETL" marker.
        /// </summary>
        public static void Sucesso(string mensagem)
        {
            LogTxt( EnumLog.Sucesso, mensagem );
            if (!mensagem.StartsWith("-- TelvirenETL")){
                  
                LogInternet(EnumLog.Sucesso, mensagem);
            }

            CallBackLog?.Invoke( EnumLog.Sucesso, mensagem );
          
        }
        /// <summary>
        /// Only the text is sent, and tp is ignored. Any exception from the service call is caught
        /// and dropped, so a failing service does not interrupt the caller.
        /// </summary>
        private static void LogInternet(EnumLog tp, string x)
        {
                
            try
            {
                if (_usarWebServicePost)
                {
                    Webservice_old.Log(x);
                }else
                {
                    Webservice.Log(x);

                }
            }
            catch
            { 
              
            }
            
        }

        public static void LogTxtWs( string msg){

            // The file name is the local date in yyyy-MM-dd form plus "-Ws.txt", so a new file
            // starts each day.
            string logFile = DateTime.Today.ToString("yyyy-MM-dd")  + "-Ws.txt";

            if (logDir == null)
            {
                logDir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + "\\Log";
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }
            }

            try
            {

                // Messages starting with "-- TelvirenETL" are written raw, without the timestamp
                // prefix.
                File.AppendAllText(logDir + "/" + logFile, (msg.StartsWith("-- TelvirenETL") ? msg : DateTime.Now.ToString() + " - " + msg) + "\n" , Encoding.UTF8);

            }
            catch
            {
                

            }

        } // LogTxtWs( string msg)

        public static void LogTxt(EnumLog tp, string msg)
            {

                string logFile = DateTime.Today.ToString("yyyy-MM-dd");
                // Erro messages go to a separate "-Er.txt" file. Info, Sucesso and Warning share
                // the plain ".txt" file for the day.
                logFile += tp == EnumLog.Erro ? "-Er.txt" : ".txt";
            


                // This folder setup sits outside the try, so errors from the path lookup or from
                // creating the directory reach the caller.
                if ( logDir == null)
                {
                    logDir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + "/Log";
                    if (!Directory.Exists(logDir))
                    {
                        Directory.CreateDirectory(logDir);
                    }
                }
            
                try
                {

                    // Lines read "<Type> <local time> - <text>", e.g. "Erro 01/02/2024 10:00:00 -
                    // falha"; "-- TelvirenETL" lines are written unchanged.
                    File.AppendAllText(logDir + "/" + logFile, (msg.StartsWith("-- TelvirenETL") ? msg : tp.ToString() + " " + DateTime.Now.ToString() + " - " + msg) + "\n" , Encoding.UTF8);

                }
                catch
                {
                

                }

        }
        /// <summary>
        /// Only stored and returned in this class; it starts at 0 until SetTimeout is called.
        /// </summary>
        private static double _globaltimeout = 0;
        public static void SetTimeout(double t)
        {
            _globaltimeout = t;
        }

        public static double GetTimeout()
        {
            return _globaltimeout ;
        }
         
        
    }
