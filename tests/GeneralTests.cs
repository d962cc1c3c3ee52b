/*
 * Covers behaviour shared by the document types and helpers. It checks Create returning null for
 * unknown content, SaveTo honouring its seek-back flag and rejecting unseekable streams, and use
 * after Dispose. It also checks the data set keeping the first value per name and byte-size
 * formatting.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Telvovio.Documents;
using Telvovio.Documents.Doc;
using Telvovio.General;

public class GeneralTests
{
    [Fact]
    public void CreateReturnsNullWhenNoTypeTakesTheStream()
    {
        Assert.Null(GDocument.Create("a.txt", new MemoryStream(Encoding.ASCII.GetBytes("prosty text"))));
    }

    /// <summary>Proud, který neumí posun</summary>
    class ForwardOnlyStream : MemoryStream
    {
        /// <summary>
        /// Still stores bytes but reports no seeking, which drives SaveTo into its error for
        /// unseekable streams.
        /// </summary>
        public override bool CanSeek => false;
    }

    [Fact]
    public void SaveToSeekBackAndDispose()
    {
        GDocument document = Data.Open("form.rtf", "form.rtf");
        var s = new MemoryStream();
        s.Write(new byte[10]);
        s.Position = 3;
        document.SaveTo("out.rtf", s, true);
        // With the flag true, the position returns to 3, where writing began, and the RTF written
        // from there grows the stream past its first 10 bytes.
        Assert.Equal(3, s.Position);
        Assert.True(s.Length > 10);
        Assert.Equal(21000014, Assert.Throws<GArgumentException>(() => document.SaveTo("out.rtf", new ForwardOnlyStream(), false)).Number);

        var word = (GDocDocument)Data.Open("form.docx", "form.doc");
        ((IDisposable)word).Dispose();
        Assert.Throws<GArgumentNullException>(() => word.Extract());
    }

    [Fact]
    public void DataSetKeepsFirstValueAndListsLines()
    {
        var data = new GDocumentDataSet();
        data.AddValue("Jmeno", "Jan");
        // A second value under an existing name is ignored, so Jmeno stays Jan.
        data.AddValue("Jmeno", "Petr");
        data.AddValue("Main.", "Obec", "Brno");
        Assert.Equal("Jmeno: Jan\nMain.Obec: Brno\n", Data.Text(data));
    }

    [Fact]
    public void FormatBytes()
    {
        // Fixes the decimal separator as a dot for the expected strings.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("0 B", GHelpers.FormatBytes(0));
        Assert.Equal("500 B", GHelpers.FormatBytes(500));
        // 1536 / 1024 = 1.5, shown as 1.50. The 15 MB and 150 GB cases show the same three
        // significant digits with one and then no decimals.
        Assert.Equal("1.50 KB", GHelpers.FormatBytes(1536));
        Assert.Equal("15.0 MB", GHelpers.FormatBytes(15L * 1024 * 1024));
        Assert.Equal("150 GB", GHelpers.FormatBytes(150L * 1024 * 1024 * 1024));
    }
}
