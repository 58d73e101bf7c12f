/*
 * Compiles C# script source into DLLs with Roslyn scripting and runs scheduled jobs in separate
 * processes. RunJob names each DLL after the job ID and a SHA-256 hash of its source, and deletes
 * that job's older DLLs. If the DLL is missing or empty, CompileDLL launches the compiler
 * executable and reads a JSON reply that may carry an "Error" key, the same shape Compile
 * produces. RodarDLL then runs the Worker process and waits for it. The static dllDir is shared by
 * every run and is set on the first RunJob call.
 */
using Telviren.Extrator.Core.Lib;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.Scripting.Hosting;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Telviren.Extrator.Core
{
    public class Ksiezyc
    {
        /// <summary>
        /// Null until the first RunJob call, which sets it to the entry assembly's folder plus
        /// "DLL" and a trailing separator; the separator matters because file names are appended by
        /// plain concatenation.
        /// </summary>
        public static string dllDir = null;

        private static char pS { get { return Path.DirectorySeparatorChar; } }

        /// <summary>
        /// References the executing assembly, the core library and the LINQ assembly, and registers
        /// the latter two with the loader. The imports let job source use those namespaces
        /// unqualified. The script is never run here; Compile only takes its compilation.
        /// </summary>
        private static Script<object> CreateScript(string code)
        {
            Assembly assemblyCore = Assembly.GetExecutingAssembly();
            Assembly assemblyObject = typeof(object).GetTypeInfo().Assembly;
            Assembly assemblyLinq = typeof(Enumerable).GetTypeInfo().Assembly;
            var arr = new Assembly[] { assemblyObject, assemblyLinq };
            var assemblyLoader = new InteractiveAssemblyLoader();
            foreach (var item in arr)
            {
                assemblyLoader.RegisterDependency(item);
            }

            var opt = ScriptOptions.Default.AddReferences(assemblyCore);
            opt = opt.AddReferences(arr);
            opt = opt.AddImports("Newtonsoft.Json");
            opt = opt.AddImports("Telviren.Extrator.Core.Drivers");
            opt = opt.AddImports("Telviren.Extrator.Core.Lib");
            opt = opt.AddImports("System");
            opt = opt.AddImports("System.Linq");
            opt = opt.AddImports("System.Collections.Generic");

            return CSharpScript.Create(code, opt, null, assemblyLoader);
        }

        /// <summary>
        /// Reports its outcome as a JSON string instead of throwing: {"DLL": path} on success, or
        /// {"Error": text} for any exception caught below.
        /// </summary>
        public static string Compile(string codePath, string dllPath)
        {
            try
            {
                if (!File.Exists(codePath)) { throw new Exception("Arquivo não encontrado: " + codePath); }
                string code = File.ReadAllText(codePath);

                // The source file is deleted right after reading, so it is gone whether or not
                // compilation succeeds.
                File.Delete(codePath);

                var compilation = CreateScript(code).GetCompilation();
                EmitResult r = compilation.Emit(dllPath);

                if (!r.Success)
                {
                    try
                    {
                        // A failed emit may leave a partial file; a failure to delete it is
                        // ignored because the exception thrown next carries the real diagnostics.
                        File.Delete(dllPath);
                    }
                    catch
                    {
                    }
                    throw new Exception(string.Join("\n", r.Diagnostics.Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error)
                        .Select(z =>
                        {
                            var ls = z.Location.GetMappedLineSpan();
                            return string.Format("[{0}] ({1}:{2}) - {3}", z.Severity, ls.Span.Start.Line + 1, ls.Span.Start.Character + 1, z.GetMessage());
                        })));
                }
                JObject msg = new JObject
                {
                    { "DLL", dllPath }
                };

                return msg.ToString();
            }
            catch (Exception ex)
            {
                string msg = null;
                // The exact type is compared, so subclasses of AggregateException take the plain
                // Message branch.
                if (ex.GetType() == typeof(AggregateException))
                {
                    AggregateException ae = (AggregateException)ex;
                    List<string> lMsg = new List<string>();
                    for (int i = 0; i < ae.InnerExceptions.Count; i++)
                    {
                        lMsg.Add(ae.InnerExceptions[i].Message);
                    }
                    msg = string.Join("\n", lMsg);
                }
                else
                {
                    msg = ex.Message;
                }
                JObject retorno = new JObject()
                {
                    { "Error", msg },
                };

                // A DLL already written before the exception is also removed, so a later run won't
                // take it as a finished build.
                if (File.Exists(dllPath))
                { File.Delete(dllPath); }

                return retorno.ToString();
            }
        }

        public static void RunJob(Models.ExtratorModelProgramacao programacao)
        {
            string nomeDll = null;
            // Identifies this run; the same value goes to the Worker and to SalvarErro on failure.
            string guidExtracao = Guid.NewGuid().ToString("N");

            try
            {
                if (dllDir == null)
                {
                    dllDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + pS + "DLL" + pS;
                    if (!Directory.Exists(dllDir))
                    {
                        Directory.CreateDirectory(dllDir);
                    }
                }

                // Because the name includes the source hash, changed source gives a new file name
                // and forces a recompile, while unchanged source reuses the existing DLL.
                nomeDll = GerarNomeDLL(programacao.Pai.ID, programacao.Pai.Source);

                string caminhoDLL = dllDir + nomeDll;

                DirectoryInfo dInfo = new DirectoryInfo(dllDir);
                // Files starting with "ID_" but with another name are earlier builds of this job.
                // The underscore keeps job 1's prefix "1_" from matching "12_...". IDs are digits,
                // so upper-casing affects only the hash part.
                var lArquivos = dInfo.GetFiles().Where(z => z.Name.ToUpper().StartsWith(programacao.Pai.ID + "_") && z.Name.ToUpper() != nomeDll.ToUpper());

                //Apagar versões antigas
                foreach (var item in lArquivos)
                {
                    item.Delete();
                }

                programacao.Pai.DLL = caminhoDLL;
                // A zero-length file counts as missing and is rebuilt.
                if (!File.Exists(caminhoDLL) || new FileInfo(caminhoDLL).Length == 0)
                {
                    Log.Info("Compilando " + programacao.Pai.Descricao, true, false);
                    // CompileDLL returns an empty string on success and the error text otherwise.
                    string rec = CompileDLL(programacao.Pai.Source, caminhoDLL);
                    if (!string.IsNullOrEmpty(rec))
                    {
                        throw new Exception(rec);
                    }
                }

                Log.Info("Executando " + programacao.Pai.Descricao + " (" + programacao.Parametro + ")", true, false);
                // Blocks until the Worker exits or times out; any text it writes to stderr becomes
                // an exception here.
                RodarDLL(guidExtracao, programacao.Pai.DLL, programacao.Pai.ID, programacao.Parametro, Webservice.GetSerial());

                // Pooled connections are closed and a full collection forced only after a
                // successful run.
                Internals.PoolConexoes.FecharTudo();
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            }
            catch (Exception ex)
            {
                // Failures don't propagate to the caller; they are logged and reported with this
                // run's guid.
                Log.Erro("ETL " + programacao.Pai.Descricao + " - " + programacao.Parametro + ": " + ex.Message, true);
                Webservice.SalvarErro(guidExtracao, programacao.Pai.ID, programacao.Parametro, ex);
            }
        }

        /// <summary>
        /// For ID 7 this gives "7_" followed by 64 hex characters and ".dll".
        /// </summary>
        private static string GerarNomeDLL(int id, string codigo)
        {
            var hash = ComputeSha256Hash(codigo);
            return id.ToString() + "_" + hash + ".dll";
        }
        private static string ComputeSha256Hash(string rawData)
        {
            // Create a SHA256   
            using (System.Security.Cryptography.SHA256 sha256Hash = System.Security.Cryptography.SHA256.Create())
            {
                // ComputeHash - returns byte array  
                byte[] bytes = sha256Hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(rawData));

                // Convert byte array to a string   
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // "x2" gives two lowercase hex digits per byte, so the 32-byte digest becomes
                    // 64 characters.
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// The source goes to a temp file whose path, with the target DLL path, is passed to the
        /// compiler next to the entry assembly; on Linux it runs through the dotnet host with the
        /// compiler DLL as first argument.
        /// </summary>
        private static string CompileDLL(string code, string arquivo)
        {
            string caminhoCodigo = Path.GetTempFileName();
            File.WriteAllText(caminhoCodigo, code);

            using var p = new Process();

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                p.StartInfo.FileName = "dotnet";
                var lParams = new string[] { Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + pS + "Telviren.Extrator.Compiler.dll", caminhoCodigo, arquivo };
                foreach (var arg in lParams) { p.StartInfo.ArgumentList.Add(arg); }
            }
            else
            {
                p.StartInfo.FileName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + pS + "Telviren.Extrator.Compiler.exe";
                var lParams = new string[] { caminhoCodigo, arquivo };
                foreach (var arg in lParams) { p.StartInfo.ArgumentList.Add(arg); }
            }
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.Start();
            // Stdout is read to the end before waiting, so this returns only once the compiler
            // closes its output.
            string output = p.StandardOutput.ReadToEnd();

            string erro = "";
            try
            {
                // Output that parses without an "Error" key means success; output that fails to
                // parse, such as an empty string, is reported as a failure with the raw text.
                var j = JObject.Parse(output);
                if (j.ContainsKey("Error"))
                {
                    erro = j["Error"].ToString();
                }
            }
            catch
            {
                erro = "Falha ao pegar informações da compilação: " + output;
            }

            // Waits up to 120000 ms after output has closed; the outcome of the wait doesn't
            // change the returned text.
            p.WaitForExit(120000); //2 minutos

            return erro;
        }

        private static void RodarDLL(string guidExtracao, string dll, int id, string parametro, string serial)
        {
            // Every running process with the Worker's name is killed first, so this machine has
            // only the new Worker running afterwards.
            foreach (var item in Process.GetProcessesByName("Telviren.Extrator.Worker"))
            {
                item.Kill();
            }

            using var p = new Process();

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                p.StartInfo.FileName = "dotnet";
                // Arguments are passed in the order guid, job ID, parameter, DLL path, serial; the
                // Linux branch prepends the Worker DLL path because the dotnet host is the
                // executable.
                var lParams = new string[] { guidExtracao, id.ToString(), parametro, dll, serial };
                Console.WriteLine(string.Join(", ", lParams.Select(z => "\"" + z.Replace("\"", "\\\"") + "\"")));

                var lParams2 = new string[] { Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + pS + "Telviren.Extrator.Worker.dll", guidExtracao, id.ToString(), parametro, dll, serial };
                foreach (var arg in lParams2) { p.StartInfo.ArgumentList.Add(arg); }
            }
            else
            {
                p.StartInfo.FileName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + pS + "Telviren.Extrator.Worker.exe";

                var lParams = new string[] { guidExtracao, id.ToString(), parametro, dll, serial };
                foreach (var arg in lParams) { p.StartInfo.ArgumentList.Add(arg); }
            }

            p.StartInfo.WindowStyle = Log.ShowWindow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;
            p.StartInfo.RedirectStandardError = true;
            p.Start();
            // Defaults to 2 hours; TIMEOUT_HORAS overrides it only when it parses as a positive
            // integer, so "5" gives 5 × 3600000 = 18000000 ms.
            int tempoTimeoutProcessHoras = 2;//2 horas
            string tempo = Environment.GetEnvironmentVariable("TIMEOUT_HORAS");
            int tempoTeste = 0;
            if (!string.IsNullOrEmpty(tempo) && int.TryParse(tempo, out tempoTeste) && tempoTeste > 0)
            {
                tempoTimeoutProcessHoras = tempoTeste;
            }
            // The error stream is read while the Worker runs, so a full pipe never blocks it.
            var leituraErro = p.StandardError.ReadToEndAsync();
            // On timeout the whole process tree is killed and awaited before throwing, and the
            // message includes whatever stderr had captured.
            if (!p.WaitForExit(3600000 * tempoTimeoutProcessHoras))
            {
                p.Kill(true);
                p.WaitForExit();
                throw new Exception("Worker excedeu o tempo limite de " + tempoTimeoutProcessHoras + " hora(s) e foi encerrado. " + leituraErro.Result);
            }

            string erro = leituraErro.Result;
            // Success is decided only by stderr being empty.
            if (!string.IsNullOrEmpty(erro))
            {
                throw new Exception(erro);
            }
        }

        public static void RunFile(string arquivo)
        {

        }
    }
}
