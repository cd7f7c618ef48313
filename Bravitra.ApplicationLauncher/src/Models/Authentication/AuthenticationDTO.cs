using Newtonsoft.Json;

#nullable enable

namespace Bravitra.ApplicationLauncher.Models.Authentication
{
	/// <summary>
	/// Represents the result of an authentication or refresh-token operation,
	/// mapping the fields of a token endpoint's JSON response.
	/// 
	/// `IsSuccess` reports whether an access token was issued.
	/// </summary>
	public record AuthenticationDTO : IAuthenticationDTO
	{
		[JsonProperty("access_token")]
		public string AccessToken { get; set; } = string.Empty;

		/// <summary>
		/// Lifetimes are kept as strings exactly as received; callers must parse them into numbers
		/// themselves.
		/// </summary>
		[JsonProperty("expires_in")]
		public string ExpiresIn { get; set; } = string.Empty;

		[JsonProperty("refresh_expires_in")]
		public string RefreshExpiresIn { get; set; } = string.Empty;

		[JsonProperty("refresh_token")]
		public string RefreshToken { get; set; } = string.Empty;

		[JsonProperty("token_type")]
		public string TokenType { get; set; } = string.Empty;

		[JsonProperty("id_token")]
		public string IdToken { get; set; } = string.Empty;

		[JsonProperty("not-before-policy")]
		public string NotBeforePolicy { get; set; } = string.Empty;

		[JsonProperty("session_state")]
		public string SessionState { get; set; } = string.Empty;

		[JsonProperty("scope")]
		public string Scope { get; set; } = string.Empty;

		/// <summary>
		/// An empty or null access token means failure, whatever else the response contains.
		/// </summary>
		public bool IsSuccess
		{
			get
			{
				return (string.IsNullOrEmpty(AccessToken)) ? false : true;
			}
		}

		/// <summary>
		/// Has no JSON mapping, so it is not filled from the token fields by the serializer.
		/// </summary>
		public string Body { get; set; } = string.Empty;

		public AuthenticationDTO()
		{
		}

		public AuthenticationDTO(string access_token)
		{
			AccessToken = access_token;
		}
	}
}
