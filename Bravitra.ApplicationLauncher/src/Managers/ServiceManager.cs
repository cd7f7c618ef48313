using Bravitra.Logging;

namespace Bravitra.ApplicationLauncher.Managers;

/// <summary>A manager the engine keeps in its service list.</summary>
public interface IServiceManager
{
    string Name { get; }
    Task InitializeAsync(CancellationToken ct);
    Task ShutdownAsync();
}

/// <summary>Marks a manager that requires the service T from the engine.</summary>
public interface IDependsOn<T> where T : class { }

/// <summary>
/// Base of the launcher's managers: access to the engine's services, the logging manager, the
/// initialization and validation entry points the engine and diagnostics call.
/// </summary>
public abstract class ServiceManager : IServiceManager
{
    protected readonly LauncherEngine _engine;
    private StarLoggingManager? _logging;

    protected ServiceManager(LauncherEngine engine) => _engine = engine;

    /// <summary>
    /// Resolved on first use: some managers are built before the logging manager exists.
    /// </summary>
    protected StarLoggingManager _loggingManager => _logging ??= _engine.GetRequiredSoftwareService<StarLoggingManager>();

    /// <summary>The name used in reports (console services, diagnostics).</summary>
    public virtual string Name => GetType().Name;

    /// <summary>True once InitializeAsync has completed.</summary>
    public bool IsInitialized { get; private set; }

    /// <summary>Any service registered with the engine.</summary>
    public T Require<T>() where T : class => _engine.GetRequiredSoftwareService<T>();

    public async Task InitializeAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await InitializeCoreAsync(ct).ConfigureAwait(false);
        IsInitialized = true;
    }

    protected abstract Task InitializeCoreAsync(CancellationToken ct);

    public abstract Task ShutdownAsync();

    /// <summary>Runs the manager's self-test (diagnostics).</summary>
    public Task<List<TestItem>> ValidateAsync(TestSpecification testSpec, CancellationToken ct = default) => ValidateCoreAsync(testSpec, ct);

    protected abstract Task<List<TestItem>> ValidateCoreAsync(TestSpecification testSpec, CancellationToken ct = default);
}
