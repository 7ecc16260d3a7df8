/*
 * Turns property names into lower snake case for query strings: "PageSize" gives "page_size", and
 * "URL" gives "u_r_l".
 */
using System.Text.RegularExpressions;

namespace Rest
{
    public class UnderscoreQueryTranslator : QueryTranslatorBase
    {
        protected override string SerializeProperty(string propertyName)
        {
            return Regex.Replace(propertyName, "[A-Z]", x => x.Index == 0 ? x.Value.ToLowerInvariant() : "_" + x.Value.ToLowerInvariant());
        }
    }
}
