/*
 * Logs in for a bearer token and then fetches a pre-correction result over HTTP. GetToken posts
 * the credentials to an absolute login URL and stores the returned access token in the base class,
 * so it must finish before GetQ2Correction can make an authenticated call. GetQ2Correction pulls
 * three values out of the JSON text by string search instead of deserializing it. On any failure
 * it returns a zeroed result with AreDataCalculated false.
 */
using Newtonsoft.Json;
using RestClient.Models;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace RestClient
{
    /// <summary>
    /// The zeroed instance with AreDataCalculated false is what GetQ2Correction returns whenever it
    /// has no result.
    /// </summary>
    public class Q2PreCorrection
    {
        public bool AreDataCalculated;
        public int CorrLR;
        public int CorrRL;
    }

    public class GetQ2PreCorrectionClient : BaseClient
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="baseUrl"> Base url example http://<ip_address>:30200</param>
        public GetQ2PreCorrectionClient(string baseUrl) : base(baseUrl)
        {
        }

        /// <summary>
        /// It makes a call for the token
        /// </summary>
        /// <param name="name">User name for the login</param>
        /// <param name="password">The password of the user</param>
        /// <param name="urlLogin">Url for the login</param>
        public async Task GetToken(string name, string password, string urlLogin)
        {
            LoginUser user = new LoginUser() { Name = name, Password = password };
            var response = await this.PostWithReturnDataAsync(urlLogin, false, user).ConfigureAwait(false);
            // A failed POST returns an empty string, which deserializes to null and leads to the
            // throw below, carrying the POST's ErrorMessage.
            CustomJwt jwt = JsonConvert.DeserializeObject<CustomJwt>(response);

            if (jwt != null)
            {
                SetToken(jwt.access_token);
            }
            else
            {
                throw new Exception(String.Format("No token loaded: {0}", ErrorMessage));
            }

        }

        public async Task<Q2PreCorrection> GetQ2Correction(string relativeUrl)
        {
            ErrorMessage = string.Empty;

            Uri url = GetUrl(relativeUrl);

            // An invalid URL yields the empty result while ErrorMessage stays empty, because
            // GetUrl does not set it.
            if (url == null)
                return new Q2PreCorrection() { AreDataCalculated = false, CorrLR = 0, CorrRL = 0 };

            using (HttpClient client = GetClient())
            {
                try
                {
                    HttpResponseMessage result = await client.GetAsync(url).ConfigureAwait(false);

                    string jsonResult = await result.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (result.IsSuccessStatusCode)
                    {
                        Q2PreCorrection retVal = new Q2PreCorrection();

                        // Each value starts right after the first occurrence of its key and colon
                        // and runs to the next comma, brace or line break; in
                        // {"areDataCalculated":true,"right":3,"left":-2} this cuts "true", "3" and
                        // "-2".
                        string pattern = "\"areDataCalculated\":";
                        int position = jsonResult.IndexOf(pattern) + pattern.Length;
                        int length = jsonResult.Substring(position).IndexOfAny(new char[] { ',', '}', '\r', '\n' });
                        retVal.AreDataCalculated = bool.Parse(jsonResult.Substring(position, length));

                        // The "right" value goes into CorrLR and the "left" value into CorrRL.
                        pattern = "\"right\":";
                        position = jsonResult.IndexOf(pattern) + pattern.Length;
                        length = jsonResult.Substring(position).IndexOfAny(new char[] { ',', '}', '\r', '\n' });
                        retVal.CorrLR = Int32.Parse(jsonResult.Substring(position, length));

                        pattern = "\"left\":";
                        position = jsonResult.IndexOf(pattern) + pattern.Length;
                        length = jsonResult.Substring(position).IndexOfAny(new char[] { ',', '}', '\r', '\n' });
                        retVal.CorrRL = Int32.Parse(jsonResult.Substring(position, length));

                        return retVal;
                    }

                    // A non-success status returns the empty result without setting ErrorMessage.
                    return new Q2PreCorrection() { AreDataCalculated = false, CorrLR = 0, CorrRL = 0 };
                }
                catch (Exception ex)
                {
                    // Parse exceptions from the text search above also land here, so a body of an
                    // unexpected shape gives the empty result with the exception text in
                    // ErrorMessage.
                    string Message = ex.Message;
                    if (ex.InnerException != null)
                    {
                        Message += ". " + ex.InnerException.Message;
                    }
                    Trace.TraceError(Message);
                    ErrorMessage = Message;
                    return new Q2PreCorrection() { AreDataCalculated = false, CorrLR = 0, CorrRL = 0 };
                }
            }
        }
    }
}
