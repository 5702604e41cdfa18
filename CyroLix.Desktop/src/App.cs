/*
 * Sets up the Avalonia application with a dark Fluent theme, the DataGrid's Fluent styles and a
 * muted, wrapping style for TextBlocks of class "secondary", then creates the main window when the
 * app runs under the classic desktop lifetime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace CyroLix.Desktop;

public sealed class App : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
        // The DataGrid's styles are not part of FluentTheme, so this include is what gives
        // DataGrid controls their Fluent template.
        Styles.Add(new StyleInclude(new Uri("avares://CyroLix.Desktop/")) { Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("secondary"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(Color.Parse("#A6B3C6"))), new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap) }
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime no main window is created here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
