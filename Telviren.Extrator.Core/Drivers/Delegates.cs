/*
 * Signatures for mapping a row to one or many rows, reading from a data reader or an Excel cell,
 * deriving text from a row and deciding deletes, plus column kinds.
 */
using System.Data.Common;
using OfficeOpenXml;

namespace Telviren.Extrator.Core.Drivers
{
    public delegate object[] dlg_map(object[] linha);
    public delegate IEnumerable<object[]> dlg_map_unfold(object[] linha);
    public delegate T dlg_map_t<T>(DbDataReader dr);
    public delegate object dlg_map_excel(ExcelCedula cedula, ExcelRangeBase celula);
    public delegate string dlg_extra_data(object[] linha);
    public delegate bool dlg_delete(string data);

    public enum TipoColuna { Ignorar, Numero, Data, Tratamento }
}
