using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Bravitra.UIFramework;

/// <summary>A dialog's answer; None (0) means no answer yet.</summary>
public enum DialogResult
{
    None,
    OK,
    Cancel,
    Yes,
    No
}

public enum DialogButtons
{
    OK,
    OKCancel,
    YesNo,
    YesNoCancel,
    YesOnly
}

/// <summary>Choice: a short question; Readable: a read area for long text or a list.</summary>
public enum DialogKind
{
    Choice,
    Readable
}

public enum ListKind
{
    Plain,
    Bulleted
}

public enum StarButtonKind
{
    Text
}

/// <summary>The glyph (or custom element) in a dialog's header.</summary>
public class DialogIconOptions
{
    public string? Glyph { get; set; }
    public FontFamily? GlyphFont { get; set; }
    public double GlyphSize { get; set; }
    public Brush? Foreground { get; set; }
    public UIElement? CustomElement { get; set; }
}

/// <summary>Labels that replace the buttons' default texts.</summary>
public class DialogButtonTextOptions
{
    public string? OK { get; set; }
    public string? Cancel { get; set; }
    public string? Yes { get; set; }
    public string? No { get; set; }
}

/// <summary>What a dialog shows beside its title and message.</summary>
public class DialogContentSpec
{
    public DialogKind Kind { get; set; } = DialogKind.Choice;
    public string? Subtitle { get; set; }
    public IEnumerable<string>? Bullets { get; set; }
    public ListKind ListStyle { get; set; } = ListKind.Plain;
    public Brush? ReadAreaBackground { get; set; }
    public Brush? ReadAreaForeground { get; set; }
    public double? ButtonsTopMarginDip { get; set; }
    public bool FlattenBackdrop { get; set; }
    public DialogButtonTextOptions? ButtonText { get; set; }
    /// <summary>When set, the accepting button stays disabled until ConfirmationText is ticked.</summary>
    public bool RequireConfirmation { get; set; }
    public string? ConfirmationText { get; set; }
    public UIElement? CustomBody { get; set; }
    public string? LongText { get; set; }
}

/// <summary>Marks a window that shows the launcher's UI.</summary>
public interface ILauncherUI { }
