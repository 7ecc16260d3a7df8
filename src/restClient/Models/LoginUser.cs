/*
 * Credentials object that GetToken serializes as the login POST body.
 */
namespace RestClient.Models
{
    public class LoginUser
    {
        public string Name { get; set; }

        public string Password { get; set; }
    }
}
