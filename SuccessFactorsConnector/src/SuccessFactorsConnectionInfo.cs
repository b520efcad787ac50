namespace SuccessFactorsConnector
{
    /// <summary>
    /// Settings of a SuccessFactors OData connection as stored in a ".consf" file.
    /// </summary>
    public class SuccessFactorsConnectionInfo
    {
        public enum AuthenticationMethodType
        {
            ApiKey,
            Basic
        }

        public string BaseUrl { get; set; }
        public AuthenticationMethodType AuthenticationMethod { get; set; }
        public string ApiKey { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Entity sets to read: names separated by commas, '*' as wildcard; empty reads all.
        /// </summary>
        public string EntityFilter { get; set; }
    }
}
