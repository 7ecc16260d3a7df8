/*
 * Configuration collection of media type formatter entries read from "add" child elements;
 * CreateNewElement builds each entry and GetElementKey keys it by its Type value, so the type
 * identifies an entry within the collection.
 */
using System.Configuration;

namespace Rest.Configuration
{
    [ConfigurationCollection(typeof(MediaTypeFormatterConfigurationElement), AddItemName = "add",
        CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class MediaTypeFormatterConfigurationElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new MediaTypeFormatterConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((MediaTypeFormatterConfigurationElement) element).Type;
        }
    }
}
