// Stand-in for the desktop platform's CSV reader, which can't be had here.
using System.Collections.Generic;
using System.Text;

namespace Alnotor.MobileSMARTS.Desktop
{
    public static class CsvParser
    {
        /// <summary>
        /// Splits one line on the separator from the start position. A field in quotes may hold the
        /// separator, and a doubled quote inside it is one quote. Null for an empty line.
        /// </summary>
        public static List<string> ParseLine(string line, char separator, int start)
        {
            if (string.IsNullOrEmpty(line) || start >= line.Length)
            {
                return null;
            }
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = start; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c != '"')
                    {
                        field.Append(c);
                    }
                    else if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == separator)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            fields.Add(field.ToString());
            return fields;
        }
    }
}
