/*
 * Runs the extraction service's core loop. It resolves an access key, loads extractor definitions
 * from the webservice, groups their schedules by type and keeps a queue of jobs to run. Two
 * one-second timers split the work: one checks every schedule and enqueues jobs that are due, and
 * the other takes the head of the queue and runs it, one job at a time. A background heartbeat
 * thread reports the queue every 30 seconds, and every 10 minutes it clears old logs and reloads
 * when the webservice reports a new hash. Init must run before the timers start, because the
 * schedule dictionary and the queue are created there.
 */
using Telviren.Extrator.Core.Internals;
using Telviren.Extrator.Core.Lib;
using Telviren.Extrator.Core.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Thread = System.Threading.Thread;

namespace Telviren.Extrator.Core
{
    public class Coracao
    {
        /// <summary>
        /// Keyed by schedule type (the Tipo of each ExtratorModelProgramacao) and rebuilt from
        /// Extratores by ProcessaProgramacoes on each Init.
        /// </summary>
        public Dictionary<string, List<ExtratorModelProgramacao>> Programacoes; // todo etl vai ter isso criado quando carregar o extrator
        /// <summary>
        /// Keeps TimerCallback runs from overlapping. RecarregarServico also holds it true during
        /// an in-process reload, so scheduling pauses and Init doesn't create a second pair of
        /// timers.
        /// </summary>
        private bool EstouExecutandoTimer = false;
        /// <summary>
        /// Once set, Init uses this key instead of the environment or key.dat, and KillAllWorkers
        /// matches worker command lines against it.
        /// </summary>
        private string _serial;
        /// <summary>
        /// Once true, AdicionarJobFilaExecucao refuses every new job; nothing in this class sets it
        /// back to false.
        /// </summary>
        public bool FilaCancelada = false;
        /// <summary>
        /// Never changed in place: adds and removals build a new Queue under lock(this), so code on
        /// another thread enumerating the old instance doesn't see it change.
        /// </summary>
        public Queue<ModelFila> Fila { get; private set; }
        private char pS => Path.DirectorySeparatorChar;

        public List<ExtratorModel> Extratores { get; private set; }
        public System.Threading.Timer TimerCentral { get; private set; }
        public System.Threading.Timer TimerProcessos { get; private set; }
        public bool FilaRodando { get; private set; }
        public DateTime LastTick { get; set; }
        /// <summary>
        /// Holds the job that RodarFila is running, or null; AdicionarJobFilaExecucao checks it so
        /// a running job isn't queued again.
        /// </summary>
        public ModelFila RodandoAtual { get; private set; }

        public void CancelarFila() => FilaCancelada = true;

        /// <summary>
        /// Deletes files in the Log folder beside the entry assembly whose last access is more than
        /// five days old. Any error, such as a missing folder, is swallowed.
        /// </summary>
        public void ClearLogs()
        {
            try
            {
                var route = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                var arquivosdir = Directory.GetFiles($"{route}{pS}Log");

                foreach (var o in arquivosdir)
                {
                    var fi = new FileInfo(o);
                    if (fi.LastAccessTime < DateTime.Now.AddDays(-5))
                        fi.Delete();
                }
            }
            catch { }
        }

        public Coracao()
        {
            // LastTick starts at construction time; once Init starts the heartbeat thread, that
            // thread refreshes it every 30 seconds.
            LastTick = DateTime.Now;
            ClearLogs();
            ClearTempFolder();
        }
        private void ClearTempFolder()
        {
            try
            {
                Log.Info("Limpando pasta temporária");
                // Only the service's own folder inside the system temp directory is emptied. It
                // becomes the temp directory of this process and of the Compiler and Worker it
                // starts, so their temporary files go there too.
                var di = Path.Combine(Path.GetTempPath(), "Telviren");
                Directory.CreateDirectory(di);
                Environment.SetEnvironmentVariable(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "TMP" : "TMPDIR", di);
                clearFolder(di);
            }
            catch { }
        }
        /// <summary>
        /// Recursively deletes everything inside FolderName but keeps FolderName itself; each
        /// subdirectory is emptied before its own Delete.
        /// </summary>
        private void clearFolder(string FolderName)
        {
            DirectoryInfo dir = new DirectoryInfo(FolderName);
            foreach (FileInfo fi in dir.GetFiles())
            {
                // Files go first so that each directory is empty before Delete is called on it. A
                // file in use is skipped and the sweep goes on.
                try { fi.Delete(); } catch { }
            }
            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                clearFolder(di.FullName);
                try { di.Delete(); } catch { }
            }
        }

        /// <summary>
        /// Inicializa o executor, busca os extratores do webservice, inicializa timers, 
        /// crie as files de execução
        /// </summary>
        /// <returns>chave de acesso</returns>
        public string Init(string hash = null)
        {
            // The key comes from SetSerial or a previous Init if one is stored, otherwise from the
            // CHAVE_ACESSO environment variable, and otherwise from the first trimmed line of
            // key.dat beside the entry assembly.
            try
            {
                // Registers the code-page encodings so that non-Unicode encodings can be requested
                // later through Encoding.GetEncoding.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                string key = "";
                if (string.IsNullOrEmpty(_serial))
                {
                    //ler o arquivo de chave
                    var route = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                    //ler o arquivo de chave
                    string fileName = $"{route}{pS}key.dat";

                    key = Environment.GetEnvironmentVariable("CHAVE_ACESSO");
                    bool hasFiles = File.Exists(fileName);


                    if (string.IsNullOrEmpty(key) && !File.Exists(fileName))
                        throw new Exception("Chave de acesso não encontrada!");

                    if (string.IsNullOrEmpty(key) && hasFiles)
                        key = File.ReadAllLines(fileName)[0].Trim();
                }
                else
                    key = _serial;

                // A key that reads as the literal text "false" is rejected just like an empty one.
                if (string.IsNullOrEmpty(key) || key == "false")
                    throw new Exception("Chave de acesso não encontrada!");


                // Stored so that later reloads and KillAllWorkers reuse it.
                _serial = key;
                Log.Sucesso("-- TelvirenETL --");
                Log.Sucesso("-- Conectando com Extratores --");

                var succ = false;
                // Retries forever, 30 seconds apart, so Init doesn't return until the extractors
                // load; each failure is only logged.
                while (!succ)
                {
                    try
                    {
                        Extratores = Webservice.CarregaExtratores(key, hash);
                        succ = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Erro(ex.Message);
                        System.Threading.Thread.Sleep(30000);
                    }
                }

                Log.Sucesso("-- Conectado --");
                Log.Erro("-- TelvirenETL - sem erros --");

                // Must come before the timers, because it creates Programacoes and an empty Fila,
                // which the timer callbacks read. On a reload this also drops every queued job.
                ProcessaProgramacoes();

                // During an in-process reload the flag is already true, so the existing timers are
                // kept instead of duplicated.
                if (!this.EstouExecutandoTimer)
                    this.IniciaTimer();

                // The heartbeat thread and the remote handlers are set up only when
                // DontCreateHeartBeat is false. CreateHeartbeat returns early if its thread
                // already exists, so a reload starts no second thread.
                if (!DontCreateHeartBeat)
                {
                    this.CreateHeartbeat();

                    // The handlers are registered again on every Init, after LimparMetodos.
                    Webservice.LimparMetodos();
                    // Remote "forcar" queues one run of extractor "id" with the given "parametro"
                    // at the front of the queue.
                    Webservice.RegistrarMetodo("forcar", (obj) =>
                    {
                        var guid = obj["id"];
                        var par = obj["parametro"];

                        this.AdicionarJobFilaExecucao(guid.ToString(), par.ToString(), false, true);
                    });
                    Webservice.RegistrarMetodo("query", (obj) =>
                    {
                        // The query runs on its own thread, so the handler returns at once.
                        var th = new Thread(() =>
                        {
                            Log.Info("Iniciando query de usuário");
                            var query = new QueryBackend((JObject)obj["query"]);
                            query.DoQuery();
                            Log.Info("Finalizado query de usuário");
                        });

                        th.Start();

                    });
                    Webservice.RegistrarMetodo("restart", (obj) =>
                    {
                        Log.Info("Reiniciando ETL");
                        this.RecarregarServico("");
                    });
                }

                return key;
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown as a new Exception that carries only the
                // message.
                Log.Erro(ex.Message);
                throw new Exception(ex.Message);
            }
        }






        /// <summary>
        /// Adicionaa um JOB na fila de execução
        /// </summary>
        /// <param name="idExtr">id do extrator</param>
        /// <param name="par">parâmetro</param>
        public bool AdicionarJobFilaExecucao(string idExtr, string par, bool rodaFila, bool prioritario = false)
        {
            ExtratorModelProgramacao prog = null;
            // The extractor is found by comparing its ID as text with idExtr; an unknown id is
            // logged and the method returns false.
            var extr = Extratores.FirstOrDefault(z => z.ID.ToString() == idExtr);
            if (extr == null)
            {
                Log.Erro("Extrator " + idExtr + " não encontrado!");
            }
            else
            {
                // A schedule with an equal Parametro is reused, so the duplicate check against the
                // queue matches it. Otherwise a one-off schedule is built; it isn't added to
                // Programacoes, so it runs only when queued this way.
                prog = extr.Programacoes.FirstOrDefault(z => z.Parametro == par);

                //nao achou uma programacao com parametro igual, então faz uma nova.
                if (prog == null)
                {
                    prog = this.CriarProgramacao(extr, par);
                }
            }

            if (prog != null)
            {
                AdicionarJobFilaExecucao(prog, false, prioritario);
            }

            // True means a schedule was found or built, not that it was enqueued, because the
            // overload below may still drop it as cancelled or already pending.
            return prog != null;
        }

        private Thread _threadHeartBeat;

        /// <summary>
        /// Every 30 seconds the thread updates LastTick and sends the queue as a heartbeat. On
        /// every 20th pass (20 × 30 s = 10 minutes) it first clears old logs and asks for a new
        /// extractor hash, and reloads the service instead of sending the heartbeat when a hash
        /// comes back.
        /// </summary>
        private void CreateHeartbeat()
        {
            if (_threadHeartBeat != null) return;

            _threadHeartBeat = new Thread(new System.Threading.ParameterizedThreadStart((x) =>
            {
                int n = 0;
                while (true)
                {
                    n++;
                    this.LastTick = DateTime.Now;

                    //a cada 10 minutos, verificar novos extratores
                    if (n % 20 == 0)
                    {
                        n = 0;
                        //limpa logs com mais de 5 dias
                        ClearLogs();

                        var hashatual = Webservice.HabemosNovoExtrator();
                        if (hashatual != null)
                            this.RecarregarServico(hashatual);
                        else
                            Webservice.HeartBeat(this.Fila);
                    }
                    else
                        Webservice.HeartBeat(this.Fila);

                    Thread.Sleep(1000 * 30);
                }
            }));

            _threadHeartBeat.Start();
        }

        private void DoUpdate()
        {
        }

        private void IniciaTimer()
        {
            // Both timers fire at once and then every second. Each callback has its own guard
            // flag, so a long job in RodarFila doesn't stop due jobs from being enqueued.
            TimerCentral = new System.Threading.Timer(TimerCallback, null, 0, 1000);
            TimerProcessos = new System.Threading.Timer(TimerProCallback, null, 0, 1000);
        }

        private void TimerProCallback(object state)
        {
            RodarFila();
        }

        private void TimerCallback(Object? state)
        {
            //verifica se preicsa cirar nova tarefa de execução

            if (EstouExecutandoTimer) return;

            this.EstouExecutandoTimer = true;
            try
            {
                ProcessaFila();
                this.EstouExecutandoTimer = false;
            }
            catch (Exception ex)
            {
                Log.Erro(ex.Message);
                this.EstouExecutandoTimer = false;
            }
        }

        private void ProcessaFila()
        {
            //para cada programacao de cada tipo, verifica se tem que enviar pra fila de execução
            foreach (var programacao in this.Programacoes)
            {
                string chave = programacao.Key; //chave == 'm' (minuto), 'h' (hora) ou 'd' (dia))
                foreach (var job in programacao.Value)
                {
                    VerificaViabilidadeJob(chave, job);
                }
            }
        }

        private void VerificaViabilidadeJob(string tp, ExtratorModelProgramacao job)
        {
            // A Valor of 0 disables the schedule.
            if (job.Valor == 0) return;

            // se ainda não executou, registra agora como última execução
            if (!job.UltimaExecucao.HasValue)
            {
                // The first check only records the current time and queues nothing, which gives
                // Scheduler.ShouldRun a reference point.
                job.UltimaExecucao = DateTime.Now;
                return;
            }
            
            if (Scheduler.ShouldRun(tp, job.IniciarEm, job.Valor, job.UltimaExecucao, out var novatick))
            {
                // The time returned by ShouldRun becomes the reference for the next check.
                job.UltimaExecucao = novatick; 
                AdicionarJobFilaExecucao(job, true, job.Prioritario);
            }
        }

        private void VerificaViabilidadeJobOld(string tp, ExtratorModelProgramacao job)
        {
            if (job.Valor == 0) return;

            long tempoGasto = DateTime.Now.Ticks;
            if (job.IniciarEm != null)
                tempoGasto -= job.IniciarEm.Value.Ticks;

            long novoTick = (long)Math.Floor((double)tempoGasto / 10000000);
            switch (tp)
            {
                case "s":
                    novoTick = (long)Math.Floor((double)novoTick / (double)job.Valor);
                    break;
                case "m":
                    novoTick = (long)Math.Floor((double)novoTick / (double)(60 * job.Valor));
                    break;
                case "h":
                    novoTick = (long)Math.Floor((double)novoTick / (double)(3600 * job.Valor));
                    break;
                case "d":
                    novoTick = (long)Math.Floor((double)novoTick / (double)(24 * 3600 * job.Valor));
                    break;
            }

            if (job.UltimoTick == 0)
            {
                job.UltimoTick = novoTick;
            }
            else
            {
                if (job.UltimoTick != novoTick)
                {
                    job.UltimoTick = novoTick;
                    AdicionarJobFilaExecucao(job, true, job.Prioritario);
                }
            }
        }

        /// <summary>
        /// Adiciona o job na fila
        /// </summary>
        /// <param name="job">job</param>
        public void AdicionarJobFilaExecucao(ExtratorModelProgramacao job, bool rodaFila, bool prioritario)
        {
            // A cancelled queue accepts nothing, including forced and priority jobs.
            if (this.FilaCancelada) return;

            // The running job is matched by reference and queued ones by extractor ID and
            // parameter; either match means the job is already pending, so it isn't added twice.
            bool tem = false;

            //verifica se ele não está sendo executado
            if (this.RodandoAtual != null && this.RodandoAtual.prog == job)
            {
                tem = true;
            }
            else
            {
                foreach (var jb in this.Fila)
                {
                    if (jb.prog.Pai.ID == job.Pai.ID && jb.prog.Parametro == job.Parametro)
                    {
                        //já existe na lista de execução
                        tem = true;
                        break;
                    }
                }
            }

            if (!tem)
            {
                var fi = new ModelFila
                {
                    prog = job,
                    Data = DateTime.Now
                };
                // Priority jobs, such as runs forced through "forcar", go to the front of the
                // queue; all others go to the back.
                if (prioritario)
                {
                    lock (this) this.Fila = new Queue<ModelFila>(this.Fila.Prepend(fi));
                }
                else
                    // Também substituída: o heartbeat e o timer percorrem a fila em outras threads.
                    lock (this) this.Fila = new Queue<ModelFila>(this.Fila.Append(fi));

                // Each accepted job makes the whole queue be reported to the webservice.
                this.EnviarFila();
            }
        }


        private void RodarFila()
        {
            // FilaRodando lets only one timer callback run a job at a time; other ticks return
            // until it is cleared.
            if (this.FilaRodando) return;
            if (this.Fila.Count == 0) return;

            try
            {
                this.FilaRodando = true;

                ModelFila model;
                // Peek plus a queue rebuilt without its head acts as a dequeue, done under the
                // same lock as the adds.
                lock (this) { model = this.Fila.Peek(); this.Fila = new Queue<ModelFila>(this.Fila.Skip(1)); }
                // Set before the run, so a job that comes due while it runs counts as already
                // pending.
                this.RodandoAtual = model;

                // Runs synchronously on the timer thread, so the queue waits until RunJob returns
                // or throws.
                Ksiezyc.RunJob(model.prog);

                // Cleared after the run so the job can be queued again, and the shorter queue is
                // reported.
                this.RodandoAtual = null;
                this.EnviarFila();

                Log.Info("Job Finalizado");
                this.FilaRodando = false;
            }
            catch (Exception ex)
            {
                // The failed job is no longer running, so AdicionarJobFilaExecucao can queue it again.
                this.RodandoAtual = null;
                this.FilaRodando = false;
                Log.Erro("Fila: " + ex.Message);
            }
        }

        private void EnviarFila()
        {
            Webservice.HeartBeat(this.Fila);
        }


        /// <summary>
        /// Gets the process command line.
        /// </summary>
        /// <param name="process">The process.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">process</exception>
        public async Task<string> GetCommandLineAsync(Process process, TimeSpan timeout)
        {
            if (process == null)
            {
                throw new ArgumentNullException("process");
            }

            // Reads the command line from /proc/<pid>/cmdline, where the arguments are separated
            // by NUL characters that are turned into spaces. Where that file is absent, on timeout
            // or on a read error, the result is empty.
            string filePath = $"/proc/{process.Id}/cmdline";
            if (!File.Exists(filePath))
            {
                return string.Empty;
            }

            try
            {
                using (var reader = new StreamReader(filePath))
                {
                    var readTask = reader.ReadToEndAsync();
                    // The timeout only ends the wait; it doesn't cancel ReadToEndAsync.
                    if (await Task.WhenAny(readTask, Task.Delay(timeout)) == readTask)
                    {
                        return (await readTask).Replace("\0", " ").Trim();
                    }

                    return string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private void KillAllWorkers(string serial)
        {
            // Ends every other dotnet process whose command line contains the given serial key.
            int i = 0;
            Log.Info("Listando processos...");
            var myProcess = Process.GetCurrentProcess();
            int myProcessId = myProcess.Id;

            var processos = Process.GetProcessesByName("dotnet")
                .Where(x =>
                {
                    if (x.Id == myProcessId) return false;// despreza o processo atual, por segurança

                    // .Result blocks for up to 5 seconds per process.
                    var txtcmd = GetCommandLineAsync(x, TimeSpan.FromSeconds(5)).Result;
                    // A process whose command line can't be read can't be told to be a worker of
                    // this key, so it is left alone.
                    if (string.IsNullOrEmpty(txtcmd)) return false;

                    try
                    {
                        return txtcmd.Contains(serial);
                    }
                    catch (Exception ex)
                    {
                        Log.Info("Erro: " + ex.Message);
                        return true;
                    }
                }).ToArray();


            foreach (var proc in processos)
            {
                Log.Info($"Processo {i}/{processos.Length} {proc.Id} {proc.ProcessName}");
                // On Linux the process is signalled with the kill command run through bash;
                // elsewhere Kill(true) ends it together with its child processes.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    RunCommandLinux("kill " + proc.Id);
                else
                    proc.Kill(true);

                i++;
            }
        }

        private void RunCommandLinux(string command)
        {
            // Runs the command with bash -c inside double quotes, waits for it to exit, then logs
            // its standard output and error.
            var process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "bash",
                    Arguments = $"-c \"{command}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            };
            Log.Info($"Iniciando bash ");

            process.Start();
            process.WaitForExit();
            Log.Info($"Finalizando bash");

            string result = process.StandardOutput.ReadToEnd();
            string err = process.StandardError.ReadToEnd();

            Log.Info("output : " + result);
            Log.Info("error : " + err);

        }

        private void RecarregarServico(string novoHash)
        {
            // On Linux the service closes its connection pools, ends the workers and exits with
            // code 0 instead of reloading in place.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                PoolConexoes.FecharTudo();
                this.KillAllWorkers(_serial);

                Log.Info($"Finalizando ETL...");
                System.Environment.Exit(0);
                return;
            }




            // Once the stop path below has run, later reload requests are ignored.
            if (_deiStop) return;
            ProcessStartInfo Info = new ProcessStartInfo();
            // When a stop method is set, a hidden cmd.exe is started that stops the Windows
            // service, force-kills the service and worker executables and starts the service
            // again; then _stop is called.
            if (_stop != null)
            {
                Info.Arguments = "/C ping 127.0.0.1 -n 4 & sc stop TelvirenETL & taskkill /F /IM Telviren.Extrator.Service.exe & taskkill /F /IM Telviren.Extrator.Worker.exe & sc start TelvirenETL";
                Info.WindowStyle = ProcessWindowStyle.Hidden;
                Info.CreateNoWindow = true;
                Info.FileName = "cmd.exe";
                Process.Start(Info);
                _deiStop = true;

                _stop();
                return;
            }
            Log.Info($"Recarregando extratores {"novos"}...");
            // Without a stop method the reload happens in-process: the flag pauses scheduling and
            // keeps Init from creating new timers, the queue is emptied and Init runs again with
            // the stored key.
            EstouExecutandoTimer = true;

            this.Fila = new Queue<ModelFila>();
            this.Init(novoHash);


            EstouExecutandoTimer = false;
        }

        /// <summary>
        /// Set to true before Init to run without the heartbeat thread and the remote handlers.
        /// </summary>
        public bool DontCreateHeartBeat = false;
        private bool _deiStop;
        /// <summary>
        /// Set by SetStopMethod; when present, RecarregarServico restarts the Windows service
        /// instead of reloading in place.
        /// </summary>
        private Action _stop;

        private void ProcessaProgramacoes()
        {
            // Replaces the queue with an empty one, then groups every schedule of every extractor
            // by Tipo. For example, two "m" schedules and one "h" schedule give two keys holding
            // two entries and one entry.
            Fila = new Queue<ModelFila>();

            //monta um dictionary por tipo de programacao.
            Programacoes = new Dictionary<string, List<ExtratorModelProgramacao>>();
            foreach (var extrator in Extratores)
            {
                foreach (var prog in extrator.Programacoes)
                {
                    if (!Programacoes.ContainsKey(prog.Tipo))
                        Programacoes.Add(prog.Tipo, new List<ExtratorModelProgramacao>());

                    Programacoes[prog.Tipo].Add(prog);
                }
            }
        }





        /// <summary>
        /// Cria uma nova programacao
        /// </summary>
        /// <param name="pai">extrator</param>
        /// <param name="parametro">parametro</param>
        /// <returns></returns>
        public ExtratorModelProgramacao CriarProgramacao(ExtratorModel pai, string parametro)
        {
            // A built schedule has type "m", Valor 1 and no UltimaExecucao.
            var pg = new ExtratorModelProgramacao
            {
                Pai = pai,
                Parametro = parametro,
                Tipo = "m",
                Valor = 1
            };
            return pg;
        }

        public void SetStopMethod(Action stop) => this._stop = stop;

        public void SetSerial(string v) => this._serial = v;

        /// <summary>
        /// A queue entry pairs the schedule to run with the local time it was enqueued.
        /// </summary>
        public class ModelFila
        {
            public ExtratorModelProgramacao prog;
            public DateTime Data;

            public int getUnix()
            {
                // Counts the seconds from the Unix epoch to Data, truncated to int; for example,
                // Data one day after the epoch gives 86400. Data is local time, so the count is
                // based on UTC only when the clock runs in UTC.
                return (int)Data.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
            }
        }


    }
}
