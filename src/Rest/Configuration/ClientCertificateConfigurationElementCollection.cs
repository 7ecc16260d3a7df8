/*
 * Configuration collection of client certificate entries read from "add" child elements;
 * CreateNewElement builds each entry and GetElementKey keys it by its Thumbprint, so the
 * thumbprint identifies an entry within the collection.
 */
using System.Configuration;

namespace Rest.Configuration
{
    [ConfigurationCollection(typeof(ClientCertificateConfigurationElement), AddItemName = "add",
        CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class ClientCertificateConfigurationElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new ClientCertificateConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ClientCertificateConfigurationElement) element).Thumbprint;
        }
    }
}
