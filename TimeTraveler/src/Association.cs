#region Using declarations
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ZenbeRix;
#endregion

namespace TimeTraveler
{
#region Association
  /// <summary>
  /// Handles the xml configuration to associate a tool to configure as default
  /// tool (diff ?)
  /// </summary>
  public class Association
  {
    #region Data members
    private static System.ComponentModel.ComponentResourceManager s_resources =
      new System.ComponentModel.ComponentResourceManager(typeof(TimeTraveler));
    /// <summary>
    /// Built on first use of the class, so loading can create and read the file before any caller
    /// sees Instance; if anything fails, the instance starts as an empty list instead of throwing.
    /// </summary>
    private static Association m_instance = Deserialize();
    /// <summary>
    /// Holds Item objects in insertion order. Lookups return the first match, so order decides
    /// which item wins when extensions overlap.
    /// </summary>
    private System.Collections.ArrayList m_listAssociation;
    /// <summary>
    /// Flat list of every parsed extension of every item, kept in step with m_listAssociation so
    /// duplicate checks need not reparse items.
    /// </summary>
    private List<string> m_extensions;
    #endregion
    #region Imports
    [DllImport("LaunchDiffer.dll", CharSet = CharSet.Auto)]
    public static extern unsafe bool getDiffPrograms(out IntPtr outArray, out uint size,
      out char* errorMessage);

    [DllImport("LaunchDiffer.dll", CharSet = CharSet.Auto)]
    public static extern unsafe void deleteArray(void* pointer);

    [DllImport("LaunchDiffer.dll", CharSet = CharSet.Auto)]
    public static extern void deleteDiffPrograms(IntPtr programs, UInt32 size);
    #endregion
    #region Constructors
    /// <summary>
    /// Constructor
    /// </summary>
    public Association()
    {
      m_listAssociation = new ArrayList();
      m_extensions = new List<string>();
    }
    #endregion
    #region Properties
    /// <summary>
    /// Gets the singleton instance
    /// </summary>
    public static Association Instance
    {
      get
      {
        return m_instance;
      }
    }
    /// <summary>
    /// Gets or sets the array of association
    /// </summary>
    [XmlElement("item")]
    public Item[] Items
    {
      get {
      // Returns a copy, so callers can enumerate while other threads add or remove items.
      lock(this)
      {
        Item[] tabItems = new Item[m_listAssociation.Count];
        m_listAssociation.CopyTo(tabItems);
        return tabItems;
      }}
      set
      {
      lock(this)
      {
        // A null array keeps the current list untouched instead of clearing it.
        if (value == null) return;
        // Both lists are cleared together to keep them in step before reloading through AddItem.
        m_listAssociation.Clear();
        m_extensions.Clear();
        foreach (Item item in value)
          try
          {
            // An item sharing an extension with an earlier one is dropped, so the first entry in
            // the file wins.
            AddItem(item);
          }
          catch (DuplicateException)
          {
            // No need to deal with duplicate because normally there should not
            // be any
          }
      }}
    }
    #endregion
    #region Methods
    /// <summary>
    /// Gets the item corresponding to a given extension
    /// </summary>
    /// <param name="extension">Extension on which to search</param>
    /// <returns>Returns the configured parameters for the current
    /// extension</returns>
    public Item GetItem(string extension)
    {
      if (extension == null)
      {
        return null;
      }
      // Only the search key is lowercased. Stored extensions are compared as ParseExtension
      // returns them, so the match is case-insensitive only if they are lowercase too.
      string currentExtension = extension.ToLower();
      lock(this)
      {
        foreach (Item item in m_listAssociation)
        {
          string[] extList = item.ParseExtension();
          foreach (string ext in extList)
          {
            if (currentExtension == ext)
            {
              return item;
            }
          }
        }
      }
      return null;
    }
    /// <summary>
    /// Adds an item in a list
    /// </summary>
    /// <param name="item">Element to be added</param>
    public void AddItem(Item item)
    {
      lock (this)
      {
        string strMessage;
        // The check and the add run under one lock, so two threads cannot both add the same
        // extension.
        if (ContainsExtension(item, out strMessage))
        {
          throw new DuplicateException(strMessage);
        }
        string[] ext = item.ParseExtension();
        foreach (string s in ext)
        {
          m_extensions.Add(s);
        }
        m_listAssociation.Add(item);
      }
    }
    /// <summary>
    /// Checks if an extension is part of this association.
    /// </summary>
    /// <param name="extensions">The extension to check</param>
    /// <param name="message">Gets the error message if extension has been found
    /// </param>
    /// <returns>True, if extension is already configured otherwise false
    /// </returns>
    public bool ContainsExtension(string extensions, out string message)
    {
      Item item;
      lock(this)
      {
        // Builds a throwaway item with empty executable and command only so its extensions can be
        // parsed the same way as a real item.
        item = new Item(extensions, "", "");
      }
      return ContainsExtension(item, out message);
    }
    /// <summary>
    /// Checks if an extension is part of this association.
    /// </summary>
    /// <param name="item">The item to check, number of extensions may be greater
    /// than 1
    /// </param>
    /// <param name="message">Gets the error message if one extension has been found
    /// </param>
    /// <returns>True, if extension is already configured otherwise false
    /// </returns>
    public bool ContainsExtension(Item item, out string message)
    {
      lock (this)
      {
        message = null;
        string[] listExt = item.ParseExtension();
        foreach (string ext in listExt)
        {
          if (m_extensions.Contains(ext))
          {
            // Reports only the first clashing extension; the rest are not checked.
            message = string.Format(s_resources.GetString("ExtensionIsAlreadyConfigured"), ext);
            return true;
          }
        }
      }
      return false;
    }
    public int FindItem(Item item)
    {
      int foundIndex = -1;
      lock(this)
      {
        for (int i = 0; i < m_listAssociation.Count; ++i)
        {
          // Compares the raw extension strings, so "a;b" and "b;a" are different items even if
          // they parse to the same set.
          if (item.m_extension == ((Item)m_listAssociation[i]).m_extension &&
            item.m_executable == ((Item)m_listAssociation[i]).m_executable)
          {
            foundIndex = i; break;
          }
        }
      }
      return foundIndex;
    }

    public int FindExt(string extension)
    {
      int foundIndex = -1;
      lock(this)
      {
        for (int i = 0; i < m_listAssociation.Count; ++i)
        {
          // Matches the whole raw extension string, not one parsed extension, so a single
          // extension is not found inside a multi-extension item.
          if (extension == ((Item)m_listAssociation[i]).m_extension)
          {
            foundIndex = i;
            break;
          }
        }
      }
      return foundIndex;
    }

    public void ModifyItem(int index, Item newItem)
    {
      try
      {
      lock(this)
      {
        // An out-of-range index is ignored silently. Only the extension and executable are
        // changed; m_extensions trades the old extensions for the new ones.
        if (index >=0 && index < m_listAssociation.Count)
        {
          foreach (string s in ((Item)m_listAssociation[index]).ParseExtension())
            m_extensions.Remove(s);
          ((Item)m_listAssociation[index]).m_extension = newItem.m_extension;
          ((Item)m_listAssociation[index]).m_executable = newItem.m_executable;
          m_extensions.AddRange(newItem.ParseExtension());
        }
      }}
      catch(Exception ex)
      {
        Trace.TraceError(string.Format(s_resources.GetString("ComparisonControlException"),
          ex.Message, ex.StackTrace));
      }
    }

    public void DeleteItem(Item item)
    {
      // The index is found before the lock is taken, so it can be stale if another thread changes
      // the list in between.
      int index = FindItem(item);
      try
      {
      lock(this)
      {
      string[] ext = (index >= 0 && index < m_listAssociation.Count) ? item.ParseExtension() : new string[0];
      foreach (string s in ext)
      {
        // Removes one occurrence per extension of an item that is found; an item not in
        // m_listAssociation removes none.
        m_extensions.Remove(s);
      }

      if (index >= 0 && index < m_listAssociation.Count)
      {
        m_listAssociation.RemoveAt(index);
      }
      }}
      catch(Exception ex)
      {
        Trace.TraceError(string.Format(s_resources.GetString("ComparisonControlException"),
          ex.Message, ex.StackTrace));
      }
    }

    /// <summary>
    /// Computes the file path to the configuration file
    /// </summary>
    /// <returns>Returns the Association.xml path inside the company folder of
    /// the local application data
    /// </returns>
    public static string GetConfigurationFilePath()
    {
      string strPath = "";
      try
      {
        strPath = System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.LocalApplicationData);
        strPath += Path.DirectorySeparatorChar;
        strPath += s_resources.GetString("CompanyName");
        if (!Directory.Exists(strPath))
        {
          // Creates the folder so that the writer in Serialize and the default-file generation can
          // open the path.
          Directory.CreateDirectory(strPath);
        }
        strPath += Path.DirectorySeparatorChar;
        strPath += "Association.xml";
      }
      catch (Exception ex)
      {
          Trace.TraceError(string.Format(s_resources.GetString("ComparisonControlException"),
          ex.Message, ex.StackTrace));
      }
      // On failure this may return a partial path or an empty string; Deserialize skips loading
      // when it gets an empty string.
      return strPath;
    }
    /// <summary>
    /// Saves the current association configuration to xml file
    /// </summary>
    public static void Serialize()
    {
      try
      {
      XmlSerializer s = new XmlSerializer(typeof(Association));
      string strPath = GetConfigurationFilePath();
      // If Serialize throws, the catch logs the error but the writer is left open, and the file
      // may be partly written.
      TextWriter w = new StreamWriter(strPath);
      // Serializes
      s.Serialize(w, m_instance);
      // Closes
      w.Close();
      }
      catch(Exception ex)
      {
        Trace.TraceError(string.Format(s_resources.GetString("ComparisonControlException"),
          ex.Message, ex.StackTrace));
      }
    }
    /// <summary>
    /// Restores the association configuration from xml file
    /// </summary>
    /// <returns>A new or deserialized instance of Association object</returns>
    public static Association Deserialize()
    {
      Association association = null;
      XmlSerializer deserializer = new XmlSerializer(typeof(Association));
      try
      {
        string strPath = GetConfigurationFilePath();
        if (!string.IsNullOrEmpty(strPath))
        {

          // Runs before reading so a default file built from the installed tools exists on first
          // launch.
          GetProgramInfo(strPath);

          TextReader reader = new StreamReader(strPath);
          // Restores association information from file
          association = (Association)(deserializer.Deserialize(reader));
          // The reader is not closed if deserialization throws; the error is only logged.
          reader.Close();
        }
      }
      catch (Exception ex)
      {
        Trace.TraceError(string.Format(s_resources.GetString("ComparisonControlException"),
          ex.Message, ex.StackTrace));
      }
      if (association == null)
      {
        association = new Association();
      }
      return association;
    }
    #endregion

    /// <summary>
    /// The layout must match the native structures returned by LaunchDiffer.dll: three Unicode
    /// string pointers in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DiffProgramInfo
    {
      public string m_extensions;

      public string m_path;

      public string m_command;
    }

    private unsafe static void GetProgramInfo(string path)
    {
      try
      {
        IntPtr outArray = IntPtr.Zero;
        UInt32 size;
        char* errorMessage = null;

        bool result = getDiffPrograms(out outArray, out size, out errorMessage);

        if (errorMessage != null)
        {
          // The built string is discarded; this call only reads the message before the native
          // buffer is freed.
          InteropUtilities.buildStringFromChars(errorMessage, false);
          deleteArray(errorMessage);
        }

        if (result)
        {
          List<DiffProgramInfo> programs = new List<DiffProgramInfo>();
          IntPtr element = outArray;

          for (int i = 0; i < size; ++i)
          {
            DiffProgramInfo program = (DiffProgramInfo)Marshal.PtrToStructure(element, typeof(DiffProgramInfo));

            programs.Add(program);

            // Moves to the next element by the managed size of the struct, which must equal the
            // native element size. The pointer is widened to Int64 so the arithmetic also works in
            // 64-bit processes.
            element = (IntPtr)((Int64)element + Marshal.SizeOf(program));
          }
          // Frees the native array after every element has been copied into managed strings.
          deleteDiffPrograms(outArray, size);

          // If the configuration file doesn't exist, generate it
          if (!File.Exists(path))
          {
            GenerateDefaultConfigurationFile(path, programs);
          }
        }
      }
      catch (Exception e)
      {
        Trace.TraceError("Failed to generate default configuration file for comparison: " + e.Message);
      }
    }

    private static void GenerateDefaultConfigurationFile(string path, List<DiffProgramInfo> programs)
    {
      // Writes the element and attribute names the XmlSerializer expects for Association and Item,
      // so the file can be read back by Deserialize.
      XmlWriter xmlWriter = XmlWriter.Create(path);

      xmlWriter.WriteStartElement("Association");

      foreach (var program in programs)
      {
        xmlWriter.WriteStartElement("item");

        xmlWriter.WriteAttributeString("m_extension", program.m_extensions);
        xmlWriter.WriteAttributeString("m_executable", program.m_path);
        xmlWriter.WriteAttributeString("m_command", program.m_command);

        xmlWriter.WriteEndElement();
      }

      xmlWriter.WriteEndElement();

      xmlWriter.Flush();
      xmlWriter.Close();
    }
  }
#endregion
}
