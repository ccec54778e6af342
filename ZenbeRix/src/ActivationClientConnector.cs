using System;
using System.Runtime.InteropServices;

namespace ZenbeRix
{
  /// <summary>
  /// The ActivationClientConnector class is the .Net class wrapping the native C++
  /// ActivationClientConnector class
  /// </summary>
  public class ActivationClientConnector
  {
    // Use an enumeration to express what information is needed
    // from the Connector
    private enum InformationType
    {
      /// <summary>
      /// Selects which native getter GetInformation calls. These values are never passed to the
      /// native side.
      /// </summary>
      ProductKey,
      EmailAddress,
      NbCustomers,
      NbActivations,
      NbProductKeys
    }

    /// <summary>
    /// The string to be used for Event Log messages
    /// </summary>
    private static string s_eventLogSource = "";

    /// <summary>
    /// The method to call once, at the beginning of the execution of your application
    /// </summary>
    /// <param name="eventLogSource">
    /// A string, used for logging, contianing the first part of the message to log with Windows
    /// event log logging functions.
    /// </param>
    /// <param name="errorMessage">[out] 
    /// A string to be set by this method, describing any error that occurred during the call.
    /// </param>
    /// <returns>True if the method returned successfully, false otherwise</returns>
    public static bool Initialize(string eventLogSource, out string errorMessage)
    {
      errorMessage = "";
      // Initialize must run before any failure is logged, because every catch block below writes
      // event log entries under this source.
      s_eventLogSource = eventLogSource;

      if (!System.Diagnostics.EventLog.SourceExists(s_eventLogSource))
      {
        try
        {
          // The new source is registered under the Application log. Registering a source normally
          // needs administrative rights.
          System.Diagnostics.EventLog.CreateEventSource(s_eventLogSource, "Application");
        }
        catch (Exception e)
        {
          errorMessage = "Failed to create event log source: " + s_eventLogSource;
          errorMessage += e.Message;
          return false;
        }
      }
      // Also returns true when the source already existed.
      return true;
    }

    // C++ interface definition
    // Note that pointers in the signature are done with specific marshalling types.
    // out char *&errorMessage --> out char* errorMessage, this is for allowing the method to delete the buffer.

    [DllImport("ActivationClientConnector.dll",
        CharSet = CharSet.Auto)]
    unsafe public static extern int getActivationState(out uint state, out long expirationTime,
      out char* errorMessage);

    /// <summary>
    /// Determines the activation state for the current installation on the local host machine.
    /// </summary>
    /// <param name="state">[out] 
    /// A reference to the activation state, the validity of the reference is the caller's 
    /// responsibility.
    /// </param>
    /// <param name="expirationTime">[out] 
    /// A reference to the expiration time (time in the UTC format, seconds elapsed since 
    /// January 1,1970 at 00:00:00). If the state is not TrialPeriod, the value is -1. Otherwise,
    /// the value is the time in seconds when the current trial period will end.
    /// </param>
    /// <param name="errorMessage">[out] 
    /// A string to be set by this method, describing any error that occurred during the call.
    /// </param>
    /// <returns>True if the method returned successfully, false otherwise</returns>
    [DllImport("ActivationClientConnector.dll",
        CharSet = CharSet.Auto)]
    unsafe public static extern int getLocalActivationState(out uint state, out long expirationTime,
      out char* errorMessage);

    /// <summary>
    /// -1 means failure; any other value is treated as success. A returned error string was
    /// allocated by the DLL and is released through deleteString.
    /// </summary>
    [DllImport("ActivationClientConnector.dll",
        CharSet = CharSet.Auto)]
    unsafe public static extern int activate(string emailAddress, string productKey, 
      out char* errorMessage);

    /// <summary>
    /// Same return and error-string rules as activate.
    /// </summary>
    [DllImport("ActivationClientConnector.dll",
        CharSet = CharSet.Auto)]
    unsafe public static extern int deactivate(string emailAddress, string productKey, 
      out char* errorMessage);

    // those two will check if there is a product key available
    [DllImport("ActivationClientConnector.dll",
        CharSet = CharSet.Auto)]
    unsafe public static extern bool getProductKey(out char* productKey, out char* errorMessage);

    [DllImport("ActivationClientConnector.dll",
        CharSet = CharSet.Auto)]
    unsafe public static extern bool getEmailAddress(out char* productKey, out char* errorMessage);

    /// <summary>
    /// These getters report success as a bool. The error string they return, if any, must still be
    /// released through deleteString.
    /// </summary>
    [DllImport("ActivationClientConnector.dll",
        CharSet = CharSet.Auto)]
    unsafe public static extern bool getNumberOfCustomers(out uint nbCustomers, out char* errorMessage);

    [DllImport("ActivationClientConnector.dll",
        CharSet = CharSet.Auto)]
    unsafe public static extern bool getNumberOfActivations(out uint nbActivations, out char* errorMessage);

    [DllImport("ActivationClientConnector.dll",
        CharSet = CharSet.Auto)]
    unsafe public static extern bool getNumberOfProductKeys(out uint nbProductKeys, out char* errorMessage);

    /// <summary>
    /// Strings from this DLL must be released here rather than by .NET, since the DLL allocated
    /// them.
    /// </summary>
    [DllImport("ActivationClientConnector.dll")]
    unsafe public static extern void deleteString(ref char* pointer);

    /// <summary>
    /// Determines the activation state for the current installation.
    /// </summary>
    /// <param name="state">[out] 
    /// A reference to the activation state, the validity of the reference is the caller's 
    /// responsibility.
    /// </param>
    /// <param name="expirationTime">[out] 
    /// A reference to the expiration time (UTC format, seconds elapsed since January 1,1970 at
    /// 00:00:00). If the state is not TrialPeriod, the value is -1. Otherwise, the value is the
    /// time in seconds when the current trial period will end.
    /// </param>
    /// <param name="errorMessage">[out] 
    /// A string to be set by this method, describing any error that occurred during the call.
    /// </param>
    /// <returns>True if the method returned successfully, false otherwise</returns>
    public static bool GetActivationState(
      out ActivationState state,
      out DateTime expirationTime,
      out string errorMessage)
    {
      // Uses the non-local query. GetLocalActivationState is the local-host variant.
      return GetActivationState(out state, out expirationTime, false, out errorMessage);
    }

    /// <summary>
    /// Determines the activation state for the current installation only on the local host machine.
    /// </summary>
    /// <param name="state">[out] 
    /// A reference to the activation state, the validity of the reference is the caller's 
    /// responsibility.
    /// </param>
    /// <param name="expirationTime">[out] 
    /// A reference to the expiration time (UTC format, seconds elapsed since January 1,1970 at
    /// 00:00:00). If the state is not TrialPeriod, the value is -1. Otherwise, the value is the
    /// time in seconds when the current trial period will end.
    /// </param>
    /// <param name="errorMessage">[out] 
    /// A string to be set by this method, describing any error that occurred during the call.
    /// </param>
    /// <returns>True if the method returned successfully, false otherwise</returns>
    public static bool GetLocalActivationState(
      out ActivationState state,
      out DateTime expirationTime,
      out string errorMessage)
    {
      return GetActivationState(out state, out expirationTime, true, out errorMessage);
    }

    /// <summary>
    /// Determines the activation state for the current installation.
    /// </summary>
    /// <param name="state">[out] 
    /// A reference to the activation state, the validity of the reference is the caller's 
    /// responsibility.
    /// </param>
    /// <param name="expirationTime">[out] 
    /// A reference to the expiration time (time in the UTC format, seconds elapsed since 
    /// January 1,1970 at 00:00:00). If the state is not TrialPeriod, the value is -1. Otherwise,
    /// the value is the time in seconds when the current state will end.
    /// </param>
    /// <param name="errorMessage">[out] 
    /// A string to be set by this method, describing any error that occurred during the call.
    /// </param>
    /// <returns>True if the method returned successfully, false otherwise</returns>
    unsafe public static bool GetActivationState(
      out ActivationState state,
      out DateTime expirationTime,
      bool local,
      out string errorMessage)
    {
      // Defaults are set first so every failure path returns Unknown and DateTime.MinValue.
      state = ActivationState.Unknown;
      expirationTime = DateTime.MinValue;
      errorMessage = null;

      // we must declare a char * to be used as a pointer which would be set by the dll
      // we won't assign a [] to it. We will need to de-allocate.
      char *nativeString = null;

      try
      {
        uint nativeState;
        long nativeExpirationTime;

        int retVal;

        if (local)
          retVal = getLocalActivationState(out nativeState, out nativeExpirationTime,
            out nativeString);
        else
          retVal = getActivationState(out nativeState,
            out nativeExpirationTime,
            out nativeString);

        // The message is copied into a managed string before deleteString frees the native buffer.
        // Reversing the two steps would read freed memory.
        if (retVal == -1)
        {
          if (nativeString != null)
          {
            errorMessage = InteropUtilities.buildStringFromChars(nativeString, false);
            //  Tell the DLL to de-allocate the pointer.
            deleteString(ref nativeString);
          }

          return false;
        }

        // The native number is cast directly. A value outside ActivationState gives an unnamed
        // enum value with no error.
        state = (ActivationState)nativeState;

        // -1 maps to DateTime.MinValue, which is also the value returned on failure.
        expirationTime = nativeExpirationTime == -1 ? DateTime.MinValue :
          DateTime.FromFileTime(nativeExpirationTime);
      }
      catch(Exception e)
      {
        // A missing DLL or entry point throws here and is reported as false with the exception
        // text.
        errorMessage = e.Message;

        System.Diagnostics.EventLog.WriteEntry(
              s_eventLogSource,
              DateTime.Now.ToLongTimeString() + " - getActivationState() failed: " + e.Message + ".",
              System.Diagnostics.EventLogEntryType.Error);

        Console.WriteLine("getActivationState() failed: " + e.Message);

        return false;
      }

      return true;
    }

    /// <summary>
    /// Performs an activation with an email and a product key.
    /// </summary>
    /// <param name="email">[in] 
    /// A string representing the email associated to this product key
    /// </param>
    /// <param name="productKey">[in] 
    /// A string representing the activation product key bought from SOLNEFEN
    /// </param>
    /// <param name="errorMessage">[out] 
    /// A string to be set by this method, describing any error that occurred during the call.
    /// </param>
    /// <returns>True if the method returned successfully, false otherwise</returns>
    unsafe public static bool Activate(string email, string productKey, out string errorMessage)
    {
      errorMessage = null;

      char *nativeString = null;

      try
      {
        int retVal;

        retVal = activate(email, productKey, out nativeString);

        // Only -1 counts as a failed activation.
        if (retVal == -1)
        {
          if (nativeString != null)
          {
            errorMessage = InteropUtilities.buildStringFromChars(nativeString, false);
            //  Tell the DLL to de-allocate the pointer.
            deleteString(ref nativeString);
          }
          return false;
        }
      }
      catch (Exception e)
      {
        errorMessage = e.Message;

        System.Diagnostics.EventLog.WriteEntry(
              s_eventLogSource,
              DateTime.Now.ToLongTimeString() + " - activate() failed: " + e.Message + ".",
              System.Diagnostics.EventLogEntryType.Error);

        Console.WriteLine("activate() failed: " + e.Message);

        return false;
      }
      return true;
    }

    /// <summary>
    /// Performs a deactivation with an email and a product key.
    /// </summary>
    /// <param name="email">[in] 
    /// A string representing the email associated to this product key
    /// </param>
    /// <param name="productKey">[in] 
    /// A string representing the deactivation product key bought from SOLNEFEN
    /// </param>
    /// <param name="errorMessage">[out] 
    /// A string to be set by this method, describing any error that occurred during the call.
    /// </param>
    /// <returns>True if the method returned successfully, false otherwise</returns>
    unsafe public static bool Deactivate(string email, string productKey, out string errorMessage)
    {
      errorMessage = null;

      char *nativeString = null;

      try
      {
        int retVal;

        retVal = deactivate(email, productKey, out nativeString);

        // Only -1 counts as a failed deactivation.
        if (retVal == -1)
        {
          if (nativeString != null)
          {
            errorMessage = InteropUtilities.buildStringFromChars(nativeString, false);
            //  Tell the DLL to de-allocate the pointer.
            deleteString(ref nativeString);
          }
          return false;
        }
      }
      catch (Exception e)
      {
        errorMessage = e.Message;

        System.Diagnostics.EventLog.WriteEntry(
              s_eventLogSource,
              DateTime.Now.ToLongTimeString() + " - deactivate() failed: " + e.Message + ".",
              System.Diagnostics.EventLogEntryType.Error);

        Console.WriteLine("deactivate() failed: " + e.Message);

        return false;
      }
      return true;
    }

    /// <summary>
    /// Determines if there is a currently activated product key.
    /// </summary>
    /// <param name="productKey">[out] 
    /// A string to be set by this method with the current product key.
    /// </param>
    /// <param name="errorMessage">[out] 
    /// A string to be set by this method, describing any error that occurred during the call.
    /// </param>
    /// <returns>True if the method returned successfully, false otherwise</returns>
    public static bool GetProductKey(out string productKey, out string errorMessage)
    {
      // The number output is unused for string queries and stays 0.
      uint dummy;
      return GetInformation(InformationType.ProductKey, out dummy, out productKey, out errorMessage);
    }

    /// <summary>
    /// Determines if there is a currently activated email address.
    /// </summary>
    /// <param name="emailAddress">[out] 
    /// A string to be set by this method with the current email address.
    /// </param>
    /// <param name="errorMessage">[out] 
    /// A string to be set by this method, describing any error that occurred during the call.
    /// </param>
    /// <returns>True if the method returned successfully, false otherwise</returns>
    public static bool GetEmailAddress(out string emailAddress, out string errorMessage)
    {
      uint dummy;
      return GetInformation(InformationType.EmailAddress, out dummy, out emailAddress, out errorMessage);
    }

    /// <summary>
    /// Determines how many customers there is currently registered in the machine.
    /// </summary>
    /// <param name="nbCustomers">[out] 
    /// An unsigned integer containing the number of customers in the machine.
    /// </param>
    /// <param name="errorMessage">[out] 
    /// A string to be set by this method, describing any error that occurred during the call.
    /// </param>
    /// <returns>True if the method returned successfully, false otherwise</returns>
    public static bool GetNumberOfCustomers(out uint nbCustomers, out string errorMessage)
    {
      // The string output is unused for numeric queries and stays null.
      string dummy;
      return GetInformation(InformationType.NbCustomers, out nbCustomers, out dummy, out errorMessage);
    }

    /// <summary>
    /// Determines how many activations there is currently registered.
    /// </summary>
    /// <param name="nbActivations">[out] 
    /// An unsigned integer containing the number of activations registered.
    /// </param>
    /// <param name="errorMessage">[out] 
    /// A string to be set by this method, describing any error that occurred during the call.
    /// </param>
    /// <returns>True if the method returned successfully, false otherwise</returns>
    public static bool GetNumberOfActivations(out uint nbActivations, out string errorMessage)
    {
      string dummy;
      return GetInformation(InformationType.NbActivations, out nbActivations,
        out dummy, out errorMessage);
    }

    /// <summary>
    /// Determines how many product keys there is currently registered to the customers.
    /// </summary>
    /// <param name="nbProductKeys">[out] 
    /// An unsigned integer containing the number of product keys registered
    /// </param>
    /// <param name="errorMessage">[out] 
    /// A string to be set by this method, describing any error that occurred during the call.
    /// </param>
    /// <returns>True if the method returned successfully, false otherwise</returns>
    public static bool GetNumberOfProductKeys(out uint nbProductKeys, out string errorMessage)
    {
      string dummy;
      return GetInformation(InformationType.NbProductKeys, out nbProductKeys, out dummy, out errorMessage);
    }

    /// <summary>
    /// Calls the native method that will set the string passed in, with the queried information
    /// </summary>
    /// <param name="type">
    /// An instance of the InformationType enum, determines which information is needed.
    /// </param>
    /// <param name="number">[out] 
    /// An unsigned integer containing the information
    /// if the queried information is a number.
    /// </param>
    /// <param name="information">[out] 
    /// A string containing the information requested if it is a string.
    /// </param>
    /// <param name="errorMessage">[out] 
    /// A string to be set by this method, describing any error that occurred during the call.
    /// </param>
    /// <returns>True if the method returned successfully, false otherwise</returns>
    unsafe private static bool GetInformation(InformationType type,
      out uint number, out string information, out string errorMessage)
    {
      // Outputs are reset first, so the output not used by the query keeps 0 or null.
      number = 0;
      information = null;
      errorMessage = null;
      // Stays false if the type matches no case.
      bool clientOk = false;

      // we must declare a char * to be used as a pointer which would be set by the dll
      // we won't assign a [] to it. We will need to de-allocate.
      char* nativeString = null;
      char *nativeError = null;
      
      try
      {
        switch (type)
        {
          case InformationType.ProductKey:
            clientOk = getProductKey(out nativeString, out nativeError);
            break;
          case InformationType.EmailAddress:
            clientOk = getEmailAddress(out nativeString, out nativeError);
            break;
          case InformationType.NbCustomers:
            clientOk = getNumberOfCustomers(out number, out nativeError);
            break;
          case InformationType.NbActivations:
            clientOk = getNumberOfActivations(out number, out nativeError);
            break;
          case InformationType.NbProductKeys:
            clientOk = getNumberOfProductKeys(out number, out nativeError);
            break;
        }

        // Each native buffer is copied and then freed, whatever clientOk is.
        if (nativeString != null)
        {
          information = InteropUtilities.buildStringFromChars(nativeString, false);
          //  Tell the DLL to de-allocate the pointer.
          deleteString(ref nativeString);
        }
        // An error text can come back even when clientOk is true. The caller receives both.
        if (nativeError != null)
        {
          errorMessage = InteropUtilities.buildStringFromChars(nativeError, false);
          //  Tell the DLL to de-allocate the pointer.
          deleteString(ref nativeError);
        }
      }
      catch (Exception e)
      {
        errorMessage = e.Message;

        System.Diagnostics.EventLog.WriteEntry(
              s_eventLogSource,
              DateTime.Now.ToLongTimeString() + " - GetInformation() failed: " + e.Message + ".",
              System.Diagnostics.EventLogEntryType.Error);

        Console.WriteLine("GetInformation() failed: " + e.Message);

        return false;
      }

      // The native success flag is returned only after both buffers have been released.
      return clientOk;
    }
  }
}
