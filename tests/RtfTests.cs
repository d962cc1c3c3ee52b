/*
 * Tests GRTFDocument. It checks opening from a stream or a path, naming fields on Extract from
 * status text, \ffname or MACROBUTTON, and writing fed values back with escapes. It also checks
 * matching by table-qualified names and reading optional groups, the font table and parsed field
 * properties. Two tests build short RTF strings inline so that field instructions are split by
 * \insrsid groups.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Telvovio.Documents;
using Telvovio.Documents.Rtf;
using Telvovio.General;

public class RtfTests
{
    [Fact]
    public void CreateTakesRtfStreamAndPathOpensFile()
    {
        Assert.IsType<GRTFDocument>(Data.Open("form.rtf", "form.rtf"));
        // form.rtf holds four fields; FieldsWithOptional counts five with an optional group.
        Assert.Equal(4, new GRTFDocument(Data.PathOf("form.rtf")).Fields.Length);
    }

    [Fact]
    public void ExtractNamesFieldsByStatusTextFfnameAndMacrobutton()
    {
        // Main.Adresa is a table-qualified name and keeps its prefix in the extracted text.
        Assert.Equal("Jmeno: Jan\nObec: Brno\nMain.Adresa: Dlouhá 1\nPoznamka: puvodni\n",
            Data.Text(Data.Open("form.rtf", "form.rtf").Extract()));
    }

    [Fact]
    public void FeedDataSetAndSaveToWritesRtfThatOpensWithNewValues()
    {
        var document = Data.Open("form.rtf", "form.rtf");
        var data = new DataSet();
        data.Tables.Add(Data.Row("Main", "Obec", "Žďár", "Adresa", "a\nb", "Poznamka", "nova").Table);
        document.Feed(data);
        MemoryStream saved = Data.Save(document, "out.rtf");

        string rtf = Data.Ascii(saved);
        // Žďár is not ASCII, so it is saved as \' hex escapes, and the newline in a\nb is saved as
        // \par.
        Assert.Contains(@"\'8e\'ef\'e1r", rtf);
        Assert.Contains(@"a\par b", rtf);
        var again = new GRTFDocument("out.rtf", saved);
        Assert.Equal("Jmeno: Jan\nObec: Žďár\nMain.Adresa: a\nb\nPoznamka: nova\n", Data.Text(again.Extract()));
        // For the MACROBUTTON field, the instruction ends with the new value after the closing
        // parenthesis of the name.
        Assert.EndsWith(") nova", again.Fields[3].InstanceType);
    }

    [Fact]
    public void FeedFieldsWhoseInstructionsHoldOnlyInsrsid()
    {
        // \insrsid groups wrap FORMTEXT and MACROBUTTON. The form field is named by its status
        // text Zadatel.Prijmeni, which row table Zadatel with column Prijmeni matches.
        const string rtf = @"{\rtf1\ansi\ansicpg1250\deff0{\fonttbl{\f0 Arial;}}\pard "
            + @"Prijmeni: {\field\flddirty{\*\fldinst {\insrsid2  FORMTEXT }{\insrsid2 {\*\formfield{\fftype0\fftypetxt0{\*\ffname Prijmeni}{\*\ffstattext MSWField: Zadatel.Prijmeni}}}}}{\fldrslt {\noproof\insrsid2 Svoboda}}}\par "
            + @"Podpis: {\field{\*\fldinst {\insrsid2 MACROBUTTON MSWField(Podpis) }}{\fldrslt {\insrsid2 [podpis]}}}\par }";
        var document = new GRTFDocument("zadost.rtf", new MemoryStream(Encoding.ASCII.GetBytes(rtf)));
        document.Feed(Data.Row("Zadatel", "Prijmeni", "Nováková", "Podpis", "Novák"));
        const string expected = "Zadatel.Prijmeni: Nováková\nPodpis: Novák\n";
        Assert.Equal(expected, Data.Text(document.Extract()));
        // The same text after save and reopen shows the values were written into the RTF, not only
        // kept in memory.
        Assert.Equal(expected, Data.Text(new GRTFDocument("out.rtf", Data.Save(document, "out.rtf")).Extract()));
    }

    [Fact]
    public void FeedMacrobuttonNameSplitByInsrsidAndCharactersOutsideCodePage()
    {
        const string rtf = @"{\rtf1\ansi\ansicpg1250\deff0{\fonttbl{\f0 Arial;}}\pard "
            + @"Podpis: {\field{\*\fldinst {\insrsid2 MACROBUTTON MSWField(Pod\insrsid3 pis) [podpis]}}{\fldrslt {\insrsid2 [podpis]}}}\par }";
        var document = new GRTFDocument("zadost.rtf", new MemoryStream(Encoding.ASCII.GetBytes(rtf)));
        document.Feed(Data.Row("Main", "Podpis", "Nová α"));
        string saved = Data.Ascii(Data.Save(document, "out.rtf"));
        Assert.Contains(@"MACROBUTTON MSWField(Podpis) Nov\'e1 \u945?}", saved);
        Assert.Contains(@"{\fldrslt{Nov\'e1 \u945?}", saved);
    }

    [Fact]
    public void FeedRules()
    {
        var document = new GRTFDocument(Data.PathOf("form.rtf"));
        // název tabulky rozhoduje u "Tabulka.Sloupec", MSWName má přednost před \ffname
        document.Feed(Data.Row("Jiny", "Adresa", "x", "Text1", "podle ffname", "Obec", ""));
        // Jiny.Adresa does not match Main.Adresa, so that field keeps Dlouhá 1. Text1 reaches the
        // field shown as Jmeno through its \ffname, and the empty Obec value becomes blanks.
        Assert.Equal("Jmeno: podle ffname\nObec:      \nMain.Adresa: Dlouhá 1\nPoznamka: puvodni\n", Data.Text(document.Extract()));
        document.Feed(Data.Row("Jiny", "Jmeno", "podle MSWName", "Text1", "ne"));
        // With both Jmeno and Text1 in the row, the status-text name wins and the \ffname match is
        // not used.
        Assert.Equal("podle MSWName", document.Fields[0].ValueText);
    }

    [Fact]
    public void StructureFieldsOptionalGroupsFontTableAndFieldProperties()
    {
        var document = new GRTFDocument(Data.PathOf("form.rtf"));
        GRTFControl[] withOptional = document.FieldsWithOptional;
        Assert.Equal(5, withOptional.Length);
        // The first entry of FieldsWithOptional is an optional group, not a field.
        Assert.True(((GRTFGroup)withOptional[0]).IsOptional);
        Assert.Equal(3, document.FontTable.Fonts.Count());
        Assert.Contains("Arial", document.FontTable[1].Text);
        Assert.True(document.FontTable.UseThemes);

        GRTFField form = document.Fields[0], macro = document.Fields[3];
        Assert.Equal((GRTFField.GFieldType.formfield, GRTFField.GMBType.field, "Text1"), (form.FieldType, form.MSWMBType, form.FieldName));
        // The GUID in MSWGuid is the part of MSWNote between its first two # characters.
        Assert.Equal((GRTFField.GFieldType.macrobutton, "Poznamka", "#0f8fad5b-d9cb-469f-a165-70867728950e#pozn", "0f8fad5b-d9cb-469f-a165-70867728950e"),
            (macro.FieldType, macro.MSWName, macro.MSWNote, macro.MSWGuid));
        Assert.Equal((GRTFField.GFieldType.formfield, "Jmeno"), (new GRTFField("MSWField: Jmeno").FieldType, new GRTFField("MSWField: Jmeno").MSWName));
        // Without the MSWField: prefix no MSWName is parsed.
        Assert.Null(new GRTFField("Jmeno").MSWName);
    }

    [Fact]
    public void ErrorsNotRtfAndReplaceHeader()
    {
        // Text without an \rtf header is refused in the constructor.
        Assert.Throws<GDocumentException>(() => new GRTFDocument("a.rtf", new MemoryStream(Encoding.ASCII.GetBytes("{\\pard x}"))));
        Assert.Throws<GNotImplementedException>(() => new GRTFDocument(Data.PathOf("form.rtf")).ReplaceHeader("x", "Arial", 10, Zarovnani.Left));
    }
}
