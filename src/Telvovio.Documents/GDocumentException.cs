/*
 * A GException subtype whose two constructors pass the error numbers, message arguments and
 * optional inner exception straight to the base, which formats the message.
 */
using System;
using Telvovio.General;

namespace Telvovio.Documents
{
    /// <summary>
    /// Výjimka při práci s dokumentem
    /// </summary>
    public class GDocumentException : GException
    {
        public GDocumentException(int number, int number2, params object[] args)
            : base(number, number2, args)
        {
        }

        public GDocumentException(int number, int number2, Exception innerException, params object[] args)
            : base(number, number2, innerException, args)
        {
        }
    }
}
