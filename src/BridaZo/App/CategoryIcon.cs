using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace BridaZo.App;

/// <summary>
/// Picks the graphic for a device's kind (GPU, Wi-Fi, printer...) from its PnP class, the same key
/// the badges use. The graphics are generated icons; a class with none, or an empty class, falls
/// through to a chip.
/// </summary>
public sealed class CategoryIcon : IValueConverter
{
    /// <summary>
    /// One shared instance, so XAML can use it through x:Static without making a new converter each
    /// time.
    /// </summary>
    public static readonly CategoryIcon Instance = new();

    /// <summary>
    /// PnP class names match whatever their case; every class, and the empty string, gives a name,
    /// so Convert never returns null.
    /// </summary>
    private static string? NameOf(string cls) => cls.ToUpperInvariant() switch
    {
        "DISPLAY" => "gpu",
        "MONITOR" => "display",
        "MEDIA" or "AUDIOENDPOINT" => "audio",
        "NET" => "network",
        "BLUETOOTH" => "bluetooth",
        "MOUSE" or "HIDCLASS" or "KEYBOARD" => "input",
        "PRINTER" or "PRINTQUEUE" => "printer",
        "BATTERY" => "battery",
        "PROCESSOR" or "COMPUTER" or "SYSTEM" => "chip",
        "USB" => "chip",
        _ => "chip",
    };

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string? name = NameOf(value as string ?? "");
        if (name is null) return null;
        // Each call makes a new BitmapImage from an application resource; a name with no PNG under
        // Assets/icons fails when the image loads.
        return new BitmapImage(new Uri("pack://application:,,,/Assets/icons/" + name + ".png"));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
