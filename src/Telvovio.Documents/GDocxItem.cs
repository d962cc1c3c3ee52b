using System;
using System.Xml;

namespace Telvovio.Documents
{
    /// <summary>
    /// Třída proměnných a defaultního constructoru
    /// </summary>
    internal class GDocxItem
    {
        /// <summary>
        /// Constructor nastavující všechny potřebné věci k objektu 
        /// </summary>
        protected internal GDocxItem(string tagName, string id, string aliasName, DocxTypes type, XmlNode content)
        {
            // Id is the w:id value for content controls and a running counter for form fields.
            this.Id = id;
            this.Tag = tagName;
            this.Type = type;
            this.Name = aliasName;
            this.Content = content;
        }

        /// <summary>
        /// Duplikace textu v tag a alias je více jak podezřelá to by asi nemělo být povoleno.
        /// </summary>
        protected internal string Tag
        {
            get;
            set;
        }
        protected internal XmlNode Content
        {
            get;
            set;
        }
        protected internal string Id
        {
            get;
            set;
        }
        protected internal string Name
        {
            get;
            set;
        }
        protected internal DocxTypes Type
        {
            get;
            set;
        }
        /// <summary>
        /// Key used for both reading and writing values: the alias (Name) first, then Tag, and null
        /// when both are missing. Extract uses the same order.
        /// </summary>
        protected internal string GetNameForSaveValue() {
            if (this.Name == null)
            {
                if (this.Tag == null)
                {
                    return null;
                }
                return this.Tag;
            }
            return this.Name;
        }
    }
}
