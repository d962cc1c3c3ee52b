/*
 * Tests GDocDocument, which Create returns for form.docx opened under a .doc name, by saving it to
 * RTF and searching that text. The tests cover naming on Extract, Feed rules for form fields and
 * header replacement. They also cover underline markers, INCLUDETEXT paths, protection actions
 * parsed from a | and # separated text, the default save format and errors for a binary document.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Telvovio.Documents;
using Telvovio.Documents.Doc;
using Telvovio.Documents.Rtf;

/// <summary>
/// Dokumenty Wordu (GDocDocument) přes zástupce Wordu ze stubs/
/// </summary>
public class WordTests
{
    /// <summary>
    /// A .doc name with futureDocx false makes Create return GDocDocument for these package bytes.
    /// </summary>
    static GDocDocument Open() => (GDocDocument)Data.Open("form.docx", "form.doc");

    static string Rtf(GDocDocument document) => Data.Ascii(Data.Save(document, "out.rtf"));

    [Fact]
    public void ExtractNamesFieldsByStatusTextElseName()
    {
        // Only the three legacy fields are listed, while the docx reading also lists the Obec and
        // Psc content controls.
        Assert.Equal("Jmeno: Jan\nCisloX: R1\nUlice: Dlouhá\n", Data.Text(Open().Extract()));
    }

    [Fact]
    public void FeedAndSaveToWritesRtfThatGrtfDocumentReads()
    {
        var document = Open();
        document.Feed(Data.Row("Main", "Jmeno", "Petr", "CisloX", "Nove", "Ulice", "Krátká"));
        MemoryStream saved = Data.Save(document, "out.rtf");
        Assert.Equal("Jmeno: Petr\nCisloX: Nove\nUlice: Krátká\n", Data.Text(new GRTFDocument("out.rtf", saved).Extract()));
    }

    [Fact]
    public void SetFieldRules()
    {
        var document = Open();
        // jméno ze stavového textu má přednost a mění jen výsledek; pole s X si nechá vyplněný default
        document.Feed(Data.Row("Main", "Jmeno", "Petr", "Text1", "ne", "CisloX", "", "Ulice", "Krátká"));
        string rtf = Rtf(document);
        Assert.Contains(@"{\*\ffname Text1}{\*\ffstattext MSWField: Jmeno}}}}}{\fldrslt {\f0\noproof Petr}}", rtf);
        // The empty value fed to CisloX clears its result, but the D1 default stays.
        Assert.Contains(@"{\*\ffname CisloX}{\*\ffdeftext D1}}}}}{\fldrslt {\f0\noproof }}", rtf);
        // Ulice takes the fed value as its default text, with non-ASCII letters as \' escapes.
        Assert.Contains(@"{\*\ffname Ulice}{\*\ffdeftext Kr\'e1tk\'e1}", rtf);
        // s prázdným výsledkem dostane default i pole s X
        document.Feed(Data.Row("Main", "CisloX", "Nove"));
        Assert.Contains(@"{\*\ffname CisloX}{\*\ffdeftext Nove}", Rtf(document));
    }

    [Fact]
    public void ReplaceHeaderSetsEverySectionsPrimaryHeader()
    {
        var document = Open();
        document.ReplaceHeader("Hlavička", "Arial", 14, Zarovnani.Center);
        string rtf = Rtf(document);
        // Center becomes \qc and size 14 becomes \fs28, because RTF font sizes count half-points;
        // Arial joins the font table as f1.
        string header = @"{\header\pard\plain\qc\f1\fs28 Hlavi\'e8ka\par}";
        Assert.Contains(@"{\fonttbl{\f0 Times New Roman;}{\f1 Arial;}}", rtf);
        // Split gives one more piece than there are matches, so this counts two headers, one per
        // section.
        Assert.Equal(2, rtf.Split(header).Length - 1);
    }

    [Fact]
    public void PodtrzeniUnderlinesMarkedTextAndRemovesMarkers()
    {
        var document = Open();
        document.Podtrzeni();
        Assert.Contains(@"Text {\uldash dulezite} a {\uld tecky} konec", Rtf(document));
    }

    [Fact]
    public void ReplaceIncludeTextChangesFileNames()
    {
        var document = Open();
        ((IGDocumentIncludeText)document).ReplaceIncludeText(@"C:\sablony\hlavicka", @"D:\sablony\paticka");
        // Each backslash of the new path appears four times: doubled in the field argument and
        // doubled again by RTF escaping.
        Assert.Contains(@"{\*\fldinst {\f0 INCLUDETEXT ""D:\\\\sablony\\\\paticka.docx"" }}", Rtf(document));
    }

    [Fact]
    public void ActionFromTextProtectsSectionsAndDocument()
    {
        var document = Open();
        // protect#2#1 gives \protlevel2 with enforcement. protectedforforms#1#0 marks the first
        // section unlocked, while the section after \sect stays locked.
        document.ActionFromText("protectedforforms#1#0|protect#2#1#heslo");
        string rtf = Rtf(document);
        Assert.Contains(@"\enforceprot1\protlevel2", rtf);
        Assert.Contains(@"\sectd\sectunlocked1", rtf);
        Assert.Contains(@"\sect\sectd" + "\n", rtf);

        document = Open();
        // An unknown action does not stop later ones; with #2 it is the section after \sect that
        // gets unlocked.
        document.ActionFromText("protectedforforms#2#0|neznama#1|protect#3#0");
        rtf = Rtf(document);
        Assert.Contains(@"\protlevel3", rtf);
        Assert.Contains(@"\sect\sectd\sectunlocked1", rtf);
    }

    [Fact]
    public void SaveToDefaultWordFormatWritesDocument()
    {
        var s = new MemoryStream();
        Open().SaveToDefaultWordFormat("out.doc", s);
        Assert.StartsWith(@"{\rtf1", Data.Ascii(s));
    }

    [Fact]
    public void DocxSaveToDefaultWordFormatConvertsThroughWord()
    {
        var document = (GDocxDocument)Data.Open("form.docx", "form.docx", true);
        document.Feed(Data.Row("Main", "Ulice", "Krátká"));
        var s = new MemoryStream();
        // Converting a package keeps the fed Ulice value, and the result reads back with
        // GRTFDocument.
        document.SaveToDefaultWordFormat("out.rtf", s);
        s.Position = 0;
        Assert.Equal("Jmeno: Jan\nCisloX: R1\nUlice: Krátká\n", Data.Text(new GRTFDocument("out.rtf", s).Extract()));
    }

    [Fact]
    public void BinaryDocGivesDocumentException()
    {
        var s = new MemoryStream(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
        // GDocument.Create volá konstruktor přes Activator, ten výjimku obalí
        var e = Assert.Throws<TargetInvocationException>(() => GDocument.Create("a.doc", s));
        // The COM error stays the innermost exception, under GDocumentException.
        Assert.IsType<COMException>(Assert.IsType<GDocumentException>(e.InnerException).InnerException);
    }
}
