/*
 * Builds a client configuration from a JSON file, an IConfiguration tree or a System.Configuration
 * section, and supplies lazy defaults for formatters, query translator and authentication. The
 * file path checks that the file exists, then passes the built tree to
 * InitializeFromConfiguration, which overrides pieces only where their subsections have children.
 * The section path maps each element through a To* helper and throws
 * RestClientConfigurationException for unresolvable types, while the IConfiguration path skips
 * such types silently. The lazy getters fill a null backing field on first read, so a null
 * assigned by a helper later reads back as a default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Rest.Configuration
{
  public class RestClientConfiguration : IRestClientConfiguration
  {
    /// <summary>
    /// Backing fields for the three lazily defaulted properties; null means the default has not
    /// been created yet, or that null was assigned.
    /// </summary>
    private IList<IMediaTypeFormatter> formatters;
    private IQueryTranslator queryTranslator;
    private IAuthentication authentication;

    public String Uri { get; set; }
    public IHttpClientConfiguration HttpClient { get; set; }
    public IRetryPolicyConfiguration RetryPolicy { get; set; }
    public IList<IMediaTypeFormatter> Formatters
    {
      // The first read with a null field creates and stores the defaults, so later reads return
      // that same list; the Clear and Add calls during configuration depend on this.
      get { return this.formatters ?? (this.formatters = GetDefaultFormatters()); }
      set { this.formatters = value; }
    }
    public IQueryTranslator QueryTranslator
    {
      get { return this.queryTranslator ?? (this.queryTranslator = GetDefaultQueryTranslator()); }
      set { this.queryTranslator = value; }
    }
    public IAuthentication Authentication
    {
      // An Authentication left unset reads back as a BasicAuthentication from
      // GetDefaultAuthentication, with no Configure call and no properties set.
      get { return this.authentication ?? (this.authentication = GetDefaultAuthentication()); }
      set { this.authentication = value; }
    }
    public IList<X509Certificate> ClientCertificates { get; set; }
    public Boolean SupressServerErrorDeserializationException { get; set; }
    public Boolean SupressClientErrorException { get; set; }
    public Boolean SupressServerErrorException { get; set; }

    public RestClientConfiguration()
    {
    }

    /// <summary>
    /// A null or missing file gives a RestClientConfiguration where only the constructor ran: Uri,
    /// HttpClient and RetryPolicy are null.
    /// </summary>
    public static IRestClientConfiguration From(String filename)
    {
      return InitializeFromFile<RestClientConfiguration>(filename);
    }
    /// <summary>
    /// A null or missing file yields a TRestClientConfiguration with defaults.
    /// </summary>
    public static IRestClientConfiguration From<TRestClientConfiguration>(String filename)
      where TRestClientConfiguration : IRestClientConfiguration, new()
    {
      return InitializeFromFile<TRestClientConfiguration>(filename);
    }
    /// <summary>
    /// Accepts the root or any subsection; keys such as "uri" and "httpClient" are read relative to
    /// the object passed in.
    /// </summary>
    public static IRestClientConfiguration From(IConfiguration configurationSection)
    {
      return InitializeFromConfiguration<RestClientConfiguration>(configurationSection);
    }
    public static IRestClientConfiguration From<TRestClientConfiguration>(IConfiguration configurationSection)
      where TRestClientConfiguration : IRestClientConfiguration, new()
    {
      return InitializeFromConfiguration<TRestClientConfiguration>(configurationSection);
    }
    /// <summary>
    /// A null section yields a default RestClientConfiguration rather than an exception.
    /// </summary>
    public static IRestClientConfiguration From(RestClientConfigurationSection configurationSection)
    {
      return InitializeFromConfiguration(configurationSection);
    }
    /// <summary>
    /// Virtual, so a subclass can change what the lazy Formatters getter falls back to; each call
    /// builds new instances with loggers from RestClientLogging.LoggerFactory.
    /// </summary>
    protected virtual IList<IMediaTypeFormatter> GetDefaultFormatters()
    {
      return new List<IMediaTypeFormatter>
      {
        new FileMediaTypeFormatter(RestClientLogging.LoggerFactory.CreateLogger<FileMediaTypeFormatter>()),
        new JsonMediaTypeFormatter(RestClientLogging.LoggerFactory.CreateLogger<JsonMediaTypeFormatter>()),
      };
    }
    protected virtual IQueryTranslator GetDefaultQueryTranslator()
    {
      return new UnderscoreQueryTranslator();
    }
    protected virtual IAuthentication GetDefaultAuthentication()
    {
      return new BasicAuthentication();
    }
    private static IRestClientConfiguration InitializeFromFile<TRestClientConfiguration>(String filename)
      where TRestClientConfiguration : IRestClientConfiguration, new()
    {
      // The existence check runs first, so a missing file never reaches the builder and simply
      // yields new TRestClientConfiguration().
      if (filename != null && File.Exists(filename))
      {
        // File.Exists and this base path both resolve a relative filename against the current
        // working directory, so they agree on which file is read.
        var configuration = new ConfigurationBuilder().SetBasePath(Directory.GetCurrentDirectory())
                                                      .AddJsonFile(filename, true)
                                                      .Build();

        return InitializeFromConfiguration<TRestClientConfiguration>(configuration);
      }

      return new TRestClientConfiguration();
    }
    /// <summary>
    /// The object initializer overwrites anything the TRestClientConfiguration constructor set for
    /// Uri, HttpClient and RetryPolicy; Uri is null when "uri" is absent.
    /// </summary>
    private static IRestClientConfiguration InitializeFromConfiguration<TRestClientConfiguration>(IConfiguration configurationSection)
      where TRestClientConfiguration : IRestClientConfiguration, new()
    {
      var configuration = new TRestClientConfiguration
      {
        Uri = configurationSection["uri"],
        HttpClient = new HttpClientConfiguration(),
        RetryPolicy = new RetryPolicyConfiguration(),
      };

      var httpClientSection = configurationSection.GetSection("httpClient");
      // GetSection never returns null for a missing key, so having children is the test for
      // presence; with no children, the new object's defaults stay as they are.
      if (httpClientSection.GetChildren().Any())
      {
        configuration.HttpClient.Configure(httpClientSection);
      }

      var retryPolicySection = configurationSection.GetSection("retryPolicy");
      if (retryPolicySection.GetChildren().Any())
      {
        configuration.RetryPolicy.Configure(retryPolicySection);
      }

      var authenticationSection = configurationSection.GetSection("authentication");
      if (authenticationSection.GetChildren().Any())
      {
        // "type" is itself a child of the authentication section, so a section holding only a type
        // still reaches this point.
        IAuthentication authentication = null;
        // "basic" and "jwt" are matched exactly and case-sensitively; a missing type means basic,
        // as in the section-based path, and any other value is tried as a type name.
        if (String.IsNullOrEmpty(configurationSection["authentication:type"]) || configurationSection["authentication:type"] == "basic")
        {
          authentication = new BasicAuthentication();
          authentication.Configure(authenticationSection);
        }
        else if (configurationSection["authentication:type"] == "jwt")
        {
          authentication = new JwtAuthentication();
          authentication.Configure(authenticationSection);
        }
        else
        {
          // Type.GetType returns null for an unknown name; either that or a type not assignable to
          // IAuthentication leaves authentication null, and the lazy default applies. Example: a
          // type of "Bearer" with no such type loaded leaves Authentication as a default
          // BasicAuthentication.
          var authenticator = Type.GetType(configurationSection["authentication:type"]);
          var authenticatorFound = authenticator != null && typeof(IAuthentication).GetTypeInfo().IsAssignableFrom(authenticator);
          if (authenticatorFound)
          {
            authentication = (IAuthentication)Activator.CreateInstance(authenticator);
            authentication.Configure(authenticationSection);
          }
        }

        if (authentication != null)
        {
          configuration.Authentication = authentication;
        }
      }

      // Each child of "formatters" is one entry with its own "type" key, such as
      // formatters:0:type; an absent section gives an empty array, so the defaults stay.
      var formattersSections = configurationSection.GetSection("formatters")?.GetChildren()?.ToArray();
      if (formattersSections.Any())
      {
        configuration.Formatters.Clear();
        foreach (var formattersSection in formattersSections)
        {
          // Missing, unknown or non-formatter types are skipped silently; if none resolve, the
          // formatter list ends up empty.
          var formatterType = String.IsNullOrEmpty(formattersSection["type"]) ? null : Type.GetType(formattersSection["type"]);
          var formatterFound = formatterType != null && typeof(IMediaTypeFormatter).GetTypeInfo().IsAssignableFrom(formatterType);
          if (formatterFound)
          {
            // Builds a Logger<T> for the concrete formatter type through its ILoggerFactory
            // constructor and passes it on, so each configured formatter needs a public
            // constructor that accepts that logger; JsonMediaTypeFormatter gets a
            // Logger<JsonMediaTypeFormatter>.
            var logger = Activator.CreateInstance(typeof(Microsoft.Extensions.Logging.Logger<>).MakeGenericType(formatterType), RestClientLogging.LoggerFactory);
            var formatter = (IMediaTypeFormatter)Activator.CreateInstance(formatterType, logger);
            configuration.Formatters.Add(formatter);
          }
        }
      }

      // A missing type, or one that cannot be resolved, leaves QueryTranslator unset, so it reads
      // back as UnderscoreQueryTranslator.
      if (!String.IsNullOrEmpty(configurationSection["queryTranslator:type"]))
      {
        var queryTranslatorType = Type.GetType(configurationSection["queryTranslator:type"]);
        var queryTranslatorFound = queryTranslatorType != null && typeof(IQueryTranslator).GetTypeInfo().IsAssignableFrom(queryTranslatorType);
        if (queryTranslatorFound)
        {
          var queryTranslator = (IQueryTranslator)Activator.CreateInstance(queryTranslatorType);
          // Unlike the section-based path, this path calls Configure on the translator and passes
          // the whole "queryTranslator" section, including its "type" key.
          queryTranslator.Configure(configurationSection.GetSection("queryTranslator"));
          configuration.QueryTranslator = queryTranslator;
        }
      }

      return configuration;
    }
    /// <summary>
    /// Unlike the IConfiguration path, this path also copies the client certificates and the three
    /// Supress flags; that path leaves them null and false.
    /// </summary>
    private static IRestClientConfiguration InitializeFromConfiguration(RestClientConfigurationSection configurationSection)
    {
      if (configurationSection == null)
      {
        return new RestClientConfiguration();
      }

      // Helpers that return null (no formatters, no translator type) leave the lazy getters to
      // supply defaults, while a null ClientCertificates simply stays null.
      return new RestClientConfiguration
      {
        Uri = configurationSection.Uri,
        HttpClient = ToHttpClient(configurationSection.HttpClient),
        RetryPolicy = ToRetryPolicy(configurationSection.RetryPolicy),
        Formatters = ToFormattersList(configurationSection.Formatters),
        QueryTranslator = ToQueryTranslator(configurationSection.QueryTranslator),
        Authentication = ToAuthentication(configurationSection.Authentication),
        ClientCertificates = ToClientCertificates(configurationSection.ClientCertificates),
        SupressServerErrorDeserializationException = configurationSection.SupressServerErrorDeserializationException,
        SupressClientErrorException = configurationSection.SupressClientErrorException,
        SupressServerErrorException = configurationSection.SupressServerErrorException,
      };
    }
    /// <summary>
    /// Returns null when no type is named, which the QueryTranslator getter later turns into the
    /// default; a named type must resolve and implement IQueryTranslator, or configuration fails.
    /// Configure is not called.
    /// </summary>
    private static IQueryTranslator ToQueryTranslator(QueryTranslatorConfigurationElement configuration)
    {
      IQueryTranslator queryTranslator = null;

      if (!String.IsNullOrEmpty(configuration?.Type))
      {
        var queryTranslatorType = Type.GetType(configuration.Type);
        if (queryTranslatorType == null)
        {
          throw new RestClientConfigurationException("Query translator type was not found");
        }

        if (!typeof(IQueryTranslator).IsAssignableFrom(queryTranslatorType))
        {
          throw new RestClientConfigurationException("Query translator must be derived from 'IQueryTranslator'");
        }

        queryTranslator = (IQueryTranslator)Activator.CreateInstance(queryTranslatorType);
      }

      return queryTranslator;
    }
    /// <summary>
    /// "basic" and "jwt" are matched exactly, any other non-empty type is loaded by name, and a
    /// null element or an empty type falls back to basic. Example: type "jwt" with accessToken
    /// "abc" gives a JwtAuthentication whose AccessToken is "abc".
    /// </summary>
    private static IAuthentication ToAuthentication(AuthenticationConfigurationElement configuration)
    {
      IAuthentication authentication = null;
      if (!String.IsNullOrEmpty(configuration?.Type))
      {
        if (configuration.Type == "basic")
        {
          var basic = new BasicAuthentication();

          // Empty values are skipped, so the authenticator keeps whatever its constructor set.
          if (!String.IsNullOrEmpty(configuration?.Username))
          {
            basic.Username = configuration.Username;
          }

          if (!String.IsNullOrEmpty(configuration?.Password))
          {
            basic.Password = configuration.Password;
          }

          authentication = basic;
        }
        else if (configuration.Type == "jwt")
        {
          var jwt = new JwtAuthentication();
          if (!String.IsNullOrEmpty(configuration?.AccessToken))
          {
            jwt.AccessToken = configuration.AccessToken;
          }

          authentication = jwt;
        }
        else
        {
          var authenticatorType = Type.GetType(configuration.Type);
          if (authenticatorType == null)
          {
            throw new RestClientConfigurationException("Authentication configuration type was not found");
          }

          if (!typeof(IAuthentication).IsAssignableFrom(authenticatorType))
          {
            throw new RestClientConfigurationException("Authentication configuration must be derived from 'IAuthentication'");
          }

          authentication = (IAuthentication)Activator.CreateInstance(authenticatorType);

          // Custom authenticators get Username, Password and AccessToken by reflection only where
          // a public property of that name exists; unlike the built-in branches, null or empty
          // values are still written.
          var userNamePropertyInfo = authentication?.GetType()?.GetProperty("Username");
          if (userNamePropertyInfo != null)
          {
            userNamePropertyInfo.SetValue(authentication, configuration.Username);
          }

          var passwordPropertyInfo = authentication?.GetType()?.GetProperty("Password");
          if (passwordPropertyInfo != null)
          {
            passwordPropertyInfo.SetValue(authentication, configuration.Password);
          }

          var accessTokenPropertyInfo = authentication?.GetType()?.GetProperty("AccessToken");
          if (accessTokenPropertyInfo != null)
          {
            accessTokenPropertyInfo.SetValue(authentication, configuration.AccessToken);
          }
        }
      }
      else
      {
        // Reached for a null element as well as for an empty type, hence the null-conditional
        // reads below.
        var basic = new BasicAuthentication();
        if (!String.IsNullOrEmpty(configuration?.Username))
        {
          basic.Username = configuration.Username;
        }

        if (!String.IsNullOrEmpty(configuration?.Password))
        {
          basic.Password = configuration.Password;
        }

        authentication = basic;
      }

      return authentication;
    }
    /// <summary>
    /// Returns null rather than an empty list when the collection is missing or empty; a single
    /// thumbprint that cannot be found stops the whole load through GetCertificate.
    /// </summary>
    private static IList<X509Certificate> ToClientCertificates(ClientCertificateConfigurationElementCollection certificatesCollection)
    {
      IList<X509Certificate> certificates = null;

      if (certificatesCollection?.Count > 0)
      {
        foreach (ClientCertificateConfigurationElement certificate in certificatesCollection)
        {
          var x509Certificate = GetCertificate(certificate.Thumbprint);

          if (certificates == null)
          {
            certificates = new List<X509Certificate>();
          }

          certificates.Add(x509Certificate);
        }
      }

      return certificates;
    }
    private static IHttpClientConfiguration ToHttpClient(HttpClientConfigurationElement configuration)
    {
      return new HttpClientConfiguration
      {
        Timeout = configuration.Timeout,
        ConnectionLimit = configuration.ConnectionLimit,
        ConnectionMaxIdleTime = configuration.ConnectionMaxIdleTime,
        HttpRequestListeners = configuration.HttpRequestListeners,
        HttpResponseListeners = configuration.HttpResponseListeners,
      };
    }
    /// <summary>
    /// Absent attributes arrive as the element's declared defaults, which are zero retries and zero
    /// intervals.
    /// </summary>
    private static IRetryPolicyConfiguration ToRetryPolicy(RetryPolicyConfigurationElement configuration)
    {
      return new RetryPolicyConfiguration
      {
        MaxRetryCount = configuration.MaxRetryCount,
        RetryInterval = configuration.RetryInterval,
        RetryIncrement = configuration.RetryIncrement,
      };
    }
    /// <summary>
    /// An empty or missing collection returns null, which the Formatters getter turns into the file
    /// and JSON defaults; one unresolvable entry throws and stops the whole load.
    /// </summary>
    private static IList<IMediaTypeFormatter> ToFormattersList(MediaTypeFormatterConfigurationElementCollection formattersCollection)
    {
      List<IMediaTypeFormatter> formatters = null;

      if (formattersCollection?.Count > 0)
      {
        foreach (MediaTypeFormatterConfigurationElement formatter in formattersCollection)
        {
          var formatterType = Type.GetType(formatter.Type);
          if (formatterType == null)
          {
            throw new RestClientConfigurationException("Media type formatter's type was not found");
          }

          if (!typeof(IMediaTypeFormatter).IsAssignableFrom(formatterType))
          {
            throw new RestClientConfigurationException("Media type formatter must be derived from 'IMediaTypeFormatter'");
          }

          // Same logger construction as the IConfiguration path, so each formatter needs a public
          // constructor that accepts Logger<T> of its own type.
          var logger = Activator.CreateInstance(typeof(Microsoft.Extensions.Logging.Logger<>).MakeGenericType(formatterType), RestClientLogging.LoggerFactory);
          var mediaTypeFormatter = (IMediaTypeFormatter)Activator.CreateInstance(formatterType, logger);

          if (formatters == null)
          {
            formatters = new List<IMediaTypeFormatter>();
          }

          formatters.Add(mediaTypeFormatter);
        }
      }

      return formatters;
    }

    /// <summary>
    /// Searches the local machine's personal store. Passing validOnly as true means certificates
    /// that fail chain validation count as not found.
    /// </summary>
    private static X509Certificate GetCertificate(String thumbprint)
    {
      var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
      // MaxAllowed opens the store with the highest access the process holds, so read rights are
      // enough for the search.
      store.Open(OpenFlags.MaxAllowed);

      var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, true);
      store.Close();

      if (certificates.Count == 0)
      {
        throw new RestClientConfigurationException($"Client certificate '{thumbprint}' was not found.");
      }

      // When several valid certificates match, the first one in the store's order is used.
      return certificates[0];
    }
  }
}
