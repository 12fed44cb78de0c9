using System;

namespace Obrotro.Cds.ADSupport
{
    /// <summary>
    /// A controller's registrar endpoint: its address, the client endpoint (binding) name and the
    /// contract. In the RegistrarEndpointPattern registry value the address holds {0} for the
    /// controller's DNS name.
    /// </summary>
    [Serializable]
    public class RegistrarEndpointInfo
    {
        public string Address { get; set; }

        public string Binding { get; set; }

        public string Contract { get; set; }
    }
}
