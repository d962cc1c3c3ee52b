// STAND-IN for Microsoft Word and its interop assembly Microsoft.Office.Interop.Word.
// Word is a host program that cannot run here and no registry serves its interop assembly.
// This plain stand-in holds only the members that Telvovio.Documents calls: it loads a .docx
// package (text, legacy text form fields, INCLUDETEXT fields, sections), finds and replaces text,
// underlines the selection and saves the document as RTF, whatever format is asked.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Word
{
    public enum WdNewDocumentType { wdNewBlankDocument = 0 }
    public enum WdParagraphAlignment { wdAlignParagraphLeft = 0, wdAlignParagraphCenter = 1, wdAlignParagraphRight = 2 }
    public enum WdHeaderFooterIndex { wdHeaderFooterPrimary = 1 }
    public enum WdReplace { wdReplaceNone = 0, wdReplaceOne = 1 }
    public enum WdFindWrap { wdFindContinue = 1 }
    public enum WdUnderline { wdUnderlineDotted = 4, wdUnderlineDash = 7 }
    public enum WdFieldType { wdFieldIncludeText = 68 }
    public enum WdSaveFormat { wdFormatRTF = 6 }

    public class ApplicationClass
    {
        public Documents Documents { get; } = new Documents();
        public Document ActiveDocument => Documents.Active;
        public Selection Selection => ActiveDocument.Selection;
        /// <summary>The stand-in writes RTF only.</summary>
        public string DefaultSaveFormat => "Rtf";

        /// <summary>
        /// Word quits the application and saves or discards open documents as SaveChanges says;
        /// this stub ignores all three arguments and only drops the active document.
        /// </summary>
        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            Documents.Active = null;
        }
    }

    public class Documents
    {
        internal Document Active;

        /// <summary>
        /// Word creates a new document based on Template and honours NewTemplate, DocumentType and
        /// Visible; this stub ignores those three and opens the template file itself as the new
        /// active document.
        /// </summary>
        public Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible)
        {
            return Open((string)Template);
        }

        /// <summary>
        /// Word opens many formats, but this stub reads only a .docx package, and a missing file
        /// raises the file system's exception rather than the COMException Word gives.
        /// </summary>
        public Document Open(string FileName)
        {
            return Active = new Document(FileName);
        }
    }

    /// <summary>
    /// Document: text as characters, each with its underline and, for a field, the field itself.
    /// A DynamicObject, so that both m_doc.Sections and m_doc.Sections(n) bind.
    /// </summary>
    public class Document : DynamicObject
    {
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private const char FieldMark = '\u0001';
        private const char SectionMark = '\f';
        internal readonly List<Character> Characters = new List<Character>();
        private int m_protection = -1;

        static Document()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        internal Document(string fileName)
        {
            XElement body;
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(fileName))
                using (Stream s = zip.GetEntry("word/document.xml").Open())
                    body = XDocument.Load(s).Root.Element(W + "body");
            }
            catch (InvalidDataException e)
            {
                throw new COMException("Word cannot open the file: " + fileName, e);
            }
            XElement ffData = null;
            StringBuilder code = null, result = null;
            foreach (XElement p in body.Descendants(W + "p"))
            {
                foreach (XElement e in p.Descendants())
                {
                    string type = (string)e.Attribute(W + "fldCharType");
                    if (type == "begin")
                    {
                        ffData = e.Element(W + "ffData");
                        code = new StringBuilder();
                    }
                    else if (type == "separate")
                        result = new StringBuilder();
                    else if (type == "end" && code != null)
                    {
                        AddField(ffData, code.ToString(), result?.ToString() ?? "");
                        code = result = null;
                    }
                    else if (e.Name == W + "instrText")
                        code?.Append(e.Value);
                    else if (e.Name == W + "t")
                    {
                        if (result != null)
                            result.Append(e.Value);
                        else if (code == null)
                            AddText(e.Value);
                    }
                }
                AddText("\r");
                if (p.Element(W + "pPr")?.Element(W + "sectPr") != null)
                {
                    Sections.Add(new Section());
                    AddText(SectionMark.ToString());
                }
            }
            Sections.Add(new Section());
            Selection = new Selection(this);
        }

        private void AddField(XElement ffData, string code, string result)
        {
            if (ffData != null)
            {
                var field = new FormField { Name = Value(ffData, "name"), StatusText = Value(ffData, "statusText"), Result = result };
                field.TextInput.Default = Value(ffData.Element(W + "textInput"), "default");
                Characters.Add(new Character(FieldMark, field));
            }
            else if (code.Trim().StartsWith("INCLUDETEXT") && code.Contains('"'))
                Characters.Add(new Character(FieldMark, new Field(code.Split('"')[1].Replace(@"\\", @"\"), result)));
            else
                AddText(result);
        }

        private static string Value(XElement parent, string name)
        {
            return (string)parent?.Element(W + name)?.Attribute(W + "val") ?? "";
        }

        internal void AddText(string text)
        {
            Insert(Characters.Count, text);
        }

        internal void Insert(int index, string text)
        {
            Characters.InsertRange(index, text.Select(c => new Character(c, null)));
        }

        internal string Text => new string(Characters.Select(c => c.Value).ToArray());

        internal Selection Selection { get; }
        public IEnumerable<FormField> FormFields => Characters.Select(c => c.Inline).OfType<FormField>();
        public IEnumerable<Field> Fields => Characters.Select(c => c.Inline).OfType<Field>();
        public List<Section> Sections { get; } = new List<Section>();

        /// <summary>Sections(n), 1-based, as Word's collection is called.</summary>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = binder.Name == "Sections" && args.Length == 1 ? Sections[Convert.ToInt32(args[0]) - 1] : null;
            return result != null;
        }

        /// <summary>
        /// Word enforces protection with the given Password; this stub records only Type and
        /// ignores NoReset and Password, so the saved file carries the protection level without any
        /// password.
        /// </summary>
        public void Protect(int Type, int NoReset, string Password)
        {
            m_protection = Type;
        }

        /// <summary>
        /// Word writes the format FileFormat names and applies the password and other options; this
        /// stub ignores every argument but FileName.
        /// </summary>
        public void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password,
            ref object AddToRecentFiles, ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts,
            ref object SaveNativePictureFormat, ref object SaveFormsData, ref object SaveAsAOCELetter)
        {
            File.WriteAllText((string)FileName, ToRtf(), Encoding.ASCII);
        }

        /// <summary>
        /// As in the overload above, Encoding, LineEnding and all other options are ignored here,
        /// unlike in Word.
        /// </summary>
        public void SaveAs(object FileName, object FileFormat, object LockComments, object Password, object AddToRecentFiles,
            object WritePassword, object ReadOnlyRecommended, object EmbedTrueTypeFonts, object SaveNativePictureFormat,
            object SaveFormsData, object SaveAsAOCELetter, object Encoding, object InsertLineBreaks, object AllowSubstitutions,
            object LineEnding, object AddBiDiMarks)
        {
            File.WriteAllText((string)FileName, ToRtf(), System.Text.Encoding.ASCII);
        }

        /// <summary>Nothing stays open: the file was read whole when the document was loaded.</summary>
        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
        }

        private string ToRtf()
        {
            List<string> fonts = new[] { "Times New Roman" }
                .Concat(Sections.Select(s => s.Headers.Primary?.Range.Font.Name).Where(n => n != null)).Distinct().ToList();
            var rtf = new StringBuilder(@"{\rtf1\ansi\ansicpg1250\deff0{\fonttbl");
            for (int i = 0; i < fonts.Count; i++)
                rtf.Append(@"{\f" + i + " " + Escape(fonts[i]) + ";}");
            rtf.Append("}\n");
            if (m_protection >= 0)
                rtf.Append(@"\enforceprot1\protlevel" + m_protection + "\n");
            int section = 0;
            AppendSection(rtf, Sections[0], fonts);
            WdUnderline? underline = null;
            foreach (Character c in Characters)
            {
                if (c.Underline != underline)
                {
                    rtf.Append(underline == null ? "" : "}");
                    rtf.Append(c.Underline == null ? "" : c.Underline == WdUnderline.wdUnderlineDash ? @"{\uldash " : @"{\uld ");
                    underline = c.Underline;
                }
                if (c.Inline is FormField f)
                {
                    rtf.Append(@"{\field\flddirty{\*\fldinst {\f0 FORMTEXT }{\f0 {\*\formfield{\fftype0\fftypetxt0");
                    AppendIfAny(rtf, @"{\*\ffname ", f.Name);
                    AppendIfAny(rtf, @"{\*\ffdeftext ", f.TextInput.Default);
                    AppendIfAny(rtf, @"{\*\ffstattext ", f.StatusText);
                    rtf.Append(@"}}}}{\fldrslt {\f0\noproof " + Escape(f.Result) + "}}}");
                }
                else if (c.Inline is Field d)
                    rtf.Append(@"{\field{\*\fldinst {\f0 INCLUDETEXT """ + Escape(d.LinkFormat.SourceFullName.Replace(@"\", @"\\")) + @""" }}{\fldrslt {\f0 " + Escape(d.Result) + "}}}");
                else if (c.Value == SectionMark && section + 1 < Sections.Count)
                    AppendSection(rtf.Append(@"\sect"), Sections[++section], fonts);
                else
                    rtf.Append(Escape(c.Value.ToString()));
            }
            return rtf.Append(underline == null ? "}" : "}}").ToString();
        }

        private static void AppendIfAny(StringBuilder rtf, string group, string text)
        {
            if (text.Length > 0)
                rtf.Append(group + Escape(text) + "}");
        }

        private static void AppendSection(StringBuilder rtf, Section section, List<string> fonts)
        {
            rtf.Append(section.ProtectedForForms == 0 ? @"\sectd\sectunlocked1" : @"\sectd");
            HeaderFooter header = section.Headers.Primary;
            if (header != null)
            {
                string align = header.Range.ParagraphFormat.Alignment == WdParagraphAlignment.wdAlignParagraphCenter ? "c"
                    : header.Range.ParagraphFormat.Alignment == WdParagraphAlignment.wdAlignParagraphRight ? "r" : "l";
                rtf.Append(@"{\header\pard\plain\q" + align + @"\f" + fonts.IndexOf(header.Range.Font.Name ?? fonts[0])
                    + @"\fs" + (int)Math.Round(header.Range.Font.Size * 2) + " " + Escape(header.Range.Text ?? "") + @"\par}");
            }
            rtf.Append("\n\\pard\\plain ");
        }

        private static string Escape(string text)
        {
            var rtf = new StringBuilder();
            foreach (char c in text)
            {
                if (c == '\\' || c == '{' || c == '}')
                    rtf.Append('\\').Append(c);
                else if (c == '\r')
                    rtf.Append("\\par \n");
                else if (c >= ' ' && c < 128)
                    rtf.Append(c);
                else if (c >= 128)
                    rtf.AppendFormat(@"\'{0:x2}", Encoding.GetEncoding(1250).GetBytes(new[] { c })[0]);
            }
            return rtf.ToString();
        }
    }

    internal class Character
    {
        public readonly char Value;
        public readonly object Inline;
        public WdUnderline? Underline;

        public Character(char value, object inline)
        {
            Value = value;
            Inline = inline;
        }
    }

    public class FormField
    {
        public string Name { get; set; }
        public string StatusText { get; set; }
        public string Result { get; set; }
        public TextInput TextInput { get; } = new TextInput();
    }

    public class TextInput
    {
        public string Default { get; set; }
    }

    public class Field
    {
        internal readonly string Result;

        internal Field(string sourceFullName, string result)
        {
            LinkFormat = new LinkFormat { SourceFullName = sourceFullName };
            Result = result;
        }

        /// <summary>
        /// This is always INCLUDETEXT, because the loader keeps only INCLUDETEXT fields and turns
        /// other non-form fields into their result text; Word reports each field's real type.
        /// </summary>
        public WdFieldType Type => WdFieldType.wdFieldIncludeText;
        public LinkFormat LinkFormat { get; }
    }

    public class LinkFormat
    {
        public string SourceFullName { get; set; }
    }

    public class Section
    {
        public HeadersFooters Headers { get; } = new HeadersFooters();
        /// <summary>Word's default: sections are protected for forms.</summary>
        public int ProtectedForForms { get; set; } = 1;
    }

    public class HeadersFooters
    {
        internal HeaderFooter Primary;

        /// <summary>
        /// The index is ignored and the primary header is created on first access; Word returns the
        /// first-page or even-page header for those indexes.
        /// </summary>
        public HeaderFooter this[WdHeaderFooterIndex index] => Primary ?? (Primary = new HeaderFooter());
    }

    public class HeaderFooter
    {
        public Range Range { get; } = new Range();
    }

    public class Range
    {
        public string Text { get; set; }
        public Font Font { get; } = new Font(null);
        public ParagraphFormat ParagraphFormat { get; } = new ParagraphFormat();
    }

    public class ParagraphFormat
    {
        public WdParagraphAlignment Alignment { get; set; }
    }

    public class Font
    {
        private readonly Selection m_selection;

        internal Font(Selection selection)
        {
            m_selection = selection;
        }

        public string Name { get; set; }
        public float Size { get; set; } = 12;

        /// <summary>Underlines the selected characters.</summary>
        public WdUnderline Underline
        {
            set
            {
                for (int i = m_selection.Start; i < m_selection.End; i++)
                    m_selection.Document.Characters[i].Underline = value;
            }
        }
    }

    public class Selection
    {
        internal readonly Document Document;
        internal int Start, End;

        internal Selection(Document document)
        {
            Document = document;
        }

        public Find Find => new Find(this);
        public Font Font => new Font(this);
    }

    public class Find
    {
        private readonly Selection m_selection;

        internal Find(Selection selection)
        {
            m_selection = selection;
        }

        /// <summary>
        /// Searches from the selection's start (wrapping when asked); with wildcards '*' is the shortest run
        /// of characters and '?' one character. The match, or its replacement, becomes the selection.
        /// </summary>
        public bool Execute(ref object FindText, ref object MatchCase, ref object MatchWholeWord, ref object MatchWildcards,
            ref object MatchSoundsLike, ref object MatchAllWordForms, ref object Forward, ref object Wrap, ref object Format,
            ref object ReplaceWith, ref object Replace, ref object MatchKashida, ref object MatchDiacritics,
            ref object MatchAlefHamza, ref object MatchControl)
        {
            // Only '*' and '?' are translated. Word's other wildcard forms ([ ], @, <, >, {n}) and
            // its ^ codes are matched literally here. MatchWholeWord, MatchSoundsLike, Forward,
            // Format and the language options are ignored.
            string pattern = Regex.Escape((string)FindText);
            if ((bool)MatchWildcards)
                pattern = pattern.Replace(@"\*", ".*?").Replace(@"\?", ".");
            var regex = new Regex(pattern, (bool)MatchCase ? RegexOptions.Singleline : RegexOptions.Singleline | RegexOptions.IgnoreCase);
            string text = m_selection.Document.Text;
            Match match = regex.Match(text, m_selection.Start);
            if (!match.Success && Convert.ToInt32(Wrap) == (int)WdFindWrap.wdFindContinue)
                match = regex.Match(text);
            if (!match.Success)
                return false;
            m_selection.Start = match.Index;
            m_selection.End = match.Index + match.Length;
            if (Convert.ToInt32(Replace) == (int)WdReplace.wdReplaceOne)
            {
                string replacement = (string)ReplaceWith;
                m_selection.Document.Characters.RemoveRange(match.Index, match.Length);
                m_selection.Document.Insert(match.Index, replacement);
                m_selection.End = match.Index + replacement.Length;
            }
            return true;
        }
    }
}
