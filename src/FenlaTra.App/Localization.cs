using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using FenlaTra.Core;

namespace FenlaTra.App;

/// <summary>
/// Language-dependent resources, installed once after LocalText is configured and before any
/// window exists. WPF accepts a single Language metadata override per process, which is why a
/// language change restarts the program.
/// </summary>
public static class Localization
{
    public static void InstallResources()
    {
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag)));
        // XAML literals are written in French; in English every window translates them once loaded.
        if (LocalText.IsEnglish)
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) => Translate((DependencyObject)sender)));
    }

    /// <summary>
    /// Walks the logical tree and translates fixed texts only: a data-bound value is left alone, so
    /// bindings survive. List items and template content are not visited.
    /// </summary>
    private static void Translate(DependencyObject node)
    {
        switch (node)
        {
            case Window window:
                window.Title = LocalText.Display(window.Title);
                break;
            case ContentControl { Content: string text } control when !BindingOperations.IsDataBound(control, ContentControl.ContentProperty):
                control.Content = LocalText.Display(text);
                break;
            // Only a single fixed run: a text made of several runs holds bound parts it must keep.
            case TextBlock block when !BindingOperations.IsDataBound(block, TextBlock.TextProperty)
                && block.Inlines.Count == 1 && block.Inlines.FirstInline is Run run && !BindingOperations.IsDataBound(run, Run.TextProperty):
                run.Text = LocalText.Display(run.Text);
                break;
        }
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) Translate(child);
    }
}

public static class AppStrings
{
    /// <summary>Status of the synthetic events written while confirmed actions run.</summary>
    public const string MaintenanceEventDetail = "Action confirmée en cours";
}
