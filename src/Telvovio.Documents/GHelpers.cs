using System;
using Telvovio.General;

namespace Telvovio.Documents
{
    public static class GHelpers
    {
        /// <summary>
        /// Statická metoda používaná pro formátování stringu dodaného v dokumentu
        /// </summary>
        /// <param name="bytes">Velikost stringu který má být přeformátován</param>
        /// <returns>Nově naformátovaný string s blízkou velikostí pod 99 a nad 9.</returns>
        public static string FormatBytes(long bytes)
        {
            //https://stackoverflow.com/a/14489047
            try
            {
                string[] suffixes = { "GB", "MB", "KB", "B" };
                // The largest unit is 1024^3 = 1073741824 bytes, paired with GB. The unit drops by
                // a factor of 1024 per suffix.
                long unit = (long)Math.Pow(1024, suffixes.Length - 1); //vypočtení největší přípony z pole 
                foreach (string suffix in suffixes)
                {
                    // Strict comparison, so exactly 1024 bytes falls through to the B branch and
                    // prints "1024 B".
                    if (bytes > unit)
                    {

                        if (unit == 1)
                        {
                            return string.Format("{0:##} {1}", bytes, suffix);
                        }
                        decimal divideSpaceByte = decimal.Divide(bytes, unit);
                        // 1536 gives "1.50 KB", 15360 gives "15.0 KB" and 157286400 gives "150
                        // MB". The decimal separator follows the current culture.
                        if (divideSpaceByte >= 100)
                            return string.Format("{0:##} {1}", divideSpaceByte, suffix);  //nejbližší čisté číslo od 99
                        if (divideSpaceByte >= 10) //nejbližší čisté číslo od 9
                            return string.Format("{0:##.0} {1}", divideSpaceByte, suffix);
                        return string.Format("{0:##.00} {1}", divideSpaceByte, suffix); //určení čísla které je v menším než decimalním prostoru jenž zbyl
                    }
                    unit = unit / 1024; //nastavení nové hodnoty na dle přípony
                }
                // Reached for 0, 1 and negative values.
                return "0 B";//pokud velikost není větší než 1 B
            }
            catch (Exception ex)
            {
                throw new GDocumentException(24400001, 24450001, ex, bytes.ToString());
            }
        }
    }
}
