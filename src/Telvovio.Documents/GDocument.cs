using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;
using Telvovio.General;

namespace Telvovio.Documents
{
    /// <summary>
    /// Defaultní dokument využitý k přetvoření v jiných dokumentách (Open close - princip)
    /// </summary>
    public abstract class GDocument : IDisposable
    {
        /// <summary>
        /// Metoda extrahovaná k přenesení dat instance DataSet
        /// </summary>
        /// <returns>Vrací instanci typu DataSet</returns>
        public abstract DataSet Extract();
        /// <summary>
        /// Metoda reprezentovaná při použítí Telvovio.Documents.dll na převzetí dat
        /// </summary>
        /// <param name="data">Data určená k importu do dokumentu</param>
        public abstract void Feed(DataRow data);
        /// <summary>
        /// Metoda pro metodu které změní hlavičku v dokumentu. 
        /// Fontuje se font třída a parametr obsahuje string hodnotu fontu.
        /// Změní velikost parametrem typu float
        /// A Zarovnání hlavičky třídou Zarovnání typu enum.
        /// </summary>
        public abstract void ReplaceHeader(string text, string fontName, float fontSize, Zarovnani zarovnani);
        /// <summary>
        /// Metoda pro uložení dokumentu k cíli (většinou v Telvovio.General.GTempFiles adresáři)
        /// </summary>
        /// <param name="name">String cesty</param>
        /// <param name="s">Stream cesty</param>
        public abstract void SaveTo(string name, Stream s);

        /// <summary>
        /// Zastaralé uložení dokumentu, volá SaveTo
        /// </summary>
        /// <param name="name">String cesty</param>
        /// <param name="s">Stream cesty</param>
        [Obsolete("nepoužívat - používejte raději SaveTo nebo SaveToRtf na GDocDocument")]
        public void SaveToRtf(string name, Stream s)
        {
            SaveTo(name, s);
        }

        /// <summary>
        /// Metoda pro uzavření datové části dokumentu nesmí se uzavřít stream k uložení (teoreticky)
        /// </summary>
        public virtual void Close()
        {
        }

        /// <summary>
        /// Metoda pro uložení dokumentu k cíli (většinou v Telvovio.General.GTempFiles adresáři)
        /// </summary>
        /// <param name="name">String cesty</param>
        /// <param name="s">Stream cesty</param>
        /// <param name="SeekBack">Hodnota Seektype nastavuje se uložení na původní pozici streamu</param>
        public void SaveTo(string name, Stream s, bool SeekBack)
        {
            // Rejected before anything is written, because the start position has to be read back
            // afterwards.
            if (!s.CanSeek)
                throw new Telvovio.General.GArgumentException(21000014);

            // Taken before writing, so SeekBack returns to where this document's bytes begin, not
            // to the start of the stream.
            long position = s.Position; //uložení původní pozice track

            SaveTo(name, s);

            if (SeekBack)
            {
                s.Seek(position, SeekOrigin.Begin); //nastavení původní pozice track
            }
        }
        /// <summary>
        /// Metoda pro prolíznutí datasetu k dokumentu uvnitř..
        /// </summary>
        public void Feed(DataSet data)
        {
            // Only the first row of each table is used, and tables without rows are skipped.
            // Tables are fed one after another in collection order.
            foreach (DataTable table in data.Tables)
            {
                if (table.Rows.Count > 0)
                    Feed(table.Rows[0]); // první řádek tabulky
            }
        }
        #region IDisposable Members

        void IDisposable.Dispose()
        {
            // Dispose only delegates to Close, so a using block and an explicit Close behave the
            // same.
            Close();
        }
        #endregion

        #region Types

        /// <summary>
        /// Shared by all callers and filled once, under a lock on this list.
        /// </summary>
        private static List<System.Type> ms_Types = new List<Type>(); // statický paramet m_Types
        /// <summary>
        /// volatile, so the unlocked check in LoadTypes sees the write made inside the lock.
        /// </summary>
        private static volatile bool ms_Loaded = false; // bool hodnota metody LoadTypes zda je načtena
        /// <summary>
        /// Uložení e-types do statické metody
        /// </summary>
        public static List<System.Type> Types
        {
            get
            {
                LoadTypes();
                return ms_Types;
            }
        }
        /// <summary>
        /// Načt. typů dokumentů pokud již nejsou načteny.
        /// </summary>
        private static void LoadTypes()
        {
            // Double-checked locking. The outer test skips the lock once loading is done; the
            // inner one stops a second thread from scanning again and adding every type twice.
            if (!ms_Loaded)
            {
                lock (ms_Types)
                {
                    if (!ms_Loaded)
                    {
                        Uri uri = new Uri(Assembly.GetExecutingAssembly().CodeBase);
                        // When the code base is not a local file, the method returns with
                        // ms_Loaded still false. The list stays empty and the scan is tried again
                        // on the next access.
                        if (!uri.IsFile)
                        {
                            return;
                        }
                        String path = uri.LocalPath;
                        DirectoryInfo folder = new DirectoryInfo(System.IO.Path.GetDirectoryName(path)); //méně časové než využití AppDomain observace jednotlivého base dokumentů
                        // Scans only assemblies in the same folder whose names start with this
                        // assembly's name. For A.dll the pattern is A*.dll, which also matches
                        // A.dll itself.
                        foreach (FileInfo file in folder.GetFiles(Path.GetFileNameWithoutExtension(path) + "*.dll")) //procházení jednotlivých dll souborů
                        {
                            try
                            {
                                // An assembly that fails to load or to list its types is skipped.
                                // Types already added from it stay in the list.
                                foreach (Type t in Assembly.LoadFrom(file.FullName).GetExportedTypes()) //detekce metod typu dokumentu
                                {
                                    if (t.IsSubclassOf(typeof(GDocument))) //pokud je předkem GDocument 
                                    {
                                        ms_Types.Add(t); //přidej jej do statického paramet. listu.
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // Set only after the scan, so no reader sees the flag before the list is
                        // complete.
                        ms_Loaded = true;
                    }
                }
            }
        }
        #endregion

        #region File Mapping
        /// <summary>
        /// Self-vytvořená funkce na vytvoření document (class) díky zkouškám typů parametrů a návratového typu v každém konkrétním doc souboru. Porovnání je zde konkrétní - projdu všechny doc třídy zkouším zdali "GDocument Create" je vyplněno v implementací zda má parametry (specifické) - a div zda se rovnají dodanému typu proudu. Soucasti parametru fce v implementaci je public static bool Check. 
        /// </summary>
        public static GDocument Create(string name, Stream s, bool futureDocxDocument = false)
        {
            // The context is a struct (default plus field writes), boxed into each call. Check may
            // still read from the shared stream, so constructors must not rely on its position.
            GDocumentCheckContext context = default(GDocumentCheckContext);
            context.name = name;
            context.Stream = s;
            context.futureDocxDocument = futureDocxDocument;
            // The first type whose Check returns true wins, so the order of Types decides between
            // formats that both accept a file.
            foreach (Type t in Types)
            {
                object result = t.InvokeMember("Check", System.Reflection.BindingFlags.InvokeMethod|System.Reflection.BindingFlags.Static | BindingFlags.Public, null, null, new object[] { context });
                if (result is bool && ((bool)result))
                {
                    return (GDocument)Activator.CreateInstance(t, new object[] { name, s });
                }
            }
            // null when no document type accepts the name and stream.
            return null;
        }
        #endregion

    }
    public class GDocumentDataSet : DataSet
    {
        /// <summary>
        /// Třída obsahující samotný Dataset.
        /// </summary>
        public GDocumentDataSet()
            : base("Document")
        {
            // The set always holds one table "Main" with exactly one row. Every value becomes a
            // column of that row.
            m_main = Tables.Add("Main");
            m_row = m_main.NewRow();
            m_main.Rows.Add(m_row);
        }

        /// <summary>
        /// Metoda soucast v GDocDocument na uložení hodnot do rozpracovaného Datasetu 
        /// /// </summary>
        /// <param name="prefix">Poznačení před jménem na dataset</param>
        /// <param name="name">Jméno parametru v dataset</param>
        /// <param name="value">Hodnota parametru v dataset</param>
        public void AddValue(String prefix, String name, String value)
        {
            // Plain concatenation, e.g. prefix "Sub_" and name "Date" give the column "Sub_Date".
            AddValue(prefix + name, value);
        }
        /// <summary>
        /// Metoda soucast v GDocDocument na uložení hodnot do rozpracovaného Datasetu 
        /// /// </summary>
        /// <param name="name">Jméno parametru v dataset</param>
        /// <param name="value">Hodnota parametru v dataset</param>
        public void AddValue(String name, String value)
        {
            // The first value for a column name wins; later values with the same name are ignored.
            if (m_main.Columns.Contains(name))
                return;
            DataColumn column = m_main.Columns.Add(name);
            m_row[column] = value;
        }

        /// <summary>
        /// Přetypování datasetu na textový název a hodnotu.
        /// </summary>
        public string GetDataText()
        {
            String str = "";

            foreach (DataColumn column in m_main.Columns)
            {
                // One "name: value" line per column, in the order the columns were added.
                str += column.ColumnName + ": " + m_row[column] + Environment.NewLine;
            }

            return str;
        }


        private DataTable m_main;
        private DataRow m_row;
    }
}
