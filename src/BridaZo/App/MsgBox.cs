/*
 * Each overload hands its text and caption through Loc.T, then forwards them to the matching WPF
 * MessageBox.Show overload and returns the clicked result.
 */
using System.Windows;

namespace BridaZo.App
{
    /// <summary>A wrapper around MessageBox that translates its captions and messages automatically.</summary>
    static class MsgBox
    {
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton b, MessageBoxImage i)
            => MessageBox.Show(Loc.T(text), Loc.T(caption), b, i);

        /// <summary>
        /// With no button or image argument, WPF shows only an OK button and no icon.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string text, string caption)
            => MessageBox.Show(owner, Loc.T(text), Loc.T(caption));

        public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton b, MessageBoxImage i)
            => MessageBox.Show(owner, Loc.T(text), Loc.T(caption), b, i);

        /// <summary>
        /// Only the message goes through Loc.T, because this overload passes no caption.
        /// </summary>
        public static MessageBoxResult Show(string text)
            => MessageBox.Show(Loc.T(text));
    }
}
