using System;
using System.DirectoryServices;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Security.Principal;
using System.Text.RegularExpressions;

using Obrotro.Cds.CdsUtilities;

namespace Obrotro.Cds.ADSupport
{
    /// <summary>
    /// Notification delegate to be invoked when a connection from a client is
    /// rejected because it is not authorized.
    /// </summary>
    /// <param name="userSid">
    /// User security identifier, typically supplied in the format
    /// S-1-5-21-XXXX-yyyy-zzzz where:
    ///
    ///   XXXX is the machine identifier
    ///
    ///   yyyy is the domain identifier
    ///
    ///   zzzz is the relative identifier for the user
    /// </param>
    /// <param name="userName">The user's name, typically in the format domain\username</param>
    /// <param name="machineIP">IP address of the remote client machine</param>
    public delegate void NotifyUnauthorizedUser(string userSid,
                                                string userName,
                                                string machineIP);

    /// <summary>
    /// Authorization manager for services authorized by a security group that
    /// resides in Active Directory.
    /// </summary>
    public class DirectoryGroupAuthorizationManager :
        ServiceAuthorizationManager
    {
        #region Private fields

        /// <summary>
        /// Name to specify when user info is not available.
        /// </summary>
        private const string UnidentifiedUser = "UnidentifiedUser";

        /// <summary>
        /// Name of the group that this authorization manager is authorized
        /// against. This is used only for tracing.
        /// </summary>
        private string  m_groupName;

        /// <summary>
        /// Security identifier of the trust group that this authorization
        /// manager is authorized against.
        /// </summary>
        private readonly SecurityIdentifier m_trustSid;

        /// <summary>
        /// Reference to a handler to be invoked when a client request is
        /// rejected because it is not authorized.
        /// </summary>
        private NotifyUnauthorizedUser m_unauthorizedUserHandler;

        /// <summary>
        /// Provider of support for Windows Communication Foundation (WCF;
        /// .NET 3.0/3.5) and Microsoft Windows Communication Framework (.NET 2.0).
        /// </summary>
        private IWcfSupport m_wcfSupport;

        #endregion

        /// <summary>
        /// Creates an instance of a service authorization manager that
        /// authorizes clients whose Windows identity is in the specified
        /// group.
        /// </summary>
        /// <param name="trustGroup">The group whose members are to be
        /// authorized. The group must be a valid Active Directory object of
        /// type Group and must specify the security identifier for the group.</param>
        /// <param name="unauthorizedUserHandler">If non-null, this is a
        /// delegate that will be invoked when a client request is rejected
        /// because it is not in one of the accepted security groups.</param>
        /// <exception cref="System.ServiceModel.ServiceActivationException">
        /// If an error occurs while reading and decoding group security
        /// identifier information from Active Directory.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// If the specified parameters are invalid.
        /// </exception>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.ArgumentException.#ctor(System.String,System.String)", Justification = "Indicates AD misconfiguration - not user-visible")]
        internal DirectoryGroupAuthorizationManager(
            DirectoryEntry trustGroup,
            NotifyUnauthorizedUser unauthorizedUserHandler)
        {
            if (trustGroup == null)
                throw new ArgumentNullException("trustGroup");

            // Only checks that "group" is among the objectClass values. A missing objectSid is not
            // checked here and fails on the indexer below.
            if (!trustGroup.Properties["objectClass"].Contains("group"))
                throw new ArgumentException("Must be a group", "trustGroup");

            // ObjectSID is "value semantics" -- ie, a byte[] to be
            // converted into a SecurityIdentifier (SID).
            byte[] groupObjectSID =
                trustGroup.Properties["objectSid"][0] as byte[];

            // The SID is read once, when the manager is built, so later changes to the directory
            // group are not seen until a new manager is created.
            m_trustSid = new SecurityIdentifier(groupObjectSID, 0);
            // Used only for trace output. Authorization depends only on m_trustSid.
            m_groupName = trustGroup.Name;
            m_unauthorizedUserHandler = unauthorizedUserHandler;
            m_wcfSupport = new WcfSupport();

            Log.TraceMsg("Creating authorization manager for group {0} ({1})",
                         trustGroup.Path,
                         m_trustSid);
        }

        /// <summary>
        /// Implements the check to determine whether access is authorized for
        /// the current service operation and context.<para/>
        /// 
        /// From <see cref="http://msdn2.microsoft.com/en-us/library/system.servicemodel.serviceauthorizationmanager.checkaccesscore.aspx">
        /// MSDN help for CheckAccessCore()</see>:<para/>
        /// 
        /// Override CheckAccessCore(OperationContext) to manually decide
        /// whether to authorize a call. For more information, see
        /// <see href="http://msdn2.microsoft.com/en-us/library/ms731810.aspx">
        /// Authorization Overview.</see><para/>
        /// 
        /// CheckAccessCore(OperationContext) calls internally
        /// GetAuthorizationPolicies(OperationContext) to get policy information
        /// and, theoretically, to build a claim set. If operationContext is
        /// null, then CheckAccess just returns. Otherwise it calls
        /// CheckAccessCore and this method returns the result of that call.
        /// Thus, if false is returned, the security framework records a failure
        /// audit event (if the message was authorized using
        /// TransportSecurity), and the security framework never dispatches the
        /// request message to the service even if you configured a custom
        /// operation selector. For more information, see
        /// <see href="http://msdn2.microsoft.com/en-us/library/ms731817.aspx">
        /// Per-Message Application Segrega­tion Using Service Authorization.</see>
        /// </summary>
        protected override bool CheckAccessCore(
            OperationContext operationContext)
        {
            try
            {
                // The entry trace comes first, and the finally block always writes the matching
                // exit trace, even on a throw.
                Log.TraceEntryExit("CheckAccessCore: entered for group {0} ({1})", m_groupName, m_trustSid);

                //
                // This will return the caller's actual IP address.
                //
                string machineIP = m_wcfSupport.FindClientFriendlyIPAddress(operationContext);

                // GetAuthorizationPolicies() has already determined that
                // we have a Windows Identity, so we just use that here:
                ServiceSecurityContext securityContext =
                    operationContext.ServiceSecurityContext;

                // With no security context the call is refused and the handler is told, with a
                // null SID and a null name.
                if (securityContext == null)
                {
                    Log.TraceMsg("no security context in CheckAccessCore!");
                    CallUnauthorizedUserHandler(null, null, machineIP);
                    return false;
                }

                //
                // Grant access if the user's effective token, containing
                // membership in all groups, has the trust group's security
                // identifier.
                //
                bool userAllowed = UserAllowed(securityContext.WindowsIdentity);

                string userSid = securityContext.WindowsIdentity.User.Value;

                if (!userAllowed)
                {
                    // Falls back to passing null for both SID and name, so the handler never gets
                    // a name without its SID.
                    if (userSid != null)
                    {
                        CallUnauthorizedUserHandler(
                            userSid,
                            securityContext.WindowsIdentity.Name,
                            machineIP);
                    }
                    else
                    {
                        CallUnauthorizedUserHandler(null, null, machineIP);
                    }
                }

                // Refusing access only returns false. It does not throw, so WCF itself rejects the
                // message.
                return userAllowed;
            }
            catch (Exception e)
            {
                // Exceptions are logged and then rethrown, so a failed check is never turned into
                // a grant here.
                Log.TraceMsg("Connection authorization check failed: " + e);
                throw;
            }
            finally
            {
                Log.TraceEntryExit("CheckAccessCore: exited");
            }
        }

        /// <summary>
        /// Determines whether the specified Windows identity is a member of
        /// the trust group.
        /// </summary>
        /// <param name="identity">The Windows identity being tested.</param>
        public bool UserAllowed(WindowsIdentity identity)
        {
            bool allowed = false;

            // A null identity is never allowed, and in that case no trace is written.
            if (identity != null)
            {
                // IsInRole with a SID tests the token's group SIDs, so nested and indirect group
                // membership counts without any directory query.
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                allowed = principal.IsInRole(m_trustSid);

                Log.TraceEntryExit("UserAllowed: exit, connection{0} allowed for user {1} ({2})"
                                   , allowed ? "" : " not",
                                   identity.Name,
                                   identity.Owner);
            }

            return allowed;
        }

        /// <summary>
        /// Invokes the handler routine to process a request from an unauthorized user.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want unhandled exception in the callback to kill the service")]
        private void CallUnauthorizedUserHandler(string userSid, string userName, string machineIP)
        {
            // Handler failures are logged and swallowed, so a faulty callback cannot change the
            // result of the access check or stop the service.
            try
            {
                if (m_unauthorizedUserHandler != null)
                {
                    m_unauthorizedUserHandler(userSid, userName, machineIP);
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("CallUnauthorizedUserHandler: error {0}", e);
            }
        }
    }
}
