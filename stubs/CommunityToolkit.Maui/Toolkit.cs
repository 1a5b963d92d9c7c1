// Stand-in for CommunityToolkit.Maui (not served here): the builder hook, BoolToObjectConverter,
// StatusBarBehavior and HideKeyboardAsync, with only the members MyStop calls.
using System.Globalization;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Behaviors")]

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>The toolkit needs no services of its own here.</summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Converters
{
    /// <summary>Turns a bool into TrueObject or FalseObject.</summary>
    public class BoolToObjectConverter : IValueConverter
    {
        public object? TrueObject { get; set; }
        public object? FalseObject { get; set; }

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is true ? TrueObject : FalseObject;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            Equals(value, TrueObject);
    }
}

namespace CommunityToolkit.Maui.Behaviors
{
    /// <summary>Holds the status bar colour a page asks for; the phone stand-in has no status bar to paint.</summary>
    public class StatusBarBehavior : Behavior<Page>
    {
        public static readonly BindableProperty StatusBarColorProperty =
            BindableProperty.Create(nameof(StatusBarColor), typeof(Color), typeof(StatusBarBehavior), Colors.Transparent);

        public Color StatusBarColor
        {
            get => (Color)GetValue(StatusBarColorProperty);
            set => SetValue(StatusBarColorProperty, value);
        }
    }
}

namespace CommunityToolkit.Maui.Core.Platform
{
    public static class KeyboardExtensions
    {
        /// <summary>Hides the soft keyboard; the phone stand-in shows none, so there is nothing to hide.</summary>
        public static Task<bool> HideKeyboardAsync(this ITextInput targetView, CancellationToken token) => Task.FromResult(false);
    }
}
