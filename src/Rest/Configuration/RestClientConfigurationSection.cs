/*
 * Declares the System.Configuration section read by
 * RestClientConfiguration.From(RestClientConfigurationSection). Each property reads or writes the
 * base element's value under its attribute or child-element name, and each getter casts that value
 * to the declared property type.
 */
using System;
using System.Configuration;

namespace Rest.Configuration
{
  public class RestClientConfigurationSection : ConfigurationSection
  {
    /// <summary>
    /// IsRequired makes the configuration system reject a section without a uri attribute when the
    /// section is loaded.
    /// </summary>
    [ConfigurationProperty("uri", IsRequired = true)]
    public String Uri
    {
      get { return (String)base["uri"]; }
      set { base["uri"] = value; }
    }
    [ConfigurationProperty("httpClient", IsRequired = false)]
    public HttpClientConfigurationElement HttpClient
    {
      get { return (HttpClientConfigurationElement)base["httpClient"]; }
      set { base["httpClient"] = value; }
    }
    [ConfigurationProperty("retryPolicy", IsRequired = false)]
    public RetryPolicyConfigurationElement RetryPolicy
    {
      get { return (RetryPolicyConfigurationElement)base["retryPolicy"]; }
      set { base["retryPolicy"] = value; }
    }
    /// <summary>
    /// Formatters and ClientCertificates have only getters because the configuration system creates
    /// these collection instances itself.
    /// </summary>
    [ConfigurationProperty("formatters", IsRequired = false)]
    public MediaTypeFormatterConfigurationElementCollection Formatters
    {
      get { return (MediaTypeFormatterConfigurationElementCollection)base["formatters"]; }
    }
    [ConfigurationProperty("queryTranslator", IsRequired = false)]
    public QueryTranslatorConfigurationElement QueryTranslator
    {
      get { return (QueryTranslatorConfigurationElement)base["queryTranslator"]; }
      set { base["queryTranslator"] = value; }
    }
    [ConfigurationProperty("authentication", IsRequired = false)]
    public AuthenticationConfigurationElement Authentication
    {
      get { return (AuthenticationConfigurationElement)base["authentication"]; }
      set { base["authentication"] = value; }
    }
    [ConfigurationProperty("clientCertificates", IsRequired = false)]
    public ClientCertificateConfigurationElementCollection ClientCertificates
    {
      get { return (ClientCertificateConfigurationElementCollection)base["clientCertificates"]; }
    }
    /// <summary>
    /// With no DefaultValue given, these Boolean flags read as false when the attribute is absent.
    /// </summary>
    [ConfigurationProperty("supressServerErrorDeserializationException", IsRequired = false)]
    public Boolean SupressServerErrorDeserializationException
    {
      get { return (Boolean)base["supressServerErrorDeserializationException"]; }
      set { base["supressServerErrorDeserializationException"] = value; }
    }
    [ConfigurationProperty("supressClientErrorException", IsRequired = false)]
    public Boolean SupressClientErrorException
    {
      get { return (Boolean)base["supressClientErrorException"]; }
      set { base["supressClientErrorException"] = value; }
    }
    [ConfigurationProperty("supressServerErrorException", IsRequired = false)]
    public Boolean SupressServerErrorException
    {
      get { return (Boolean)base["supressServerErrorException"]; }
      set { base["supressServerErrorException"] = value; }
    }
  }
}
