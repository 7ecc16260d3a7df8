/*
 * Token reply shape; GetToken reads access_token from it after login.
 */
namespace RestClient.Models
{
    public class CustomJwt
    {
        public string access_token { get; set; }
        public string token_type { get; set; }

        public int expires_in { get; set; }
    }
}
