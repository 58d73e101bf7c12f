using Telviren.Extrator.Core;

namespace Telviren.Extrator.Compiler;

internal class Program
{
    // O Ksiezyc.CompileDLL lê da saída padrão o JSON ({"DLL":…} ou {"Error":…}) que Ksiezyc.Compile devolve.
    static void Main(string[] args)
    {
        Console.WriteLine(Ksiezyc.Compile(args[0], args[1]));
    }
}
