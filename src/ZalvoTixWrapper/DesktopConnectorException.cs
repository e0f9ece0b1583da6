/*
 * Exception carrying a ReturnCode that the catch blocks in DesktopConnectorDrive copy into their
 * result. The inner-exception constructor reuses the inner exception's message as its own.
 */
using System;

namespace ZalvoTix
{
    public class DesktopConnectorException : Exception
    {
        public DesktopConnectorException(ReturnCode errorCode)
        {
            Code = errorCode;
        }

        public DesktopConnectorException(ReturnCode errorCode, string message) : base(message)
        {
            Code = errorCode;
        }

        public DesktopConnectorException(ReturnCode errorCode, Exception innerException) : base(innerException.Message, innerException)
        {
            Code = errorCode;
        }
        public ReturnCode Code { get; set; }

    }

}
