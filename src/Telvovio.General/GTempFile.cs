using System;
using System.IO;

namespace Telvovio.General
{
    /// <summary>
    /// Dočasný soubor v adresáři temp
    /// </summary>
    public class GTempFile : IDisposable
    {
        private readonly bool m_delete;

        /// <param name="name">Jméno souboru, při null náhodné</param>
        /// <param name="extension">Přípona souboru (s tečkou)</param>
        /// <param name="delete">Smazat soubor při Dispose</param>
        public GTempFile(string name, string extension, bool delete)
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), (name ?? Guid.NewGuid().ToString("N")) + extension);
            m_delete = delete;
        }

        public string Path { get; }

        /// <summary>
        /// Zapíše celý proud do souboru
        /// </summary>
        public void SaveStream(Stream s)
        {
            using (FileStream file = File.Create(Path))
            {
                s.CopyTo(file);
            }
        }

        /// <summary>
        /// Zapíše obsah souboru do proudu
        /// </summary>
        public void ReadStream(Stream s)
        {
            using (FileStream file = File.OpenRead(Path))
            {
                file.CopyTo(s);
            }
        }

        public void Dispose()
        {
            if (m_delete && File.Exists(Path))
                File.Delete(Path);
        }
    }

    public static class GTempFiles
    {
        /// <summary>
        /// Vytvoří nový prázdný adresář v adresáři temp a vrátí jeho cestu
        /// </summary>
        public static string CreateTempDirectory()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
