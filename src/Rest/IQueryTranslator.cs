/*
 * Turns a query object into a string, with settings taken from a configuration section.
 */
using Microsoft.Extensions.Configuration;

namespace Rest
{
  public interface IQueryTranslator
  {
    string Translate(object query);
    void Configure(IConfigurationSection options);
  }
}
