/*
 * Holds one named rule set: a drive, an algorithm name with string parameters, and lists of rule
 * and exclusion path patterns, read from and written to XML by hand. Validate checks these and
 * reports problems using resource-string messages. Initialize then asks AlgorithmFactory for the
 * algorithm, and Suspend, Resume and Terminate forward to it once it exists. Clone copies a rule
 * set, and Compare compares two while ignoring the name and the order of list entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Resources;
using System.Xml;
using System.Xml.Serialization;
using ZenbeRix;

namespace Versioning
{
	public class RuleSet : IXmlSerializable
	{
		#region Data
		/// <summary>
		/// Message formats used by the validation methods.
		/// </summary>
		private static ResourceManager s_resources = new ResourceManager("Versioning.Properties.Resources", System.Reflection.Assembly.GetExecutingAssembly());
		private string m_name;
		private string m_drive;
		private string m_algorithmName;
		private Algorithm m_algorithm;
		private List<string> m_rules;
		private List<string> m_exclusions;
		private Dictionary<string, string> m_parameters;
		#endregion

		public RuleSet()
		{
		}

		#region Properties
		public string Name { get { return m_name; } set { m_name = value; } }
		public List<string> Rules { get { return m_rules; } }
		public List<string> Exclusions { get { return m_exclusions; } }
		public string AlgorithmName { get { return m_algorithmName; } set { m_algorithmName = value; } }
		public Dictionary<string, string> Parameters { get { return m_parameters; } set { m_parameters = value; } }
		public string Drive { get { return m_drive; } set { m_drive = value; } }
		#endregion

		#region Rules
		static public void ValidateRule(string rule)
		{
			ValidateRuleAndExclusionFormat(rule);
		}

		static public void ValidateExclusion(string exclusion)
		{
			ValidateRuleAndExclusionFormat(exclusion);
		}

		/// <summary>
		/// Lists are created on first use, so a rule set with no entries keeps them null; Validate,
		/// Compare and WriteXml all accept that.
		/// </summary>
		public void AddRule(string rule)
		{
			if (m_rules == null)
			{
				m_rules = new List<string>();
			}
			m_rules.Add(rule);
		}

		public void AddExclusion(string exclusion)
		{
			if (m_exclusions == null)
			{
				m_exclusions = new List<string>();
			}
			m_exclusions.Add(exclusion);
		}
		#endregion

		/// <summary>
		/// Lists and parameters are copied into new collections, so adding to or removing from the
		/// clone's collections leaves this instance's collections unchanged.
		/// </summary>
		public RuleSet Clone()
		{
			RuleSet result = new RuleSet();
			result.m_name = m_name;
			result.m_drive = m_drive;
			result.m_algorithmName = m_algorithmName;
			result.m_algorithm = m_algorithm != null ? m_algorithm.Clone() : null;
			if (m_rules != null)
			{
				result.m_rules = new List<string>();
				foreach (string rule in m_rules)
				{
					result.m_rules.Add(rule);
				}
			}
			if (m_exclusions != null)
			{
				result.m_exclusions = new List<string>();
				foreach (string exclusion in m_exclusions)
				{
					result.m_exclusions.Add(exclusion);
				}
			}
			if (m_parameters != null)
			{
				result.m_parameters = new Dictionary<string,string>();
				foreach (KeyValuePair<string, string> param in m_parameters)
				{
					result.m_parameters.Add(param.Key, param.Value);
				}
			}
			return result;
		}

		/// <summary>
		/// Throws a VersioningException for the first problem found, checked in this order: a
		/// missing name; a missing or unknown algorithm; no rules for any algorithm other than
		/// NoVersionAlgorithm; a badly formed rule or exclusion; a parameter the algorithm rejects.
		/// </summary>
		public void Validate()
		{
			if (Name == null || Name == "")
			{
 				throw new VersioningException(s_resources.GetString("InvalidRuleSetNoName"));
			}
			if (AlgorithmName == null || AlgorithmName == "")
			{
				throw new VersioningException(String.Format(s_resources.GetString("InvalidRuleSetNoAlgorithm"), Name));
			}
			if (!AlgorithmFactory.CanCreate(AlgorithmName))
			{
				throw new VersioningException(String.Format(s_resources.GetString("InvalidRuleSetUnknownAlgorithm"), AlgorithmName));
			}
			if (AlgorithmName != NoVersionAlgorithm.Name)
			{
				if (m_rules == null || m_rules.Count == 0)
				{
					throw new VersioningException(String.Format(s_resources.GetString("InvalidRuleSetNoRules"), Name));
				}
			}
			if (m_rules != null)
			{
				foreach (string rule in m_rules)
				{
					ValidateRuleAndExclusionFormat(rule);
				}
			}
			if (m_exclusions != null)
			{
				foreach (string exclusion in m_exclusions)
				{
					ValidateRuleAndExclusionFormat(exclusion);
				}
			}
			if (Parameters != null)
			{
				foreach (KeyValuePair<string, string> param in Parameters)
				{
					Algorithm.ValidateParameter(m_algorithmName, param.Key, param.Value);
				}
			}
			if (m_drive != null && m_rules != null)
			{
				foreach (string rule in m_rules)
				{
					if (rule.Length >= 2 && rule[1] == ':')
					{
						string ruleDrive = rule.Substring(0, 1).ToLower();
						string drive = m_drive.ToLower();

						if (ruleDrive != drive)
						{
							throw new VersioningException(String.Format(s_resources.GetString("InvalidRuleDrive"), rule, m_drive));
						}
					}
				}
			}
		}

		/// <summary>
		/// Slashes become backslashes, then any pattern starting with a drive letter and colon is
		/// refused. Otherwise the pattern must already be a valid path, or become one once each '*'
		/// is replaced: a leading '*' by C:\b and any other by b. For example, *\temp\*.tmp becomes
		/// C:\b\temp\b.tmp and passes, while temp has no wildcard and fails.
		/// </summary>
		static private void ValidateRuleAndExclusionFormat(string entity)
		{
			bool invalid = false;

			string rule = entity.Replace('/', '\\');

			if (IsRootedRule(rule))
			{
				invalid = true;
			}
			else if (!IsValidPath(rule))
			{
				int index = 0;
				invalid = true;
				string substituted = rule;
				while ((index = substituted.IndexOf('*', index)) != -1)
				{
					invalid = false;
					if (index == 0)
					{
						substituted = substituted.Remove(index, 1);
						substituted = substituted.Insert(index, @"C:\b");
						// Together with the increment below, this moves the search past the four
						// inserted characters.
						index += 3;
					}
					else
					{
						substituted = substituted.Remove(index, 1);
						substituted = substituted.Insert(index, "b");
					}
					index++;
				}
				if (!IsValidPath(substituted))
				{
					invalid = true;
				}
			}

			if (invalid)
			{
				throw new VersioningException(String.Format(s_resources.GetString("InvalidRuleFormat"), entity));
			}
		}
		/// <summary>
		/// Compares the algorithm, drive, rules, exclusions and parameters; the name is not compared.
		/// </summary>
		static public bool Compare(RuleSet ruleSet1, RuleSet ruleSet2)
		{
			// Checks stop at the first difference, and drive and algorithm names are compared
			// case-sensitively.
			bool result = true;

			if (ruleSet1.m_algorithmName != ruleSet2.m_algorithmName)
			{
				result = false;
			}
			else if (ruleSet1.m_drive != ruleSet2.m_drive)
			{
				result = false;
			}
			else if (!CompareList(ruleSet1.m_rules, ruleSet2.m_rules))
			{
				result = false;
			}
			else if (!CompareList(ruleSet1.m_exclusions, ruleSet2.m_exclusions))
			{
				result = false;
			}
			else if (!CompareParameters(ruleSet1.Parameters, ruleSet2.Parameters))
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Lists are equal when both are null, or when they have the same count and every item of
		/// each appears in the other. Order is ignored and duplicates are not counted, so [a, a, b]
		/// and [a, b, b] compare equal.
		/// </summary>
		static private bool CompareList(List<string> list1, List<string> list2)
		{
			bool result = true;
			if (list1 == null && list2 == null)
			{
				return true;
			}
			else if (list1 == null && list2 != null)
			{
				return false;
			}
			else if (list1 != null && list2 == null)
			{
				return false;
			}
			if (list1.Count != list2.Count)
			{
				result = false;
			}
			else
			{
				foreach (string item1 in list1)
				{
					if (!list2.Contains(item1))
					{
						result = false;
					}
				}
				if (result)
				{
					foreach (string item2 in list2)
					{
						if (!list1.Contains(item2))
						{
							result = false;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Equal when both are null, or both hold the same names with the same values.
		/// </summary>
		static private bool CompareParameters(Dictionary<string, string> parameters1, Dictionary<string, string> parameters2)
		{
			// If only one is null, this compares null with a dictionary and yields false.
			if (parameters1 == null || parameters2 == null)
			{
				return parameters1 == parameters2;
			}
			if (parameters1.Count != parameters2.Count)
			{
				return false;
			}
			foreach (KeyValuePair<string, string> param in parameters1)
			{
				string value;
				if (!parameters2.TryGetValue(param.Key, out value) || value != param.Value)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Builds the algorithm from the current drive, rules, exclusions and parameters, replacing
		/// any earlier one. PiTGenerator reaches this only for rule sets that passed Validate when
		/// loaded.
		/// </summary>
		public void Initialize()
		{
			m_algorithm = AlgorithmFactory.Create(AlgorithmName, m_drive, m_rules, m_exclusions, m_parameters);
		}

		/// <summary>
		/// Suspend, Resume and Terminate do nothing until Initialize has created an algorithm.
		/// </summary>
		public void Suspend()
		{
			if (m_algorithm != null)
			{
				m_algorithm.Suspend();
			}
		}

		public void Resume()
		{
			if (m_algorithm != null)
			{
				m_algorithm.Resume();
			}
		}

		public void Terminate()
		{
			if (m_algorithm != null)
			{
				Recorder.LogMessage(Recorder.Severity.Information, "Terminating RuleSet with algorithm " + m_algorithm.CommandName);
				m_algorithm.Terminate();
			}
		}
		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}
		/// <summary>
		/// Takes the name attribute, then walks nodes until the matching RuleSet end element. It
		/// picks up Disk, Algorithm, Parameter, Rule and Exclusion wherever they sit, so the
		/// Parameters wrapper and the nesting inside Algorithm need no handling of their own. A
		/// repeated parameter name makes Dictionary.Add throw.
		/// </summary>
		public void ReadXml(XmlReader xmlReader)
		{
			lock (this)
			{
				xmlReader.MoveToAttribute("name");
				Name = xmlReader.ReadContentAsString();
				xmlReader.Read();

				while (xmlReader.Name != "RuleSet" || xmlReader.NodeType != XmlNodeType.EndElement)
				{
					if (xmlReader.IsStartElement("Disk"))
					{
						xmlReader.ReadStartElement();
						// Reads the element's text, which leaves the reader on its end tag for the
						// loop's Read to pass.
						Drive = xmlReader.ReadContentAsString();
					}
					if (xmlReader.IsStartElement("Algorithm"))
					{
						xmlReader.MoveToAttribute("name");
						m_algorithmName = xmlReader.ReadContentAsString();
					}
					if (xmlReader.IsStartElement("Parameter"))
					{
						xmlReader.MoveToAttribute("name");
						string paramName = xmlReader.ReadContentAsString();
						xmlReader.MoveToAttribute("value");
						string paramValue = xmlReader.ReadContentAsString();
						if (m_parameters == null)
						{
							m_parameters = new Dictionary<string, string>();
						}
						m_parameters.Add(paramName, paramValue);
					}
					if (xmlReader.IsStartElement("Rule"))
					{
						xmlReader.ReadStartElement();
						if (m_rules == null)
						{
							m_rules = new List<string>();
						}
						m_rules.Add(xmlReader.ReadContentAsString());
					}
					if (xmlReader.IsStartElement("Exclusion"))
					{
						xmlReader.ReadStartElement();
						if (m_exclusions == null)
						{
							m_exclusions = new List<string>();
						}
						m_exclusions.Add(xmlReader.ReadContentAsString());
					}

					// Skipping the Read when already on the RuleSet end element leaves the reader
					// there, so the loop exits without moving past it.
					if (xmlReader.Name != "RuleSet" || xmlReader.NodeType != XmlNodeType.EndElement)
					{
						xmlReader.Read();
					}
				}
			}
		}
		/// <summary>
		/// Writes the layout ReadXml expects: the name attribute, an optional Disk, then Algorithm
		/// with any Parameters nested inside, then each Rule and Exclusion. Null or empty
		/// collections produce no elements.
		/// </summary>
		public void WriteXml(XmlWriter xmlWriter)
		{
			lock (this)
			{
				xmlWriter.WriteStartElement("RuleSet");
				xmlWriter.WriteAttributeString("name", Name);
				if (m_drive != null)
				{
					xmlWriter.WriteElementString("Disk", m_drive);
				}
				xmlWriter.WriteStartElement("Algorithm");
				xmlWriter.WriteAttributeString("name", AlgorithmName);
				if (m_parameters != null && m_parameters.Count > 0)
				{
					xmlWriter.WriteStartElement("Parameters");
					foreach (KeyValuePair<string, string> item in m_parameters)
					{
						xmlWriter.WriteStartElement("Parameter");
						xmlWriter.WriteAttributeString("name", item.Key);
						xmlWriter.WriteAttributeString("value", item.Value);
						xmlWriter.WriteEndElement();
					}
					xmlWriter.WriteEndElement();
				}
				xmlWriter.WriteEndElement();
				if (m_rules != null && m_rules.Count > 0)
				{
					foreach (string rule in m_rules)
					{
						xmlWriter.WriteElementString("Rule", rule);
					}
				}
				if (m_exclusions != null && m_exclusions.Count > 0)
				{
					foreach (string exclusion in m_exclusions)
					{
						xmlWriter.WriteElementString("Exclusion", exclusion);
					}
				}
				xmlWriter.WriteEndElement();
			}
		}

		private static bool IsRootedRule(string rule)
		{
			// Matches any text beginning with a letter and a colon, such as c:\data.
			Regex regEx = new Regex(@"^([a-zA-Z]\:)");
			return regEx.IsMatch(rule);
		}
		private static bool IsValidPath(string path)
		{
			// Requires a drive letter and colon or a leading backslash, followed by either one
			// backslash or backslash-led segments free of / : * ? < > | and double quotes. So C:\
			// and C:\temp pass, while temp and C: do not.
			Regex regEx = new Regex(@"^(([a-zA-Z]\:)|(\\))(\\{1}|((\\{1})([^/:*?<>""|]*))+)$");
			return regEx.IsMatch(path);
		}
	}
}
