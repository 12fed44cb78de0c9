/*
 * Routes trace messages from the service to a set of sinks chosen once from application settings:
 * console, debug, a CDF trace module and a log file. Init must run first; until it adds at least
 * one sink, every message is formatted and then dropped. Each public trace method passes its
 * format string to Trace. Trace formats it under one shared lock, can prefix the caller's file and
 * line, and then invokes a delegate that fans the text out to every sink. Exceptions at each stage
 * are swallowed, so logging never throws into the calling code.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using System.Reflection;
using Obrotro.Diagnostics;
using ObrotroTrace = Obrotro.Diagnostics.Trace;

namespace Obrotro.Cds.CdsUtilities
{
    /*
     * A simple logger for [CDS] services (singleton class using static methods).
     *
     * Input is written to files or alternative sources configured at the time of
     * initialization.
     */
    public static class Log
    {
        #region Private Member Variables

        /// <summary>
        /// Signature shared by the four private fan-out methods, so Trace formats a message once
        /// and the delegate it receives picks which sink method gets the text.
        /// </summary>
        private delegate void TraceFunction(string message);

        /// <summary>
        /// Filled only by Init and read by the fan-out methods, both while holding lockObject. An
        /// empty list means Init has not yet succeeded in adding a sink.
        /// </summary>
        private static List<ILogSink> sinks = new List<ILogSink>();

        /// <summary>
        /// One lock serializes Init and every Trace call, so the sinks receive one message at a
        /// time, in call order.
        /// </summary>
        private static readonly object lockObject = new object();

        /// <summary>
        /// Set from the LogLocation setting at the end of Init. When true, Trace prefixes each
        /// message with the calling code's source file and line.
        /// </summary>
        private static bool includeLocationInfo;

        #endregion

        /// <summary>
        /// Conversion to TraceFunction(string) binds the private one-argument overloads, not the
        /// public params ones, so each delegate sends an already formatted message to every sink.
        /// </summary>
        private static TraceFunction TraceErrProc = new TraceFunction(TraceErr);
        private static TraceFunction TraceEntryExitProc = new TraceFunction(TraceEntryExit);
        private static TraceFunction TraceMsgProc = new TraceFunction(TraceMsg);
        private static TraceFunction TraceDebugMsgProc = new TraceFunction(TraceDebugMsg);

        #region Public and Static Methods for CSIL_Server

        /// <summary>
        /// cdfTraceModule is used only when a CDF sink is built, either by setting or as the
        /// fallback, and it must be a TraceModule subclass or that sink's constructor throws.
        /// </summary>
        public static void Init(Type cdfTraceModule)
        {
            // Only one thread can execute at a time. This is
            // because "sinks" member is not thread safe.
            lock (lockObject)
            {
                // if sinks.Count != 0, then we have been initialized.
                if ( sinks.Count == 0)
                {
                    // Any exception while reading settings or building a sink is swallowed. Sinks
                    // added before the failure stay, includeLocationInfo stays false, and if the
                    // list is still empty a later Init call tries again.
                    try
                    {
                        bool overwriteLogFile = false;
                        
                        // Each switch is on only when the setting equals exactly "1"; a missing
                        // key or any other value, such as "true", leaves it off.
                        if (ConfigurationManager.AppSettings["LogToConsole"] == "1")
                        {
                            sinks.Add(new ConsoleLogSink());
                        }

                        if (ConfigurationManager.AppSettings["LogToDebug"] == "1")
                        {
                            sinks.Add(new DebugLogSink());
                        }

                        if (ConfigurationManager.AppSettings["LogToCDF"] == "1")
                        {
                            // Throws ArgumentException when cdfTraceModule is not a TraceModule
                            // subclass, which skips the remaining steps through the catch below.
                            sinks.Add(new CdfLogSink(cdfTraceModule));
                        }

                        // Affects only the file sink, so it is read before that sink is built.
                        if (ConfigurationManager.AppSettings["OverwriteLogFile"] == "1")
                        {
                            overwriteLogFile = true;
                        }

                        string filename = ConfigurationManager.AppSettings["LogFileName"];
                        if (!string.IsNullOrEmpty(filename))
                        {
                            // FileLogSink opens its file in its constructor. If opening fails, the
                            // sink is still added and its writes are skipped.
                            sinks.Add(new FileLogSink(filename, overwriteLogFile));
                        }

                        // If there are no sinks configured, put an CDF sink in.
                        if (sinks.Count == 0)
                        {
                            // Fallback when no switch is on and no file name is set, so messages
                            // still go somewhere. A non-TraceModule type throws here and leaves
                            // the list empty.
                            sinks.Add(new CdfLogSink(cdfTraceModule));
                        }
                                                
                        // Read last, so any failure above leaves location prefixes off.
                        includeLocationInfo = (ConfigurationManager.AppSettings["LogLocation"] == "1");
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
                #endregion
        #region Methods for DLL

        #region DLL - DEBUG ONLY Messages
        /// <summary>
        /// Conditional("DEBUG") removes calls to this method at compile time in callers built
        /// without the DEBUG symbol, so their arguments are not evaluated either.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugMsg(object obj)
        {
            // Passes the object's text as an argument to "{0}", so braces inside it are not
            // treated as format items; null is logged as the word null.
            Trace(TraceDebugMsgProc, "{0}", (obj == null ? "null" : obj.ToString()));
        }

        [Conditional("DEBUG")]
        public static void DebugMsg(string traceMessage, params object[] args)
        {
            Trace(TraceDebugMsgProc, traceMessage, args);
        }

        #endregion

        /// <summary>
        /// The three public levels differ only in the delegate they pass, which decides which sink
        /// method receives the formatted text.
        /// </summary>
        public static void TraceEntryExit(string traceMessage, params object[] args)
        {
            Trace(TraceEntryExitProc, traceMessage, args);
        }

        public static void TraceMsg(string traceMessage, params object[] args)
        {
            Trace(TraceMsgProc, traceMessage, args);
        }

        public static void TraceErr(string traceMessage, params object[] args)
        {
            Trace(TraceErrProc, traceMessage, args);
        }

        /// <summary>
        /// Builds the text once under the lock, then dispatches it. A bad format string does not
        /// throw: "{1}" with one argument raises FormatException, and the logged text becomes the
        /// format string followed by the exception details.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="No error in logging may cause other code to fail")]
        private static void Trace(TraceFunction traceFunction, string message, params object[] args)
        {
            // Only one thread can execute at a time. This is
            // because "sinks" member is not thread safe.
            lock (lockObject)
            {
                string trace;

                try
                {
                    // With location on, the message is appended to the builder that already holds
                    // the file and line prefix. The invariant culture formats numbers the same way
                    // on every machine.
                    trace = (includeLocationInfo ? FormatLocationInfo().AppendFormat(CultureInfo.InvariantCulture, message, args).ToString()
                                                 : String.Format(CultureInfo.InvariantCulture, message, args));
                }
                catch (Exception e)
                {
                    // Include exception details in trace.
                    trace = "message format \"" + message + "\" failed:\n" + e.ToString();
                }

                // Each sink call is already wrapped in its own try; this outer catch covers
                // anything else the delegate throws.
                try
                {
                    traceFunction(trace);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Each sink call has its own try, so a throwing sink does not stop the sinks after it from
        /// getting the message. The other three fan-out methods follow the same pattern.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Must not fail, allow other sinks to continue.")]
        private static void TraceErr(string message)
        {
            foreach (ILogSink sink in sinks)
            {
                try
                {
                    sink.TraceErr(message);
                }
                catch
                {
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Must not fail, allow other sinks to continue.")]
        private static void TraceEntryExit(string message)
        {
            foreach (ILogSink sink in sinks)
            {
                try
                {
                    sink.TraceEntryExit(message);
                }
                catch
                {
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Must not fail, allow other sinks to continue.")]
        private static void TraceMsg(string message)
        {
            foreach (ILogSink sink in sinks)
            {
                try
                {
                    sink.TraceMsg(message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reached only through DebugMsg, which non-DEBUG callers compile out. CdfLogSink ignores
        /// this level.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Must not fail, allow other sinks to continue.")]
        private static void TraceDebugMsg(string message)
        {
            foreach (ILogSink sink in sinks)
            {
                try
                {
                    sink.DebugMsg(message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns an empty builder when the frame has no file name, as happens without symbol
        /// files, or when walking the stack throws. The message is then logged without a prefix.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "No error in logging may cause other code to fail")]
        private static StringBuilder FormatLocationInfo()
        {
            StringBuilder locInfo = new StringBuilder();

            try
            {
                // Skipping three frames (this method, Trace, and a public wrapper such as
                // TraceMsg) makes frame 0 the code that called the logger. This holds only while
                // every public entry point calls Trace directly.
                StackFrame stackFrame = (new StackTrace(3, true)).GetFrame(0);

                // only append if we have a filename.
                if (!(String.IsNullOrEmpty(stackFrame.GetFileName())))
                {
                    // Pads the bare file name, left-aligned, to 30 characters so that the messages
                    // line up in a column.
                    locInfo.AppendFormat(CultureInfo.InvariantCulture, "{0, -30} ", Path.GetFileName(stackFrame.GetFileName()));

                    // only append if we have line info.
                    if (stackFrame.GetFileLineNumber() > 0)
                    {
                        // Adds, for example, "L42" padded to five characters plus a space. A line
                        // number of 0 means none was available.
                        locInfo.AppendFormat(CultureInfo.InvariantCulture, "L{0, -5} ", stackFrame.GetFileLineNumber());
                    }
                }
            }
            catch (Exception)
            {
            }

            return locInfo;
        }

        #endregion Methods for DLL

        #region POINTER INFRASTRUCTURE

        /// <summary>
        /// Contract for one output target, with one method per trace level, so that a sink can
        /// treat the levels differently.
        /// </summary>
        private interface ILogSink
        {
            void DebugMsg(string message);
            void TraceEntryExit(string message);
            void TraceMsg(string message);
            void TraceErr(string message);
        }

        /// <summary>
        /// Base for sinks that write every level the same way; subclasses implement only WriteLine.
        /// </summary>
        abstract class LogSink : ILogSink
        {
            public abstract void WriteLine(string message);

            public void DebugMsg(string message)
            {
                WriteLine(message);
            }

            public void TraceEntryExit(string message)
            {
                WriteLine(message);
            }

            public void TraceMsg(string message)
            {
                WriteLine(message);
            }

            public void TraceErr(string message)
            {
                WriteLine(message);
            }
        }

        class DebugLogSink : LogSink
        {
            public override void WriteLine(string message)
            {
            }
        }

        /// <summary>
        /// lock(this) serializes writes made through this sink instance; calls that come from Trace
        /// are already serialized by lockObject.
        /// </summary>
        class ConsoleLogSink : LogSink
        {
            public override void WriteLine(string message)
            {
                lock (this)
                {
                    Console.WriteLine(message);
                }
            }
        }

        /// <summary>
        /// Keeps one StreamWriter open for the life of the sink. theFile stays null if opening
        /// fails, and every later write is then skipped.
        /// </summary>
        class FileLogSink : LogSink
        {
            private StreamWriter theFile;

            [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="No error in logging may cause other code to fail")]
            public FileLogSink(string fileName, bool overwriteLogFile)
            {
                try
                {
                    // Appends to an existing file after a separator banner unless overwriting is
                    // requested. Otherwise it creates the file, truncating any existing content.
                    if (!overwriteLogFile && File.Exists(fileName))
                    {
                        theFile = File.AppendText(fileName);
                        theFile.WriteLine("************************************* Start of new log ***********************************");
                    }
                    else
                    {
                        theFile = File.CreateText(fileName);
                    }
                }
                catch (Exception)
                {
                }
            }

            public override void WriteLine(string message)
            {
                lock (this)
                {
                    if (theFile != null)
                    {
                        // Each line is prefixed with a timestamp in day/month/two-digit-year
                        // order, 24-hour time and four fractional-second digits. It is flushed at
                        // once so the text reaches the file without waiting for the buffer to
                        // fill.
                        theFile.WriteLine("{0} : {1}", DateTime.Now.ToString("dd/MM/yy HH:mm:ss.ffff", CultureInfo.InvariantCulture), message);
                        theFile.Flush();
                    }
                }
            }
        }

        /// <summary>
        /// Forwards the entry/exit, message and error levels to a trace object built for the given
        /// TraceModule type; debug messages are dropped.
        /// </summary>
        class CdfLogSink : ILogSink
        {
            private readonly ObrotroTrace cdfTrace;

            [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId="System.ArgumentException.#ctor(System.String)", Justification="Not intended to be user-visible")]
            public CdfLogSink(Type cdfTraceModule)
            {
                // Checked in the constructor, so a wrong type fails during Init rather than on the
                // first trace call.
                if (typeof(TraceModule).IsAssignableFrom(cdfTraceModule))
                {
                    this.cdfTrace = new ObrotroTrace(cdfTraceModule);
                }
                else
                {
                    throw new ArgumentException("CdfTraceModule need to be a subclass of Obrotro.Diagnostics.TraceModule");
                }
            }

            public void DebugMsg(string message) { }

            public void TraceEntryExit(string message)
            {
                this.cdfTrace.TraceEntryExit(message);
            }

            public void TraceMsg(string message)
            {
                this.cdfTrace.TraceMsg(message);
            }

            public void TraceErr(string message)
            {
                this.cdfTrace.TraceErr(message);
            }
        }

        #endregion POINTER INFRASTRUCTURE
    }
}
