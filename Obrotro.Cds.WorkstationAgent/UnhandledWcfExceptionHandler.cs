using System;
using System.ServiceModel.Dispatcher;
using Obrotro.Cds.CdsUtilities;

namespace Obrotro.Cds.WorkstationAgent
{
    /// <summary>
    /// Keeps an exception thrown on a WCF asynchronous thread from ending the service: it is
    /// traced and handled.
    /// </summary>
    public class UnhandledWcfExceptionHandler : ExceptionHandler
    {
        public override bool HandleException(Exception exception)
        {
            Log.TraceErr("Unhandled exception on a WCF thread: {0}", exception);
            return true;
        }
    }
}
