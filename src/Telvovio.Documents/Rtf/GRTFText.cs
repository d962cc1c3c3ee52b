/*
 * Stores a plain text run and builds its RTF-escaped form each time Text is read. The owning
 * document's Encoding decides whether a character is written as hex byte escapes or as a Unicode
 * escape.
 */
using System.Text;

namespace Telvovio.Documents.Rtf {
   /// <summary>
   /// Represents text in RTF
   /// </summary>
   public class GRTFText : GRTFControl {
      string m_sText;
      /// <summary>
      /// Get value stored in text token
      /// </summary>
      public string ValueText {
         get { return m_sText; }
      }
      /// <summary>
      /// Get the text escaped for RTF
      /// </summary>
      public override string Text {
         get {
            StringBuilder sb = new StringBuilder(m_sText.Length);

            foreach (char c in m_sText) {
               switch (c) {
                  case '\\':
                  case '{':
                  case '}':
                     sb.AppendFormat(@"\{0}", c);
                     break;
                  default:
                     if (c == 160)
                        sb.Append(@"\~");
                     else if (' ' <= c && c < 128)
                        sb.Append(c);
                     else if (Document.Encoding.GetString(CharCode(c)) != c.ToString())
                        sb.AppendFormat(@"\u{0}?", (short)c);
                     else
                        foreach (byte b in CharCode(c))
                           sb.AppendFormat(@"\'{0:x2}", b);
                     break;
               }

            }

            return sb.ToString();
         }
      }

      public GRTFText(GRTFParsedDocument doc, string text)
         : base(doc) {
         m_sText = text;
      }

      byte[] CharCode(char ch) {
         return Document.Encoding.GetBytes(new char[] { ch });
      }
      /// <summary>
      /// Set the text value
      /// </summary>
      /// <param name="text">New text</param>
      internal void SetText(string text) {
         m_sText = text;
      }
   }
}
