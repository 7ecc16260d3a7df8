/*
 * Holds a nested Data object whose two string properties carry a token and a refresh token.
 */
using Newtonsoft.Json;
using System.Net.Http.Headers;

namespace restClient
{
    public class LoginSerializer
    {
        public _Data Data { get; set; }

        public class _Data
        {
            public string Token { get; set; }
            public string RefreshToken { get; set; }
        }
    }
}
