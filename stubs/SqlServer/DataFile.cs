// The SQL Server stand-in's data file: the answers that the stand-in gives, written by the user.
//
//   # a comment
//   when <text>
//   <column><TAB><column>...
//   <value><TAB><value>...
//
// Blocks are separated by a blank line. The first block whose `when` text is found in a statement
// answers it (case ignored, any run of white space counts as one space) with its rows as one result
// set; `NULL` is a null. A block whose second line is `error <message>` answers with a SQL error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public class Answer
    {
        public string When;
        public string Error;
        public List<string> Columns = new List<string>();
        public List<string[]> Rows = new List<string[]>();
    }

    public static class DataFile
    {
        public static List<Answer> Load(string path)
        {
            List<Answer> answers = new List<Answer>();
            Answer current = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.TrimEnd('\r');
                if (line.Trim() == string.Empty)
                {
                    current = null;
                    continue;
                }
                if (line.StartsWith("#"))
                {
                    continue;
                }
                if (current == null)
                {
                    if (!line.StartsWith("when ", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new FormatException(string.Format("{0}: a block starts with 'when <text>', not \"{1}\"", path, line));
                    }
                    current = new Answer { When = Normalize(line.Substring(5)) };
                    answers.Add(current);
                }
                else if (current.Columns.Count == 0 && current.Error == null)
                {
                    if (line.StartsWith("error ", StringComparison.OrdinalIgnoreCase))
                    {
                        current.Error = line.Substring(6).Trim();
                    }
                    else
                    {
                        current.Columns.AddRange(line.Split('\t'));
                    }
                }
                else
                {
                    string[] values = new string[current.Columns.Count];
                    string[] fields = line.Split('\t');
                    for (int i = 0; i < values.Length && i < fields.Length; i++)
                    {
                        values[i] = fields[i] == "NULL" ? null : fields[i];
                    }
                    current.Rows.Add(values);
                }
            }
            return answers;
        }

        // The first answer whose `when` text stands in the statement, or null.
        public static Answer Find(List<Answer> answers, string statement)
        {
            string text = Normalize(statement);
            foreach (Answer answer in answers)
            {
                if (text.IndexOf(answer.When, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return answer;
                }
            }
            return null;
        }

        static string Normalize(string text)
        {
            return Regex.Replace(text, @"\s+", " ").Trim();
        }
    }
}
