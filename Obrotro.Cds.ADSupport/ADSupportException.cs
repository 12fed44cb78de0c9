using System;

namespace Obrotro.Cds.ADSupport
{
    /// <summary>
    /// Exception thrown by AD Support for a detected error
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification = "We want Error to be defined for all ADSupportException")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable", Justification = "There are no cases where we need to serialise this excpetion.")]
    public class ADSupportException : Exception
    {
        /// <summary>
        /// Constructs an exception with given error value
        /// </summary>
        /// <param name="error">The error</param>
        public ADSupportException(ADSupportError error) 
            : this(error, string.Empty, null)
        {
        }

        /// <summary>
        /// Constructs an exception with given error value and inner exception
        /// </summary>
        /// <param name="error">The error</param>
        /// <param name="innerException">The inner exception</param>
        public ADSupportException(ADSupportError error, Exception innerException) 
            : this(error, string.Empty, innerException)
        {
        }

        /// <summary>
        /// Primary constructor for exceptions
        /// </summary>
        /// <param name="error">The AD support error value</param>
        /// <param name="objectDn">LDAP distinguished name of the object involved</param>
        /// <param name="innerException">Inner exception, if any</param>
        public ADSupportException(ADSupportError error, string objectDn, Exception innerException) :
            base((null), innerException)
        {
            // The error value is always kept. The message passed to the base class is null because
            // Message is overridden and builds its text from these fields.
            m_error = error;
            // The shorter constructors pass string.Empty here, which makes Message report an
            // unknown object.
            m_objectDn = objectDn;
        }

        /// <summary>
        /// The COM error code set by ADSI, if any.
        /// COM Errors are trapped by ADUtils. If this exception does surface then
        /// this property will give a better idea of what happened.
        /// If this excpetion was not caused by a COM error then ComErrorCode will ber zero.
        /// If this excpetion was caused by a COM error that was not originated by ADSI then
        /// ComErrorCode will be a non zero value that may not be meaningful.
        /// </summary>
        public int? ComErrorCode
        {
            get
            {
                if (InnerException != null)
                {
                    // Only a COMException as the direct inner exception is looked at. A COM error
                    // wrapped more deeply gives null.
                    if (InnerException is System.Runtime.InteropServices.COMException)
                    {
                        System.Runtime.InteropServices.COMException comError = InnerException as System.Runtime.InteropServices.COMException;

                        // ErrorCode is the raw HRESULT, which is often negative as an int. Message
                        // prints it in hex, so 0x80072030 appears as 80072030.
                        return comError.ErrorCode;
                    }
                }

                // Null rather than zero when there is no COM error. Message depends on that to
                // leave the COM line out.
                return null;
            }
        }

        /// <summary>
        /// The error code. If error Equals ADSupportError.Success then the operation was successful
        /// </summary>
        public ADSupportError Error
        {
            get
            {
                return m_error;
            }
        }

        /// <summary>
        /// Returns a string representing the Exception and error code
        /// </summary>
        public override string Message
        {
            get
            {
                string comError = null;
                if (ComErrorCode != null)
                {
                    // The code starts on its own line after a newline, and this line is added only
                    // when a COM code is present.
                    comError = string.Format(System.Globalization.CultureInfo.InvariantCulture, "\nCOM Error Code : {0:X}", ComErrorCode);
                }

                // A null DN and an empty DN both give the "unknown object" wording.
                if (string.IsNullOrEmpty(m_objectDn))
                {
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "Error: {0} on unknown object{1}", m_error, comError);
                }
                else
                {
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "Error: {0} on {1}{2}", m_error, m_objectDn, comError);
                }
            }
        }

        // Private variables
        ADSupportError m_error;
        string         m_objectDn;
    }
}
