// Stand-in for the controller that the workstation agent registers with: a server that commands
// other machines, not rebuilt here. It serves IRegistrar, ITicketing and IDynamicDataSink over
// basicHttpBinding on loopback and records every request it is sent. It grants no licence:
// Validate answers Unlicensed unless a test's own call sets another answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml;
using Obrotro.Cds.Protocol.Controller;

namespace Obrotro.Cds.ControllerStandIn
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ControllerStandIn : IRegistrar, ITicketing, IDynamicDataSink, IDisposable
    {
        private readonly ServiceHost m_host;
        private readonly List<object> m_received = new List<object>();
        private bool m_accept = true;
        private ValidateResult m_validateResult = ValidateResult.Unlicensed;

        /// <summary>
        /// Serves the three contracts at baseAddress + "/IRegistrar", "/ITicketing" and
        /// "/IDynamicDataSink".
        /// </summary>
        public ControllerStandIn(string baseAddress)
        {
            m_host = new ServiceHost(this);
            m_host.AddServiceEndpoint(typeof(IRegistrar), new BasicHttpBinding(), baseAddress + "/IRegistrar");
            m_host.AddServiceEndpoint(typeof(ITicketing), new BasicHttpBinding(), baseAddress + "/ITicketing");
            m_host.AddServiceEndpoint(typeof(IDynamicDataSink), new BasicHttpBinding(), baseAddress + "/IDynamicDataSink");
            m_host.Open();
        }

        /// <summary>Raised with each request as it arrives.</summary>
        public event Action<object> Received;

        /// <summary>Everything received so far, oldest first.</summary>
        public IList<object> ReceivedRequests
        {
            get
            {
                lock (m_received)
                {
                    return m_received.ToArray();
                }
            }
        }

        /// <summary>Whether Probe, Register and Ping answer true (the default) or false.</summary>
        public void SetAccept(bool accept)
        {
            m_accept = accept;
        }

        /// <summary>The answer Validate gives; only a test sets it.</summary>
        public void SetValidateResult(ValidateResult result)
        {
            m_validateResult = result;
        }

        public Reply Probe(RegisterRequest request)
        {
            return Answer(request);
        }

        public Reply Register(RegisterRequest request)
        {
            return Answer(request);
        }

        public Reply Ping(string id)
        {
            return Answer(id);
        }

        public void Deregister(DeregisterRequest request)
        {
            Record(request);
        }

        public ValidateReply Validate(ValidateRequest request)
        {
            Record(request);
            ValidateReply reply = new ValidateReply();
            reply.ValidateResult = m_validateResult;
            reply.Settings = new XmlDocument().CreateElement("Settings", "http://schemas.obrotro.com/CBP");
            return reply;
        }

        public NotifyReply Notify(NotifyRequest request)
        {
            Record(request);
            return new NotifyReply();
        }

        public void Dispose()
        {
            m_host.Close();
        }

        /// <summary>A request as XML, the way it arrived.</summary>
        public static string Describe(object request)
        {
            if (request is string)
            {
                return "Ping " + request;
            }
            StringWriter text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
            {
                new DataContractSerializer(request.GetType()).WriteObject(writer, request);
            }
            return text.ToString();
        }

        private Reply Answer(object request)
        {
            Record(request);
            Reply reply = new Reply();
            reply.Result = m_accept;
            return reply;
        }

        private void Record(object request)
        {
            lock (m_received)
            {
                m_received.Add(request);
            }
            Action<object> received = Received;
            if (received != null)
            {
                received(request);
            }
        }

        /// <summary>
        /// Serves at the address the agent's default registrar pattern names for "localhost"
        /// (or the base address given) and prints each request until Enter is pressed.
        /// </summary>
        public static void Main(string[] args)
        {
            string baseAddress = args.Length > 0 ? args[0] : "http://localhost:8080/Obrotro/CdsController";
            using (ControllerStandIn controller = new ControllerStandIn(baseAddress))
            {
                controller.Received += delegate(object request) { Console.WriteLine(Describe(request)); };
                Console.WriteLine("Controller stand-in serving at {0}; press Enter (or Ctrl-C) to stop", baseAddress);
                if (Console.ReadLine() == null)
                {
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                }
            }
        }
    }
}
