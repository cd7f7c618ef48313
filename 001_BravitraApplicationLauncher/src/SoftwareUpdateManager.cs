using Bravitra.ApplicationLauncher.Managers;
using Bravitra.UIFramework;

namespace Bravitra.ApplicationLauncher;

public class SoftwareUpdateManager : ServiceManager
{
    public CancellationToken CancelToken { get; set; } = CancellationToken.None;
    public Action<ProgressUpdate>? updateProgressFields { get; set; }
    public Func<RemoteSoftwareUpdateFetchValidation, Task<DialogResult>>? GetUserResponseLauncherUpdate { get; set; }
    public Func<RemoteSoftwareUpdateFetchValidation, bool, Task<DialogResult>>? GetUserResponseMainAppUpdate { get; set; }

    public SoftwareUpdateManager(LauncherEngine engine) : base(engine) { }
    protected override Task InitializeCoreAsync(CancellationToken ct) => throw new NotImplementedException("Issue 6");
    public override Task ShutdownAsync() => Task.CompletedTask;
    protected override Task<List<TestItem>> ValidateCoreAsync(TestSpecification testSpec, CancellationToken ct = default) => throw new NotImplementedException("Issue 6");

    public Task<UpdateResult> UpdateLauncher(bool silent = false, CancellationToken ct = default, RemoteSoftwareUpdateFetchValidation? release = null) => throw new NotImplementedException("Issue 6");
    public Task<UpdateResult> UpdateMainApp(bool silent = false, RemoteSoftwareUpdateFetchValidation? release = null) => throw new NotImplementedException("Issue 6");
    public Task<RemoteSoftwareUpdateFetchValidation> GetRemoteSoftwareUpdateInfo(SoftwareType type, bool silent, USERMODE? requestedMode = null) => throw new NotImplementedException("Issue 6");
    public Task<IEnumerable<RemoteSoftwareUpdateFetchValidation>> GetAvailableSoftwareReleasesAsync(SoftwareType type) => throw new NotImplementedException("Issue 6");
}
