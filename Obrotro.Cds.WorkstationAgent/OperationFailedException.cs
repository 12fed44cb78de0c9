using System;

namespace Obrotro.Cds.WorkstationAgent
{
    /// <summary>
    /// A protocol-stack operation failed; the stack's own exception is the inner exception.
    /// </summary>
    [Serializable]
    public class OperationFailedException : Exception
    {
        public OperationFailedException(string message)
            : base(message)
        {
        }

        public OperationFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
