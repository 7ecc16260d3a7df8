using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace Rest
{
    /// <summary>
    /// Turns the public properties of a query object with non-null values into "name=value" pairs
    /// joined by '&amp;'; subclasses decide how a property name is written.
    /// </summary>
    public abstract class QueryTranslatorBase : IQueryTranslator
    {
        public virtual string Translate(object query)
        {
            var pairs = new List<string>();

            foreach (var property in query.GetType().GetProperties().Where(x => x.CanRead && x.GetIndexParameters().Length == 0))
            {
                var value = property.GetValue(query);
                if (value == null)
                {
                    continue;
                }

                var name = this.SerializeProperty(property.Name);

                // An enumerable other than a string gives one pair per item, e.g. "id=1&id=2".
                var values = value is IEnumerable items && !(value is string) ? items.Cast<object>() : new[] { value };
                pairs.AddRange(values.Where(x => x != null).Select(x =>
                    name + "=" + Uri.EscapeDataString(Convert.ToString(x, CultureInfo.InvariantCulture))));
            }

            return string.Join("&", pairs);
        }

        public virtual void Configure(IConfigurationSection options)
        {
        }

        protected abstract string SerializeProperty(string propertyName);
    }
}
