/*
 * Targets for deserializing a token response. Property names equal the JSON keys, so
 * System.Text.Json binds them as written and no renaming attributes are needed.
 */
using System.Text.Json.Serialization;

namespace Bravitra.ApplicationLauncher
{
    public sealed class AuthResponseDto
    {
        public string? access_token { get; set; }
        public int expires_in { get; set; }
        public int refresh_expires_in { get; set; }
        public string? refresh_token { get; set; }
        public string? token_type { get; set; }
        public string? id_token { get; set; }

        /// <summary>
        /// Hyphens can't appear in a C# identifier, so this one key is mapped explicitly.
        /// </summary>
        [JsonPropertyName("not-before-policy")]
        public int? not_before_policy { get; set; }

        public string? session_state { get; set; }
        public string? scope { get; set; }
    }

    /// <summary>
    /// Holds the error code and description fields of a failed response.
    /// </summary>
    public sealed class AuthErrorDto
    {
        public string? error { get; set; }
        public string? error_description { get; set; }
    }

}
