/*
 * Holds the shared colours and fonts, and builds labels, buttons and link labels that use them, so
 * controls made here share one look. Each factory returns a new control with AutoSize on and
 * UseMnemonic off, and callers adjust margins or sizes afterwards.
 */
namespace SelsaZa.App.UI;

/// <summary>Fonts, colours and header/footer for the window.</summary>
internal static class Theme
{
    // MireDor colours.
    public static readonly Color Navy = Color.FromArgb(0x0B, 0x3A, 0x75);
    public static readonly Color Text = Color.FromArgb(0x1B, 0x1F, 0x24);
    public static readonly Color Muted = Color.FromArgb(0x5B, 0x65, 0x70);
    public static readonly Color Border = Color.FromArgb(0xD9, 0xDE, 0xE4);
    public static readonly Color Surface = Color.White;
    public static readonly Color Page = Color.FromArgb(0xF3, 0xF5, 0xF8);
    public static readonly Color Link = Color.FromArgb(0x0B, 0x5C, 0xAD);
    public static readonly Color Warning = Color.FromArgb(0x8A, 0x5A, 0x00);
    public static readonly Color Error = Color.FromArgb(0xB4, 0x23, 0x18);
    public static readonly Color Success = Color.FromArgb(0x1E, 0x7B, 0x34);

    public static readonly Font Body = new("Segoe UI", 10f);
    public static readonly Font BodyBold = new("Segoe UI Semibold", 10.5f);
    public static readonly Font Small = new("Segoe UI", 9f);
    public static readonly Font Brand = new("Segoe UI Semibold", 20f);
    public static readonly Font Title = new("Segoe UI Semibold", 17f);
    public static readonly Font Button = new("Segoe UI Semibold", 11f);

    public static readonly Font Glyph = new("Segoe UI Symbol", 11f);

    /// <summary>
    /// A null font or colour falls back to Body and Text, so Label("Found") gives 10pt Segoe UI in
    /// the dark text colour.
    /// </summary>
    public static Label Label(string text, Font? font = null, Color? color = null) => new()
    {
        Text = text,
        Font = font ?? Body,
        ForeColor = color ?? Text,
        AutoSize = true,
        UseMnemonic = false, // so "&" in a path isn't eaten as a shortcut
        Margin = new Padding(0, 2, 0, 2),
    };

    /// <summary>
    /// Primary is white on navy and Secondary swaps the two, so on a white surface the navy border
    /// in both is what outlines a secondary button.
    /// </summary>
    public static Button Primary(string text) => StyledButton(text, Navy, Color.White, Navy);
    public static Button Secondary(string text) => StyledButton(text, Color.White, Navy, Navy);

    /// <summary>
    /// The flat style is what makes the FlatAppearance border below take effect, and GrowAndShrink
    /// with the 18-by-8 padding sizes each button to its text.
    /// </summary>
    private static Button StyledButton(string text, Color back, Color fore, Color border)
    {
        var button = new Button
        {
            Text = text,
            Font = Button,
            BackColor = back,
            ForeColor = fore,
            FlatStyle = FlatStyle.Flat,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(18, 8, 18, 8),
            Margin = new Padding(0, 0, 14, 0),
            UseMnemonic = false,
            Cursor = Cursors.Hand,
        };
        button.FlatAppearance.BorderColor = border;
        button.FlatAppearance.BorderSize = 1;
        return button;
    }

    /// <summary>
    /// Unvisited links are drawn in Link and turn Navy while clicked, with the same 14-pixel right
    /// margin the buttons use.
    /// </summary>
    public static LinkLabel LinkLabel(string text) => new()
    {
        Text = text,
        Font = Body,
        AutoSize = true,
        LinkColor = Link,
        ActiveLinkColor = Navy,
        UseMnemonic = false,
        Margin = new Padding(0, 6, 14, 0),
    };
}
