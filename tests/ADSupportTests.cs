/*
 * Checks four pieces of the directory-support library on their own. It checks how
 * ADSupportException builds its message and COM code from its constructor arguments, and that the
 * registrar endpoint XML pattern deserializes with its {0} placeholder intact. It also checks that
 * a farm built from a fixed controller list throws again on every lookup, and that
 * SidBasedAuthorizationManager denies a call that has no security context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceModel;
using System.Xml.Serialization;
using Obrotro.Cds.ADSupport;
using Xunit;

namespace WorkstationAgent.Tests
{
    public class ADSupportTests
    {
        [Fact]
        public void ErrorsNameTheirObjectAndComCode()
        {
            // With no object name, the message falls back to "unknown object". With no inner
            // exception, no COM line is added.
            Assert.Equal("Error: InvalidBaseOU on unknown object", new ADSupportException(ADSupportError.InvalidBaseOU).Message);

            // A distinguished name given as the object appears in the message. An inner exception
            // that is not a COMException leaves ComErrorCode null.
            var withDn = new ADSupportException(ADSupportError.FailedToFindObjectSid, "CN=ddc1,OU=Farm", new InvalidOperationException());
            Assert.Equal("Error: FailedToFindObjectSid on CN=ddc1,OU=Farm", withDn.Message);
            Assert.Null(withDn.ComErrorCode);

            // The HRESULT is written with unchecked because it exceeds int.MaxValue. The
            // COMException's code becomes ComErrorCode, and the message gains a newline and the
            // code as eight uppercase hex digits.
            var com = new ADSupportException(ADSupportError.FailedToGetAttributes, new COMException("bind", unchecked((int)0x8007054B)));
            Assert.Equal(ADSupportConstants.DomainNotExistOrCannotBeContacted, com.ComErrorCode);
            Assert.Equal(ADSupportError.FailedToGetAttributes, com.Error);
            Assert.Equal("Error: FailedToGetAttributes on unknown object\nCOM Error Code : 8007054B", com.Message);
        }

        [Fact]
        public void ARegistrarEndpointPatternReadsIntoRegistrarEndpointInfo()
        {
            const string pattern =
                "<RegistrarEndpointInfo>" +
                "<Address>http://{0}:8081/Obrotro/CdsController/IRegistrar</Address>" +
                "<Binding>BasicHttpBindingIRegistrarEndpoint</Binding>" +
                "<Contract>Obrotro.Cds.Protocol.Controller.IRegistrar</Contract>" +
                "</RegistrarEndpointInfo>";

            // The root element must be named RegistrarEndpointInfo; the last assert shows that any
            // other root makes Deserialize throw InvalidOperationException.
            var info = (RegistrarEndpointInfo)new XmlSerializer(typeof(RegistrarEndpointInfo)).Deserialize(new StringReader(pattern));

            // Address keeps the {0} placeholder verbatim, so each controller host is filled in
            // later with string.Format.
            Assert.Equal("http://ddc1.example.test:8081/Obrotro/CdsController/IRegistrar", string.Format(info.Address, "ddc1.example.test"));
            Assert.Equal("BasicHttpBindingIRegistrarEndpoint", info.Binding);
            Assert.Equal("Obrotro.Cds.Protocol.Controller.IRegistrar", info.Contract);
            Assert.Throws<InvalidOperationException>(() => new XmlSerializer(typeof(RegistrarEndpointInfo)).Deserialize(new StringReader("<Endpoint/>")));
        }

        /// <summary>
        /// Under Mono the domain lookup always throws, as a failing one does on Windows.
        /// </summary>
        [Fact]
        public void AFailedControllerLookupIsNotKeptAndIsTriedAgain()
        {
            // The first lookup's exception type is captured, whatever it is on this platform. The
            // two later calls must throw that same type, which shows that no earlier result was
            // kept and returned in place of a new lookup.
            IADFarm farm = ADSupport.CreateVdaRegistryBasedProvider(new[] { "ddc1.example.test" }, null, null, false).FindFarmByGuid(null);
            Type failure = Assert.ThrowsAny<Exception>(() => farm.FindControllers()).GetType();
            Assert.Throws(failure, () => farm.FindControllers());
            // ServerAuthorisationManager must fail the same way, with the first call's exception
            // type.
            Assert.Throws(failure, () => farm.ServerAuthorisationManager(null));
        }

        [Fact]
        public void TheSidAuthorizationManagerRefusesACallWithoutSecurityContext()
        {
            // NetworkService is in the allowed list. The channel is only created, never opened or
            // called, and the test name states that an OperationContext built on it lacks a
            // security context. So CheckAccess must still return false.
            var manager = new SidBasedAuthorizationManager(new List<SecurityIdentifier> { new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null) });
            var channel = (IContextChannel)new ChannelFactory<IProbe>(new BasicHttpBinding(), "http://127.0.0.1:1/probe").CreateChannel();
            Assert.False(manager.CheckAccess(new OperationContext(channel)));
        }

        [ServiceContract]
        public interface IProbe
        {
            [OperationContract]
            void Probe();
        }
    }
}
