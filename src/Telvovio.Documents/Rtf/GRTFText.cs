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
                     else
                        sb.AppendFormat(@"\'{0:x2}", CharCode(c));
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

      int CharCode(char ch) {
         return Document.Encoding.GetBytes(new char[] { ch })[0];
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
