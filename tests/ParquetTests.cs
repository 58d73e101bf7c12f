/*
 * Round-trips data through ParquetDriver files, each in a fresh temporary folder. One test writes
 * rows using a schema parsed from text, and others write and read plain classes or add an extra
 * typed field. The last one fails when there is neither a schema nor datamart fields. The
 * assertions show the conversions applied on write: ints and numeric strings become double, text
 * is trimmed, date strings are parsed, empty numbers become null and null text becomes empty.
 */
using Parquet.Schema;
using Telviren.Extrator.Core.Drivers;

namespace Telviren.Extrator.Tests;

public class ParquetTests
{
    public class Item
    {
        public string Nome { get; set; }
        public double? Valor { get; set; }
    }

    /// <summary>
    /// Each call creates a new temporary folder, so tests never share a file.
    /// </summary>
    private static string Caminho() => Path.Combine(Programas.NovaPasta(), "dados.parquet");

    [Fact]
    public void EscreveELeComNulosEmVariosRowGroups()
    {
        var p = new ParquetDriver(Caminho());
        // The schema text mixes spaces and tabs between name and type. Names come out uppercased,
        // and the three-word line adds no column, since GetSchema yields only three aliases.
        p.SetSchema("codigo   number\n data\tDATE\nnome varchar2\nlinha com tres palavras\n");
        // A stride of 2 splits the five rows across several row groups, which LowLevelRead later
        // visits.
        p.SetStride(2);
        var linhas = new List<object[]>
        {
            new object[] { 1, new DateTime(2024, 1, 1), " Ana " },
            new object[] { null, "2024-02-03", null },
            new object[] { "3.5", null, "Bia" },
            new object[] { 4.0, new DateTime(2024, 4, 4, 10, 0, 0), "Caio" },
            new object[] { "", null, "Duda" },
        };
        p.Write(linhas);
        Assert.Equal(5, p.TotalRows);
        Assert.Equal(new[] { "CODIGO", "DATA", "NOME" }, p.GetSchema().Select(c => c.ALIAS));

        var lidas = p.Read().ToList();
        // The int 1 reads back as 1.0 and " Ana " is trimmed. In the later rows, the date string
        // is parsed to DateTime, null text becomes "", and the empty number string becomes null.
        Assert.Equal(new object[] { 1.0, new DateTime(2024, 1, 1), "Ana" }, lidas[0]);
        Assert.Equal(new object[] { null, new DateTime(2024, 2, 3), "" }, lidas[1]);
        Assert.Equal(new object[] { 3.5, null, "Bia" }, lidas[2]);
        Assert.Equal(new object[] { null, null, "Duda" }, lidas[4]);

        int gruposLidos = 0;
        p.LowLevelRead((grupo, schema) => { gruposLidos = (int)grupo.RowCount; Assert.Equal(3, schema.GetDataFields().Length); });
        Assert.Equal(2, gruposLidos);
    }

    [Fact]
    public void EscreveELeClasses()
    {
        var p = new ParquetDriver(Caminho());
        // The second WriteFromClass to the same path replaces the fifty earlier rows: ReadToClass
        // returns only the two new items.
        p.WriteFromClass(Enumerable.Range(0, 50).Select(i => new Item { Nome = "antigo" + i, Valor = i }));
        // The returned schema takes its field names from the class properties. The missing Valor
        // reads back as null and prints as empty.
        var schema = p.WriteFromClass(new[] { new Item { Nome = "a", Valor = 1.5 }, new Item { Nome = "b" } });
        Assert.Equal(new[] { "Nome", "Valor" }, schema.GetDataFields().Select(f => f.Name));
        var lidos = p.ReadToClass<Item>();
        Assert.Equal(new[] { "a:1.5", "b:" }, lidos.Select(i => i.Nome + ":" + i.Valor));
    }

    [Fact]
    public void CampoExtraInteiroEscritoELido()
    {
        var p = new ParquetDriver(Caminho());
        p.SetSchema("nome varchar2");
        // The extra nullable int field follows the schema columns, so each row's second value goes
        // to QTD, and null survives the round trip.
        p.AddExtraField(new DataField<int>("QTD", true));
        p.Write(new List<object[]> { new object[] { "a", 3 }, new object[] { "b", null } });
        Assert.Equal(new[] { "a|3", "b|" }, p.Read().Select(l => string.Join("|", l)));
    }

    [Fact]
    public void SemSchemaNemDatamartFalha()
    {
        // These statics are shared across tests. Clearing the datamart fields and setting etl_id
        // to zero leaves the driver with no schema source, and the error comes back wrapped in an
        // AggregateException.
        Telviren.Extrator.Core.Webservice_old.ClearDatamartFields();
        Telviren.Extrator.Core.Webservice_old.etl_id = 0;
        var ex = Assert.Throws<AggregateException>(() => new ParquetDriver(Caminho()).Write(new List<object[]>()));
        Assert.Contains("ID do ETL não definido", ex.InnerException.Message);
    }
}
