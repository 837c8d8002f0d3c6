namespace RALRENOR.ApiCallers.Models
{
    /// <summary>
    /// The tokens the sign-in service returns on login and on refresh.
    /// </summary>
    public class LoginResponse
    {
        public string token { get; set; }
        public string refreshToken { get; set; }
    }
}
