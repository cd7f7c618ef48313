/*
 * Drives StarConsole through ParseUserCommand without showing it. The tests cover parsing into
 * parallel parameter and argument lists, routing application commands to a recording
 * IExternalCommandHandler, history for sensitive commands, script files and the save command.
 * NewConsole registers two application commands with default options and wires up the shared
 * Handler. Results are read from the handler's Received list, CommandHistory, the history file and
 * the console's entries.
 */
using Bravitra.Console.WinUI;
using Bravitra.Logging.Shared;
using Microsoft.Extensions.Logging;

namespace Bravitra.Tests;

// StarConsole is built without its window: the window opens only in Show, and every line is kept in
// the entries whether a window draws it or not. Its static colors (Microsoft.UI.Colors) need WinUI
// and must stay untouched, so Show, copy (WinRT clipboard), log and edit (they open an editor) are
// left out.
public sealed class ConsoleTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "bravitra-console-" + Guid.NewGuid());
    /// <summary>
    /// A unique app name gives each test its own history folder under LocalApplicationData, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _appName = "BravitraTests-" + Guid.NewGuid();
    private readonly Handler _handler = new();

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        string history = Path.GetDirectoryName(HistoryFile)!;
        if (Directory.Exists(history)) Directory.Delete(history, true);
    }

    // Where StarConsole keeps the typed commands; reading its private field by reflection would
    // initialize the static colors.
    private string HistoryFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StarConsole", _appName, "history.txt");

    // As LauncherEngine builds it, with two of ConsoleCommandInterpreter's commands.
    private StarConsole NewConsole(bool persistHistory = false)
    {
        // Script_RunsItsLines shows that scripts are found in _folder with the .appscript
        // extension. persistHistory decides whether typed commands are written to HistoryFile.
        var console = new StarConsole(_appName, null, _folder, 800, 600, ".appscript", persistHistory, 500);
        console.SetCommandHandler(_handler);
        // The last argument is the default option: a bare value after the command is stored under
        // it, so "status eula" pairs show with eula.
        console.AddApplicationCommand(new ConsoleCommand("status", COMMAND_TYPE.APPLICATION, "Launcher status", "", null, null, "show"));
        // IsSensitive keeps the login line out of history and entries, as
        // SensitiveCommand_LeavesNoTraceOfThePassword checks.
        console.AddApplicationCommand(new ConsoleCommand("login", COMMAND_TYPE.APPLICATION, "Login", "", null, null, "list") { IsSensitive = true });
        return console;
    }

    private static string Text(StarConsole console) => string.Join("\n", console.GetAllEntries().Select(e => e.Message));

    [Theory]
    [InlineData("status", "")]
    [InlineData("STATUS -packages true -history", "packages=true;history=")]
    [InlineData("status eula -all", "show=eula;all=")]
    [InlineData("status -name \"Ana Maria\" \"x y\"", "name=Ana Maria;show=x y")]
    public void ParseCommandLine_PairsOptionsWithTheirValues(string line, string expected)
    {
        // The cases show several rules. The command name matches regardless of case. An option
        // followed by another option or by the end of the line gets "". Quoted text stays one
        // value, so the fourth line gives name=Ana Maria and the stray "x y" falls to show.
        var cmd = new ConsoleCommand("status", COMMAND_TYPE.APPLICATION, "", "", null, null, "show").ParseCommandLine(line);

        Assert.Equal((CommandParsing.OK, "status", COMMAND_TYPE.APPLICATION), (cmd.Parsing, cmd.CommandLet, cmd.CommandType));
        Assert.Equal(expected, string.Join(";", cmd.Parameters.Zip(cmd.Args, (p, a) => p + "=" + a)));
    }

    [Fact]
    public void ParseCommandLine_WithoutDefaultOption_KeepsOptionsWithTheirValues()
    {
        // With no default option, bare words become arguments without a parameter, so Args holds
        // hello and ana while name still maps to ana.
        var cmd = new ConsoleCommand("echo").ParseCommandLine("echo hello -name ana");

        Assert.Equal(("ana", "hello ana"), (cmd.GetArgumentOfParameter("name"), string.Join(" ", cmd.Args)));
    }

    [Fact]
    public async Task AppCommand_GoesToTheExternalHandler()
    {
        using var console = NewConsole();
        // Commands added with AddApplicationCommand are passed to the handler, which records them.
        await console.ParseUserCommand("status -packages false");

        var cmd = Assert.Single(_handler.Received);
        Assert.Equal(("status", "false"), (cmd.CommandLet, cmd.GetArgumentOfParameter("packages")));
        Assert.Equal(new[] { "status -packages false" }, console.CommandHistory);
    }

    [Fact]
    public async Task SensitiveCommand_LeavesNoTraceOfThePassword()
    {
        using var console = NewConsole(persistHistory: true);
        // With Fail set, the handler throws with the password in its message, so the test also
        // checks that the error text never reaches the entries.
        _handler.Fail = true;
        // echo never reaches the handler, so login is its only received command, and echo is the
        // only line kept in history.
        await console.ParseUserCommand("echo hello");
        await console.ParseUserCommand("login -name ana -password s3cret!");

        Assert.Equal("s3cret!", Assert.Single(_handler.Received).GetArgumentOfParameter("password"));
        // With persistHistory, the file holds only the non-sensitive line.
        Assert.Equal(new[] { "echo hello" }, File.ReadAllLines(HistoryFile));
        Assert.Equal(new[] { "echo hello" }, console.CommandHistory);
        Assert.DoesNotContain("s3cret", Text(console));
        Assert.EndsWith("Error executing sensitive command.", Text(console));
    }

    [Fact]
    public async Task Script_RunsItsLines()
    {
        Directory.CreateDirectory(_folder);
        // The test expects the comment and blank lines to be skipped, echo to print its text, and
        // only the status line to reach the handler.
        File.WriteAllLines(Path.Combine(_folder, "nightly.appscript"), ["# header", "", "echo from script", "status -history true"]);
        using var console = NewConsole();

        await console.ParseUserCommand("nightly");

        Assert.Equal("true", Assert.Single(_handler.Received).GetArgumentOfParameter("history"));
        Assert.Contains("from script", Text(console));
        Assert.EndsWith("Script finished: nightly", Text(console));
    }

    [Fact]
    public async Task Save_WritesTheEntries()
    {
        using var console = NewConsole();
        // The saved file is expected to hold the message on its first line and the exception text
        // on the second.
        console.WriteLine(new LogEntry(DateTimeOffset.Now, LogLevel.Warning, "Launcher", "Update failed", exception: new IOException("disk full")));
        string path = Path.Combine(_folder, "out", "console.txt");

        await console.ParseUserCommand($"save \"{path}\"");

        var lines = File.ReadAllLines(path);
        Assert.Equal("Update failed", lines[0]);
        Assert.Contains("disk full", lines[1]);
        // The typed save command is expected as the last saved line.
        Assert.EndsWith("save \"" + path + "\"", lines[^1]);
    }

    private sealed class Handler : IExternalCommandHandler
    {
        public List<COMMAND_STRUCT> Received { get; } = new();
        public bool Fail { get; set; }

        public Task ExecuteAppCommand(COMMAND_STRUCT cmd)
        {
            Received.Add(cmd);
            if (Fail) throw new InvalidOperationException("rejected " + cmd.GetArgumentOfParameter("password"));
            return Task.CompletedTask;
        }
    }
}
