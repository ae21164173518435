using System.Globalization;
using System.Windows.Data;

namespace BridaZo.App;

/// <summary>Small custom line-art glyphs for the sidebar (Segoe MDL2) — no emoji.</summary>
public sealed class NavIcon : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Shared instance so XAML bindings can reference one converter without creating their own.
    /// </summary>
    public static readonly NavIcon Instance = new();

    /// <summary>
    /// Returns a Segoe MDL2 Assets code point, so the target element must use that font; unknown or
    /// null tags get the default glyph.
    /// </summary>
    public static string Glyph(string? tag) => tag switch
    {
        "Home" => "\uE80F", // home
        "Devices" => "\uE772", // devices
        "Problems" => "\uE7BA", // shield/warning
        "Backups" => "\uE777", // archive
        "Tools" => "\uE90F", // wrench
        "Settings" => "\uE713", // gear
        "Pro" => "\uE734", // lock
        "Passport" => "\uE8B7", // contact card
        "Security" => "\uE83D", // shield
        "Connectivity" => "\uE701", // Wi-Fi
        "Policy" => "\uE8D7", // policy
        "Timeline" => "\uE823", // history
        "Cleanup" => "\uE74D", // clean/folder
        "History" => "\uE81C", // time
        "Maker" => "\uE896", // responsibilities
        _ => "\uE946", // default
    };

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => Glyph(value as string);

    /// <summary>
    /// Glyphs are display-only, so converting back is not supported.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
