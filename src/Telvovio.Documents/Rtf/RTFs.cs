/*
 * Reads Rich Text Format byte streams into an editable tree, finds Word-style fields in it, fills
 * them from data rows and writes the tree back out. GRTFLexer turns bytes into tokens (group open
 * and close, commands, symbols, text), and GRTFParser builds nested GRTFGroup nodes from them,
 * swapping \field groups for GRTFField and \fonttbl groups for GRTFFonttable as each group closes.
 * A GRTFField parses its \fldinst and \fldrslt subgroups once, at construction, into a name,
 * instruction text and a value group that SetValue rewrites in place. GRTFDocument ties these
 * together: Extract and Feed walk the fields on every call, and SaveTo serializes the tree through
 * the recursive Text property. An \ansicpg command seen while parsing switches the lexer's code
 * page for all later bytes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using Telvovio.General;

namespace Telvovio.Documents.Rtf
{
    public static class GRtfUtils
    {
        /// <summary>
        /// Font-table keywords that mark a theme font; UseThemes reports true when any font entry
        /// carries one of them.
        /// </summary>
        public static string[] _themefont_commands = new string[] {
            "flomajor",
            "fhimajor",
            "fdbmajor",
            "fbimajor",
            "flominor",
            "fhiminor",
            "fdbminor",
            "fbiminor"
        };
        
        /// <summary>
        /// Destination keyword names without the leading backslash; within this code only _field
        /// and _fonttable are consulted, by ConvertKnownGroups.
        /// </summary>
        public const string _themedata = "themedata";
        public const string _datastore = "datastore";
        public const string _colorschememapping = "colorschememapping";
        public const string _latentstyles = "latentstyles";

        public const string _shprslt = "shprslt";
        public const string _nonshppict = "nonshppict";
        public const string _pict = "pict";

        public const string _field = "field";
        public const string _fonttable = "fonttbl";

        public const string _header = "header";
        public const string _footer = "footer";
        public const string _headerl = "headerl";
        public const string _headerr = "headerr";
        public const string _headerf = "headerf";
        public const string _footerl = "footerl";
        public const string _footerr = "footerr";
        public const string _footerf = "footerf";
        public const string _pnseclvl = "pnseclvl";

        /// <summary>
        /// Unlike the keywords above, this one includes the backslash, as in command text.
        /// </summary>
        public const string _par = "\\par";

        /// <summary>
        /// Decides whether a space must separate two adjacent controls when a group is rendered
        /// back to RTF, so that a command keyword does not run into what follows. No space is
        /// needed when either side is null, both have the same type, the first is text or a group,
        /// or the second is a group (it starts with a brace). Example: a command followed by text
        /// gives true, so the output reads \b Hello rather than \bHello.
        /// </summary>
        public static bool NeedsSpace(GRTFControl c1, GRTFControl c2)
        {
            if (c1 == null || c2 == null)
                return false;

            var t1 = c1.GetType();
            var t2 = c2.GetType();

            if (t1 == t2)
                return false;

            if (typeof(GRTFText).IsAssignableFrom(t1))
                return false;

            if (typeof(GRTFGroup).IsAssignableFrom(t1))
                return false;

            if (typeof(GRTFGroup).IsAssignableFrom(t2))
                return false;

            return true;
        }
    }

    /// <summary>
    /// Parsed group (stack node)
    /// </summary>
    /// 	
    public class GRTFGroup : GRTFControl
    {
        /// <summary>
        /// Child controls in document order. Subclasses built from a parsed group replace this with
        /// that group's own list, so both objects share the same children.
        /// </summary>
        protected List<GRTFControl> m_tags = new List<GRTFControl>();
        public List<GRTFControl> Tags { get { return m_tags; } }
        public GRTFGroup(GRTFParsedDocument doc) : base(doc) { }
        public void Clear()
        {
            m_tags.Clear();
        }
        public void Add(GRTFControl c)
        {
            m_tags.Add(c);
        }
        /// <summary>
        /// Wraps raw RTF text as a single command node without parsing it; null or empty text adds
        /// nothing.
        /// </summary>
        public void AddRtf(string rtf)
        {
            if (!string.IsNullOrEmpty(rtf))
                Add(new GRTFCommand(Document, rtf));
        }
        /// <summary>
        /// Collects descendants whose runtime type is exactly T, in document order. It descends
        /// only into plain GRTFGroup children, so nothing inside a GRTFField, GRTFFonttable or
        /// other subclass is searched, and a field nested in another field is not returned.
        /// </summary>
        public void RecursiveFind<T>(List<T> l) where T : GRTFControl
        {
            foreach (var c in m_tags)
            {
                if (c.GetType() == typeof(T))
                    l.Add((T)c);
                else if (c.GetType() == typeof(GRTFGroup))
                    ((GRTFGroup)c).RecursiveFind<T>(l);
            }
        }
        /// <summary>
        /// Collects fields and optional groups for GetFieldsWithOptional. A plain group flagged
        /// IsOptional is added whole and not searched further, so fields inside it appear only
        /// through that group; a non-optional plain group is searched recursively.
        /// </summary>
        public void RecursiveFindFieldAndOptional<T>(List<GRTFControl> l) where T : GRTFControl
        {
            foreach (var c in m_tags)
            {
                if (c.GetType() == typeof(GRTFField))
                    l.Add(c as T);
                else if (c.GetType() == typeof(GRTFGroup))
                {
                    var gr = c as GRTFGroup;
                    if (gr.IsOptional)
                    {
                        l.Add(c as T);
                    }
                    else
                        gr.RecursiveFindFieldAndOptional<T>(l);
                }
            }
        }
        /// <summary>
        /// Unlike RecursiveFind, this walks into every group-derived child, fields and font tables
        /// included, and matches a command keyword exactly.
        /// </summary>
        public bool Contains(string keyword)
        {
            foreach (var c in m_tags)
            {
                var d = c as GRTFCommand;
                if (d != null && d.Command == keyword)
                    return true;
                var g = c as GRTFGroup;
                if (g != null && g.Contains(keyword))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Renders the group back to RTF: an opening brace, each child's text with spaces only
        /// where NeedsSpace asks for them, then a closing brace and a newline. The newline does not
        /// change content when re-read, because the lexer drops bytes below 32.
        /// </summary>
        public override string Text
        {
            get
            {
                StringBuilder sb = new StringBuilder("{");
                GRTFControl lastc = null;
                foreach (var t in Tags)
                {
                    if (GRtfUtils.NeedsSpace(lastc, t))
                        sb.Append(" ");
                    sb.Append(t.Text);
                    lastc = t;
                }
                sb.Append("}\n");
                return sb.ToString();
            }
        }
        /// <summary>
        /// Set by callers; within this code it is read only by RecursiveFindFieldAndOptional.
        /// </summary>
        public bool IsOptional { get; set; }

    }

    /// <summary>
    /// Reset info fonttable group
    /// </summary>
    public class GRTFFonttable : GRTFGroup
    {
        /// <summary>
        /// Takes over the parsed group's tag list by reference, together with its offsets, so the
        /// font table keeps the same children and position as the group it replaces.
        /// </summary>
        public GRTFFonttable(GRTFParsedDocument doc, GRTFGroup g) : base(doc)
        {
            this.m_tags = g.Tags;
            this.OffsetStart = g.OffsetStart;
            this.OffsetEnd = g.OffsetEnd;
        }

        /// <summary>
        /// Each direct child group counts as one font entry; commands and text at the table's top
        /// level are skipped.
        /// </summary>
        public IEnumerable<GRTFGroup> Fonts
        {
            get
            {
                return Tags.OfType<GRTFGroup>();
            }
        }

        public GRTFGroup this[int index]
        {
            get
            {
                return FindFontByIndex(index);
            }
        }

        /// <summary>
        /// Returns the first font entry holding a command with keyword f whose Argument equals
        /// index, or null when no entry does.
        /// </summary>
        public GRTFGroup FindFontByIndex(int index)
        {
            return Fonts.FirstOrDefault((t) => t.Tags.OfType<GRTFCommand>().Any((c) => c.Command == "f" && c.Argument == index));
        }

        public bool UseThemes
        {
            get
            {
                return Fonts.Any((t) => t.Tags.OfType<GRTFCommand>().Any(c => GRtfUtils._themefont_commands.Contains(c.Command)));
            }
        }

    }

    /// <summary>
    /// Reset info compound object (\field group)
    /// </summary>
    public class GRTFField : GRTFGroup
    {
        /// <summary>
        /// Field kind decided by setTypes from the instruction text; unknown also means not yet
        /// computed.
        /// </summary>
        public enum GFieldType
        {
            unknown,
            macrobutton,
            formfield,
            section
        }
        /// <summary>
        /// Role of a field: a fillable field, or the header, body, footer or end marker of a
        /// section.
        /// </summary>
        public enum GMBType
        {
            unknown,
            field,
            header,
            body,
            footer,
            end
        }
        /// <summary>
        /// m_instr collects formatting commands from the instruction, m_instt its text, m_instg the
        /// group that last supplied that text and m_valueGroup the result group; all are set during
        /// construction by the Parse methods.
        /// </summary>
        private string m_instr;
        private string m_instt;
        private string m_name;
        private string m_type;
        private string m_ffname;
        private GRTFGroup m_valueGroup;
        private GRTFGroup m_instg;
        private GMBType m_mbType;
        private GFieldType m_fieldType;

        /// <summary>
        /// Computed lazily by setTypes; when the instruction matches no known form the value stays
        /// unknown and is recomputed on each read.
        /// </summary>
        public GMBType MSWMBType
        {
            get
            {
                if (m_mbType == GMBType.unknown)
                    setTypes();
                return m_mbType;
            }
        }

        public GFieldType FieldType
        {
            get
            {
                if (m_fieldType == GFieldType.unknown)
                    setTypes();
                return m_fieldType;
            }
        }

        /// <summary>
        /// Formatting commands gathered from the \fldinst group; SetValue and ParseValue put this
        /// back at the start of a new result so the new text carries the same formatting.
        /// </summary>
        public string InstanceRtf
        {
            get
            {
                return m_instr;
            }
        }

        public string InstanceType
        {
            get
            {
                return m_instt ?? "";
            }
        }

        public string MSWNameRaw => m_name;

        /// <summary>
        /// Name up to the first '[', or the whole name when there is none; for Customer[note] this
        /// gives Customer.
        /// </summary>
        public string MSWName
        {
            get
            {
                if (m_name == null)
                    return null;
                int i = m_name.IndexOf('[');
                if (i < 0)
                    return m_name;
                return m_name.Substring(0, i);
            }
        }

        /// <summary>
        /// Text after the first '[' up to the first ')' or ']', or to the end when neither follows;
        /// for Customer[note] this gives note. Empty when there is no '[', null when there is no
        /// name.
        /// </summary>
        public string MSWNote
        {
            get
            {
                if (m_name == null)
                    return null;
                int i = m_name.IndexOf('[');
                if (i < 0)
                    return "";
                i++;
                int j = m_name.IndexOfAny(new char[] { ')', ']' }, i);
                if (j < 0)
                    return m_name.Substring(i);
                return m_name.Substring(i, j - i);

            }
        }

        /// <summary>
        /// Scans the note for a '#'-delimited run of exactly 36 characters and returns the first
        /// found. Each pass steps i past a '#', finds the next '#' at j and checks the length
        /// between them; if it is not 36, the search resumes at that closing '#', which then acts
        /// as the next opening one. Returns empty when there is no note, no such run, or a '#'
        /// without a later partner.
        /// </summary>
        public string MSWGuid
        {
            get
            {
                var n = MSWNote;
                if (n != null)
                {
                    for (int i = n.IndexOf('#'); i >= 0; i = n.IndexOf('#', i))
                    {
                        i++;
                        int j = n.IndexOf('#', i);
                        if (j < 0)
                            return "";
                        if (j - i == 36)
                        {
                            return n.Substring(i, j - i);
                        }
                    }
                }
                return "";
            }
        }

        public string Type
        {
            get
            {
                return m_type;
            }
        }

        public string FieldName
        {
            get
            {
                return m_ffname;
            }
        }

        /// <summary>
        /// Raw RTF of the result group; m_valueGroup is assigned only in ParseValue, so this
        /// depends on a \fldrslt group having been parsed.
        /// </summary>
        public string Value
        {
            get
            {
                return m_valueGroup.Text;
            }
        }

        /// <summary>
        /// Plain text of the result, with paragraph, line, page and column breaks turned into '\n'.
        /// </summary>
        public string ValueText
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                AddGroupTexts(m_valueGroup, sb);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Constructor to make a disposable field with value
        /// </summary>
        public GRTFField(string value) : base(null)
        {
            // Only a value starting with MSWField: sets anything: the trimmed rest becomes the
            // name and both types are fixed, so setTypes is never consulted; MSWField: Total gives
            // the name Total. The field is built with a null document and no tags.
            if (!string.IsNullOrEmpty(value))
            {
                if (value.StartsWith("MSWField:"))
                {
                    m_name = value.Substring("MSWField:".Length).Trim();
                    m_fieldType = GFieldType.formfield;
                    m_mbType = GMBType.field;
                }
            }
        }

        /// <summary>
        /// Constructor from parsed group
        /// </summary>
        public GRTFField(GRTFParsedDocument doc, GRTFGroup g) : base(doc)
        {
            // Shares the parsed group's tags and offsets, then parses its own children.
            // ParseSubCmd does not match the leading field keyword, so ParseSubGroup walks the
            // plain child groups in document order, handling \fldinst before \fldrslt when it
            // comes first. Groups already turned into nested GRTFField objects are not walked, so
            // their parts cannot overwrite this field's state.
            this.m_tags = g.Tags;
            this.OffsetStart = g.OffsetStart;
            this.OffsetEnd = g.OffsetEnd;
            ParseSubGroup(this);
        }
        /// <summary>
        /// Replaces the field's result with value, split on '\n' into text runs separated by \par
        /// commands; for "a\nb" the group becomes InstanceRtf, a, \par, b. An empty value is
        /// written as five spaces. For a MACROBUTTON MSWField field a second pass works on the
        /// instruction group: when a ')' is found its macro text is cut back to the closing
        /// parenthesis, every later tag in that group is removed, and the same lines are appended
        /// there.
        /// </summary>
        public void SetValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                value = "     ";
            var g = m_valueGroup;
            if (g != null)
            {
                g.Clear();
                g.AddRtf(InstanceRtf);
                for (; ; )
                {
                    bool afterFirst = false;
                    foreach (var t in value.Split('\n'))
                    {
                        if (afterFirst)
                            g.Add(new GRTFCommand(Document, "\\par"));
                        else
                            afterFirst = true;
                        g.Add(new GRTFText(Document, t));
                    }
                    // Second pass only for macro buttons: g switches to the instruction group,
                    // which makes this condition false next time round, so the loop runs at most
                    // twice.
                    if (FieldType == GFieldType.macrobutton && g != m_instg)
                    {
                        g = m_instg;
                        // Once the macro text is rewritten, delmode removes every following tag; i
                        // advances only when nothing was removed, because RemoveAt shifts the next
                        // tag into slot i.
                        bool delmode = false;
                        for (int i = 0; i < g.Tags.Count;)
                        {
                            if (delmode)
                                g.Tags.RemoveAt(i);
                            else
                            {
                                var tt = g.Tags[i];
                                if (tt is GRTFText)
                                {
                                    var et = (tt as GRTFText).ValueText;
                                    int l = "MACROBUTTON MSWField(".Length;
                                    if (et.StartsWith("MACROBUTTON MSWField("))
                                    {
                                        // The ')' is looked up in InstanceType from the end of the
                                        // prefix; MACROBUTTON MSWField(Name) old text is cut to
                                        // MACROBUTTON MSWField(Name) plus a space, and the value
                                        // lines are then appended after it.
                                        int le = InstanceType.IndexOf(')', l);
                                        if (le > 0)
                                        {
                                            et = InstanceType.Substring(0, le + 1) + " ";
                                            (tt as GRTFText).SetText(et);
                                            delmode = true;
                                        }
                                    }
                                }
                                ++i;
                            }
                        }
                        continue;
                    }
                    break;
                }
            }
        }
        /// <summary>
        /// Dispatches a group by its first tag when that tag is command-typed and its keyword is
        /// one of the field parts; true means the group was consumed and callers do not look inside
        /// it. datafield groups are consumed with no effect, so their contents are never searched.
        /// </summary>
        private bool ParseSubCmd(GRTFGroup g)
        {
            if (typeof(GRTFCommand).IsAssignableFrom(g.Tags[0].GetType()))
            {
                var c = (GRTFCommand)g.Tags[0];
                switch (c.Command)
                {
                    case "fldinst": ParseInst(g); return true;
                    case "fldrslt": ParseValue(g); return true;
                    case "formfield": ParseFF(g); return true;
                    case "ffstattext": ParseFFStat(g); return true;
                    case "ffname": ParseFFName(g); return true;
                    case "datafield": return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Depth-first walk that appends text runs and turns par, line, page and column commands
        /// into '\n'; other commands are dropped and nested groups, fields included, are walked.
        /// </summary>
        private void AddGroupTexts(GRTFGroup group, StringBuilder b)
        {
            foreach (var t in group.Tags)
            {
                var tt = t as GRTFText;
                if (tt != null)
                    b.Append(tt.ValueText);
                var c = t as GRTFCommand;
                if (c != null)
                {
                    var s = c.Command;
                    if (s == "par" || s == "line" || s == "page" || s == "column")
                        b.Append('\n');
                }
                else
                {
                    var gr = t as GRTFGroup;
                    if (gr != null)
                        AddGroupTexts(gr, b);
                }
            }
        }
        /// <summary>
        /// A group that ParseSubCmd recognizes stops the descent; otherwise only exact GRTFGroup
        /// children are visited.
        /// </summary>
        private void ParseSubGroup(GRTFGroup g)
        {
            if (ParseSubCmd(g))
                return;
            foreach (var t in g.Tags)
            {
                if (t.GetType() == typeof(GRTFGroup))
                    ParseSubGroup((GRTFGroup)t);
            }
        }
        /// <summary>
        /// Gathers the instruction: commands go into inst and text into m_instt, recursing into
        /// plain subgroups. At the root the first tag, the \*\fldinst destination itself, is
        /// skipped; a nested group that is itself a field part goes to ParseSubCmd instead.
        /// Scanning a group stops at its first GRTFDestination.
        /// </summary>
        private void ParseInstGroup(bool root, StringBuilder inst, GRTFGroup g)
        {
            int from = root ? 1 : 0;
            if (!root && ParseSubCmd(g))
                return;
            for (int i = from; i < g.Tags.Count; i++)
            {
                var c = g.Tags[i];
                if (c.GetType() == typeof(GRTFDestination))
                    break;
                if (typeof(GRTFCommand).IsAssignableFrom(c.GetType()))
                {
                    var gc = (GRTFCommand)c;
                    // insrsid commands are left out of the collected formatting.
                    if (gc.Command == "insrsid")
                        continue;
                    // A command is skipped when its text already occurs anywhere in inst, so
                    // repeats across text runs are kept once; this is a substring test, so \b is
                    // also skipped once \b0 is present.
                    if (!inst.ToString().Contains(gc.Text))
                        inst.Append(gc.Text);
                }
                else if (c.GetType() == typeof(GRTFText))
                {
                    // Text from different groups is concatenated; m_instg ends up at the last
                    // group that supplied text, which SetValue rewrites for macro buttons.
                    m_instt += ((GRTFText)c).ValueText;
                    m_instg = g;
                }
                else if (c.GetType() == typeof(GRTFGroup))
                    ParseInstGroup(false, inst, (GRTFGroup)c);
            }
        }
        /// <summary>
        /// Requires the group to start with the starred \fldinst destination. After collecting, the
        /// text is trimmed and, for MACROBUTTON MSW instructions, the name is taken between the
        /// first '(' and the next ')': MACROBUTTON MSWField(Customer[note]) gives Customer[note];
        /// without a ')' the name runs to the end.
        /// </summary>
        private void ParseInst(GRTFGroup g)
        {
            StringBuilder inst = new StringBuilder();
            if (g.Tags[0].Text != "\\*\\fldinst")
                throw new GDocumentException(21000005, 21050003);

            ParseInstGroup(true, inst, g);
            m_instr = inst.ToString();
            m_instt = m_instt.Trim();
            if (m_instt.StartsWith("MACROBUTTON MSW", StringComparison.Ordinal))
            {
                int k = InstanceType.IndexOf('(') + 1;
                int l = InstanceType.IndexOf(')', k);
                if (l > 0)
                    m_name = InstanceType.Substring(k, l - k);
                else
                    m_name = InstanceType.Substring(k);
            }
        }

        /// <summary>
        /// Expects the starred \formfield destination followed by one group; that group's commands
        /// are concatenated into Type, and its subgroups such as ffname and ffstattext go through
        /// ParseSubGroup, which hands them to ParseFFName and ParseFFStat.
        /// </summary>
        private void ParseFF(GRTFGroup g)
        {
            StringBuilder inst = new StringBuilder();
            if (g.Tags[0].Text != "\\*\\formfield")
                throw new GDocumentException(21000006, 21050003);
            if (g.Tags[1].GetType() != typeof(GRTFGroup))
                throw new GDocumentException(21000007, 21050003);

            var gt = (GRTFGroup)g.Tags[1];
            for (int i = 0; i < gt.Tags.Count; i++)
            {
                var c = gt.Tags[i];
                if (typeof(GRTFCommand).IsAssignableFrom(c.GetType()))
                    inst.Append(c.Text);
                else if (c.GetType() == typeof(GRTFGroup))
                    ParseSubGroup((GRTFGroup)c);
            }
            m_type = inst.ToString();
        }

        /// <summary>
        /// The status text names the field when it begins with MSWField:, e.g. MSWField: Total
        /// gives Total; this replaces any name set earlier from a macro button instruction.
        /// </summary>
        private void ParseFFStat(GRTFGroup g)
        {
            if (g.Tags[0].Text != "\\*\\ffstattext")
                throw new GDocumentException(21000008, 21050003);
            if (g.Tags[1].GetType() != typeof(GRTFText))
                throw new GDocumentException(21000009, 21050003);
            var txt = g.Tags[1].Text;
            if (txt.StartsWith("MSWField:"))
                m_name = txt.Substring("MSWField:".Length).Trim();
        }

        /// <summary>
        /// The second tag must be a text run; its Text becomes FieldName unchanged.
        /// </summary>
        private void ParseFFName(GRTFGroup g)
        {
            if (g.Tags[0].Text != "\\*\\ffname")
                throw new GDocumentException(21000010, 21050003);
            if (g.Tags[1].GetType() != typeof(GRTFText))
                throw new GDocumentException(21000011, 21050003);
            m_ffname = g.Tags[1].Text;
        }

        /// <summary>
        /// Picks the result group: with nothing after \fldrslt a new group holding only InstanceRtf
        /// is made; with exactly one child group that group itself is used, so edits land in the
        /// parsed tree; otherwise a new group holds the remaining tags. InstanceRtf is already set
        /// here when \fldinst came earlier in the field.
        /// </summary>
        private void ParseValue(GRTFGroup g)
        {
            if (g.Tags[0].Text != "\\fldrslt")
                throw new GDocumentException(21000012, 21050003);
            if (g.Tags.Count <= 1)
            {
                m_valueGroup = new GRTFGroup(Document);
                m_valueGroup.AddRtf(InstanceRtf);
                return;
            }
            if (g.Tags.Count == 2 && g.Tags[1].GetType() == typeof(GRTFGroup))
            {
                m_valueGroup = (GRTFGroup)g.Tags[1];
                return;
            }
            m_valueGroup = new GRTFGroup(Document);
            for (int i = 1; i < g.Tags.Count; i++)
                m_valueGroup.Add(g.Tags[i]);
        }

        /// <summary>
        /// Matches InstanceType by ordinal comparison: FORMTEXT exactly, or one of the MACROBUTTON
        /// prefixes, each including its opening parenthesis. If none matches, both types stay
        /// unknown.
        /// </summary>
        private void setTypes()
        {
            if (InstanceType.Equals("FORMTEXT", StringComparison.Ordinal))
            {
                m_fieldType = GFieldType.formfield;
                m_mbType = GMBType.field;
                return;
            }
            if (InstanceType.StartsWith("MACROBUTTON MSWField(", StringComparison.Ordinal))
            {
                m_fieldType = GFieldType.macrobutton;
                m_mbType = GMBType.field;
                return;
            }
            if (InstanceType.StartsWith("MACROBUTTON MSWBeginSectionBody(", StringComparison.Ordinal))
            {
                m_fieldType = GFieldType.section;
                m_mbType = GMBType.body;
                return;
            }
            if (InstanceType.StartsWith("MACROBUTTON MSWEndSection(", StringComparison.Ordinal))
            {
                m_fieldType = GFieldType.section;
                m_mbType = GMBType.end;
                return;
            }
            if (InstanceType.StartsWith("MACROBUTTON MSWBeginSectionHeader(", StringComparison.Ordinal))
            {
                m_fieldType = GFieldType.section;
                m_mbType = GMBType.header;
                return;
            }
            if (InstanceType.StartsWith("MACROBUTTON MSWBeginSectionFooter(", StringComparison.Ordinal))
            {
                m_fieldType = GFieldType.section;
                m_mbType = GMBType.footer;
                return;
            }
        }
    }

    #region Lexer
    /// <summary>
    /// Lexer "tag"
    /// </summary>
    public class GRTFLexer
    {
        /// <summary>
        /// Stream offset at which the current token began, -1 when the stream cannot seek; set by
        /// Read before each token.
        /// </summary>
        public long OffsetStart = -1;
        private Encoding m_enc;
        private GRTFLexerTag m_tag;
        private string m_atext;
        private Stream m_input;
        /// <summary>
        /// One character of lookahead; while it is set the stream has already moved one byte past
        /// it, which Offset corrects for.
        /// </summary>
        private char? m_peeked;
        public Encoding Encoding
        {
            get
            {
                return m_enc;
            }
            set
            {
                m_enc = value;
            }
        }
        public GRTFLexerTag Current { get { return m_tag; } }
        /// <summary>
        /// Offset of the next unread character.
        /// </summary>
        public long Offset
        {
            get
            {
                if (m_input == null || !m_input.CanSeek)
                    return -1;
                long pp = m_input.Position;
                if (m_peeked != null)
                    --pp;
                return pp;
            }
        }
        public string Text { get { return m_atext; } }
        public GRTFLexer(Stream s)
        {
            m_enc = Encoding.ASCII;
            m_input = s;
        }
        public GRTFLexer(Stream inp, Encoding e)
        {
            m_enc = e;
            m_input = inp;
        }
        /// <summary>
        /// Advances to the next token and returns false only at end of stream; Current and Text
        /// then describe that token.
        /// </summary>
        public bool Next()
        {
            m_tag = Read();
            return m_tag != GRTFLexerTag.EOF;
        }
        /// <summary>
        /// Returns the next character without consuming it, or -1 at end of stream, which is not
        /// stored. Bytes 0 to 31, such as line breaks and tabs, are dropped, and bytes from 127 up
        /// are decoded one at a time with the current encoding.
        /// </summary>
        private int PeekChar()
        {
            if (m_peeked != null)
                return m_peeked.Value;
            int c;
            do
            {
                c = m_input.ReadByte();
            } while (c >= 0 && c < 32);
            if (c >= 127)
                c = m_enc.GetChars(new byte[] { (byte)c }, 0, 1)[0];
            if (c >= 0) m_peeked = (char)c;
            return c;
        }
        /// <summary>
        /// Consumes and returns the next character, taking the peeked one first; filtering and
        /// decoding match PeekChar.
        /// </summary>
        int ReadChar()
        {
            if (m_peeked != null)
            {
                int ret = (char)m_peeked;
                m_peeked = null;
                return ret;
            }
            int c;
            do
            {
                //-1 eof, 0-31 whitespace
                c = m_input.ReadByte();
            } while (c >= 0 && c < 32);
            if (c >= 127)
                c = m_enc.GetChars(new byte[] { (byte)c }, 0, 1)[0];
            return c;
        }

        /// <summary>
        /// Called after a backslash. A lowercase letter starts a keyword: more letters, then an
        /// optional '-' or digit run, then one delimiting space that is consumed but not kept. \'hh
        /// becomes one decoded text character, \~ a non-breaking space and \\, \{ and \} the
        /// literal character. Any other character yields a two-character SYMBOL such as \*.
        /// </summary>
        GRTFLexerTag ReadCommand()
        {
            StringBuilder sb = new StringBuilder("\\");
            try
            {
                char c = (char)ReadChar();

                if (c >= 'a' && c <= 'z')
                {
                    sb.Append(c);

                    // a-aA
                    while (true)
                    {
                        // At end of stream PeekChar returns -1, which as a char is neither a
                        // letter nor a digit, so these loops stop.
                        c = (char)PeekChar();
                        if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z'))
                            break;
                        ReadChar();
                        sb.Append(c);
                    }

                    // n-nn
                    if (c == '-' || c >= '0' && c <= '9')
                    {
                        ReadChar();
                        sb.Append(c);
                        while (true)
                        {
                            c = (char)PeekChar();
                            if (c < '0' || c > '9')
                                break;
                            ReadChar();
                            sb.Append(c);
                        }
                    }

                    if (c == ' ')
                        ReadChar();

                    return GRTFLexerTag.COMMAND;
                }

                // The two hex digits are read as raw characters and the byte is decoded with the
                // lexer's current encoding, which \ansicpg may have changed.
                if (c == '\'')
                {
                    byte b = byte.Parse(new string(new char[] {(char)ReadChar(),(char)ReadChar()}), 
                        System.Globalization.NumberStyles.AllowHexSpecifier);
                    char ch = Encoding.GetChars(new byte[] {b})[0];
                    sb[0] = ch;
                    return GRTFLexerTag.TEXT;
                }
                if (c == '~')
                {
                    sb[0] = '\u00A0'; // NBSP
                    return GRTFLexerTag.TEXT;
                }
                
                if (c == '\\' || c == '{' || c == '}')
                {
                    sb[0] = c;
                    return GRTFLexerTag.TEXT;
                }
                
                sb.Append(c);
                return GRTFLexerTag.SYMBOL;
            }
            finally
            {
                // Set in finally so Text always matches the token just returned.
                m_atext = sb.ToString();
            }
        }
        
        /// <summary>
        /// Gathers a text run up to the next backslash, brace or end of stream, leaving that
        /// character for the next Read.
        /// </summary>
        GRTFLexerTag ReadText(char fch)
        {
            StringBuilder sb = new StringBuilder(fch.ToString());
            try
            {
                while (true)
                {
                    int c = PeekChar();
                    if (c == '\\' || c == -1 || c == '{' || c == '}')
                        break;
                    sb.Append((char)ReadChar());
                }
                return GRTFLexerTag.TEXT;
            }
            finally
            {
                m_atext = sb.ToString();
            }
        }
        
        /// <summary>
        /// Records the token's start offset before reading, then branches on the first character.
        /// </summary>
        GRTFLexerTag Read()
        {
            OffsetStart=Offset;
            m_atext = null;
            int c = ReadChar();
            if (c == -1)
                return GRTFLexerTag.EOF;
            else if (c == '\\')
                return ReadCommand();
            else if (c == '{')
                return GRTFLexerTag.BGROUP;
            else if (c == '}')
                return GRTFLexerTag.EGROUP;
            return ReadText((char)c);
        }
    }
    #endregion

    #region Parser
    /// <summary>
    /// Root of the parsed tree; it holds \rtf1 and the top-level controls, and keeps the encoding
    /// set by \ansicpg so it can be read after parsing.
    /// </summary>
    public class GRTFParsedDocument : GRTFGroup
    {
        internal Encoding m_enc;
        private GRTFLexer m_lex;
        public Encoding Encoding { get { return m_enc; } }
        public GRTFLexer Lexer { get { return m_lex; } }
        /// <summary>
        /// Each call walks the tree anew and returns a fresh array, searching only plain groups as
        /// RecursiveFind does.
        /// </summary>
        public GRTFField[] GetFields()
        {
            List<GRTFField> l = new List<GRTFField>();
            RecursiveFind(l);
            return l.ToArray();
        }
        public GRTFControl[] GetFieldsWithOptional()
        {
            List<GRTFControl> l = new List<GRTFControl>();
            RecursiveFindFieldAndOptional<GRTFControl>(l);
            return l.ToArray();
        }
        public GRTFParsedDocument() : base(null)
        {
        }
        public GRTFParsedDocument(GRTFLexer lex) : this()
        {
            this.m_lex = lex;
        }

    }
    internal class GRTFParser
    {
        private GRTFLexer m_lex;
        /// <summary>
        /// Registers the code-page provider so Encoding.GetEncoding can resolve the Windows code
        /// page numbers that \ansicpg gives.
        /// </summary>
        static GRTFParser()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
        public GRTFParser(Stream s)
        {
            m_lex = new GRTFLexer(s);
        }
        public GRTFParser(Stream inp, Encoding e)
        {
            m_lex = new GRTFLexer(inp, e);
        }
        /// <summary>
        /// Reads tokens into g until g's closing brace, which records OffsetEnd and returns, or
        /// until end of stream. Each '{' recurses, and the finished child is swapped for a field or
        /// font table when its first tag is a plain command with a known keyword, before it is
        /// added to g.
        /// </summary>
        public void ParseGroup(GRTFParsedDocument doc, GRTFGroup g)
        {
            while (m_lex.Next())
            {
                var tag = m_lex.Current;
                switch (tag)
                {
                    case GRTFLexerTag.SYMBOL:
                        {
                            // \* must be followed by a command keyword; the pair becomes one
                            // destination node, otherwise parsing fails.
                            if (m_lex.Text == "\\*")
                            {
                                m_lex.Next();
                                if (m_lex.Current != GRTFLexerTag.COMMAND)
                                    throw new GDocumentException(21000004, 21050002);
                                g.Add(new GRTFDestination(doc, m_lex.Text, g));
                            }
                            else
                            {
                                g.Add(new GRTFSymbol(doc, m_lex.Text));
                            }
                            break;
                        }
                    case GRTFLexerTag.BGROUP:
                        {
                            var ng = new GRTFGroup(doc);
                            // Offset is already past the '{', so one is subtracted to point at the
                            // brace itself.
                            ng.OffsetStart = m_lex.Offset - 1; // char '{'
                            ParseGroup(doc, ng);
                            if (ng.Tags.Count > 0 
                                && ng.Tags[0].GetType() == typeof(GRTFCommand))
                            {
                                var c = (GRTFCommand)ng.Tags[0];
                                ConvertKnownGroups(doc, c.Command, ref ng);
                            }
                            g.Add(ng);
                            break;                            
                        }
                    case GRTFLexerTag.EGROUP:
                        {
                            g.OffsetEnd = m_lex.Offset;
                            return;
                        }
                    case GRTFLexerTag.COMMAND:
                        {
                            var c = new GRTFCommand(doc, m_lex.Text, g);
                            // From here on the lexer decodes bytes with the named code page, and
                            // the document remembers it.
                            if (c.Command == "ansicpg")
                            {
                                m_lex.Encoding = Encoding.GetEncoding(c.Argument);
                                doc.m_enc = m_lex.Encoding;
                            }
                            g.Add(c);
                        }
                        break;
                    case GRTFLexerTag.TEXT:
                        {
                            g.Add(new GRTFText(doc, m_lex.Text));
                            break;
                        }
                }
            }
        }


        /// <summary>
        /// Parse document from stream and creates internal representation.
        /// </summary>
        /// 
        public GRTFParsedDocument Parse()
        {
            // The stream must begin with '{' followed by the \rtf1 keyword, else a
            // GDocumentException is thrown. The header command is re-added to the root, and
            // ParseGroup then reads up to the matching closing brace.
            GRTFParsedDocument doc = new GRTFParsedDocument(m_lex);
            m_lex.Next();
            if (m_lex.Current != GRTFLexerTag.BGROUP)
            {
                throw new GDocumentException(21000001,21050001);
            }
            m_lex.Next();
            if (m_lex.Current != GRTFLexerTag.COMMAND)
            {
                throw new GDocumentException(21000002, 21050001);
            }
            if (m_lex.Text != "\\rtf1")
            {
                throw new GDocumentException(21000003, 21050001);
            }
            doc.Add(new GRTFCommand(doc, @"\rtf1"));
            ParseGroup(doc, doc);
            return doc;
        }

        /// <summary>
        /// Replaces ng through ref so the caller adds the converted node; other keywords leave it
        /// unchanged.
        /// </summary>
        private void ConvertKnownGroups(GRTFParsedDocument doc, string command, ref GRTFGroup ng)
        {
            switch (command)
            {
                case GRtfUtils._field:
                    {
                        ng = new GRTFField(doc, ng);
                        break;
                    }
                case GRtfUtils._fonttable:
                    {
                        ng = new GRTFFonttable(doc, ng);
                        break;
                    }
            }
        }
    }
    #endregion

    /// <summary>
    /// Parsed document with MSWord tags like \\field, \\MSWField
    /// </summary>
    public class GRTFDocument : GDocument
    {
        /// <summary>
        /// Stays null when the path constructor finds no file or load gets a null or unreadable
        /// stream.
        /// </summary>
        private GRTFParsedDocument m_doc;

        /// <summary>
        /// Get array of GRTFFields
        /// </summary>
        public GRTFField[] Fields
        {
            get
            {
                return m_doc.GetFields();
            }
        }
        /// <summary>
        /// Get array of GRTFFields AND GRTFGroups which are optional
        /// </summary>
        public GRTFControl[] FieldsWithOptional
        {
            get
            {
                return m_doc.GetFieldsWithOptional();
            }
        }

        /// <summary>
        /// The root's live child list; changes made through it alter what SaveTo writes.
        /// </summary>
        public List<GRTFControl> Tags
        {
            get
            {
                return m_doc.Tags;
            }
        }

        /// <summary>
        /// Looks only at the root's direct children.
        /// </summary>
        public GRTFFonttable FontTable
        {
            get
            {
                return Tags.OfType<GRTFFonttable>().FirstOrDefault();
            }
        }
        /// <summary>
        /// Create document from file. File can be typical Rich Text Format.
        /// Word MSW macrobuttons are recognized as macrofields.
        /// </summary>
        /// 
        public GRTFDocument(string path)
        {
            // An empty or missing path leaves the document unloaded rather than throwing.
            if (!String.IsNullOrEmpty(path) && File.Exists(path))
            {
                using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    load(s);
                }
            }
        }

        public GRTFDocument(string name, Stream s)
        {
            load(s);
        }

        /// <summary>
        /// Reads six bytes and compares them with the RTF header {\rtf1; the finally rewinds the
        /// stream to its start whether or not they match, which is why a seekable stream is
        /// required.
        /// </summary>
        public static bool Check(GDocumentCheckContext context)
        {
            if (!context.Stream.CanSeek)
                return false;
            //
            try
            {
                var bts = new byte[6];
                context.Stream.Read(bts, 0, 6);
                return new string(Encoding.ASCII.GetChars(bts)) == "{\\rtf1";
            }
            finally
            {
                context.Stream.Seek(0, SeekOrigin.Begin);
            }
        }

        private void load(Stream stream)
        {
            if (stream != null && stream.CanRead)
            {
                // Starts with the ASCII decoding that the single-argument parser uses, until an
                // \ansicpg command changes it.
                var pars = new GRTFParser(stream);
                m_doc = pars.Parse();
            }
        }

        /// <summary>
        /// Esport Key Value pairs from Fields
        /// </summary>
        /// <returns>System.Data.Dataset</returns>
        public override System.Data.DataSet Extract()
        {
            // Keys each value by MSWName when present, else by FieldName; fields with neither are
            // skipped.
            GDocumentDataSet ds = new GDocumentDataSet();
            foreach (var t in Fields)
            {
                if (t.MSWName != null)
                    ds.AddValue(t.MSWName, t.ValueText);
                else if (t.FieldName != null)
                    ds.AddValue(t.FieldName, t.ValueText);
            }
            return ds;
        }

        /// <summary>
        /// Fill data in desired RTF field, datarow can be of type string or DataRow 
        /// </summary>
        public override void Feed(System.Data.DataRow data)
        {
            // Tries MSWName first and falls back to FieldName only when that finds no match.
            foreach (var f in Fields)
            {
                if (!FeedMethod(data, f, f.MSWName))
                    FeedMethod(data, f, f.FieldName);
            }
        }

        /// <summary>
        /// Matches name against the row's columns: first exactly, then as TableName.Column where
        /// the prefix must equal the row's table name; Order.Total matches column Total of a table
        /// named Order. Only the first dot splits, so a.b.c looks for column b.c. Returns true once
        /// a value was written.
        /// </summary>
        private bool FeedMethod(DataRow data, GRTFField f, string name)
        {
            if (name == null)
                return false;
            if (data.Table.Columns.Contains(name))
            {
                var direct = data[name].ToString();
                f.SetValue(direct);
                return true;
            }
            var p = name.Split(new[] { '.' }, 2);
            if (p.Length != 2)
                return false;
            if (data.Table.TableName != p[0])
                return false;
            name = p[1];
            if (data.Table.Columns.Contains(name))
            {
                var value = data[name].ToString();
                f.SetValue(value);
                return true;
            }
            return false;
        }

        public override void ReplaceHeader(string text, string fontName, float fontSize, Zarovnani zarovnani)
        {
            throw new GNotImplementedException(21000020);
        }

        /// <summary>
        /// Saves RTF
        /// </summary>
        public override void SaveTo(string name, Stream s)
        {
            // Renders the whole tree through the recursive Text property and encodes it with
            // Encoding.Default.
            var t = m_doc.Text;
            var bytes = Encoding.Default.GetBytes(t);
            s.Write(bytes, 0, bytes.Length);
        }

    }
}
