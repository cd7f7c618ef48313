/*
 * Two result types for backend communication: BackendEndpointHealth sorts one HTTP probe by its
 * status code into successful, restricted or failed, and produces a one-line summary.
 * SoftwareUpdateResult is a mutable bag of update-check fields whose defaults are NA, empty or
 * zero until filled.
 */
using System.Net;

namespace Bravitra.ApplicationLauncher
{
    public sealed class BackendEndpointHealth
    {
        public string Name { get; init; } = "";
        public string Url { get; init; } = "";
        public HttpStatusCode? StatusCode { get; init; }
        public long ElapsedMilliseconds { get; init; }
        public string Error { get; init; } = "";
        /// <summary>
        /// OK is 200 and MultipleChoices is 300, so only 200–299 counts; a null StatusCode fails
        /// this test.
        /// </summary>
        public bool SuccessfulResponse => StatusCode is >= HttpStatusCode.OK and < HttpStatusCode.MultipleChoices;
        /// <summary>
        /// These rejections show the server answered; codes such as 404 or 500 fall in neither
        /// group, so Reachable is false.
        /// </summary>
        public bool RestrictedResponse =>
            StatusCode is HttpStatusCode.BadRequest
                or HttpStatusCode.Unauthorized
                or HttpStatusCode.Forbidden
                or HttpStatusCode.MethodNotAllowed
                or HttpStatusCode.UnsupportedMediaType;

        /// <summary>True when the host is up and reachable, even if the request was rejected.</summary>
        public bool Reachable => SuccessfulResponse || RestrictedResponse;

        /// <summary>
        /// For example, 403 after 120 ms gives "Responding; request restricted — HTTP 403
        /// (Forbidden), 120 ms"; with no status code, Error is returned unchanged.
        /// </summary>
        public string Summary =>
            StatusCode is { } status
                ? $"{(SuccessfulResponse ? "Responding" : RestrictedResponse ? "Responding; request restricted" : "Check failed")} — HTTP {(int)status} ({status}), {ElapsedMilliseconds} ms"
                : Error;
    }

    public class SoftwareUpdateResult
    {

        public RemoteUpdateResponse UpdateResponse { get; set; } = RemoteUpdateResponse.NA;

        public string Message { get; set; } = string.Empty;

        public string ApplicationUUID { get; set; } = string.Empty;

        public SoftwareType SoftwareType { get; set; } = SoftwareType.NA;

        /// <summary>
        /// Defaults to version 0.0 until a server result sets it.
        /// </summary>
        public Version LatestVersion { get; set; } = new Version();

        public BuildMode LatestBuildMode { get; set; } = BuildMode.NA;

        public string ReleaseNotes { get; set; } = string.Empty;

        public string DownloadableURL { get; set; } = string.Empty;

        public long Size { get; set; } = 0;

        public bool Success { get; set; } = false;


        public ServerCommunicationResult ServerResponse { get; set; } = new ServerCommunicationResult();


        public bool IsRemoteSoftwareAvailable { get; set; } = false;

        public string ErrorMessage { get; set; } = string.Empty;


    }

}
