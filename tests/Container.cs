/*
 * Starts the built container program as a child process pointed at a given hub, with a fresh
 * temporary folder of its own plus any extra environment variables. Every stdout and stderr line
 * is appended under a lock to one shared list. Tests poll that list with Esperar for a fragment,
 * or wait for the process to exit with EsperarFim. Dispose kills the whole process tree if it is
 * still running.
 */
using System.Diagnostics;

namespace Telviren.Extrator.Tests;

/// <summary>
/// O Container construído em out/, iniciado contra o stub do hub com uma pasta temporária própria
/// (o Coracao esvazia a pasta temporária); guarda as linhas do console.
/// </summary>
public sealed class Container : IDisposable
{
    public readonly Process Processo;
    private readonly List<string> linhas = new();

    public Container(Hub hub, Dictionary<string, string> env, params string[] args)
    {
        var ambiente = hub.Ambiente(Programas.NovaPasta());
        // Extra variables are applied after the hub's defaults, so a test can override TMPDIR with
        // a folder it prepared itself.
        foreach (var kv in env) ambiente[kv.Key] = kv.Value;
        Processo = Programas.Iniciar("Telviren.Extrator.Container", ambiente, args);
        Processo.OutputDataReceived += (_, e) => { if (e.Data != null) lock (linhas) linhas.Add(e.Data); };
        Processo.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (linhas) linhas.Add(e.Data); };
        Processo.BeginOutputReadLine();
        Processo.BeginErrorReadLine();
    }

    public Container(Hub hub, string chave) : this(hub, new Dictionary<string, string> { ["CHAVE_ACESSO"] = chave }) { }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while the reader callbacks
    /// keep appending.
    /// </summary>
    public List<string> Linhas { get { lock (linhas) return linhas.ToList(); } }

    public string Esperar(string trecho, int segundos = 90)
    {
        var fim = DateTime.Now.AddSeconds(segundos);
        while (DateTime.Now < fim)
        {
            // Every 200 ms, scans all lines captured so far and returns the first one containing
            // the fragment. On timeout, the exception carries the whole console output.
            var l = Linhas.FirstOrDefault(x => x.Contains(trecho));
            if (l != null) return l;
            Thread.Sleep(200);
        }
        throw new Exception($"'{trecho}' não apareceu no console:\n" + string.Join("\n", Linhas));
    }

    public int EsperarFim(int segundos = 60)
    {
        Assert.True(Processo.WaitForExit(segundos * 1000), "O Container não terminou:\n" + string.Join("\n", Linhas));
        return Processo.ExitCode;
    }

    public void Dispose()
    {
        if (!Processo.HasExited) Processo.Kill(true);
        Processo.Dispose();
    }
}
