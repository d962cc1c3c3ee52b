/*
 * Tests the package path of GDocument. It checks which type Create picks, how content controls and
 * legacy form fields are named on Extract, and that Feed followed by SaveTo or
 * SaveToDefaultWordFormat writes a package that reads back with the new values. Part reads one
 * entry of a saved package as text. The last test edits document.xml in place to get a legacy
 * field without a default.
 */
using System;
using System.IO;
using System.IO.Compression;
using Telvovio.Documents;
using Telvovio.Documents.Doc;

public class DocxTests
{
    /// <summary>
    /// Extract text of the unchanged form.docx, expected both for the original and for a package
    /// saved without Feed.
    /// </summary>
    const string Extracted = "Obec: Zadejte obec\nPsc: 00000\nText1: Jan\nCisloX: R1\nUlice: Dlouhá\n";

    static string Part(MemoryStream docx, string name)
    {
        // Copies the bytes so the archive works on its own stream and the caller's stream keeps
        // its position; the named entry must exist.
        using (var zip = new ZipArchive(new MemoryStream(docx.ToArray())))
        using (var reader = new StreamReader(zip.GetEntry(name).Open()))
            return reader.ReadToEnd();
    }

    [Fact]
    public void CreateTakesPackagesAsDocxOnlyForFutureDocx()
    {
        Assert.IsType<GDocxDocument>(Data.Open("form.docx", "form.docx", true));
        Assert.IsType<GDocxDocument>(Data.Open("form.docx", "form.dotm", true));
        // The same bytes without futureDocx give GDocDocument, so the flag and not the content
        // decides whether the docx type is used.
        Assert.IsType<GDocDocument>(Data.Open("form.docx", "form.docx", false));
    }

    [Fact]
    public void ExtractContentControlsByAliasElseTagAndLegacyFields()
    {
        Assert.Equal(Extracted, Data.Text(Data.Open("form.docx", "form.docx", true).Extract()));
    }

    [Fact]
    public void FeedAndSaveToWritesPackageWithNewValues()
    {
        var document = Data.Open("form.docx", "form.docx", true);
        document.Feed(Data.Row("Main", "Obec", "Praha", "Psc", "12345", "Text1", "Petr", "CisloX", "Nove", "Ulice", ""));
        MemoryStream saved = Data.Save(document, "out.docx");

        // An empty value fed to Ulice reads back as four no-break spaces, not as an empty string.
        Assert.Equal("Obec: Praha\nPsc: 12345\nText1: Petr\nCisloX: Nove\nUlice: \u00A0\u00A0\u00A0\u00A0\n",
            Data.Text(new GDocxDocument("out.docx", saved).Extract()));
        string xml = Part(saved, "word/document.xml");
        Assert.DoesNotContain("PlaceholderText", xml);
        // Quotes are turned into apostrophes so the check does not depend on the quote character
        // written. CisloX keeps its D1 default while Text1 gets Petr as its default.
        Assert.Contains("<w:default w:val='Petr' />", xml.Replace('"', '\''));
        Assert.Contains("<w:default w:val='D1' />", xml.Replace('"', '\''));
        Assert.Contains("Target=\"styles.xml\"", Part(saved, "word/_rels/document.xml.rels"));
        Assert.Contains("Placeholder Text", Part(saved, "word/styles.xml"));
    }

    [Fact]
    public void SaveToDefaultWordFormatWritesPackageAndReplaceHeaderIsNotSupported()
    {
        var document = (GDocxDocument)Data.Open("form.docx", "form.dotx", true);
        var s = new MemoryStream();
        document.SaveToDefaultWordFormat("out.docx", s);
        Assert.Equal(Extracted, Data.Text(new GDocxDocument("out.docx", s).Extract()));
        Assert.Throws<NotSupportedException>(() => document.ReplaceHeader("x", "Arial", 10, Zarovnani.Left));

        // typ hlavní části podle cílového názvu i u velkých písmen
        Assert.Contains("wordprocessingml.template.main+xml", Part(Data.Save(document, "OUT.DOTX"), "[Content_Types].xml"));
        s = new MemoryStream();
        ((GDocxDocument)Data.Open("form.docx", "FORM.DOTM", true)).SaveToDefaultWordFormat("out.docm", s);
        // An upper-case .DOTM source saved as .docm gets the macro-enabled main content type.
        Assert.Contains("document.macroEnabled.main+xml", Part(s, "[Content_Types].xml"));
    }

    [Fact]
    public void FeedLegacyFieldWhoseTextInputHoldsNoDefault()
    {
        var docx = new MemoryStream();
        Data.Stream("form.docx").CopyTo(docx);
        // leaveOpen true keeps docx usable after disposing the archive writes the changed entry.
        using (var zip = new ZipArchive(docx, ZipArchiveMode.Update, true))
        {
            ZipArchiveEntry entry = zip.GetEntry("word/document.xml");
            // Swaps the D1 default element of CisloX for a maxLength element, so its text input
            // holds no default for Feed to overwrite.
            string xml;
            using (var reader = new StreamReader(entry.Open()))
                xml = reader.ReadToEnd().Replace("<w:default w:val=\"D1\"/>", "<w:maxLength w:val=\"10\"/>");
            entry.Delete();
            using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
                writer.Write(xml);
        }
        docx.Position = 0;
        var document = GDocument.Create("form.docx", docx, true);
        document.Feed(Data.Row("Main", "CisloX", "Nove"));
        // Feed has to add a new default element holding the fed value.
        Assert.Contains("<w:default w:val='Nove' />", Part(Data.Save(document, "out.docx"), "word/document.xml").Replace('"', '\''));
    }
}
