/*
 * The small window that asks for the setup language, Português, English or Español, before the
 * wizard opens. Its labels are shown in the preselected language.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace BelvoLix.Stub;

public static class LanguageChooser
{
    private static readonly (string Code, string Name)[] Languages =
        [("pt", "Português"), ("en", "English"), ("es", "Español")];

    /// <summary>"pt", "en" or "es", or null when cancelled.</summary>
    public static string? Ask(string initial, BitmapSource? icon)
    {
        Strings.Use(initial);
        var combo = new ComboBox
        {
            ItemsSource = Languages.Select(l => l.Name).ToList(),
            SelectedIndex = Math.Max(0, Array.FindIndex(Languages, l => l.Code == Strings.Lang)),
            Margin = new Thickness(0, 10, 0, 14),
        };
        var ok = new Button { Content = Strings.T("OK"), IsDefault = true, MinWidth = 75, Margin = new Thickness(0, 0, 6, 0) };
        var cancel = new Button { Content = Strings.T("Cancel"), IsCancel = true, MinWidth = 75 };
        var win = new Window
        {
            Title = Strings.T("LangTitle"),
            Width = 340,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children =
                {
                    new TextBlock { Text = Strings.T("LangPrompt"), TextWrapping = TextWrapping.Wrap },
                    combo,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } },
                },
            },
        };
        if (icon != null) win.Icon = icon;
        ok.Click += (_, _) => win.DialogResult = true;
        return win.ShowDialog() == true ? Languages[combo.SelectedIndex].Code : null;
    }
}
