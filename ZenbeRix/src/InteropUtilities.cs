using System;
using System.Text;

namespace ZenbeRix
{
  /// <summary>
  /// The InteropUtilities static class provides methods to facilitate objects passing from
  /// C++ to .Net and vice-versa.
  /// </summary>
  public class InteropUtilities
  {
    /// <summary>
    /// Gets a .net string from a null terminated chars array. 
    /// This method assumes the chars are stored in a 2 bytes far.
    /// </summary>
    /// <param name="buffer">The pointer on the c string</param>
    /// <param name="surroundWithQuotes">
    /// If true, the surrounding quotes will be appended to the string.
    /// </param>
    /// <returns>the built .net string</returns>
    public unsafe static String buildStringFromChars(char* buffer, bool surroundWithQuotes)
    {
      StringBuilder retVal = new StringBuilder();

      if (surroundWithQuotes)
        retVal.Append('\"');

      // Reads UTF-16 chars up to the first '\0'. The buffer must be non-null and terminated.
      // {'a','b','\0'} with quotes gives "\"ab\"".
      for (char *pch = buffer; *pch != '\0'; pch++)
        retVal.Append(*pch);

      if (surroundWithQuotes)
        retVal.Append('\"');

      return retVal.ToString();
    }
  }
}
