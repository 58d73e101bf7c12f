using System.Diagnostics;

namespace Telviren.Extrator.Tests;

/// <summary>
/// Caminhos do repositório e início dos programas construídos em out/.
/// </summary>
public static class Programas
{
    public static readonly string Raiz = AcharRaiz();
    public static readonly string Out = Path.Combine(Raiz, "out");

    private static string AcharRaiz()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Directory.Build.props"))) d = d.Parent;
        return d.FullName;
    }

    public static string NovaPasta()
    {
        var p = Path.Combine(Path.GetTempPath(), "telviren-teste-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(p);
        return p;
    }

    /// <summary>
    /// Roda `dotnet out/&lt;programa&gt;.dll args` até o fim (ou o tempo) e devolve código e saída.
    /// </summary>
    public static (int codigo, string saida) Rodar(string programa, IDictionary<string, string> env, int segundos, params string[] args)
    {
        using var p = Iniciar(programa, env, args);
        var saida = p.StandardOutput.ReadToEndAsync();
        var erro = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(segundos * 1000)) { p.Kill(true); p.WaitForExit(); }
        return (p.HasExited ? p.ExitCode : -1, saida.Result + erro.Result);
    }

    /// <summary>
    /// Compila o script pelo Compiler e o roda no Worker (relatórios no hub); devolve código e saída.
    /// </summary>
    public static (int codigo, string saida) RodarScript(Hub hub, string source, string parametro = "full", int etl = 7)
    {
        var pasta = NovaPasta();
        var codigo = Path.Combine(pasta, "s.csx");
        File.WriteAllText(codigo, source);
        var dll = Path.Combine(pasta, "s.dll");
        var (_, compilacao) = Rodar("Telviren.Extrator.Compiler", null, 120, codigo, dll);
        Assert.True(File.Exists(dll), compilacao);
        return Rodar("Telviren.Extrator.Worker", hub.Ambiente(pasta), 300, Guid.NewGuid().ToString("N"), etl.ToString(), parametro, dll, "serial-teste");
    }

    public static Process Iniciar(string programa, IDictionary<string, string> env, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(Out, programa + ".dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var kv in env ?? new Dictionary<string, string>()) psi.Environment[kv.Key] = kv.Value;
        return Process.Start(psi);
    }
}
