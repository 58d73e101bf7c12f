/*
 * Runs a console host for the extractor. It prints log messages in colour, starts a Coracao, and
 * can queue one job given on the command line. A second thread polls a security endpoint every
 * minute and exits the process when the endpoint answers "RESTART". The main thread checks
 * Webservice.LastTick every five seconds. If no tick has come for more than 180 seconds, it kills
 * the matching worker processes and exits with code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Telviren.Extrator.Core;
using Telviren.Extrator.Core.Lib;

namespace Telviren.Extrator.Container;

internal class Program
{
    static void Main(string[] args)
    {
        ConsoleColor defaultBackgroundColor = System.Console.BackgroundColor;
        string prefix;
        Log.ShowWindow = true;

        string serial = "";
        prefix = "";
        // Only a first argument of exactly 64 characters counts as the serial. Otherwise the
        // serial stays empty and log lines get no prefix.
        if (args.Length >= 1 && args[0].Length == 64)
        {
            serial = args[0];
            prefix = serial + " - ";
        }

        // Errors print on dark red and info on dark green, and the previous background colour is
        // restored after each line. Warnings and any other type fall through to a plain write.
        Log.setLogCallback((tp, x) =>
        {
            if (tp == Log.EnumLog.Erro)
            {
                System.Console.BackgroundColor = ConsoleColor.DarkRed;
                System.Console.WriteLine(prefix + x);
                System.Console.BackgroundColor = defaultBackgroundColor;
                return;
            }
            else if (tp == Log.EnumLog.Warning)
            {
            }
            else if (tp == Log.EnumLog.Info)
            {
                System.Console.BackgroundColor = ConsoleColor.DarkGreen;
                System.Console.WriteLine(prefix + x);
                System.Console.BackgroundColor = defaultBackgroundColor;
                return;
            }
            System.Console.WriteLine(prefix + x);
        });

        var coracao = new Coracao();
        if (!string.IsNullOrEmpty(serial))
        {
            coracao.SetSerial(serial);
        }
        // The returned key is used both as the token for the security poll and as the text that
        // selects which worker processes to kill.
        string chave = coracao.Init(null);
        // A job is queued only when there are exactly three arguments. This happens even if
        // args[0] is not a valid serial.
        if (args.Length == 3)
            coracao.AdicionarJobFilaExecucao(args[1], args[2], true, true);
        Log.Info("Container iniciado!", true);
        TratarOffline(chave);
        while (true)
        {
            // Because the check runs every 5 seconds, the exit can come up to about 185 seconds
            // after the last tick. For example, a tick 183 seconds ago causes an exit.
            if ((DateTime.Now.Subtract(Webservice.LastTick).TotalSeconds > 180))
            {
                Log.Info("Servidor sem conexão a 3 minutos, reiniciando container", true);
                KillAllWorkers(chave);
                Environment.Exit(0);
            }
            Thread.Sleep(5000);
        }
    }

    // SECURITY_URL aponta a verificação de segurança para outro endereço (termina em "/").
    private static string SecurityUrl => string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SECURITY_URL")) ? "https://security-check.example/" : Environment.GetEnvironmentVariable("SECURITY_URL");

    private static string GetCommandLine(Process process)
    {
        string cmdline = null;
        // This reads the Linux /proc file, where arguments are separated by NUL characters. Where
        // the file is missing, the read throws, and KillAllWorkers catches that.
        using (StreamReader reader = new StreamReader($"/proc/{process.Id}/cmdline"))
        {
            cmdline = reader.ReadToEnd();
        }

        return cmdline.Replace("\0", " ").Trim();
    }

    private static void KillAllWorkers(string serial)
    {
        foreach (Process process in Process.GetProcessesByName("dotnet"))
        {
            try
            {
                string commandLine = GetCommandLine(process);
                // Only dotnet processes whose command line contains both the worker name and the
                // access key are killed; one that can't be read is skipped.
                if (commandLine.Contains("Telviren.Extrator.Worker") && commandLine.Contains(serial))
                {
                    process.Kill();
                }
            }
            catch { }
        }
    }
    private static void TratarOffline(string serial)
    {
        // The thread is not marked as background, so it keeps the process alive on its own. Each
        // round makes a new HttpClient and blocks on the result.
        new Thread(() =>
        {
            while (true)
            {
                try
                {

                    using (var httpClient = new HttpClient())
                    {
                        HttpResponseMessage response = httpClient.GetAsync(SecurityUrl + "security?token=" + serial).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            if (response.Content.ReadAsStringAsync().Result == "RESTART")
                            {
                                Environment.Exit(0);
                                break;
                            }
                        }
                        else
                        {
                            // A non-success status ends up in the catch below and is logged. The
                            // loop then waits 60 seconds and tries again.
                            throw new Exception($"Request error code {response.StatusCode} Method DownloadString");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Erro("Erro na comunicação de segurança: " + ex.Message, false);
                }
                Thread.Sleep(60000);

            }
        }).Start();
    }

}
