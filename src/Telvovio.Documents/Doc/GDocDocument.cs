/*
 * Wraps one Word document, opened through Word automation, for reading and filling its form
 * fields, editing headers and include-text links, protecting it and saving it back to a stream.
 * The constructor starts a Word instance and copies the input stream to a temporary file, which
 * becomes the base of a new document. Extract, Feed, ReplaceHeader, Podtrzeni, ReplaceIncludeText,
 * Protect and the SaveTo methods all work on that shared application and document pair. Close
 * quits Word and clears both references, so most later calls fail their null checks.
 */
using Telvovio.General;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using word = Microsoft.Office.Interop.Word;

namespace Telvovio.Documents.Doc
{
  /// <summary>
  /// Word dokument (doc,docx)
  /// </summary>
  public class GDocDocument : GDocument, IGDocumentIncludeText
  {
    private static readonly IGLogger Log = GLogManager.CurrentClassLogger();

    /// <summary>
    /// The Word application instance created by the constructor; Close quits it and sets it to
    /// null.
    /// </summary>
    dynamic m_app;
    /// <summary>
    /// The document opened from the input stream, or null after Close or a failed Open; most
    /// members throw when it is null.
    /// </summary>
    dynamic m_doc;

    public GDocDocument(string name, Stream s) {

      // Word is started before Open, so Open's error paths can call Close to quit it again.
      m_app = new Microsoft.Office.Interop.Word.ApplicationClass();
      Open(s);
    }

    /// <summary>
    /// Word opens files, not streams, so the data goes through a temporary ".doc" file whose path
    /// is passed to Documents.Add as the template. The document is therefore a new one based on
    /// that file. On any failure Close quits the Word instance before the exception leaves. COM
    /// errors are wrapped in a GDocumentException, and other errors are rethrown unchanged.
    /// </summary>
    private void Open(Stream s) {
      object oMissing = System.Reflection.Missing.Value;
      try {
        using (var tf = new GTempFile((string)null, ".doc", true)) {
          tf.SaveStream(s);
          object oTemplate = tf.Path;
          object oReadOnly = false;
          object oNewTemplate = word.WdNewDocumentType.wdNewBlankDocument;
          m_doc = m_app.Documents.Add(ref oTemplate, ref oReadOnly, ref oNewTemplate, ref oMissing);
        }
      } catch (COMException ce) {
        Close();
        throw new GDocumentException(21000017, 21050004, ce);
      } catch {
        Close();
        throw;
      }
    }

    /// <summary>
    /// Closes the document, then quits Word with SaveChanges set to false. Errors are only logged,
    /// not rethrown, so Close can be used from the error paths of Open.
    /// </summary>
    public override void Close() {
      try {
        object dNull = null;
        object dFalse = false;
        if (m_doc != null) {
          m_doc.Close(ref dNull, ref dNull, ref dNull);
          m_doc = null;
        }


        if (m_app != null) {

          m_app.Quit(ref dFalse, ref dNull, ref dNull);
          m_app = null;
        }

      } catch (Exception e) {
        // Only the inner exception is written, so a COM error with no inner exception logs an
        // empty detail.
        Log.Log(GLogLevel.Error, $"{GetType()}: DateTime {DateTime.Now}\n{e.InnerException}");
      }
    }

    /// <summary>
    /// Kontrola typu objektu
    /// </summary>
    /// <param name="context"></param>
    public static bool Check(GDocumentCheckContext context) {
      // The name must end in one of the listed Word extensions, compared without regard to case.
      if (!context.name.EndsWith(".doc", StringComparison.InvariantCultureIgnoreCase) &&
          !context.name.EndsWith(".dot", StringComparison.InvariantCultureIgnoreCase) &&
          !context.name.EndsWith(".docx", StringComparison.InvariantCultureIgnoreCase) &&
          !context.name.EndsWith(".dotx", StringComparison.InvariantCultureIgnoreCase) &&
          !context.name.EndsWith(".dotm", StringComparison.InvariantCultureIgnoreCase)) {
        return false;
      }
      // The stream must be seekable, because the finally block rewinds it to the start so the real
      // reader sees every byte.
      if (!context.Stream.CanSeek)
        return false;
      try {
        byte[] h = new byte[2];
        context.Stream.Read(h, 0, 2);
        // The first two bytes are compared to fixed signatures. The first pair is accepted here
        // only when futureDocxDocument is false. When that flag is set, the check falls through
        // and the stream must start with the pair marked DOC below.
        if ((h[0] == 0x50 && h[1] == 0x4b) || (h[0] == 0x4D && h[1] == 0x49)) {
          if (!context.futureDocxDocument) {
            return true;
          }
        }
        if ((h[0] != 0xD0 || h[1] != 0xCF)) // DOC
          return false;
        return true;
      } finally {
        context.Stream.Seek(0, SeekOrigin.Begin);
      }
    }

    /// <summary>
    /// Builds a dataset of field name and result for each form field that can be named. A
    /// StatusText such as "MSWField: Jmeno" gives the name "Jmeno". Otherwise the field's own Name
    /// is used. Fields with neither are skipped.
    /// </summary>
    public override DataSet Extract() {

      if (m_doc == null) {
        throw new GArgumentNullException(21000015);
      }
      var ds = new GDocumentDataSet();
      foreach (word.FormField field in m_doc.FormFields) {
        var statusText = field.StatusText;
        if (statusText.StartsWith("MSWField: ")) {
          // 10 is the length of the "MSWField: " prefix.
          var name = statusText.Substring(10);
          ds.AddValue(name,field.Result);
        } else if (field.Name.Length > 0) {
          ds.AddValue(field.Name, field.Result);
        }
      }
      return ds;
    }

    /// <summary>
    /// Each form field is matched to a column of the row by SetField. Fields with no matching
    /// column are left as they are.
    /// </summary>
    public override void Feed(DataRow data) {
      if (m_doc == null) {
        throw new GArgumentNullException(21000018);
      }
      foreach (word.FormField field in m_doc.FormFields) {
        SetField(field, data);
      }
    }

    /// <summary>
    /// Zarovnani values not listed in the switch keep the left alignment set first. The primary
    /// header of every section gets the same text, font and alignment applied to its whole range.
    /// </summary>
    public override void ReplaceHeader(string text, string fontName, float fontSize, Zarovnani zarovnani) {
      word.WdParagraphAlignment wdz = word.WdParagraphAlignment.wdAlignParagraphLeft;
      switch(zarovnani) {
        case Zarovnani.Left:
          wdz = word.WdParagraphAlignment.wdAlignParagraphLeft;
          break;
        case Zarovnani.Right:
          wdz = word.WdParagraphAlignment.wdAlignParagraphRight;
          break;
        case Zarovnani.Center:
          wdz = word.WdParagraphAlignment.wdAlignParagraphCenter;
          break;
      } 

      foreach (word.Section section in m_doc.Sections) {
        word.HeaderFooter oHeader = section.Headers[word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
        oHeader.Range.Text = text;
        oHeader.Range.Font.Name = fontName;
        oHeader.Range.Font.Size = fontSize;
        oHeader.Range.ParagraphFormat.Alignment = wdz;
      }
    }

    /// <summary>
    /// Nahrazení značek podtržení a podtečkování formátováním textu
    /// </summary>
    public void Podtrzeni()
    {
      // Find settings shared by every Execute call below. Wildcards are on so "*" in the patterns
      // matches the text between the markers, and the search wraps around the document.
      object matchCase = false;
      object matchWholeWord = true;
      object matchWildcards = true;
      object matchSoundsLike = false;
      object matchAllWordForms = false;
      object forward = true;
      object format = false;
      object matchKashida = false;
      object matchDiacritics = false;
      object matchAlefHamza = false;
      object matchControl = false;
      object replace = word.WdReplace.wdReplaceNone;
      object wrap = (int)word.WdFindWrap.wdFindContinue;
      object findText = "podtrzeni/*/podtrzeni";
      object replaceWith = "";
      // The first search only selects the whole marked span, such as "podtrzeni/slovo/podtrzeni",
      // without replacing anything.
      bool found = m_app.Selection.Find.Execute(ref findText, ref matchCase,
   ref matchWholeWord, ref matchWildcards, ref matchSoundsLike,
   ref matchAllWordForms, ref forward, ref wrap, ref format,
   ref replaceWith, ref replace,
   ref matchKashida, ref matchDiacritics, ref matchAlefHamza, ref matchControl);

      // Inside the loop the selected span gets a dashed underline, and then the opening and
      // closing markers are each replaced once with empty text. The loop ends when the next search
      // finds no marked span left.
      while (found) {
        replace = word.WdReplace.wdReplaceOne;

        m_app.Selection.Font.Underline = word.WdUnderline.wdUnderlineDash;

        findText = "podtrzeni/";
        m_app.Selection.Find.Execute(ref findText, ref matchCase,
   ref matchWholeWord, ref matchWildcards, ref matchSoundsLike,
   ref matchAllWordForms, ref forward, ref wrap, ref format,
   ref replaceWith, ref replace,
   ref matchKashida, ref matchDiacritics, ref matchAlefHamza, ref matchControl);

        findText = "/podtrzeni";
        m_app.Selection.Find.Execute(ref findText, ref matchCase,
   ref matchWholeWord, ref matchWildcards, ref matchSoundsLike,
   ref matchAllWordForms, ref forward, ref wrap, ref format,
   ref replaceWith, ref replace,
   ref matchKashida, ref matchDiacritics, ref matchAlefHamza, ref matchControl);

        replace = word.WdReplace.wdReplaceNone;
        findText = "podtrzeni/*/podtrzeni";
        found = m_app.Selection.Find.Execute(ref findText, ref matchCase,
   ref matchWholeWord, ref matchWildcards, ref matchSoundsLike,
   ref matchAllWordForms, ref forward, ref wrap, ref format,
   ref replaceWith, ref replace,
   ref matchKashida, ref matchDiacritics, ref matchAlefHamza, ref matchControl);

      }


      // Same procedure for "podteckovani" spans, which get a dotted underline instead.
      findText = "podteckovani/*/podteckovani";
      replace = word.WdReplace.wdReplaceNone;
      found = m_app.Selection.Find.Execute(ref findText, ref matchCase,
   ref matchWholeWord, ref matchWildcards, ref matchSoundsLike,
   ref matchAllWordForms, ref forward, ref wrap, ref format,
   ref replaceWith, ref replace,
   ref matchKashida, ref matchDiacritics, ref matchAlefHamza, ref matchControl);
      while (found) {
        replace = word.WdReplace.wdReplaceOne;


        m_app.Selection.Font.Underline = word.WdUnderline.wdUnderlineDotted;


        findText = "podteckovani/";
        m_app.Selection.Find.Execute(ref findText, ref matchCase,
   ref matchWholeWord, ref matchWildcards, ref matchSoundsLike,
   ref matchAllWordForms, ref forward, ref wrap, ref format,
   ref replaceWith, ref replace,
   ref matchKashida, ref matchDiacritics, ref matchAlefHamza, ref matchControl);

        findText = "/podteckovani";
        m_app.Selection.Find.Execute(ref findText, ref matchCase,
   ref matchWholeWord, ref matchWildcards, ref matchSoundsLike,
   ref matchAllWordForms, ref forward, ref wrap, ref format,
   ref replaceWith, ref replace,
   ref matchKashida, ref matchDiacritics, ref matchAlefHamza, ref matchControl);

        replace = word.WdReplace.wdReplaceNone;
        findText = "podteckovani/*/podteckovani";
        found = m_app.Selection.Find.Execute(ref findText, ref matchCase,
   ref matchWholeWord, ref matchWildcards, ref matchSoundsLike,
   ref matchAllWordForms, ref forward, ref wrap, ref format,
   ref replaceWith, ref replace,
   ref matchKashida, ref matchDiacritics, ref matchAlefHamza, ref matchControl);

      }
    }

    /// <summary>
    /// Length limits used when Word rejects a full value. A value is cut to the first 409
    /// characters, then to the first 254.
    /// </summary>
    private const int maxFieldSize = 409;
    private const int maxFieldSizePb = 254;

    private string RTrimMax(string value) {
      if (value.Length > maxFieldSize)
        return value.Substring(0, maxFieldSize);
      return value;
    }
    private string RTrimMaxPb(string value) {
      if (value.Length > maxFieldSizePb)
        return value.Substring(0, maxFieldSizePb);
      return value;
    }

    /// <summary>
    /// Tries the full value first. If Word throws, it retries with the value cut to 409 characters,
    /// and then cut to 254. A 500-character value that fails twice is stored as its first 254
    /// characters. A failure at 254 characters propagates to the caller.
    /// </summary>
    private void SetFieldResult(word.FormField f, string newValue) {
      try {
        f.Result = newValue;
      } catch {
        try {
          f.Result = RTrimMax(newValue);
        } catch {
          f.Result = RTrimMaxPb(newValue);
        }
      }
    }

    /// <summary>
    /// Same fallback chain as SetFieldResult, applied to the text input's default value.
    /// </summary>
    private void SetFieldDefault(word.FormField f, string newValue) {
      try {
        f.TextInput.Default = newValue;
      } catch {
        try {
          f.TextInput.Default = RTrimMax(newValue);
        } catch {
          f.TextInput.Default = RTrimMaxPb(newValue);
        }
      }
    }

    /// <summary>
    /// A column named after the StatusText prefix takes precedence and only sets the result.
    /// Otherwise a column named after the field sets the result and usually also the default.
    /// </summary>
    private void SetField(word.FormField f, DataRow data) {
      if (f.StatusText.StartsWith("MSWField: ")) {
        var name = f.StatusText.Substring(10);
        if (data.Table.Columns.Contains(name)) {
          var newValue = data[name].ToString();
          SetFieldResult(f, newValue);
          return;
        }
      }
      if (data.Table.Columns.Contains(f.Name)) {
        var newValue = data[f.Name].ToString();
        // Captures whether the field was empty before it is overwritten.
        bool neniVyplnena = (f.Result=="");
        SetFieldResult(f, newValue);
        // The default is updated unless the name ends in "X" and the field already had a value.
        // "SouhlasX" holding "Ano" keeps its default, while an empty "SouhlasX" gets one.
        if (f.Name.Substring(f.Name.Length-1,1)!="X" | neniVyplnena)
          SetFieldDefault(f, newValue);
        return;
      }
    }

    /// <summary>
    /// Rewrites the source path of every INCLUDETEXT field by plain substring replacement. For
    /// example, oldValue "sablony" and newValue "vzory" turn "sablony\hlavicka.doc" into
    /// "vzory\hlavicka.doc". Links are gathered in a first pass and changed in a second, so no
    /// field is changed while m_doc.Fields is being enumerated.
    /// </summary>
    public void ReplaceIncludeText(string oldValue, string newValue) {
      var source = new List<word.LinkFormat>();
      foreach (word.Field field in m_doc.Fields) {
        if (field.Type == word.WdFieldType.wdFieldIncludeText) {
          var lt = field.LinkFormat;
          if (lt != null) { // muze vracet null
            source.Add(lt);
          }
        }
      }
      foreach (var lt in source) {
        lt.SourceFullName = lt.SourceFullName.Replace(oldValue, newValue);
      }
      source.Clear();
    }

    /// <summary>
    /// Always writes RTF, whatever extension the name has.
    /// </summary>
    public override void SaveTo(string name, Stream s) {

      SaveToRtf(name, s);
    }

    /// <summary>
    /// Passes the arguments straight to Word's Document.Protect.
    /// </summary>
    public void Protect(int type, int noreset, string password) {
      if (m_doc == null) {
        throw new GArgumentNullException(21900005);
      }
      m_doc.Protect(type, noreset, password);
    }
    /// <summary>
    /// Zaheslovani a zablokovani upravy formulare
    /// </summary>
    public void ProtectedForForms(int section, int protect) {
      if (m_doc == null) {
        throw new GArgumentNullException(21900006);
      }
      // Sets ProtectedForForms on the section with the given index.
      m_doc.Sections(section).ProtectedForForms = protect;
    }

    /// <summary>
    /// Parses commands separated by "|", with arguments separated by "#". For example,
    /// "protectedforforms#1#1|protect#2#0#abc" locks forms in section 1, then protects with type 2,
    /// noreset 0 and password "abc". Action names ignore case, and unknown ones are ignored.
    /// </summary>
    public void ActionFromText(string akce) {
      if (akce != null) {
        foreach (var str in akce.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries)) {
          // Empty parts are dropped, so "protect#2#0#" yields three parts and an empty password.
          // Too few parts throw an index error, and numbers outside the Int16 range throw on
          // parse.
          var akci = str.Split(new string[] { "#" }, StringSplitOptions.RemoveEmptyEntries);
          switch (akci[0].ToLower()) {
            case "protectedforforms":
              int section = Int16.Parse(akci[1]);
              int protect = Int16.Parse(akci[2]);
              //Zamceni nebo odemceni
              ProtectedForForms(section, protect);
              break;
            case "protect":
              int type = Int16.Parse(akci[1]);
              int noreset = Int16.Parse(akci[2]);
              string password = "";
              //Heslo
              if (akci.Length > 3) {
                password = akci[3];
                Protect(type, noreset, password);
              } else
                Protect(type, noreset, "");
              break;
          }
        }
      }
    }

    public void SaveToRtf(string name, Stream s) {
      SaveTo(name, s, word.WdSaveFormat.wdFormatRTF);
    }

    /// <summary>
    /// The temporary file takes its extension from name, and Word writes it in the given format. If
    /// the full SaveAs call throws, a two-argument call is tried. The file is then copied into s,
    /// and an empty s is an error.
    /// </summary>
    public void SaveTo(string name, Stream s, word.WdSaveFormat format) {
      if (m_doc == null) {
        throw new GArgumentNullException(21000016);
      }
      using (var tf = new GTempFile((string)null, Path.GetExtension(name), true)) {
        object oMissing = System.Reflection.Missing.Value;
        object oFile = tf.Path;
        object ofFrmt = format;
        object oLock = false;
        try {
          m_doc.SaveAs(ref oFile, ref ofFrmt, ref oMissing, ref oMissing, ref oLock,
          ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing);
        } catch {
          m_doc.SaveAs(ref oFile, ref ofFrmt);
        }
        tf.ReadStream(s);
        if (s.Length == 0) {
          throw new GArgumentNullException(21000019);
        }
      }
    }

    /// <summary>
    /// Saves in Word's default format by trying four SaveAs forms in turn. Each failure message is
    /// appended with the labels A to D. The combined message is thrown only when all four attempts
    /// fail.
    /// </summary>
    public void SaveToDefaultWordFormat(string name, Stream s) {

      if (m_doc == null) {
        throw new GArgumentNullException(21900002);
      }

      string vzkaz = "";

      using (var tf = new GTempFile((string)null, Path.GetExtension(name), true)) {
        object oMissing = System.Reflection.Missing.Value;
        object oFile = tf.Path;
        object oLock = false;

        try {
          m_doc.SaveAs(ref oFile, ref oMissing, ref oMissing, ref oMissing, ref oLock, ref oMissing, ref oMissing,
          ref oMissing, ref oMissing, ref oMissing, ref oMissing);
        } catch (Exception ex) {
          vzkaz += "A:" + ex.Message;
          try {
            Int32 wdFormatDOS = 16;
            m_doc.SaveAs(ref oFile, ref wdFormatDOS);
          } catch (Exception ex2) {
            try {
              vzkaz += " B:" + ex2.Message;
              m_doc.SaveAs(ref oFile);
            } catch (Exception ex3)
            {
              vzkaz += " C:" + ex3.Message;
              try {
                m_doc.SaveAs(ref oFile, ref oMissing, ref oMissing, ref oMissing, ref oLock, ref oMissing, ref oMissing,
                ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing);
              } catch (Exception ex4) {
                vzkaz += " D:" + ex4.Message + " " + Environment.NewLine + "Zkontrolujte instalaci Office a přístupnost OLE objektu.";
                throw new Exception(vzkaz);
              }

            }
          }
        }
        // Reached after any attempt succeeds. The check uses s.Length, so the stream must support
        // Length.
        tf.ReadStream(s);
        if (s.Length == 0) {
          throw new GArgumentNullException(21900001);

        }
      }
    }
  }
}
