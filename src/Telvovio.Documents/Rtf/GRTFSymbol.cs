namespace Telvovio.Documents.Rtf {
   /// <summary>
   /// Represents a special symbol from following set '., \ { }
   /// </summary>
   internal class GRTFSymbol : GRTFControl {
      string m_sText;
      public GRTFSymbol(GRTFParsedDocument doc, string s) : base(doc) {
         // Stored and returned as given, without escaping.
         m_sText = s;
      }
      /// <summary>
      /// Get the symbol text representation
      /// </summary>
      public override string Text {
         get { return m_sText; }
      }
   }
}
