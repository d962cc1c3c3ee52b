/*
 * Helpers shared by the test classes. They find files in the data folder next to the test binaries
 * and open them as GDocument. They also build a one-row DataTable for Feed, save documents into
 * rewound memory streams, and turn extracted data into text with \n line breaks so that expected
 * strings do not depend on the platform.
 */
using System.Data;
using System.IO;
using System.Text;
using Telvovio.Documents;

/// <summary>
/// Otevírání testovacích dat a čtení uložených dokumentů
/// </summary>
static class Data
{
    public static string PathOf(string file) => Path.Combine(System.AppContext.BaseDirectory, "data", file);

    public static MemoryStream Stream(string file) => new MemoryStream(File.ReadAllBytes(PathOf(file)));

    /// <summary>Otevře soubor z data/ pod jménem name tak, jak to dělá volající knihovny.</summary>
    public static GDocument Open(string file, string name, bool futureDocx = false) => GDocument.Create(name, Stream(file), futureDocx);

    /// <summary>
    /// Arguments alternate column name and value, so Row("Main", "A", "1") gives table Main with
    /// one row whose column A holds 1. Each column is added just before its value is set.
    /// </summary>
    public static DataRow Row(string table, params string[] pairs)
    {
        var t = new DataTable(table);
        DataRow row = t.NewRow();
        for (int i = 0; i < pairs.Length; i += 2)
        {
            t.Columns.Add(pairs[i]);
            row[pairs[i]] = pairs[i + 1];
        }
        t.Rows.Add(row);
        return row;
    }

    public static string Text(DataSet data) => ((GDocumentDataSet)data).GetDataText().Replace(System.Environment.NewLine, "\n");

    public static MemoryStream Save(GDocument document, string name)
    {
        var s = new MemoryStream();
        document.SaveTo(name, s);
        s.Position = 0;
        return s;
    }

    public static string Ascii(MemoryStream s) => Encoding.ASCII.GetString(s.ToArray());
}
