/*
 * Logs in to a service with Client<T>, writes a random pre-correction and reads it back with a
 * client that carries the issued access token. It then repeats the read with a token the service
 * never issued, and prints whether the request was sent again after a token refresh. Last, a
 * separate GetQ2PreCorrectionClient fetches its own token and reads the same resource. The refresh
 * token from the login is kept in the static HttpClientFactory.Refreshtoken before any request
 * that may need a refresh, so every client built on the factory shares it.
 */
using System;
using System.Threading.Tasks;
using restClient;
using RestClient;
using RestClient.Models;

namespace restClientExample
{
    public class LoginReply : CustomJwt
    {
        public string refresh_token { get; set; }
    }

    public class Correction
    {
        public bool AreDataCalculated { get; set; }
        public int Right { get; set; }
        public int Left { get; set; }
    }

    /// <summary>
    /// Sets and reads a pre-correction on the stand-in service (stubs/ServiceStub) with Client&lt;T&gt;,
    /// shows a 401 answered by a token refresh, then reads it with GetQ2PreCorrectionClient.
    /// The first argument is the service address.
    /// </summary>
    public static class Program
    {
        private const string User = "demo";
        private const string Password = "demo-password";

        public static async Task Main(string[] args)
        {
            // The trailing slash is removed here and added back once below, so the address never
            // ends up with two slashes.
            var address = (args.Length > 0 ? args[0] : "http://127.0.0.1:5080").TrimEnd('/');
            var baseUri = new Uri(address + "/");
            var factory = new HttpClientFactory();

            // The login client gets no access token, and its reply is unpacked as the body, a flag
            // that is discarded, and the status code.
            var (login, _, loginStatus) = await new Client<LoginReply>(factory, baseUri).Post("login", new LoginUser { Name = User, Password = Password });
            Console.WriteLine($"Login: {(int)loginStatus} {loginStatus}");
            // Clients read this static value whenever they ask for a refresh, so it has to be set
            // before the first authorized call.
            HttpClientFactory.Refreshtoken = login.refresh_token;

            var corrections = new Client<Correction>(factory, baseUri, login.access_token);
            var random = new Random();
            // Random.Next excludes its upper bound, so Right and Left each fall between -20 and
            // 20.
            var (set, _, putStatus) = await corrections.Put("precorrection", new Correction { AreDataCalculated = true, Right = random.Next(-20, 21), Left = random.Next(-20, 21) });
            Console.WriteLine($"PUT precorrection: {(int)putStatus} right {set.Right}, left {set.Left}");
            var (got, _, getStatus) = await corrections.Get("precorrection");
            Console.WriteLine($"GET precorrection: {(int)getStatus} calculated {got.AreDataCalculated}, right {got.Right}, left {got.Left}");

            var expired = new Client<Correction>(factory, baseUri, "expired-token");
            var (again, retried, status) = await expired.Get("precorrection");
            // The body can be missing when the retry does not succeed, hence the null-conditional
            // access.
            Console.WriteLine($"GET with an expired token: {(int)status}, sent again after a token refresh: {retried}, right {again?.Right}");

            // This client takes the address without a trailing slash and is handed paths that
            // start with "/".
            var q2 = new GetQ2PreCorrectionClient(address);
            // GetToken is given the full login URL rather than a path relative to the address.
            await q2.GetToken(User, Password, address + "/login");
            var correction = await q2.GetQ2Correction("/precorrection");
            Console.WriteLine($"GetQ2Correction: calculated {correction.AreDataCalculated}, CorrLR {correction.CorrLR}, CorrRL {correction.CorrRL}");
        }
    }
}
