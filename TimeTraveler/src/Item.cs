/*
 * Describes an XML-serializable record of an extension list, an executable and a command, with
 * static helpers for lists separated by commas, spaces or tabs. ParseExtensions splits the list,
 * NormalizeExtensions lowercases it and drops empty tokens, and Subtract removes excluded tokens;
 * both of the latter rejoin with commas.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TimeTraveler
{
    public class Item
    {
        [XmlAttribute("m_extension")]
        public string m_extension;

        [XmlAttribute("m_executable")]
        public string m_executable;

        [XmlAttribute("m_command")]
        public string m_command;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances while reading.
        /// </summary>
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
        /// Adjacent separators yield empty tokens; for example, "a, b" gives "a", "", "b".
        /// </summary>
        public static string[] ParseExtensions(string extensions)
        {            
            char[] separators = {',', ' ', '\t'};
            return extensions.Split(separators);
        }

        /// <summary>
        /// Lowercases with the current culture and drops empty tokens; for example, " .TXT,,.Doc "
        /// becomes ".txt,.doc".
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
        /// Returns the tokens of extensions not found in excludedExtensions, comma-joined. The match is case-sensitive and
        /// exact, e.g. ("a,b c", "b") gives "a,c".
        /// </summary>
        public static string Subtract(string extensions, string excludedExtensions)
        {
            string[] tokens = ParseExtensions(extensions);

            string[] excludedTokens = ParseExtensions(excludedExtensions);

            List<string> remainingTokens = new List<string>();

            foreach (string token in tokens)
            {
                // Skipping empty tokens keeps doubled separators from producing empty entries.
                if (token.Length != 0 && Array.IndexOf(excludedTokens, token) < 0)
                {
                    remainingTokens.Add(token);
                }
            }

            string result = string.Empty;
            foreach (string s in remainingTokens)
            {
                if (result.Length != 0)
                    result += ",";
                
                result += s;
            }
            return result;
        }
    }
}
