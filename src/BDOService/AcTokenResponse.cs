/*
 * Holds an access token, its type and an expiry value.
 */
namespace BDOService
{
    class AcTokenResponse
    {
        public string AccessToken { get; set; }
        public string TokenType { get; set; }

        public int ExpiresIn { get; set; }
    }
}
