/*
 * Holds one column's rule: Tipo chooses the conversion, and CSV's setters fill only the matching
 * field among Formato, Cultura and Tratamento.
 */
using Telviren.Extrator.Core.Lib;
using System.Globalization;

namespace Telviren.Extrator.Core.Drivers
{
    public class CSVCampos
    {
        public TipoColuna Tipo { get; set; }
        public string Formato { get; internal set; }
        public CultureInfo Cultura { get; internal set; }
        public CSV.dlg_tratamento Tratamento { get; internal set; }
    }
}
