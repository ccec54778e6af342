/*
 * Wraps the native activation library in managed calls that report success as a bool and turn
 * native error text into a managed string. Each public wrapper calls its extern entry point,
 * copies any returned character buffer with InteropUtilities.buildStringFromChars, and then hands
 * that buffer to deleteString, so the copy has to come first. Exceptions from the interop layer
 * are caught, written to the application event log and the console, and returned as false with the
 * exception message. Product key and email address lookups share one private helper, chosen by an
 * enum.
 */
using System;
using System.Runtime.InteropServices;

namespace TimeTraveler {
    class ActivationClientConnector {
        /// <summary>
        /// Selects which native getter GetInformation calls. A value outside the two cases calls
        /// nothing, leaves both outputs null and returns false.
        /// </summary>
        enum InformationType {
            ProductKey,
            EmailAddress
        }

        /// <summary>
        /// Returns -1 on failure. Any other return counts as success, and state then holds the raw
        /// native number.
        /// </summary>
        [DllImport("ActivationClientConnector.dll", EntryPoint = "getActivationState", CharSet = CharSet.Auto)]
        public static extern unsafe int getActivationState(out uint state, out char* errorMessage);

        [DllImport("ActivationClientConnector.dll", EntryPoint = "activate", CharSet = CharSet.Auto)]
        public static extern unsafe bool activate(string emailAddress, string productKey, out char* errorMessage);

        [DllImport("ActivationClientConnector.dll", EntryPoint = "deactivate", CharSet = CharSet.Auto)]
        public static extern unsafe bool deactivate(string emailAddress, string productKey, out char* errorMessage);

        [DllImport("ActivationClientConnector.dll", EntryPoint = "getProductKey", CharSet = CharSet.Auto)]
        public static extern unsafe bool getProductKey(out char* productKey, out char* errorMessage);

        [DllImport("ActivationClientConnector.dll", EntryPoint = "getEmailAddress", CharSet = CharSet.Auto)]
        public static extern unsafe bool getEmailAddress(out char* productKey, out char* errorMessage);
        
        /// <summary>
        /// Takes the pointer by reference. It receives every character buffer these entry points
        /// return, both values and error text.
        /// </summary>
        [DllImport("ActivationClientConnector.dll", EntryPoint = "deleteString")]
        public static extern unsafe void deleteString(ref char* pointer);

        /// <summary>
        /// On success the raw native number is cast straight to ActivationState. Enum members
        /// number from 0 in declaration order, so native value 3 becomes Activated. On any failure
        /// state stays Unknown.
        /// </summary>
        public static unsafe bool GetActivationState(out ActivationState state, out string errorMessage) {
            state = ActivationState.Unknown;
            errorMessage = null;
            char* error = null;

            try {
                uint actState;
                // Only -1 means failure here; the other entry points report through a bool.
                if (getActivationState(out actState, out error) == -1) {
                    if (error != null) {
                        // The text is copied into a managed string before the pointer goes to
                        // deleteString, and the pointer is not read afterwards.
                        errorMessage = InteropUtilities.buildStringFromChars(error, false);
                        deleteString(ref error);
                    }
                    return false;
                }
                state = (ActivationState) actState;
            } catch (Exception ex) {
                // Interop exceptions, such as a missing DLL or entry point, are logged and
                // returned as the error message instead of propagating to the caller.
                errorMessage = ex.Message;
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                    + " - getActivationState() failed: " + ex.Message + ".",
                    System.Diagnostics.EventLogEntryType.Error);
                System.Console.WriteLine("getActivationState() failed: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the email address and product key to the native activate call. A false result with
        /// no native error text returns false and leaves errorMessage null.
        /// </summary>
        public static unsafe bool Activate(string email, string productKey, out string errorMessage) {
            errorMessage = null;
            char* error = null;

            try {
                if (!activate(email, productKey, out error)) {
                    if (error != null) {
                        errorMessage = InteropUtilities.buildStringFromChars(error, false);
                        deleteString(ref error);
                    }
                    return false;
                }
            } catch (Exception ex) {
                errorMessage = ex.Message;
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                    + " - activate() failed: " + ex.Message + ".",
                    System.Diagnostics.EventLogEntryType.Error);
                System.Console.WriteLine("activate() failed: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same flow as Activate but through the native deactivate call, with the same error
        /// handling.
        /// </summary>
        public static unsafe bool Deactivate(string email, string productKey, out string errorMessage) {
            errorMessage = null;
            char* error = null;

            try {
                if (!deactivate(email, productKey, out error)) {
                    if (error != null) {
                        errorMessage = InteropUtilities.buildStringFromChars(error, false);
                        deleteString(ref error);
                    }
                    return false;
                }
            } catch (Exception ex) {
                errorMessage = ex.Message;
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                    + " - deactivate() failed: " + ex.Message + ".",
                    System.Diagnostics.EventLogEntryType.Error);
                System.Console.WriteLine("deactivate() failed: " + ex.Message);
                return false;
            }
            return true;
        }

        public static bool GetProductKey(out string productKey, out string errorMessage) {
            return GetInformation(InformationType.ProductKey, out productKey, out errorMessage);
        }

        public static bool GetEmailAddress(out string emailAddress, out string errorMessage) {
            return GetInformation(InformationType.EmailAddress, out emailAddress, out errorMessage);
        }

        /// <summary>
        /// Unlike the other wrappers, this copies the value and the error text whenever either
        /// pointer is non-null, whatever the native result, and then returns that result. A failed
        /// call can therefore still yield a value, and a successful one can still yield an error
        /// message.
        /// </summary>
        private static unsafe bool GetInformation(InformationType type, out string information, out string errorMessage) {
            information = null;
            errorMessage = null;
            bool success = false;
            char* error = null;
            char* value = null;
            try {
                switch (type) {
                    case InformationType.ProductKey:
                        success = getProductKey(out value, out error);
                        break;
                    case InformationType.EmailAddress:
                        success = getEmailAddress(out value, out error);
                        break;
                }
                // Each buffer is copied and then handed to deleteString on its own, so a null
                // value does not skip handling of the error text, or the reverse.
                if (value != null) {
                    information = InteropUtilities.buildStringFromChars(value, false);
                    deleteString(ref value);
                }
                if (error != null) {
                    errorMessage = InteropUtilities.buildStringFromChars(error, false);
                    deleteString(ref error);
                }
            } catch (Exception ex) {
                errorMessage = ex.Message;
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                    + " - GetInformation() failed: " + ex.Message + ".",
                    System.Diagnostics.EventLogEntryType.Error);
                System.Console.WriteLine("GetInformation() failed: " + ex.Message);
                return false;
            }
            return success;
        }
    }

}
