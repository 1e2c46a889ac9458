namespace ValteTra.StatusAPI;

/// <summary>
/// Holds the storage options, API exception, id resolver and payload enums.
/// </summary>
public class StatusApi
{
    /// <summary>
    /// Configuration options for file/payload storage (root overrideable via appsettings or env).
    /// </summary>
    public sealed class StorageOptions
    {
        /// <summary>
        /// Bound from Storage:Root in Program.
        /// </summary>
        public string Root { get; set; }
    }

    /// <summary>
    /// Custom exception with an HTTP status code hint.
    /// </summary>
    public sealed class ApiException(string message, int statusCode = 400) : System.Exception(message)
    {
        /// <summary>
        /// Defaults to 400 when no code is given.
        /// </summary>
        public int StatusCode { get; } = statusCode;
    }

    /// <summary>
    /// Resolves a deterministic UserId from manuscript and token identifiers.
    /// </summary>
    public static class IdResolver
    {
        /// <summary>
        /// The seed is upper-cased, so ids differing only in case match. For example, "m1" and
        /// "abc" both give "M1:ABC". The first 8 SHA-256 bytes become 16 uppercase hex characters.
        /// </summary>
        public static string ResolveUserId(string manuscriptId, string token)
        {
            // derive a stable pseudo-id
            var seed = $"{manuscriptId}:{token}".ToUpperInvariant();
            var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(seed));
            // produce short hex as "userId"
            return Convert.ToHexString(bytes[..8]);
        }
    }

    public enum PayloadType
    {     
        Json, 
        Link, 
        Output 
    }

    /// <summary>
    /// ePDF differs in case from the "EPDF" strings the controller compares.
    /// </summary>
    public enum SourceType
    {  
        UCC,
        ePDF 
    }
}
