using System.Configuration;

namespace Rest.Configuration
{
    /// <summary>
    /// The query translator, named by the assembly-qualified name of its type.
    /// </summary>
    public class QueryTranslatorConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("type", IsRequired = false)]
        public string Type
        {
            get => (string) this["type"];
            set => this["type"] = value;
        }
    }
}
