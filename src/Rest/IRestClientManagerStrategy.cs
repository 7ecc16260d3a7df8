/*
 * Selects an IRestClientManager by a name string.
 */
namespace Rest
{
  public interface IRestClientManagerStrategy
  {
    IRestClientManager Use(string name);
  }
}
