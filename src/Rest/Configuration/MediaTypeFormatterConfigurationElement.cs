using System.Configuration;

namespace Rest.Configuration
{
    /// <summary>
    /// A media type formatter entry, named by the assembly-qualified name of its type.
    /// </summary>
    public class MediaTypeFormatterConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("type", IsKey = true, IsRequired = true)]
        public string Type
        {
            get => (string) this["type"];
            set => this["type"] = value;
        }
    }
}
