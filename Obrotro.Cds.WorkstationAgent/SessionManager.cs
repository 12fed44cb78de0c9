/*
 * Runs disconnect, log-off and send-message requests from WCF over a set of sessions on one worker
 * thread, and reports which sessions failed. Each public operation checks its arguments, then
 * passes a per-session action that calls the shared stack controller to ForEachSession.
 * ForEachSession queues the sessions, runs the action on each in order on a new thread, waits up
 * to the caller's limit, and builds the reply. The static controller and cache are shared by every
 * per-call instance, so Initialize must run before any request is served.
 */
namespace Obrotro.Cds.WorkstationAgent
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.ServiceModel;
    using System.Threading;

    using Obrotro.Cds.CdsUtilities;
    using Obrotro.Cds.Protocol.Worker;

    /// <summary>
    /// Implements a long-running thread for handling Session Manager service request(s)
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    internal class SessionManager : ISessionManager
    {
        /// <summary>
        /// Set once by Initialize and read by every request; each per-call service instance sees
        /// the same value.
        /// </summary>
        private static IStackController controller;

        private static IWorkerStateCache cache;

        /// <summary>
        /// Actions for use by the session management threads
        /// </summary>
        /// <param name="sessionId">Session to manage</param>
        private delegate void SessionManagementAction(string sessionId);

        /// <summary>
        /// Initializes the configuration for all SessionManager operations.
        /// </summary>
        /// <param name="cacheArg">Worker State Cache</param>
        public static void Initialize(IWorkerStateCache cacheArg)
        {
            // The controller is taken from the cache here, so replacing the cache later through
            // this method also replaces the controller.
            cache = cacheArg;
            controller = cache.StackController;
        }

        /// <summary>
        /// WCF callable disconnect session operation.
        /// </summary>
        /// <param name="sessions">A list of session IDs to disconnect.</param>
        /// <returns>A reply object containing the list of IDs that could not be disconnected successfully.</returns>
        public Reply Disconnect(SessionList sessions)
        {
            try
            {
                if (sessions == null)
                {
                    throw new ArgumentNullException("sessions");
                }

                Log.TraceMsg("Disconnecting sessions...");

                // Each controller call gets the whole MaximumWaitTime, not what is left of it; a
                // negative value is passed as TimeSpan.MaxValue, meaning no limit.
                return ForEachSession(
                    sessions,
                    delegate(string sessionId)
                    {
                        controller.Disconnect(
                            sessionId,
                            (sessions.MaximumWaitTime >= 0) ? TimeSpan.FromMilliseconds(sessions.MaximumWaitTime) : TimeSpan.MaxValue);
                    });
            }
            catch (Exception e)
            {
                // The exception is only logged here and then rethrown, so WCF still reports it to
                // the caller.
                Log.TraceMsg("SessionManager.Disconnect: Exception thrown during service action:\n{0}", e);
                throw;
            }
        }

        /// <summary>
        /// WCF callable log off session operation.
        /// </summary>
        /// <param name="sessions">A list of session IDs to log off.</param>
        /// <returns>A reply object containing the list of IDs that could not be logged off successfully.</returns>
        public Reply LogOff(SessionList sessions)
        {
            try
            {
                if (sessions == null)
                {
                    throw new ArgumentNullException("sessions");
                }

                Log.TraceMsg("Log Off sessions...");

                return ForEachSession(
                    sessions,
                    delegate(string sessionId)
                    {
                        controller.LogOff(
                            sessionId,
                            (sessions.MaximumWaitTime >= 0) ? TimeSpan.FromMilliseconds(sessions.MaximumWaitTime) : TimeSpan.MaxValue);
                    });
            }
            catch (Exception e)
            {
                Log.TraceMsg("SessionManager.LogOff: Exception thrown during service action:\n{0}", e);
                throw;
            }
        }

        /// <summary>
        /// WCF callable send message operation.
        /// </summary>
        /// <param name="sessions">A list of session IDs to send a message to.</param>
        /// <param name="message">The message and related metadata.</param>
        /// <returns>A reply object containing the list of IDs that could not be termianted successfully.</returns>
        public Reply SendMessage(SessionList sessions, Message message)
        {
            try
            {
                if (sessions == null)
                {
                    throw new ArgumentNullException("sessions");
                }

                if (message == null)
                {
                    throw new ArgumentNullException("message");
                }

                Log.TraceMsg("Send message '{0}' to sessions...", message.Text);

                return ForEachSession(
                    sessions,
                    delegate(string sessionId)
                    {
                        controller.SendMessage(
                            sessionId,
                            message.Title,
                            message.Text,
                            message.Style,
                            (sessions.MaximumWaitTime >= 0) ? TimeSpan.FromMilliseconds(sessions.MaximumWaitTime) : TimeSpan.MaxValue);
                    });
            }
            catch (Exception e)
            {
                Log.TraceMsg("SessionManager.SendMessage: Exception thrown during service action:\n{0}", e);
                throw;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We do not want any exception in the thread to kill the service. Logging and setting failed is enough to handle the error")]
        private static Reply ForEachSession(SessionList sessions, SessionManagementAction actor)
        {
            Queue<string> sessionQueue;

            // A null or empty list means every session the cache knows of, so an empty request
            // acts on all sessions, not on none.
            if (sessions.Sessions == null || sessions.Sessions.Count == 0)
            {
                sessionQueue = new Queue<string>();
                foreach (string sessionId in cache.SessionIds)
                {
                    sessionQueue.Enqueue(sessionId);
                }
            }
            else
            {
                // The caller's list is copied into the queue, so the list itself is never changed.
                sessionQueue = new Queue<string>(sessions.Sessions);
            }

            List<string> failedList = new List<string>();

            // One thread handles the sessions one after another. Any exception from an action is
            // caught, so a bad session cannot end the thread or the service.
            Thread thread = new Thread(
                delegate()
                {
                    string sessionId;

                    lock (sessionQueue)
                    {
                        if (sessionQueue.Count == 0)
                        {
                            return;
                        }

                        // The session is only peeked here, not dequeued, so while its action runs
                        // it is still in the queue. A timeout can then count it as unfinished.
                        sessionId = sessionQueue.Peek();
                    }

                    while (true)
                    {
                        bool failed = false;
                        try
                        {
                            actor(sessionId);
                        }
                        catch (Exception e)
                        {
                            Log.TraceErr("caught exception during session manager action on session {0}: {1}", sessionId, e);
                            failed = true;
                        }

                        // If the main thread has timed out and cleared the queue, the count is
                        // zero. The current result is then dropped and the loop ends, so that
                        // session is not listed twice.
                        lock (sessionQueue)
                        {
                            if (sessionQueue.Count > 0)
                            {
                                if (failed)
                                {
                                    failedList.Add(sessionId);
                                }

                                // The session is removed only after its result is recorded, both
                                // under the lock, so the failed list and the queue never overlap.
                                sessionQueue.Dequeue();
                            }

                            if (sessionQueue.Count == 0)
                            {
                                break;
                            }

                            sessionId = sessionQueue.Peek();
                        }
                    }
                });
            thread.Start();

            // When MaximumWaitTime is zero the call returns at once and the thread keeps working
            // in the background. A negative value waits until every session is done.
            if (sessions.MaximumWaitTime != 0)
            {
                thread.Join((sessions.MaximumWaitTime < 0) ? Timeout.Infinite : sessions.MaximumWaitTime);
            }

            Reply reply = new Reply();
            lock (sessionQueue)
            {
                if (sessions.MaximumWaitTime != 0)
                {
                    // Whatever is still queued, including the session that is running now, counts
                    // as failed. Clearing the queue makes the worker stop after its current
                    // action. Example: with sessions A, B and C, A done and B running at timeout,
                    // B and C are added here.
                    failedList.AddRange(sessionQueue);
                    sessionQueue.Clear();
                }

                // Copied under the lock so the reply cannot change if the worker adds to the list
                // later.
                reply.Failed = new List<string>(failedList);
            }

            return reply;
        }
    }
}
