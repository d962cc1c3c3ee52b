using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using Telvovio.General;

namespace Telvovio.Documents
{
    /// <summary>
    /// Definice třídy pro práci s daty v docx dokumentech - následně při převzetí hodnot se převezmou data podle aliasu pokud není přítmnen pomocí tagu (jednodušší je alias)
    /// </summary>
    public class GDocxDocument : GDocument
    {
        private static readonly IGLogger Log = GLogManager.CurrentClassLogger();

        /// <summary>
        /// Bytes of the whole source package as read in the constructor. Every SaveTo starts from a
        /// copy of them, so only document.xml carries edits.
        /// </summary>
        private byte[] originalStream;
        private string defaultStyleName; //nesmí být null ale "", protože by reference byla vždy vracena XmlNamespaceManager
        /// <summary>
        /// Source name. Its extension picks the temp file extension in SaveTo and the intermediate
        /// format in SaveToDefaultWordFormat.
        /// </summary>
        private string oldname; //pro případné určení specific tagu u dokumentu

        #region Data

        /// <summary>
        /// Built once in the constructor by Analyze. The items point at nodes inside document, so
        /// Feed edits what SaveTo writes.
        /// </summary>
        private List<GDocxItem> items; //pole standardizovaných itemů
        private System.Xml.XmlNamespaceManager nmgr; //namespace word/document.xml
        private System.Xml.XmlDocument document; //word/document.xml
        #endregion

        /// <summary>
        /// Uložení názvu a proudu dokumentu
        /// </summary>
        /// <param name="name">Název dokumentu</param>
        /// <param name="s">Proud (nelze – Cannot access a closed file.)</param>
        public GDocxDocument(string name, Stream s)
        {
            try
            {
                oldname = name;

                //převedení proudu (vykonávám hned, protože proud bude zavřen při chybě ve ZipPacakge)
                s.Position = 0;
                // The stream is rewound first because Check may already have read from it.
                // ReadFully leaves it at the end, and CopyStream rewinds it again.
                originalStream = GDocxControl.ReadFully(s);
                //////////////////////////////////

                //kopírování proudu pro správné zacházení z Package - jinak nemůže být odblokován či uvolněn proud
                var memoryStream = new System.IO.MemoryStream();
                GDocxControl.CopyStream(s, memoryStream);

                Log.Log(GLogLevel.Info, "Vytvořena třída GDocxDocument " );

                //použití kopírovaného proudu
                using (memoryStream)
                {
                    // Opened only to read styles.xml and document.xml. Later edits live in the
                    // XmlDocument, not in this package.
                    Package packageStream = Package.Open(memoryStream, FileMode.Open, FileAccess.ReadWrite); //proud packagingu

                    //zpřístupnění obsahu dokumentu a stylů
                    var wordDocumentUri = new Uri("/word/document.xml", UriKind.Relative);
                    var wordStylesUri = new Uri("/word/styles.xml", UriKind.Relative);

                    //získání defaultního stylu - pokud se vše povede vrátí se nová hodnota, ale nesmí být null
                    defaultStyleName = GDocxControl.GetDefaultStyle(packageStream.GetPart(wordStylesUri));

                    //validace	https://stackoverflow.com/a/3406206
                    //using blok na konci vždy pokládá metodu Close() na zavolanou třídu vraceno toto až v C# 4.0
                    using (StreamReader documentXml = new StreamReader(packageStream.GetPart(wordDocumentUri).GetStream(FileMode.Open, FileAccess.ReadWrite)))
                    {
                        document = new System.Xml.XmlDocument();
                        document.LoadXml(documentXml.ReadToEnd()); //naplnění tba

                        nmgr = GDocxControl.GetNamespaceXml(document);
                        items = GDocxControl.Analyze(document);
                        documentXml.Close();
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, such as a missing part or invalid XML, is reported as this one
                // GException.
                throw new Telvovio.General.GException(33000004, 33050003);
            }

        }

        /// <summary>
        /// Defaultní metoda předávaná objektem k pozdější kontrole (opakování se v každé verzi)
        /// </summary>
        /// <param name="context">Informace pouze o dokumentu</param>
        /// <returns>Vrací informaci zda má použít kontrolu typu docx</returns>
        public static bool Check(GDocumentCheckContext context)
        {
            // Accepts only when the caller asked for docx handling, the name ends with one of the
            // four extensions below, the stream can seek, and it starts with the two Zip signature
            // bytes.
            if (context.futureDocxDocument)
            {
                if (!context.name.EndsWith(".docx", StringComparison.InvariantCultureIgnoreCase) &&
                    !context.name.EndsWith(".dotx", StringComparison.InvariantCultureIgnoreCase) &&
                    !context.name.EndsWith(".docm", StringComparison.InvariantCultureIgnoreCase) &&
                    !context.name.EndsWith(".dotm", StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;//pokud nesouhlasí končení
                }
                if (!context.Stream.CanSeek)
                {
                    return false; //seek proud
                }

                byte[] b = new byte[2];
                // Advances the stream by up to two bytes, and a short read leaves zeros that fail
                // the test. The constructor rewinds before reading.
                context.Stream.Read(b, 0, 2);
                if (b[0] == 0x50 && b[1] == 0x4b) //ověřování na Zip
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            return false;

        }
        /// <summary>
        /// Po aktivaci funkce uloží načtená data a vrací zpátky obsah extrahovaný
        /// </summary>
        public override DataSet Extract()
        {
            // Holds one row; each item becomes one column of it.
            GDocumentDataSet dataSet = new GDocumentDataSet(); //defaultní jméno

            foreach (GDocxItem item in items)
            {
                string value = GDocxControl.GetValueFromNode(item, document, nmgr);
                //použití aliasu v dataset
                if (item.Name != null)
                {
                    dataSet.AddValue(item.Name, value);
                    continue;
                }
                else if (item.Tag != null)
                {
                    dataSet.AddValue(item.Tag, value);
                    continue;
                }
            }

            return dataSet;
        }
        /// <summary>
        /// Rozpoznání dat v datasetu – bohužel musí být rozpoznáno v každé nově vytvořené metodě
        /// </summary>
        /// <param name="data">Rozpoznaný dataset</param>
        public override void Feed(DataRow data)
        {
            foreach (GDocxItem item in items)
            {
                Log.Log(GLogLevel.Info, "FEED:" + item);
                FeedData(data, item);
            }

        }
        /// <summary>
        /// Změna hlavičky není u docx podporována
        /// </summary>
        public override void ReplaceHeader(string text, string fontName, float fontSize, Zarovnani zarovnani)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Uložení do konkrétního streamu
        /// </summary>
        /// <param name="name">Název souboru potřebný pro uložení cílového docx</param>
        /// <param name="s">Stream k uložení</param>
        public override void SaveTo(string name, System.IO.Stream s)
        {
            Log.Log(GLogLevel.Info, "SAVE:" + name);

            // Text after the last dot, e.g. "form.dotm" gives "dotm". A name without a dot yields
            // the whole name.
            string nameType = oldname.Split('.').Last();
            // Works on a copy, so originalStream keeps the constructor's bytes for the next save.
            byte[] newInput = new byte[originalStream.Length];
            originalStream.CopyTo(newInput, 0); // není pak originalní - tudíž by to potencionálně ukládalo jednu předešlou verzi

            // A fresh temp directory per call, so the fixed name "tmp" cannot collide.
            // DeleteTempPath removes both the file and the directory afterwards.
            string outputDocxPath = Path.Combine(GTempFiles.CreateTempDirectory(), "tmp" + "." + nameType); //random adresář

            string contentType = "";
            // The content type follows the target name, not the source. Target "a.dotx" marks the
            // main part as a template; any unknown extension marks it as an ordinary document.
            string targetType = Path.GetExtension(name).TrimStart('.').ToLowerInvariant(); //typ hlavní části podle cílového názvu
            if (targetType == "dotmx" || targetType == "dotm")
            {
                contentType = "application/vnd.ms-word.template.macroEnabledTemplate.main+xml";
            }
            else if (targetType == "docm")
            {
                contentType = "application/vnd.ms-word.document.macroEnabled.main+xml";
            }
            else if (targetType == "dotx")
            {
                contentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.template.main+xml";
            }
            else
            {
                contentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml";
            }
            //using blok na konci vždy pokládá metodu Close() na zavolanou třídu vraceno toto až v C# 4.0
            //kopírování proudu pro práci s ním v package
            using (MemoryStream memoryStream = new MemoryStream(newInput))
            {
                try
                {
                    string documentXml = document.InnerXml;

                    memoryStream.Position = 0;
                    using (FileStream inputStream = new FileStream(outputDocxPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                    {
                        GDocxControl.CopyStream(memoryStream, inputStream);
                        inputStream.Flush();
                        inputStream.Close();
                    }
                    using (FileStream s2 = new FileStream(outputDocxPath, FileMode.Open, FileAccess.ReadWrite))
                    {
                        Package packageStream = Package.Open(s2, FileMode.Open, FileAccess.ReadWrite);
                        Uri wordDocumentUri = new Uri("/word/document.xml", UriKind.Relative);

                        // s novým dokumentem je potřeba document.xml relace(všechny) zachovat, proto je využita záloha
                        PackageRelationshipCollection documentRelations = packageStream.GetPart(wordDocumentUri).GetRelationships();
                        // smazání document.xml
                        packageStream.DeletePart(new Uri("/word/document.xml", UriKind.Relative));
                        // nové vytvoření document.xml s obnovou záznamů relací
                        PackagePart newDocXml = packageStream.CreatePart(new Uri("/word/document.xml", UriKind.Relative), contentType);

                        foreach (PackageRelationship package in documentRelations)
                        {
                            newDocXml.CreateRelationship(package.TargetUri, package.TargetMode, package.RelationshipType, package.Id);
                        }
                        using (StreamWriter sw = new StreamWriter(newDocXml.GetStream(FileMode.Open, FileAccess.ReadWrite)))
                        {
                            sw.Write(documentXml);
                            sw.Flush();
                            sw.Close();
                        }

                        //uložení obsahu docx
                        packageStream.Flush();
                        // Close writes the package into s2, so s2 is complete only after this.
                        // CopyStream then rewinds s2 and writes into s from s's current position.
                        packageStream.Close();
                        GDocxControl.CopyStream(s2, s);

                        s2.Flush();
                        s2.Close();
                    }
                    DeleteTempPath(outputDocxPath);
                }
                catch (System.Exception exc)
                {
                    throw new Telvovio.General.GException(33000003, 33050002, exc);
                }
                finally
                {
                    memoryStream.Flush();
                    memoryStream.Close();
                }
            }

        }
        /// <summary>
        /// Metoda pro získání všech dat najednou pro práci s většinou dokumentů najednou
        /// </summary>
        /// <param name="data">Data samotná</param>
        /// <param name="item">GDocx sjednocující datovou nod</param>
        private bool FeedData(DataRow data, GDocxItem item)
        {
            try
            {
                string nameNode = item.GetNameForSaveValue();
                if (nameNode == null)
                {
                    return false;
                }
                // Missing columns leave the item untouched and return false. DBNull values become
                // "" through ToString.
                if (data.Table.Columns.Contains(nameNode))
                {
                    GDocxControl.SetValueToNode(item, data[nameNode].ToString(), document, nmgr, defaultStyleName);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw new Telvovio.General.GException(33000005, 33050004, ex);
            }
        }

        /// <summary>
        /// Metoda pro uložení změněného dokumenty do určitého formátu, docx, dotx, dotm, docm se uloží normálně u ostatních se zkonvertuje na word a poté se ukládá.
        /// </summary>
        /// <param name="name">Název</param>
        /// <param name="s">Proud</param>
        public void SaveToDefaultWordFormat(string name, System.IO.Stream s)
        {
            Microsoft.Office.Interop.Word.ApplicationClass application = null;
            try
            {
                //originalStream - žádnou kopii - následně kopii ve stream.
                //get base names - pro získání názvu bez určité přípony souboru
                string randomFileName = Path.GetRandomFileName();
                string oldNameExtension = oldname.Split('.').Last().ToLowerInvariant();
                // Templates are first saved as the matching document type, e.g. "a.dotx" gives an
                // intermediate ".docx" file.
                if (oldNameExtension == "dotm") { oldNameExtension = ("docm"); } else if (oldNameExtension == "dotx") { oldNameExtension = ("docx"); }
                // GetRandomFileName returns an 8.3 name; removing the last four characters drops
                // its random extension.
                string outputDocxPath = Path.Combine(GTempFiles.CreateTempDirectory(), randomFileName.Remove(randomFileName.Length - 4) + '.' + oldNameExtension);


                //SaveAs

                using (FileStream fileStream = new FileStream(outputDocxPath, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    // SaveTo uses only the extension of this name, to pick the content type of the
                    // main part.
                    SaveTo('.' + oldNameExtension, fileStream);

                    //SaveAs dokončen - tedy uložen lokálně v temp files, je nutné použít convert pokud to aplikace nedokáže udělat
                    fileStream.Flush();
                    fileStream.Close();
                }
                //konec SaveAsu
                //convert pokud to nedokáže aplikace

                //konce upravených souborů dokáže samotný systém
                string newNameExtension = name.Split('.').Last().ToLower();
                // These targets get the intermediate file as it is; any other extension goes
                // through Word.
                if (newNameExtension == "docx" || newNameExtension == "dotx" || newNameExtension == "docm")
                {
                    //using kvůli vyhnutí GC
                    using (FileStream fileStreamSuccessfull = new FileStream(outputDocxPath, FileMode.Open, FileAccess.Read))
                    {
                        GDocxControl.CopyStream(fileStreamSuccessfull, s);
                        fileStreamSuccessfull.Flush();
                        fileStreamSuccessfull.Close();
                    }
                }
                else
                {
                    //SaveAs word v js
                    application = new Microsoft.Office.Interop.Word.ApplicationClass();
                    string tempNameConvert = Path.GetRandomFileName();
                    string outputDocxPathConverted = Path.Combine(GTempFiles.CreateTempDirectory(), tempNameConvert.Remove(tempNameConvert.Length - 4) + '.' + application.DefaultSaveFormat);

                    object missing = System.Reflection.Missing.Value;
                    FileInfo outputDocx = new FileInfo(outputDocxPath);

                    application.Documents.Open(outputDocx.FullName);

                    //settings default name and save the converted file
                    application.ActiveDocument.SaveAs(outputDocxPathConverted, missing, missing, missing, false, missing, missing, missing, missing, missing, missing, missing, missing, missing, missing, missing);

                    //zavření otevřeného dokumentu v APP
                    application.ActiveDocument.Close(ref missing, ref missing, ref missing);


                    //kopírování do proudu
                    using (FileStream fileStreamConverted = new FileStream(outputDocxPathConverted, FileMode.Open, FileAccess.Read))
                    {
                        GDocxControl.CopyStream(fileStreamConverted, s);
                        fileStreamConverted.Flush();
                        fileStreamConverted.Close();
                    }
                    //smazání temp souborů
                    DeleteTempPath(outputDocxPathConverted);
                }

                DeleteTempPath(outputDocxPath);
            }
            catch (System.Exception ex)
            {
                throw new Telvovio.General.GException(33000006, 33050005, ex);
            }
            finally
            {
                //ukončení Wordu i při chybě převodu
                if (application != null)
                {
                    object dNull = null;
                    object dFalse = false;
                    // The first argument false tells Word to quit without saving open documents.
                    application.Quit(ref dFalse, ref dNull, ref dNull);
                }
            }


        }
        /// <summary>
        /// Uvolnění originalní stream a document
        /// </summary>
        public override void Close()
        {
            // After Close, Extract, Feed and SaveTo can no longer be used on this instance.
            originalStream = null;
            document = null; //tímto se uvolní originalStream v Package dokumentu
        }


        /// <summary>
        /// Deletes the file, then its directory. Directory.Delete without recursion fails on a
        /// non-empty directory, so the path must be the only file in its own temp directory.
        /// </summary>
        private void DeleteTempPath(string path)
        {
            FileInfo file = new FileInfo(path);
            if (File.Exists(file.FullName))
            {
                File.Delete(file.FullName);
            }
            if (Directory.Exists(file.Directory.FullName))
            {
                Directory.Delete(file.Directory.FullName);
            }
        }
    }
}
