namespace SoldeNia.Standard.Models
{
    /// <summary>
    /// What a device signs in to the validation server with.
    /// </summary>
    public class ValidationCredentials
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public int NumberOfInputs { get; set; }
    }
}
