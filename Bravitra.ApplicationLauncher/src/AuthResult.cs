/*
 * Immutable outcome of an authentication attempt: a success flag plus an optional token and error
 * message, each null unless given.
 */
namespace Bravitra.ApplicationLauncher
{
    public class AuthResult
    {
        public bool IsSuccess { get; }
        public string Token { get; }
        public string ErrorMessage { get; }

        public AuthResult(bool isSuccess, string token = null, string errorMessage = null)
        {
            IsSuccess = isSuccess;
            Token = token;
            ErrorMessage = errorMessage;
        }
    }
}
