using System;

namespace Obrotro.Cds.CdsController.DynamicDataStore
{
    /// <summary>
    /// Exception - the worker requested could not be found.
    /// </summary>
    public class WorkerNotFoundException : Exception
    {
        /// <summary>
        /// Throw a worker not found exception
        /// </summary>
        /// <param name="workerId">The worker id that could not be found.</param>
        public WorkerNotFoundException(String workerId) : base("Worker with worker id "+workerId+" cannot be found")
        {
        }
    }
}
