/*
 * Binds the timeout, connectionLimit and connectionMaxIdleTime attributes of a configuration
 * element to typed properties, which read and write the element's property bag. The listener lists
 * are ordinary properties, created empty in the constructor and not bound to any attribute.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace Rest.Configuration
{
    public class HttpClientConfigurationElement : ConfigurationElement
    {
        public HttpClientConfigurationElement()
        {
            HttpRequestListeners = new List<IHttpRequestListener>();
            HttpResponseListeners = new List<IHttpResponseListener>();
        }

        /// <summary>
        /// When the attribute is absent the default string is converted to a TimeSpan, which the
        /// getter's cast relies on, giving one minute.
        /// </summary>
        [ConfigurationProperty("timeout", IsRequired = false, DefaultValue = "00:01:00")]
        public TimeSpan Timeout
        {
            get => (TimeSpan) this["timeout"];
            set => this["timeout"] = value;
        }

        [ConfigurationProperty("connectionLimit", IsRequired = false, DefaultValue = 8)]
        public int ConnectionLimit
        {
            get => (int) this["connectionLimit"];
            set => this["connectionLimit"] = value;
        }

        [ConfigurationProperty("connectionMaxIdleTime", IsRequired = false, DefaultValue = "00:05:00")]
        public TimeSpan ConnectionMaxIdleTime
        {
            get => (TimeSpan) this["connectionMaxIdleTime"];
            set => this["connectionMaxIdleTime"] = value;
        }

        /// <summary>
        /// These lists carry no ConfigurationProperty attribute, so configuration files cannot fill
        /// them.
        /// </summary>
        public IList<IHttpRequestListener> HttpRequestListeners { get; set; }
        public IList<IHttpResponseListener> HttpResponseListeners { get; set; }
    }
}
