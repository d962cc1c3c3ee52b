namespace Telvovio.Documents.Rtf {
   /// <summary>
   /// Represents a destination control (group may or may not exist behind)
   /// </summary>
   public class GRTFDestination : GRTFCommand {
      public override string Text {
         get {
            // Puts the \* marker before the command, e.g. "\themedata" becomes "\*\themedata".
            return @"\*" + base.Text;
         }
      }

      public GRTFDestination(GRTFParsedDocument doc, string cmd)
         : base(doc, cmd) {
      }
      public GRTFDestination(GRTFParsedDocument doc, string cmd, GRTFGroup group)
         : base(doc, cmd, group) {
      }
   }
}
