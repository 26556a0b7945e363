using System;

namespace dradaria.agent.framework.exception
{
    public class GenericException : Exception
    {
        public GenericException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// WMI refused the connection for the account in use.
    /// </summary>
    public class WMIAccessDenyException : GenericException
    {
        public WMIAccessDenyException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A task parameter that a job needs was not given.
    /// </summary>
    public class MissingParameterException : GenericException
    {
        public MissingParameterException(string message) : base(message, null)
        {
        }
    }
}
