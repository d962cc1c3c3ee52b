/*
 * Holds one RTF control word as raw text and splits it on demand into its name and numeric
 * argument. When built with a group, some control words (themedata, datastore and others listed
 * below) mark that group as optional.
 */
using System;

namespace Telvovio.Documents.Rtf {
   /// <summary>
   /// Represents regular RTF command
   /// </summary>
   public class GRTFCommand : GRTFControl {
      string m_sText;
      private static readonly char[] mc_numberchars = "-0123456789".ToCharArray();
      /// <summary>
      /// The text starts with one leading character that is skipped. For \fs24 the first digit is
      /// at index 3, so Command is fs and Argument is 24. Without a digit or minus, as in \par,
      /// Command is par and Argument is 0.
      /// </summary>
      public string Command {
         get {
            int i = m_sText.IndexOfAny(mc_numberchars);
            return i < 0 ? m_sText.Substring(1) : m_sText.Substring(1, i - 1);
         }
      }
      public int Argument {
         get {
            int i = m_sText.IndexOfAny(mc_numberchars);
            return i < 0 ? 0 : int.Parse(m_sText.Substring(i));
         }
      }
      public override string Text {
         get {
            return m_sText;
         }
      }

      public GRTFCommand(GRTFParsedDocument doc, string cmd) : this(doc, cmd, null) {
      }
      public GRTFCommand(GRTFParsedDocument doc, string cmd, GRTFGroup group)
         : base(doc) {
         m_sText = cmd;
         if (group != null) {
            string sCmd = m_sText.Substring(1);
            if (sCmd == "themedata" || sCmd == "datastore" || sCmd == "colorschememapping"
               || sCmd == "latentstyles" || sCmd == "shprslt" || sCmd == "nonshppict") {
               group.IsOptional = true;
            }

         }
      }
   }
}
