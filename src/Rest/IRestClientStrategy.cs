/*
 * Selects an IRestClient by a name string.
 */
namespace Rest
{
  public interface IRestClientStrategy
  {
    IRestClient Use(string name);
  }
}
