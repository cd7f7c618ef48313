// Stand-in for the real main application that the launcher starts (LauncherEngine.OnApplicationStart).
// It receives the launcher's session payload through the anonymous pipe named by "--pipe <handle>".
using System.IO.Pipes;
using System.Text;

namespace Bravitra.Stubs.MainAppStandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        int index = Array.IndexOf(args, "--pipe");
        if (index < 0 || index + 1 >= args.Length)
        {
            Console.WriteLine("MainAppStandIn: started without --pipe <handle>; no payload to read.");
            return 0;
        }

        string payload;
        using (var pipe = new AnonymousPipeClientStream(PipeDirection.In, args[index + 1]))
        using (var reader = new StreamReader(pipe, new UTF8Encoding(false)))
        {
            // The launcher closes its end after writing, so ReadToEnd returns the whole payload.
            payload = reader.ReadToEnd();
        }

        string outputPath = Path.Combine(AppContext.BaseDirectory, "received-payload.json");
        File.WriteAllText(outputPath, payload, new UTF8Encoding(false));
        Console.WriteLine(payload);
        Console.Error.WriteLine($"MainAppStandIn: {Encoding.UTF8.GetByteCount(payload)} bytes received, written to {outputPath}");
        return 0;
    }
}
