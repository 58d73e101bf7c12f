/*
 * Runs one extraction job from five command-line arguments and reports its outcome through
 * Webservice_old. It colours log output on the console, records the start, loads the DLL at the
 * given path, creates the type named "Submission#0", waits for its "<Initialize>" task and then
 * calls Processar with the parameter string. On success it reports the row count, private memory,
 * delta size and elapsed milliseconds. On any exception it flattens the exceptions into a list,
 * prints their messages and reports an error. PoolConexoes is closed before the run and in both
 * outcome paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Telviren.Extrator.Core;
using Telviren.Extrator.Core.Internals;
using Telviren.Extrator.Core.Lib;


namespace Telviren.Extrator.Worker
{
    class Program
    {
        static void Main(string[] args)
        {
            // Captured before the callback is set, so the callback can put this colour back after
            // each coloured line.
            ConsoleColor defaultBackgroundColor = Console.BackgroundColor;

            Log.UsarWebservicePost(true);
            Log.setLogCallback((tp, x) => {


                // Erro prints on dark red and Sucesso on dark green, then the original background
                // is restored; any other type prints uncoloured.
                switch (tp)
                {
                    case Log.EnumLog.Erro:
                        Console.BackgroundColor = ConsoleColor.DarkRed;
                        Console.WriteLine(x);
                        Console.BackgroundColor = defaultBackgroundColor;
                        break;
                    case Log.EnumLog.Sucesso:
                        Console.BackgroundColor = ConsoleColor.DarkGreen;
                        Console.WriteLine(x);
                        Console.BackgroundColor = defaultBackgroundColor;
                        break;
                    default:
                        Console.WriteLine(x);
                        break;
                }

                

            });

            
            string pGuid;
            int pIdExtrator;
            string pParametro;
            string pCaminhoDll;
            string pCodigoSerial;

            // A missing argument or a non-numeric id (for example "abc" for args[1]) throws here,
            // and the worker returns without logging or reporting anything.
            try
            {
                //Para o caso de ter acentuação em caracteres nomes de campos, usar o código:
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                pGuid = args[0];
                pIdExtrator = Convert.ToInt32(args[1]);
                pParametro = args[2];
                pCaminhoDll = args[3];
                pCodigoSerial = args[4];
            }
            catch
            {
                return;
            }

            // The start time is shared by the success and error reports, which both send the
            // elapsed time in milliseconds.
            DateTime DataInicio = DateTime.Now;

            try
            {
                //Fechar as conexões, caso tenham sido criadas pelid externo
                PoolConexoes.FecharTudo();
                
                Webservice_old.SetSerial(pCodigoSerial);
                // Every ".dll" in the path is removed, so "C:\x\Job.dll" becomes "C:\x\Job".
                Webservice_old.SetDll(pCaminhoDll.Replace(".dll", ""));
                Webservice_old.SalvarInicio(pGuid, pIdExtrator, pParametro);

                object _objSistemaExtrator = null;
                MethodInfo _initMethod = null;
                MethodInfo _processarMethod = null;
                // Incremented before each reflection step and put in the error message, so 3 means
                // CreateInstance failed. If no type matches, FirstOrDefault gives null and that
                // step throws.
                int passo = 0;

                try
                {
                    Assembly assembly = System.Reflection.Assembly.LoadFrom(pCaminhoDll);

                    passo++;
                    Type _typeSistemaExtrator = assembly.GetTypes().Where(z => z.FullName == "Submission#0").FirstOrDefault();

                    passo++;
                    // The constructor receives a single argument, an object array of two null
                    // elements.
                    object[] parametros = new object[2];
                    parametros[0] = null;

                    passo++;
                    _objSistemaExtrator = Activator.CreateInstance(_typeSistemaExtrator, new object[] { parametros });

                    passo++;
                    _initMethod = _typeSistemaExtrator.GetMethod("<Initialize>");
                    _processarMethod = _typeSistemaExtrator.GetMethod("Processar");

                }
                catch (Exception ex)
                {
                    // The assembly is loaded again here only to list its type names in the
                    // message; if that fails too, the list is left empty and the message kept.
                    IEnumerable<string> types = new string[0];
                    try { types = Assembly.LoadFrom(pCaminhoDll).GetTypes().Select(z => z.FullName); } catch { }
                    throw new Exception("Exceção na obtenção do tipo: (Linha " + passo + ") " + ex.Message + " \n " + string.Join("\n", types));
                }

                // The initialisation is waited for before Processar runs, so a failure inside it
                // is rethrown here.
                Task<object> initTask = (Task<object>)_initMethod.Invoke(_objSistemaExtrator, new object[] { });
                // WaitAny does not throw when the task faults, so the fault is checked and
                // rethrown explicitly below.
                Task.WaitAny(initTask);

                if (initTask.IsFaulted || initTask.Exception != null)
                {
                    throw initTask.Exception;
                }

                // Processar runs synchronously. An exception from it arrives wrapped in a
                // TargetInvocationException, so the error path also records its inner exception.
                _processarMethod.Invoke(_objSistemaExtrator, new object[] { pParametro });

                // Connections are closed before the row total is read.
                PoolConexoes.FecharTudo();
                int contador = PoolConexoes.GetTotalRows();
                long memoria = Process.GetCurrentProcess().PrivateMemorySize64;
                long deltaSize = Delta.GetDeltaSize(pParametro);

                Webservice_old.SalvarSucesso(pGuid, pIdExtrator, pParametro, "true", (long)DateTime.Now.Subtract(DataInicio).TotalMilliseconds, contador, memoria, deltaSize);
            }
            catch (Exception ex)
            {
                Exception[] exceptions = null;

                PoolConexoes.FecharTudo();
                // This is an exact type match, so a subclass of AggregateException takes the else
                // branch. An aggregate is split into its inner exceptions.
                if (ex.GetType() == typeof(AggregateException))
                {
                    AggregateException ae = (AggregateException)ex;

                    exceptions = new Exception[ae.InnerExceptions.Count];
                    for (int x = 0; x < ae.InnerExceptions.Count; x++)
                    {
                        exceptions[x] = ae.InnerExceptions[x];
                    }
                }
                else
                {
                    List<Exception> ex_list = new List<Exception>() { ex };

                    // Only one level of inner exception is added, giving at most two entries for a
                    // non-aggregate exception.
                    if (ex.InnerException != null)
                        ex_list.Add(ex.InnerException);


                    exceptions = ex_list.ToArray();
                }



                if(exceptions == null)
                {
                    exceptions = new Exception[] { ex };
                }
                Console.WriteLine(string.Join("\n", exceptions.Select(z => z.Message)));
                Webservice_old.SalvarErro(pGuid, pIdExtrator, pParametro, exceptions, (long)DateTime.Now.Subtract(DataInicio).TotalMilliseconds);
            }

            System.Threading.Thread.Sleep(150);
            Environment.Exit(0);
        }
    }
}
