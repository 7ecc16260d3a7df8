using System.Configuration;

namespace Rest.Configuration
{
    /// <summary>
    /// A client certificate entry, named by the thumbprint it is looked up by.
    /// </summary>
    public class ClientCertificateConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("thumbprint", IsKey = true, IsRequired = true)]
        public string Thumbprint
        {
            get => (string) this["thumbprint"];
            set => this["thumbprint"] = value;
        }
    }
}
