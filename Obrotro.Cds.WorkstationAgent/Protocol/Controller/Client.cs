#pragma warning disable 1591

namespace Obrotro.Cds.Protocol.Controller {
    using System.ServiceModel;
    using System.Runtime.Serialization;

    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public partial class DynamicDataSinkClient : System.ServiceModel.ClientBase<Obrotro.Cds.Protocol.Controller.IDynamicDataSink>, Obrotro.Cds.Protocol.Controller.IDynamicDataSink {
        
        public DynamicDataSinkClient() {
        }
        
        public DynamicDataSinkClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public DynamicDataSinkClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public DynamicDataSinkClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public DynamicDataSinkClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public Obrotro.Cds.Protocol.Controller.NotifyReply Notify(Obrotro.Cds.Protocol.Controller.NotifyRequest request) {
            return base.Channel.Notify(request);
        }
    }
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Credentials", Namespace="http://schemas.obrotro.com/CBP")]
    public partial class Credentials : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string DomainField;
        
        private string NameField;
        
        private string PasswordField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Domain {
            get {
                return this.DomainField;
            }
            set {
                this.DomainField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name {
            get {
                return this.NameField;
            }
            set {
                this.NameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public string Password {
            get {
                return this.PasswordField;
            }
            set {
                this.PasswordField = value;
            }
        }
    }
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public partial class RegistrarClient : System.ServiceModel.ClientBase<Obrotro.Cds.Protocol.Controller.IRegistrar>, Obrotro.Cds.Protocol.Controller.IRegistrar {
        
        public RegistrarClient() {
        }
        
        public RegistrarClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public RegistrarClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RegistrarClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RegistrarClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public Obrotro.Cds.Protocol.Controller.Reply Probe(Obrotro.Cds.Protocol.Controller.RegisterRequest request) {
            return base.Channel.Probe(request);
        }
        
        public Obrotro.Cds.Protocol.Controller.Reply Register(Obrotro.Cds.Protocol.Controller.RegisterRequest request) {
            return base.Channel.Register(request);
        }
        
        public Obrotro.Cds.Protocol.Controller.Reply Ping(string id) {
            return base.Channel.Ping(id);
        }
        
        public void Deregister(Obrotro.Cds.Protocol.Controller.DeregisterRequest request) {
            base.Channel.Deregister(request);
        }
    }
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public partial class TicketingClient : System.ServiceModel.ClientBase<Obrotro.Cds.Protocol.Controller.ITicketing>, Obrotro.Cds.Protocol.Controller.ITicketing {
        
        public TicketingClient() {
        }
        
        public TicketingClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public TicketingClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public TicketingClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public TicketingClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public Obrotro.Cds.Protocol.Controller.ValidateReply Validate(Obrotro.Cds.Protocol.Controller.ValidateRequest request) {
            return base.Channel.Validate(request);
        }
    }
}
#pragma warning restore 1591
