/*
 * Holds a single Refresh string; internal, so usable only inside this assembly.
 */
namespace restClient
{
    internal class RefreshSerializer
    {
        public string Refresh { get; set; }
    }
}
