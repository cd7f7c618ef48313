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
        // The provider is registered as an already-built instance, so options are read once, at
        // registration time.
        builder.Services.AddSingleton<ILoggerProvider>(new StarLoggerProvider(options));
        return builder;
    }

    /// <summary>
    /// Registers the provider with default StarLoggerOptions.
    /// </summary>
    public static ILoggingBuilder AddStarLogger(this ILoggingBuilder builder) => builder.AddStarLogger(_ => { });
}
