using System;
using System.Collections.Generic;
using System.IO;

namespace TRANSLATE
{
    /// <summary>
    /// The library's texts, read from Translate.txt in the program's folder: one "KEY=text" a line.
    /// A key with no text comes back as itself.
    /// </summary>
    public class Translate
    {
        private readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

        public Translate()
        {
            string FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Translate.txt");
            foreach (string Line in File.ReadAllLines(FileName))
            {
                int Split = Line.IndexOf('=');
                if (Split > 0)
                    Texts[Line.Substring(0, Split)] = Line.Substring(Split + 1);
            }
        }

        public string GetString(string Key)
        {
            string Text;
            return Texts.TryGetValue(Key, out Text) ? Text : Key;
        }

        public string GetString(string Key, params object[] Args)
        {
            return string.Format(GetString(Key), Args);
        }
    }
}
