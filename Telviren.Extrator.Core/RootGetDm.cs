/*
 * Holds data only, with no logic: RootGetdm pairs an error flag, system and message with a list of
 * DmField entries.
 */
namespace Telviren.Extrator.Core;

public class DmField
{
    public string? ALIAS { get; set; }
    public string? TIPO { get; set; }
    public Int32? SIZE { get; set; }
}

public class RootGetdm
{
    public Boolean Erro { get; set; }
    public string? Sistema { get; set; }
    public List<DmField>? Lista { get; set; }
    public string? Mensagem { get; set; }
}
