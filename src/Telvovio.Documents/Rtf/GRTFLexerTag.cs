/*
 * Token categories for an RTF lexer; EOF, being first, is the default value zero.
 */
namespace Telvovio.Documents.Rtf
{
    public enum GRTFLexerTag
    {
        EOF,
        COMMAND,
        SYMBOL,
        BGROUP,
        EGROUP,
        TEXT,
    }
}
