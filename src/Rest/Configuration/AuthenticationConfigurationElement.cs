/*
 * Holds the authentication settings of a configuration section as four optional string attributes:
 * the type plus the credentials and token that the chosen authentication reads.
 */
using System.Configuration;

namespace Rest.Configuration
{
    /// <summary>
    /// The authentication: "basic", "jwt" or a type name, with the credentials it takes.
    /// </summary>
    public class AuthenticationConfigurationElement : ConfigurationElement
    {
        /// <summary>
        /// In a section, a type that cannot be resolved makes RestClientConfiguration.From throw
        /// RestClientConfigurationException; the configuration tests show this.
        /// </summary>
        [ConfigurationProperty("type", IsRequired = false)]
        public string Type
        {
            get => (string) this["type"];
            set => this["type"] = value;
        }

        [ConfigurationProperty("username", IsRequired = false)]
        public string Username
        {
            get => (string) this["username"];
            set => this["username"] = value;
        }

        [ConfigurationProperty("password", IsRequired = false)]
        public string Password
        {
            get => (string) this["password"];
            set => this["password"] = value;
        }

        /// <summary>
        /// Read only by JWT authentication; basic authentication uses Username and Password
        /// instead.
        /// </summary>
        [ConfigurationProperty("accessToken", IsRequired = false)]
        public string AccessToken
        {
            get => (string) this["accessToken"];
            set => this["accessToken"] = value;
        }
    }
}
