using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Bravitra.Logging.Configuration;

namespace Bravitra.Logging;

public static class StarLoggerExtensions
{
    public static ILoggingBuilder AddStarLogger(this ILoggingBuilder builder, Action<StarLoggerOptions> configure)
    {
        var options = new StarLoggerOptions();
        configure(options);
        // Options are read once, at registration time. The container builds the provider, so it
        // also disposes it, and with it the file sink, when the host shuts down.
        builder.Services.AddSingleton<ILoggerProvider>(_ => new StarLoggerProvider(options));
        return builder;
    }

    /// <summary>
    /// Registers the provider with default StarLoggerOptions.
    /// </summary>
    public static ILoggingBuilder AddStarLogger(this ILoggingBuilder builder) => builder.AddStarLogger(_ => { });
}
