namespace Telvovio.Documents.Rtf {
   /// <summary>
   /// A base class for RTF Tokens
   /// </summary>
   public abstract class GRTFControl {
      GRTFParsedDocument m_doc;

      /// <summary>
      /// Control offset start
      /// </summary>
      public long OffsetStart { get; set; }

      /// <summary>
      /// Control offset end
      /// </summary>
      public long OffsetEnd { get; set; }
      /// <summary>
      /// Get text for this token
      /// </summary>
      abstract public string Text { get; }
      /// <summary>
      /// Get root hierarchy holder
      /// </summary>
      public GRTFParsedDocument Document { get { return m_doc; } }

      public GRTFControl(GRTFParsedDocument doc) {
         m_doc = doc;
         // Offsets are copied from the lexer's state when the token is created. Without a document
         // or lexer, both stay 0.
         if (doc != null && doc.Lexer != null) {
            OffsetStart = doc.Lexer.OffsetStart;
            OffsetEnd = doc.Lexer.Offset;
         }
      }
   }
}
