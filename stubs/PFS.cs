// Stand-in for the maker's DHI.PFS setup-file reader (not used here): it reads the plain text
// setup format with nested [SECTION] ... EndSect blocks and "keyword = value, value" lines, and
// offers only the members that Program.ReadPFS calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DHI.PFS
{
    public class PFSFile
    {
        private readonly List<PFSSection> targets = new List<PFSSection>();
        private readonly string path;

        /// <summary>
        /// readOnly is ignored because this stub can only read, while the library's PFSFile also
        /// lets a file opened for writing be changed and saved.
        /// </summary>
        public PFSFile(string fileName, bool readOnly)
        {
            path = Path.GetFullPath(fileName);
            string folder = Path.GetDirectoryName(path);
            var open = new Stack<PFSSection>();
            int lineNumber = 0;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                lineNumber++;
                string line = SplitOutsideQuotes(rawLine, "//")[0].Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var section = new PFSSection(line.Substring(1, line.Length - 2).Trim());
                    if (open.Count == 0)
                    {
                        targets.Add(section);
                    }
                    else
                    {
                        open.Peek().Sections.Add(section);
                    }
                    open.Push(section);
                }
                else if (line == "EndSect")
                {
                    if (open.Count == 0)
                    {
                        throw new FormatException("EndSect without a section at line " + lineNumber + " of " + path);
                    }
                    open.Pop();
                }
                else
                {
                    int eq = line.IndexOf('=');
                    if (eq < 1 || open.Count == 0)
                    {
                        throw new FormatException("Line " + lineNumber + " of " + path + " is not a keyword line: " + line);
                    }
                    var keyword = new PFSKeyword(line.Substring(0, eq).Trim());
                    foreach (string value in SplitOutsideQuotes(line.Substring(eq + 1), ","))
                    {
                        keyword.Parameters.Add(new PFSParameter(keyword.Name, value.Trim(), folder));
                    }
                    open.Peek().Keywords.Add(keyword);
                }
            }
            if (open.Count > 0)
            {
                throw new FormatException("Section " + open.Peek().Name + " has no EndSect in " + path);
            }
        }

        public PFSSection GetTarget(string name, int index)
        {
            return PFSSection.Find(targets, name, index, "Target", path);
        }

        // Splits text at each separator that stands outside a 'string' or a |file name|, so that a
        // comment starts at such a // and values are parted by such commas.
        private static List<string> SplitOutsideQuotes(string text, string separator)
        {
            var parts = new List<string>();
            char quote = '\0';
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                }
                else if (c == '\'' || c == '|')
                {
                    quote = c;
                }
                else if (string.CompareOrdinal(text, i, separator, 0, separator.Length) == 0)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + separator.Length;
                    i = start - 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }
    }

    public class PFSSection
    {
        internal readonly List<PFSSection> Sections = new List<PFSSection>();
        internal readonly List<PFSKeyword> Keywords = new List<PFSKeyword>();

        internal PFSSection(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public PFSSection GetSection(string name, int index)
        {
            return Find(Sections, name, index, "Section", Name);
        }

        public PFSKeyword GetKeyword(string name, int index)
        {
            List<PFSKeyword> found = Keywords.FindAll(k => k.Name == name);
            if (index < 1 || index > found.Count)
            {
                throw new KeyNotFoundException("Keyword '" + name + "' (" + index + ") not found in section " + Name);
            }
            return found[index - 1];
        }

        public int GetKeywordsCount(string name)
        {
            return Keywords.FindAll(k => k.Name == name).Count;
        }

        internal static PFSSection Find(List<PFSSection> list, string name, int index, string kind, string parent)
        {
            List<PFSSection> found = list.FindAll(s => s.Name == name);
            if (index < 1 || index > found.Count)
            {
                throw new KeyNotFoundException(kind + " '" + name + "' (" + index + ") not found in " + parent);
            }
            return found[index - 1];
        }
    }

    public class PFSKeyword
    {
        internal readonly List<PFSParameter> Parameters = new List<PFSParameter>();

        internal PFSKeyword(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public PFSParameter GetParameter(int index)
        {
            if (index < 1 || index > Parameters.Count)
            {
                throw new IndexOutOfRangeException("Keyword '" + Name + "' has no parameter " + index);
            }
            return Parameters[index - 1];
        }
    }

    public class PFSParameter
    {
        private readonly string keyword;
        private readonly string text;
        private readonly string folder;

        internal PFSParameter(string keyword, string text, string folder)
        {
            this.keyword = keyword;
            this.text = text;
            this.folder = folder;
        }

        public int ToInt()
        {
            int value;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                throw new FormatException("Keyword '" + keyword + "': '" + text + "' is not an integer");
            }
            return value;
        }

        public double ToDouble()
        {
            double value;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                throw new FormatException("Keyword '" + keyword + "': '" + text + "' is not a number");
            }
            return value;
        }

        public override string ToString()
        {
            return Unquote('\'');
        }

        public string ToFileNamePath()
        {
            string name = Unquote('|').Replace('\\', Path.DirectorySeparatorChar);
            return Path.GetFullPath(Path.Combine(folder, name));
        }

        public string ToResultFileNamePath()
        {
            return ToFileNamePath();
        }

        private string Unquote(char quote)
        {
            if (text.Length >= 2 && text[0] == quote && text[text.Length - 1] == quote)
            {
                return text.Substring(1, text.Length - 2);
            }
            return text;
        }
    }
}
