using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TimeTraveler
{
    /// <summary>
    /// Ties a comma- or whitespace-separated list of file extensions to an executable and command;
    /// the fields serialize as XML attributes.
    /// </summary>
    public class Item
    {
        [XmlAttribute("m_extension")]
        public string m_extension;

        [XmlAttribute("m_executable")]
        public string m_executable;

        [XmlAttribute("m_command")]
        public string m_command;

        public Item()
        {

        }
        public Item(string extension, string executable, string command)
        {
            this.m_extension = extension;
            this.m_executable = executable;
            this.m_command = command;            
        }

        public string[] ParseExtension()
        {
            return ParseExtensions(m_extension);
        }

        /// <summary>
        /// Consecutive separators produce empty tokens, e.g. "a, b" gives "a", "", "b". A null
        /// argument throws.
        /// </summary>
        public static string[] ParseExtensions(string extensions)
        {            
            char[] separators = {',', ' ', '\t'};
            string[] tokens = extensions.Split(separators);
            return tokens;
        }

        /// <summary>
        /// Lowercases the list and drops empty tokens, e.g. "TXT, Doc" becomes "txt,doc".
        /// Duplicates are kept.
        /// </summary>
        public static string NormalizeExtensions(string extensions)
        {
            string normalizedExtensions = extensions.ToLower();
            string[] tokens = ParseExtensions(normalizedExtensions);

                
            normalizedExtensions = "";
            foreach (string token in tokens)
            {
                
                if (!string.IsNullOrEmpty(token))
                {
                    if (normalizedExtensions.Length != 0)
                        normalizedExtensions += ",";

                    normalizedExtensions += token;
                }
            }

            return normalizedExtensions;
        }

        /// <summary>
        /// Returns the tokens of s1 not found in s2, comma-joined. The match is case-sensitive and
        /// exact, e.g. ("a,b c", "b") gives "a,c".
        /// </summary>
        public static string Substract(string s1, string s2)
        {
            string[] s1_table = ParseExtensions(s1);

            string[] s2_table = ParseExtensions(s2);

            List<string> stemp = new List<string>();

            foreach (string s1_token in s1_table)
            {
                if (s1_token.Length != 0 && Array.IndexOf(s2_table, s1_token) < 0)
                {
                    stemp.Add(s1_token);
                }
            }

            string result = string.Empty;
            foreach (string s in stemp)
            {
                if (result.Length != 0)
                    result += ",";
                
                result += s;
            }
            return result;
        }
    }
}
