/*
 * Turns a list of T into CSV text and back, one line per item. Read and Write share one array of
 * T's instance fields, public and private, so a column's place stands for the same field both
 * ways. Values go to text with the invariant culture, and text comes back by each field's type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace MellaTor.IdVaultCore.DataStore
{
    /// <summary>
    /// Reads and writes a list as comma separated lines, one item a line, one column for each
    /// instance field of T (private ones too) in the order T declares them.
    /// </summary>
    public static class CSVStream<T> where T : new()
    {
        /// <summary>
        /// Includes the private backing fields of auto-properties, so each auto-property also gets
        /// a column.
        /// </summary>
        private static readonly FieldInfo[] fields = typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        public static List<T> Read(Stream source)
        {
            List<T> list = new List<T>();
            StreamReader reader = new StreamReader(source, Encoding.UTF8);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // An empty line gives no item.
                if (line.Length == 0)
                    continue;

                List<string> values = SplitLine(line);
                T item = new T();
                // SetValue goes to this box, so fields of a struct T are set on the box and kept
                // when it is unboxed below.
                object boxed = item;
                // Fields beyond the line's values keep what new T() gave them, and extra values
                // are ignored: with three fields, "a,b" sets only the first two.
                for (int i = 0; i < fields.Length && i < values.Count; i++)
                {
                    fields[i].SetValue(boxed, FromText(fields[i].FieldType, values[i]));
                }
                list.Add((T)boxed);
            }
            return list;
        }

        public static void Write(Stream destination, List<T> list)
        {
            // The encoding writes no byte-order mark. The writer is only flushed, not disposed, so
            // destination stays open for the caller.
            StreamWriter writer = new StreamWriter(destination, new UTF8Encoding(false));
            foreach (T item in list)
            {
                string[] values = new string[fields.Length];
                for (int i = 0; i < fields.Length; i++)
                {
                    // A null value is written as an empty field, so a null string field reads back
                    // as "".
                    values[i] = Quote(ToText(fields[i].GetValue(item)));
                }
                writer.WriteLine(string.Join(",", values));
            }
            writer.Flush();
        }

        private static string ToText(object value)
        {
            if (value == null)
                return string.Empty;
            // The "o" format keeps ticks and Kind, which FromText's RoundtripKind restores.
            if (value is DateTime)
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            // Invariant culture writes 1.5 as "1.5", not a comma form that would need quoting.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object FromText(Type type, string text)
        {
            if (type == typeof(string))
                return text;
            // Enums are written by name, and a flags value like "Read, Write" holds a comma, so
            // Quote wraps it and Enum.Parse reads both names back.
            if (type.IsEnum)
                return Enum.Parse(type, text);
            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            // Empty text for a number throws FormatException here.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Quote(string value)
        {
            // Quoted only when needed, with inner quotes doubled: He said "hi" becomes "He said
            // ""hi""".
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private static List<string> SplitLine(string line)
        {
            List<string> values = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            // Inside quotes, a doubled quote is one literal quote and a single quote ends quoting;
            // outside, a comma ends the field. "a,b",c gives a,b and c.
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else if (c == '"')
                        quoted = false;
                    else
                        current.Append(c);
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ',')
                {
                    values.Add(current.ToString());
                    current.Length = 0;
                }
                else
                    current.Append(c);
            }
            // The last field is added after the loop, so "a," gives two values and "" gives one
            // empty value.
            values.Add(current.ToString());
            return values;
        }
    }
}
