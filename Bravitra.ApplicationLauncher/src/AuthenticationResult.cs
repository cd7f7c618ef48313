/*
 * Collects the outcome of an authentication attempt. Every default describes a failed,
 * unauthenticated result with no token, so only the fields a caller sets move it away from
 * failure.
 */
using System;

namespace Bravitra.ApplicationLauncher
{
    public class AuthenticationResult
    {
        public ServerCommunicationResult ServerResponse { get; set; } = new ServerCommunicationResult();
        public AuthenticationStatus AuthenticationStatus { get; set; } = AuthenticationStatus.NotAuthenticated;
        public bool IsAuthenticated { get; set; } = false;
        public bool RequiresPasswordChange { get; set; } = false;
        public string AuthToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        /// <summary>
        /// DateTime.MinValue means no expiry has been recorded.
        /// </summary>
        public DateTime Expiration { get; set; } = DateTime.MinValue;
        public bool Success { get; set; } = false;
        public string ErrorMessage { get; set; } = string.Empty;
        public string ResponseBody { get; set; } = string.Empty;
    }
}
