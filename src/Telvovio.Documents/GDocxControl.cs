using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Xml;

namespace Telvovio.Documents
{
    /// <summary>
    /// Pomocná statická třída jenž obsahuje pouze metody používané ve třídě GDocxDocument 
    /// </summary>
    internal class GDocxControl
    {
        /// <summary>
        /// Metoda pro kopírování proudů
        /// </summary>
        /// <param name="source">Proud zdroje</param>
        /// <param name="target">Cíl kopírování</param>
        protected internal static void CopyStream(Stream source, Stream target)
        {
            // Always copies from the start of source, whatever its current position, so source
            // must be seekable. target is written from its own current position.
            source.Position = 0;
            byte[] buffer = new byte[4096];
            int b = 0;

            while ((b = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                target.Write(buffer, 0, b);
            }
        }
        /// <summary>
        /// Metoda na zpracování dodaného proudu do byte pole
        /// </summary> 
        /// <param name="input">Proud v textové podobě</param>
        /// <returns>Byte pole obsahující dodaná data</returns>
        protected internal static byte[] ReadFully(Stream input)
        {
            // Unlike CopyStream, this reads from the current position to the end and does not
            // rewind input.
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Získá namespace XML
        /// </summary>
        /// <param name="xmlDocument">Dokument</param>
        /// <returns>Pojmenovaný namespace</returns>
        protected internal static XmlNamespaceManager GetNamespaceXml(XmlDocument xmlDocument)
        {
            XmlNamespaceManager xmlNamespace = new XmlNamespaceManager(xmlDocument.NameTable);
            // Every XPath in this file uses the prefix w for the WordprocessingML main namespace
            // registered here.
            xmlNamespace.AddNamespace("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

            return xmlNamespace;
        }
        /// <summary>
        /// Statická metoda pro získání defaultního stylu s pomocí projití parts ve word/styles.xml
        /// </summary>
        /// <param name="styles">Styly styles.xml</param>
        /// <returns>Hodnota defaultního názvu stylu</returns>
        protected internal static string GetDefaultStyle(PackagePart styles)
        {
            //načtení streamu
            using (StreamReader stylesXml = new StreamReader(styles.GetStream(FileMode.Open, FileAccess.Read)))
            {

                // Returned when styles.xml has no style named Placeholder Text.
                string defaultStyle = "Zstupntext"; //ultimátní defaultní styl pokud selže tohle, věci které jsou na použití defaultního stylu selžou

                //vytvoření tělo pro načtený stream
                XmlDocument docXml = new XmlDocument();
                docXml.LoadXml(stylesXml.ReadToEnd());

                //namespace
                XmlNode node = docXml.SelectSingleNode("//w:name[@w:val='Placeholder Text']", GetNamespaceXml(docXml));

                //pokud najdu hledaný element získám hodnotu atributu w:styleId v elementu w:style
                if (node != null)
                {
                    // The w:name element sits inside w:style, so its parent carries the style id
                    // that SetValueToNodeClassic later strips from filled controls.
                    defaultStyle = node.ParentNode.Attributes.GetNamedItem("w:styleId").Value;
                }

                stylesXml.Close();
                return defaultStyle;
            }
        }

        /// <summary>
        /// Statická metoda pro získání nodu docx pro pozdější práci s ním
        /// </summary>
        /// <param name="document">XML document instance třídy XmlDocument</param>
        /// <returns>Získaná kolekce uzlů pod tímto uzlem</returns>
        protected internal static List<GDocxItem> Analyze(XmlDocument document)
        {
            //získání namespace pro pozdější přiřazení proždy XmlDocument metody samotné nenačítají
            System.Xml.XmlNamespaceManager xmlNamespace = GetNamespaceXml(document);


            // Content controls are added first, then form fields, so Classic items always come
            // before TextBox items.
            var items = new List<GDocxItem>();

            //extrakce dat
            foreach (XmlNode node in document.SelectNodes("//w:sdt", xmlNamespace))
            {
                // Tag, id and alias are each null when the control lacks that element. The
                // searches are descendant searches, so an element of a nested control can be
                // picked when the outer one has none.
                items.Add(new GDocxItem(AnalyzeNode(".//w:tag", "w:val", node, xmlNamespace),
                                                    AnalyzeNode(".//w:id", "w:val", node, xmlNamespace),
                                                    AnalyzeNode(".//w:alias", "w:val", node, xmlNamespace),
                                                    DocxTypes.Classic, node));

            }

            // The run before each run holding a field instruction is taken as the field's begin
            // run, whose ffData carries the field name.
            XmlNodeList nodes = document.SelectNodes("//w:instrText/parent::w:r/preceding-sibling::w:r[1]", xmlNamespace); //najde všechny itemy jenž jsou typu text boxy

            // Form field ids are a running counter from 0 that counts only fields with a name.
            // They are positions, not values stored in the file.
            int i = 0;
            foreach (XmlNode n in nodes)
            {
                XmlNode inner = n.SelectSingleNode(".//w:name", xmlNamespace);
                if (inner != null)
                {
                    XmlNode item = inner.Attributes.GetNamedItem("w:val");
                    if (item != null)
                    {
                        string itemValue = item.Value;
                        // Name and tag are both the field name, so a lookup by either gives the
                        // same key.
                        items.Add(new GDocxItem(itemValue, i.ToString(), itemValue, DocxTypes.TextBox, n));

                        i++;
                    }
                }
            }

            return items;
        }

        private static string AnalyzeNode(string nazev, string attr, XmlNode node, XmlNamespaceManager xmlNamespace)
        {
            {
                // Returns null when the element is absent. When the element exists, it is expected
                // to carry the attribute.
                XmlNode result = node.SelectSingleNode(nazev, xmlNamespace);
                if (result != null)
                {
                    return result.Attributes.GetNamedItem(attr).Value;
                }
                return null;
            }
        }
        /// <summary>
        /// Metoda pro získání hodnoty z node
        /// </summary>
        /// <param name="item">Standardizovaný GDocxItem</param>
        /// <param name="document">XML dokument</param>
        /// <param name="xmlNamespace">Zprostředkovatel namespace pomocí XmlNamespaceManager</param>
        /// <returns>Hodnotu textu</returns>
        protected internal static string GetValueFromNode(GDocxItem item, XmlDocument document, XmlNamespaceManager xmlNamespace)
        {
            switch (item.Type)
            {
                case DocxTypes.Classic:
                    // Returns the whole sdtContent text, with all runs and paragraphs joined
                    // without separators.
                    return item.Content.SelectSingleNode(".//w:sdtContent", xmlNamespace).InnerText;
                case DocxTypes.TextBox:
                    string content = "";
                    // https://www.rapidtables.com/code/text/unicode-characters.html pokud by nastaly problémy s některými znaky

                    XmlNodeList tTextNodes = document.SelectNodes(".//w:name[@w:val='" + item.Name + "']/ancestor::w:r/following-sibling::w:r", xmlNamespace);
                    // Collects the text of the runs after the field's begin run, stopping at the
                    // run that holds the end fldChar. Runs without w:t add nothing.
                    for (int i = 0; i < tTextNodes.Count; i++)
                    {
                        if (tTextNodes[i].SelectSingleNode(".//w:fldChar[@w:fldCharType='end']", xmlNamespace) != null)
                            break;

                        XmlNode _Inner = tTextNodes[i].SelectSingleNode(".//w:t", xmlNamespace);
                        if (_Inner != null)
                        {
                            content += _Inner.InnerText;
                        }

                    }
                    return content;
                default:
                    return ""; //jen se nesmí stát hodnota vracející null, naplnění nody
            }
        }

        /// <summary>
        /// Metoda pro uložení hodnoty do node
        /// </summary>
        /// <param name="item">Standardizovaná instance GDocxItem</param>
        /// <param name="value">Nastavovaná hodnota</param>
        protected internal static void SetValueToNode(GDocxItem item, string value, XmlDocument document, XmlNamespaceManager xmlNamespace, string defaultStyleName)
        {
            // Types other than Classic and TextBox are left unchanged.
            switch (item.Type)
            {
                case DocxTypes.Classic:
                    SetValueToNodeClassic(item, value, xmlNamespace, defaultStyleName);
                    break;
                case DocxTypes.TextBox:
                    SetValueToNodeTextNode(item, value, document, xmlNamespace);
                    break;
            }
        }

        /// <summary>
        /// Metoda pro uložení hodnoty do node pokud je docx stará verze
        /// </summary>
        /// <param name="item">Standardizovaná instance GDocxItem</param>
        /// <param name="value">Nastavovaná hodnota</param>
        protected internal static void SetValueToNodeClassic(GDocxItem item, string value, XmlNamespaceManager xmlNamespace, string defaultStyleName)
        {
            try
            {
                // Removing this rStyle means the filled text no longer carries the placeholder
                // character style.
                XmlNode classicRStyle = item.Content.SelectSingleNode(".//w:sdtContent//w:rPr/w:rStyle[@w:val='" + defaultStyleName + "']", xmlNamespace);
                if (classicRStyle != null)
                {
                    classicRStyle.ParentNode.RemoveChild(classicRStyle);
                }
                XmlNode parent = item.Content.SelectSingleNode(".//w:sdtContent//w:p", xmlNamespace);
                XmlNodeList child = item.Content.SelectNodes(".//w:r", xmlNamespace);
                // With one run, its text is replaced. With several, the value goes into the first
                // run and the others are removed from the first run's parent, which assumes they
                // share it. With no run, the indexing throws and is reported below.
                if (child.Count == 1)
                {
                    item.Content.SelectSingleNode(".//w:r//w:t", xmlNamespace).InnerText = value;
                }
                else
                {

                    child[0].SelectSingleNode(".//w:t", xmlNamespace).InnerText = value;
                    XmlNode tagParent = child[0].ParentNode;

                    for (int i = 1; i < child.Count; ++i)
                    {
                        tagParent.RemoveChild(child[i]);
                    }
                    //odstranění proof nodů

                    XmlNodeList proofNodes = item.Content.SelectNodes(".//w:proofErr", xmlNamespace);
                    // proofErr markers are removed only in the multi-run case, and they are
                    // expected to be children of that same parent.
                    if (proofNodes.Count != 0)
                    {
                        foreach (XmlNode pNode in proofNodes)
                        {
                            tagParent.RemoveChild(pNode);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including a missing w:t, is reported with the value and the item's
                // save name.
                throw new Telvovio.General.GException(33000001, 33050001, value, item.GetNameForSaveValue());
            }
        }
        /// <summary>
        /// Metoda pro uložení hodnoty do node pokud je docx nová verze
        /// </summary>
        /// <param name="item">Standardizovaná instance GDocxItem</param>
        /// <param name="value">Nastavovaná hodnota</param>
        protected internal static void SetValueToNodeTextNode(GDocxItem item, string value, XmlDocument document, XmlNamespaceManager xmlNamespace)
        {
            try
            {
                // An empty value becomes four no-break spaces (U+00A0), so the field result never
                // holds empty text.
                if (value.Equals(""))
                {
                    value = "\u00A0\u00A0\u00A0\u00A0";
                }
                // Runs that follow the field's begin run in the same parent. The loop below stops
                // at the run holding the end fldChar.
                XmlNodeList tTextNodes = document.SelectNodes(".//w:name[@w:val='" + item.Name + "']/ancestor::w:r/following-sibling::w:r", xmlNamespace);

                /////////////////////////////// fonts
                XmlNode Rfonts = document.SelectSingleNode(".//w:name[@w:val='" + item.Name + "']/ancestor::w:r//w:rFonts", xmlNamespace);

                //hodnota rfontu, který je očekáván
                if (Rfonts != null)
                {
                    // The font of the field's run is kept only when its w:ascii names one of the
                    // fonts listed below. Any other font, or none, leaves the result runs with
                    // their own fonts.
                    if (Rfonts.Attributes.GetNamedItem("w:ascii") != null)
                    {
                        String rfontValue = Rfonts.Attributes.GetNamedItem("w:ascii").Value;
                        if (
                            rfontValue != "CKGinis" &&
                            rfontValue != "CKGinisSmall" &&
                            rfontValue != "CKGinisSmall POD" &&
                            rfontValue != "CKKraus" &&
                            rfontValue != "CKKrausSmall"
                            )
                        {
                            Rfonts = null;
                        }
                    }
                    else
                    {
                        Rfonts = null; //nemůže zbýt
                    }
                }
                ///////////////////////////	

                bool runOnce = false;
                // Index of the run that received the value; -1 until one has.
                int pozice = -1;
                for (int i = 0; i < tTextNodes.Count; ++i)
                {
                    if (tTextNodes[i].SelectSingleNode(".//w:fldChar[@w:fldCharType='end']", xmlNamespace) != null)
                        break;

                    XmlNode _ttextNode = tTextNodes[i].SelectSingleNode(".//w:t", xmlNamespace);


                    /////////////////////
                    XmlNode defaultInput = tTextNodes[i].ParentNode.SelectSingleNode(".//w:fldChar/w:ffData/w:name[@w:val='" + item.Name + "']", xmlNamespace).ParentNode.SelectSingleNode(".//w:textInput", xmlNamespace);
                    // Only the first result run with text gets the value. Later runs with text are
                    // deleted below, while runs without text, such as field characters, stay.
                    if (!runOnce && _ttextNode != null)
                    {
                        if (Rfonts != null)
                        {
                            XmlNode rProp = _ttextNode.ParentNode.SelectSingleNode(".//w:rPr", xmlNamespace);
                            XmlNode rfonts = _ttextNode.ParentNode.SelectSingleNode(".//w:rPr/w:rFonts", xmlNamespace);

                            if (rfonts != null)
                            {
                                rProp.RemoveChild(rfonts);
                            }

                            // AppendChild on a node already in the document moves it, so the font
                            // element leaves the begin run and goes to the result run.
                            rProp.AppendChild(Rfonts);
                        }

                        if (defaultInput != null)
                        {
                            // Names ending in X keep an existing non-empty default. All other
                            // fields, and X fields with an empty default, get the new value as
                            // their default.
                            if (IsItemEndWithoutX(item) || !IsFillDefaultValue(defaultInput, xmlNamespace)) //nastavení fieldu pokud je uvnitř default nebo pokud nemá hodnotu
                            {
                                XmlNode defaultInputParent = defaultInput.ParentNode;
                                defaultInputParent.RemoveChild(defaultInput);
                                // The value is inserted into markup text, so it is escaped first;
                                // an & or < in the value would otherwise break the XML.
                                defaultInputParent.InnerXml = defaultInputParent.InnerXml + "<w:textInput>\r\n<w:default w:val='" + ReplaceCharacters(value) + "' />\r\n</w:textInput>";
                            }
                        }
                        _ttextNode.InnerText = value;
                        runOnce = true;
                        pozice = i;
                    }
                    // Later runs with text are removed so the old result text does not stay next
                    // to the new value.
                    if (pozice != i && _ttextNode != null)
                    {
                        tTextNodes[i].ParentNode.RemoveChild(tTextNodes[i]);
                    }

                }
                ///////////////////////////


                ///////////////////////////removing proof tags
                XmlNodeList proofNodes = document.SelectNodes(".//w:name[@w:val='" + item.Name + "']/ancestor::w:r/following-sibling::w:proofErr", xmlNamespace);

                for (int i = 0; i < proofNodes.Count; ++i)
                {
                    // Read before removal, since the sibling can no longer be reached from a
                    // detached node.
                    String name = proofNodes[i].NextSibling.Name;
                    proofNodes[i].ParentNode.RemoveChild(proofNodes[i]);
                    if (name == "w:r") //pokud by tam byla víc jak ješte jedno proof node!
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Uses a different first code than the Classic path, so the two paths can be told
                // apart.
                throw new Telvovio.General.GException(33000002, 33050001, value, item.GetNameForSaveValue());
            }
        }

        /// <summary>
        /// "NameX" gives false and "Name" gives true. An empty name throws, because Substring gets
        /// index -1.
        /// </summary>
        private static bool IsItemEndWithoutX(GDocxItem item)
        {
            // musí být minimálně nastavit dokument, aby se správně nastavily proměnné v komponentach - jinak raději vrátím true
            return item.Name.Substring(item.Name.Length - 1, 1) != "X";
        }

        private static bool IsFillDefaultValue(XmlNode defaultInput, XmlNamespaceManager xmlNamespace)
        {
            // False for an empty textInput, a missing w:default, or a default that is empty or
            // only whitespace.
            if (defaultInput.InnerXml == "")
            {
                return false;
            }
            if ((defaultInput.SelectSingleNode(".//w:default", xmlNamespace)?.Attributes.GetNamedItem("w:val").Value.Trim() ?? "") == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Massive and complicated replace characters  - https://stackoverflow.com/a/1580397
        /// </summary>
        /// <param name="value">Hodnota nastavovaná</param>
        /// <returns>Nahrazena hodnota</returns>
        private static string ReplaceCharacters(string value)
        {
            // & must be replaced first, or the & of the entities produced for the other characters
            // is escaped again ("<" would end as "&amp;lt;"). Example: "a<b & 'c'" gives "a&lt;b
            // &amp; &apos;c&apos;".
            Dictionary<string, string> replaceElements = new Dictionary<string, string>();

            replaceElements.Add("&", "&amp;");
            replaceElements.Add("<", "&lt;");
            replaceElements.Add(">", "&gt;");
            replaceElements.Add("\"", "&quot;");
            replaceElements.Add("'", "&apos;");

            foreach (KeyValuePair<string, string> element in replaceElements)
            {
                value = value.Replace(element.Key, element.Value);
            }
            return value;
        }
    }
}
