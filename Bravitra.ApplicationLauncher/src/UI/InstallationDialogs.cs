/*
 * Builds the WinUI dialogs the launcher uses to confirm installing, updating or uninstalling, and
 * returns them without showing them. Each dialog takes its XamlRoot and theme from the host
 * element. The install dialog chooses its wording and buttons from the software type, whether the
 * main app is installed, the optional flag and developer mode. Both dialogs share one title
 * builder that marks dev and beta builds.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
namespace Bravitra.ApplicationLauncher.UI;
internal static class InstallationDialogs {
    public const string DefaultReleaseNotes = "Fixes and performance updates";
    public static ContentDialog CreateInstallDialog(FrameworkElement host, string appName, SoftwareType softwareType, RemoteSoftwareUpdateFetchValidation release, bool mainAppInstalled, bool isOptional = false, bool developerMode = false) {
        var isLauncher = softwareType is SoftwareType.LAUNCHER;
        var isInstall = !isLauncher && !mainAppInstalled;
        // Only an optional dev or beta update of an installed app that is not the launcher can be
        // skipped. For example, an optional BETA update of an installed app gets a Skip button,
        // while the same update as a stable build stays required.
        var canSkip = !isLauncher && !isInstall && isOptional && release.LatestBuildMode is BuildMode.DEV or BuildMode.BETA;
        // A release with no version throws ArgumentException before any UI is built.
        var version = release.LatestVersion?.ToString() ?? throw new ArgumentException("The release must have a version.", nameof(release));
        appName = string.IsNullOrWhiteSpace(appName) ? "Psilmi" : appName;
        var title = CreateTitle(isLauncher ? $"{appName} Launcher {version}" : $"{appName} v. {version}", release.LatestBuildMode, isInstall ? " — Install" : " Update");
        var message = new StackPanel { Spacing = 16 };
        // Developer-mode wording overrides every other case. Otherwise the checks run in order:
        // launcher, first install, skippable update, then required update.
        message.Children.Add(new TextBlock {
            Text = developerMode
                ? (isLauncher ? "Install this launcher version? The launcher will restart to complete installation. Choose Cancel to leave it unchanged."
                    : "Install this version on your device? Choose Cancel to leave your installations unchanged.")
                : isLauncher ? "The latest launcher is required to continue. Update now, or exit the launcher."
                : isInstall ? $"{appName} is not installed on your device yet. Install this version to continue, or exit the launcher."
                : canSkip ? "A new version is available. Update now, or skip to continue using your installed version."
                : "This update is required to continue. Update now, or exit the launcher.",
            TextWrapping = TextWrapping.Wrap,
        });
        // A null notes list counts as empty, blank notes are dropped and the rest are trimmed. If
        // nothing remains, DefaultReleaseNotes is shown, so the section always has at least one
        // bullet.
        var notes = (release.ReleaseNotes is null ? [] : release.ReleaseNotes.Where(note => !string.IsNullOrWhiteSpace(note)).Select(note => note.Trim()).ToList());
        if (notes.Count is 0) notes.Add(DefaultReleaseNotes);
        var notesPanel = new StackPanel { Spacing = 8 };
        notesPanel.Children.Add(new TextBlock { Text = "What's new", FontWeight = FontWeights.SemiBold });
        var notesList = new StackPanel { Spacing = 6 };
        foreach (var note in notes) notesList.Children.Add(new TextBlock { Text = $"• {note}", TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        // The 180 height cap keeps a long notes list from pushing the buttons off-screen.
        // Horizontal scrolling is disabled so long notes wrap.
        notesPanel.Children.Add(new ScrollViewer {
            Content = notesList,
            MaxHeight = 180,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Disabled,
        });
        message.Children.Add(notesPanel);
        // The close button reads Cancel in developer mode, Skip when the update can be skipped,
        // and otherwise Exit launcher.
        var dialog = new ContentDialog {
            XamlRoot = host.XamlRoot,
            RequestedTheme = host.ActualTheme,
            Title = title,
            Content = message,
            PrimaryButtonText = isInstall || developerMode ? "Install" : "Update",
            CloseButtonText = developerMode ? "Cancel" : canSkip ? "Skip" : "Exit launcher",
            DefaultButton = ContentDialogButton.Primary,
        };
        return dialog;
    }
    public static ContentDialog CreateUninstallDialog(FrameworkElement host, string appName, Version version, BuildMode mode, string installationFolder) {
        // Cancel is the default button, so pressing Enter does not delete the folder.
        var dialog = new ContentDialog {
            XamlRoot = host.XamlRoot,
            RequestedTheme = host.ActualTheme,
            Title = CreateTitle($"Uninstall {appName} v. {version}", mode, "?"),
            Content = new TextBlock {
                Text = $"This permanently deletes this installation folder and its contents:\n{installationFolder}\n\nOther versions and launcher user data are not removed.",
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            },
            PrimaryButtonText = "Uninstall",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        return dialog;
    }
    private static TextBlock CreateTitle(string text, BuildMode mode, string suffix) {
        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Inlines.Add(new Run { Text = text });
        // Stable builds get no marker. The suffix always comes after any marker, giving a title
        // such as "Uninstall X v. 1.2 beta?".
        if (mode is BuildMode.DEV or BuildMode.BETA) title.Inlines.Add(new Run { Text = mode is BuildMode.BETA ? " beta" : " dev", Foreground = ModeColors.ForBuild(mode, title.Foreground) });
        title.Inlines.Add(new Run { Text = suffix });
        return title;
    }
}
