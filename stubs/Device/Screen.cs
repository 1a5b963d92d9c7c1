// Part of the phone stand-in: the screen as text. It shows the page on top (the modal stack, else
// the Shell's current tab page, else the window's page) with each visible element in order.
using System.Collections;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Handlers;

namespace MyStop.Device;

public sealed partial class Phone
{
    string lastScreen = string.Empty;

    /// <summary>The page the user sees.</summary>
    public Page? TopPage
    {
        get
        {
            var root = Window.Page;
            if (root == null)
            {
                return null;
            }
            if (root.Navigation.ModalStack.LastOrDefault() is { } modal)
            {
                return modal;
            }
            return root is Shell shell ? shell.CurrentPage : root;
        }
    }

    /// <summary>Prints the screen when it differs from what was printed last.</summary>
    void PrintIfChanged()
    {
        if (Window?.Page == null)
        {
            return;
        }
        ShowShellContent();
        var screen = DescribeScreen();
        if (screen != lastScreen)
        {
            lastScreen = screen;
            Say(screen);
        }
    }

    /// <summary>
    /// As the platform's shell renderer does, makes the page of the Shell's current tab once it is
    /// shown.
    /// </summary>
    void ShowShellContent()
    {
        Draw(Window.Page);
        if (Window.Page is Shell { CurrentItem.CurrentItem.CurrentItem: IShellContentController content })
        {
            content.GetOrCreateContent();
        }
        Draw(TopPage);
    }

    void Draw(Page? page)
    {
        if (page is { Handler: null })
        {
            page.Handler = new PhonePageHandler(Window.Handler!.MauiContext!);
        }
    }

    /// <summary>A shown page's platform side; pages can show alerts once they have one.</summary>
    sealed class PhonePageHandler : ViewHandler<IView, object>
    {
        /// <summary>
        /// The mapper is empty, so no page property reaches a platform view, unlike MAUI's page
        /// handler, which maps properties onto a native page.
        /// </summary>
        public PhonePageHandler(IMauiContext context) : base(new PropertyMapper<IView, PhonePageHandler>())
        {
            SetMauiContext(context);
        }

        protected override object CreatePlatformView() => new();
    }

    public string DescribeScreen(Page? page = null)
    {
        page ??= TopPage;
        if (page == null)
        {
            return "== (no page) ==";
        }
        var names = NamesOf(page);
        var text = new StringBuilder();
        text.Append("== ").Append(page.GetType().Name);
        if (!string.IsNullOrEmpty(page.Title))
        {
            text.Append(" \"").Append(page.Title).Append('"');
        }
        text.AppendLine(" ==");
        if (page is ContentPage content && content.Content != null)
        {
            Describe(content.Content, names, text, "");
        }
        if (Window?.Page is Shell shell && page.Navigation.ModalStack.Count == 0)
        {
            var tabs = (shell.CurrentItem as IShellItemController)?.GetItems()
                .Select(section => section == shell.CurrentItem!.CurrentItem ? "[" + section.Title + "]" : section.Title);
            text.Append("tabs: ").AppendLine(string.Join(" | ", tabs ?? []));
        }
        return text.ToString().TrimEnd();
    }

    /// <summary>The x:Name of each named element: the page's generated fields hold them.</summary>
    static Dictionary<object, string> NamesOf(Page page) =>
        page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
            .Select(field => (field.Name, value: field.GetValue(page)))
            .Where(f => f.value is Element)
            .GroupBy(f => f.value!, ReferenceEqualityComparer.Instance)
            .ToDictionary(g => g.Key, g => g.First().Name, ReferenceEqualityComparer.Instance);

    static void Describe(IView view, Dictionary<object, string> names, StringBuilder text, string indent)
    {
        if (view is VisualElement { IsVisible: false })
        {
            return;
        }
        var name = names.TryGetValue(view, out var n) ? " " + n : "";
        switch (view)
        {
            case Label label:
                var labelText = Shown(label.Text ?? string.Join("", label.FormattedText?.Spans.Select(s => s.Text) ?? []));
                if (labelText.Length > 0)
                {
                    text.AppendLine($"{indent}label{name}: {labelText}");
                }
                return;
            case Entry entry:
                text.AppendLine($"{indent}entry{name} [{entry.Placeholder}]: {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}");
                return;
            case SearchBar search:
                text.AppendLine($"{indent}search{name} [{search.Placeholder}]: {search.Text}");
                return;
            case Editor editor:
                text.AppendLine($"{indent}editor{name}: {editor.Text}");
                return;
            case Button button:
                text.AppendLine($"{indent}button{name}: {button.Text}{(button.IsEnabled ? "" : " (disabled)")}");
                return;
            case Switch toggle:
                text.AppendLine($"{indent}switch{name}: {(toggle.IsToggled ? "on" : "off")}");
                return;
            case Picker picker:
                text.AppendLine($"{indent}picker{name} [{picker.Title}]: {(picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "")}{(picker.IsEnabled ? "" : " (disabled)")}");
                text.AppendLine($"{indent}  items: {string.Join(" | ", picker.Items)}");
                return;
            case ActivityIndicator spinner:
                if (spinner.IsRunning)
                {
                    text.AppendLine($"{indent}(working)");
                }
                return;
            case Microsoft.Maui.Controls.Maps.Map map:
                DescribeMap(map, name, text, indent);
                return;
            case ItemsView or ListView:
                DescribeRows(view, name, text, indent);
                return;
        }
        if (view is IVisualTreeElement tree)
        {
            foreach (var child in tree.GetVisualChildren().OfType<IView>())
            {
                Describe(child, names, text, indent);
            }
        }
    }

    static void DescribeMap(Microsoft.Maui.Controls.Maps.Map map, string name, StringBuilder text, string indent)
    {
        var region = map.VisibleRegion;
        text.AppendLine($"{indent}map{name}" + (region == null ? "" : $": centre {region.Center.Latitude:0.0000},{region.Center.Longitude:0.0000}, radius {region.Radius.Meters:0} m"));
        foreach (var pin in map.Pins.Where(p => p.Location != null))
        {
            var image = pin is MyStop.Views.CustomMapPin { ImageSource: FileImageSource file } ? $" ({file.File})" : "";
            text.AppendLine($"{indent}  pin {pin.Label}{image} at {pin.Location.Latitude:0.0000},{pin.Location.Longitude:0.0000}");
        }
        foreach (var line in map.MapElements.OfType<Polyline>().Where(l => l.Geopath.Count > 0))
        {
            text.AppendLine($"{indent}  line {line.StrokeColor.ToArgbHex()}: {line.Geopath.Count / 2} segments from {line.Geopath[0].Latitude:0.0000},{line.Geopath[0].Longitude:0.0000}");
        }
    }

    /// <summary>Rows of a list: each item drawn through the list's own templates.</summary>
    static void DescribeRows(IView list, string name, StringBuilder text, string indent)
    {
        var (items, template, headerTemplate, grouped, selected) = list switch
        {
            ListView l => (l.ItemsSource, l.ItemTemplate, l.GroupHeaderTemplate, l.IsGroupingEnabled, l.SelectedItem),
            SelectableItemsView c => (c.ItemsSource, c.ItemTemplate, c is GroupableItemsView g ? g.GroupHeaderTemplate : null, c is GroupableItemsView { IsGrouped: true }, c.SelectedItem),
            ItemsView c => (c.ItemsSource, c.ItemTemplate, null, false, null),
            _ => (null, null, null, false, null),
        };
        var rows = items?.Cast<object>().ToList() ?? [];
        text.AppendLine($"{indent}list{name}: {rows.Count} {(grouped ? "groups" : "rows")}");
        foreach (var row in rows)
        {
            if (grouped)
            {
                text.AppendLine($"{indent}  # {RowText(headerTemplate, row)}");
                foreach (var item in ((IEnumerable)row).Cast<object>())
                {
                    text.AppendLine($"{indent}    - {RowText(template, item)}");
                }
            }
            else
            {
                text.AppendLine($"{indent}  {(Equals(row, selected) ? "*" : "-")} {RowText(template, row)}");
            }
        }
    }

    /// <summary>Text as the screen shows it: line breaks as " / ", icon font glyphs by their code.</summary>
    static string Shown(string text) =>
        Regex.Replace(Regex.Replace(text, "<br */?>|\n", " / ").Trim(' ', '/'), @"\p{Cs}{2}|\p{Co}",
            m => $"<icon {char.ConvertToUtf32(m.Value, 0):X}>");

    public static string RowText(DataTemplate? template, object item)
    {
        if (template?.CreateContent() is not BindableObject content)
        {
            return item.ToString() ?? "";
        }
        content.BindingContext = item;
        var view = content is ViewCell cell ? cell.View : content as IView;
        var labels = new List<string>();
        CollectLabels(view, labels);
        return string.Join(" / ", labels);
    }

    static void CollectLabels(IView? view, List<string> labels)
    {
        if (view is Label { Text: { Length: > 0 } text })
        {
            labels.Add(Shown(text));
        }
        if (view is IVisualTreeElement tree)
        {
            foreach (var child in tree.GetVisualChildren().OfType<IView>())
            {
                CollectLabels(child, labels);
            }
        }
    }
}
