using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Obrotro.Cds.Protocol.Worker;
using EndpointReference = Obrotro.Cds.Protocol.Worker.EndpointReference;
using Obrotro.Cds.Protocol.Controller;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Cds.WorkstationAgent
{
    ///<summary>
    ///Class implements the creation of connections to services on the Controller from the Worker
    ///</summary>
    public class ControllerConnectionFactory : IControllerConnectionFactory
    {
        /// <summary>
        /// Creates a channel of a given type to a specified endpoint
        /// </summary>
        /// <param name="endpoint">Endpoint to connect to</param>
        /// <param name="throw_on_error">When true, communication exceptions are thrown, otherwise errors are suppressed</param>
        /// <returns>Returned an established channel of the given type</returns>
        [SuppressMessage( "Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "Caller does not have an instance of the requested type" )]
        public T CreateControllerChannel<T>(EndpointReference endpointReference, bool throwOnError) where T : class
        {
            Obrotro.Cds.CdsUtilities.Log.TraceEntryExit("ControllerConnnectionFactory.CreateControllerChannel");            
            // A single endpoint is tried, without NTLM.
            T result = AttemptConnection<T>( endpointReference, throwOnError, false );
            Obrotro.Cds.CdsUtilities.Log.TraceEntryExit("ControllerConnectionFactory.CreateControllerChannel - exit");
            return result;
        }

        /// <summary>
        /// Creates a channel of a given type to hosts specified in the service reference. Exceptions are ignored
        /// </summary>
        /// <param name="serviceReference">Reference to a Controller service that implement the specified type</param>
        /// <returns>Returned an established channel of the given type</returns>
        [SuppressMessage( "Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "Caller does not have an instance of the requested type" )]
        public T CreateControllerChannel<T>(IList<ServiceReference> servicesReferences, bool allowNtlmAuthentication) where T : class
        {
            Obrotro.Cds.CdsUtilities.Log.TraceEntryExit("ControllerConnectionFactory.CreateControllerChannel - entry ");
            T result = default( T );

            // References, and the endpoints within each, are tried in list order. The first
            // endpoint that opens wins. Errors are always suppressed here, so the result is null
            // when nothing connects.
            foreach (ServiceReference serviceReference in servicesReferences)
            {
                foreach (EndpointReference endpointReference in serviceReference.Endpoints)
                {
                    result = AttemptConnection<T>( endpointReference, false, allowNtlmAuthentication );
                    if (result != null)
                    {
                        break;
                    }  
                }
                if (result != null)
                {
                    break;
                }
            }
            Obrotro.Cds.CdsUtilities.Log.TraceEntryExit("ControllerConnectionFactory.CreateControllerChannel - exit");
            return result;
        }

        [SuppressMessage( "Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "WCF's ChannelFactory do not require an instance of the type parameter" )]
        [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want any exception during connection to terminate the search for a valid endpointLogging the error is enough" )]
        private static T AttemptConnection<T>(EndpointReference endpoint, bool throwOnError, bool allowNtlmAuthentication) where T : class
        {
            T result = default( T );
            // A null endpoint returns null even when throwOnError is true.
            if (endpoint == null)
            {
                Obrotro.Cds.CdsUtilities.Log.TraceErr( "Endpoint is null" );
                return result;
            }

            // The contract must equal the full type name of T exactly, case-sensitively. A
            // mismatch returns null without tracing anything.
            if ( typeof(T).FullName == endpoint.Contract)
            {
                ChannelFactory<T> channelFactory = null;
                IClientChannel channel = null;
                try
                {
                    EndpointAddress endpointAddress = new EndpointAddress(endpoint.Address);
                    // The Binding string is passed as the endpoint configuration name, so it must
                    // name an entry in the application configuration.
                    channelFactory = new ChannelFactory<T>(endpoint.Binding, endpointAddress);
                    if ( allowNtlmAuthentication == true )
                    {
                        channelFactory.Credentials.Windows.AllowNtlm = true;
                    }
                    channel = channelFactory.CreateChannel() as IClientChannel;
                    // Opening here makes connection failures surface inside this try block rather
                    // than on the caller's first call.
                    channel.Open();

                    result = (T)channel;
                }
                catch (Exception e)
                {
                    Obrotro.Cds.CdsUtilities.Log.TraceErr(
                        "Error occurred when attempting to connect to endpoint at address {1}, binding {2} and contract {3}: {0}", 
                        e, endpoint.Address, endpoint.Binding, endpoint.Contract);
                    if (e.InnerException != null)
                    {
                        CdsUtilities.Log.TraceMsg( "Inner exception is {0}", e.InnerException );
                    }
                    // A channel that failed to open, and its factory, are aborted rather than left open.
                    if (channel != null)
                    {
                        channel.Abort();
                    }
                    if (channelFactory != null)
                    {
                        channelFactory.Abort();
                    }
                    if (throwOnError)
                    {
                        // A bare rethrow keeps the original stack trace.
                        throw;
                    }
                    result = default( T );
                }
            }
            
            return result;
        }
    }
}
