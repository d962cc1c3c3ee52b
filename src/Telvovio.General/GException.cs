/*
 * Defines an exception that carries two error numbers and message arguments. Its message is built
 * by FormatMessage before the base constructor runs. Three subtypes take one number and set the
 * second to 0.
 */
using System;

namespace Telvovio.General
{
    /// <summary>
    /// Výjimka s číslem chyby, druhým číslem a argumenty chybového hlášení
    /// </summary>
    public class GException : Exception
    {
        public GException(int number, int number2, params object[] args)
            : this(number, number2, null, args)
        {
        }

        public GException(int number, int number2, Exception innerException, params object[] args)
            : base(FormatMessage(number, number2, args), innerException)
        {
            Number = number;
            Number2 = number2;
            Arguments = args;
        }

        /// <summary>
        /// Číslo chyby
        /// </summary>
        public int Number { get; }

        /// <summary>
        /// Druhé číslo chyby
        /// </summary>
        public int Number2 { get; }

        /// <summary>
        /// Argumenty chybového hlášení
        /// </summary>
        public object[] Arguments { get; }

        private static string FormatMessage(int number, int number2, object[] args)
        {
            // For number 12, number2 3 and args "a" and 5 this gives "Chyba 12 (3): a, 5"; with
            // null or empty args the colon part is left out.
            string message = "Chyba " + number + " (" + number2 + ")";
            if (args != null && args.Length > 0)
                message += ": " + string.Join(", ", args);
            return message;
        }
    }

    public class GArgumentException : GException
    {
        public GArgumentException(int number) : base(number, 0)
        {
        }
    }

    public class GArgumentNullException : GException
    {
        public GArgumentNullException(int number) : base(number, 0)
        {
        }
    }

    public class GNotImplementedException : GException
    {
        public GNotImplementedException(int number) : base(number, 0)
        {
        }
    }
}
