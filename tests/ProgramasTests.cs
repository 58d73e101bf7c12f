/*
 * Checks the Compiler and Worker programs end to end. A script file is compiled to a DLL, and the
 * Compiler prints JSON naming the DLL and deletes the source file. The Worker then runs the
 * script's Processar with the given parameter. The tests also check that an exception in the
 * script's top-level code keeps Processar from running. They check that a compile error is
 * reported with line and column and leaves no DLL.
 */
namespace Telviren.Extrator.Tests;

public class ProgramasTests
{
    [Fact]
    public void CompilerGeraDllEWorkerRodaProcessar()
    {
        var pasta = Programas.NovaPasta();
        var codigo = Path.Combine(pasta, "s.csx");
        File.WriteAllText(codigo, "void Processar(string parametro) { Console.WriteLine(\"rodou \" + parametro + \" \" + new[]{1,2}.Sum()); }");
        var dll = Path.Combine(pasta, "s.dll");

        // The Compiler's output is parsed as JSON, and its DLL property must equal the requested
        // output path.
        var (_, saida) = Programas.Rodar("Telviren.Extrator.Compiler", null, 120, codigo, dll);
        Assert.Equal(dll, Newtonsoft.Json.Linq.JObject.Parse(saida)["DLL"].ToString());
        Assert.False(File.Exists(codigo));

        // The Worker takes positional arguments: an identifier, the ETL id, the parameter passed
        // to Processar, the DLL path and a serial.
        var (cod, saidaWorker) = Programas.Rodar("Telviren.Extrator.Worker", null, 120, "guid", "1", "full", dll, "serial");
        Assert.Equal(0, cod);
        Assert.Contains("rodou full 3", saidaWorker);

        // The top-level statements run before Processar. The exception they throw must appear in
        // the Worker output, and Processar's text must not.
        File.WriteAllText(codigo, "await System.Threading.Tasks.Task.Delay(500);\nthrow new Exception(\"falha na inicialização\");\nvoid Processar(string parametro) { Console.WriteLine(\"processou\"); }");
        Programas.Rodar("Telviren.Extrator.Compiler", null, 120, codigo, dll);
        (_, saidaWorker) = Programas.Rodar("Telviren.Extrator.Worker", null, 120, "guid", "1", "full", dll, "serial");
        Assert.Contains("falha na inicialização", saidaWorker);
        Assert.DoesNotContain("processou", saidaWorker);
    }

    [Fact]
    public void CompilerDevolveErroComLinha()
    {
        var pasta = Programas.NovaPasta();
        var codigo = Path.Combine(pasta, "e.csx");
        File.WriteAllText(codigo, "void Processar(string parametro)\n{\n    int x = \"a\";\n}");
        var dll = Path.Combine(pasta, "e.dll");

        var (_, saida) = Programas.Rodar("Telviren.Extrator.Compiler", null, 120, codigo, dll);
        // The position (3:13) is line three, where "a" starts after a four-space indent and "int x
        // = ".
        Assert.Contains("(3:13)", Newtonsoft.Json.Linq.JObject.Parse(saida)["Error"].ToString());
        Assert.False(File.Exists(dll));
    }
}
