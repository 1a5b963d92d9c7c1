// Part of the phone stand-in: the commands a script types, one per line. Elements are named by
// their x:Name or their text.
using DiagnosticListener = System.Diagnostics.DiagnosticListener;
using System.Reflection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;

namespace MyStop.Device;

public sealed partial class Phone
{
    public async Task RunCommands(TextReader input)
    {
        await Settle();
        string? line;
        while ((line = await input.ReadLineAsync()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }
            Say("> " + line);
            var (verb, rest) = line.IndexOf(' ') is var space and > 0 ? (line[..space], line[(space + 1)..].Trim()) : (line, "");
            if (verb == "quit")
            {
                return;
            }
            if (verb == "wait")
            {
                await Task.Delay(TimeSpan.FromSeconds(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)));
            }
            else
            {
                try
                {
                    await loop.InvokeAsync(() => Do(verb, rest));
                }
                catch (Exception ex)
                {
                    Say("[phone] " + ex.Message);
                }
            }
            await Settle();
        }
    }

    void Do(string verb, string rest)
    {
        switch (verb)
        {
            case "type":
                var space = rest.IndexOf(' ');
                var (target, text) = space > 0 ? (rest[..space], rest[(space + 1)..]) : (rest, "");
                switch (Find(target))
                {
                    case InputView input:
                        input.Text = text;
                        break;
                    default:
                        throw new InvalidOperationException("no entry " + target);
                }
                break;
            case "tap":
                Tap(Find(rest));
                break;
            case "toggle":
                var toggle = Find(rest) as Switch ?? throw new InvalidOperationException("no switch " + rest);
                toggle.IsToggled = !toggle.IsToggled;
                break;
            case "pick":
                Pick(rest);
                break;
            case "select":
                Select(rest);
                break;
            case "tab":
                var shell = Window.Page as Shell ?? throw new InvalidOperationException("no tabs");
                var section = ((IShellItemController)shell.CurrentItem).GetItems().FirstOrDefault(s => s.Title.Equals(rest, StringComparison.OrdinalIgnoreCase))
                              ?? throw new InvalidOperationException("no tab " + rest);
                // As the platform's tab bar does: the shell is asked, then the tab is changed.
                if (((IShellItemController)shell.CurrentItem).ProposeSection(section))
                {
                    ((IElementController)shell.CurrentItem).SetValueFromRenderer(ShellItem.CurrentItemProperty, section);
                }
                break;
            case "back":
                var page = Window.Page!;
                // Only modal pages are closed here, while a phone's back button also leaves pages
                // pushed onto the navigation stack.
                if (page.Navigation.ModalStack.Count > 0)
                {
                    page.Navigation.PopModalAsync();
                }
                break;
            case "sleep":
                ((IWindow)Window).Stopped();
                break;
            case "resume":
                ((IWindow)Window).Resumed();
                break;
            case "offline":
                connectivity.Set(NetworkAccess.None);
                break;
            case "online":
                connectivity.Set(NetworkAccess.Internet);
                break;
            case "link":
                ((Application)Application).SendOnAppLinkRequestReceived(new Uri(rest));
                break;
            case "show":
                Say(lastScreen = DescribeScreen());
                break;
            default:
                throw new InvalidOperationException("unknown command " + verb);
        }
    }

    /// <summary>The visible element on the top page with this x:Name or this text.</summary>
    Element Find(string name)
    {
        var page = TopPage ?? throw new InvalidOperationException("no page");
        var names = NamesOf(page);
        var all = Visible(page).ToList();
        return all.FirstOrDefault(e => names.TryGetValue(e, out var n) && n == name)
               ?? all.FirstOrDefault(e => TextOf(e)?.Equals(name, StringComparison.OrdinalIgnoreCase) == true)
               ?? throw new InvalidOperationException("nothing named " + name);
    }

    static string? TextOf(Element e) => e switch
    {
        Label l => l.Text,
        Button b => b.Text,
        _ => null,
    };

    static IEnumerable<Element> Visible(Element element)
    {
        if (element is VisualElement { IsVisible: false })
        {
            yield break;
        }
        yield return element;
        // Lists are not searched inside, so their rows cannot be found by name here, though a real
        // screen shows them and lets them be tapped.
        if (element is IVisualTreeElement tree && element is not ItemsView)
        {
            foreach (var child in tree.GetVisualChildren().OfType<Element>().SelectMany(Visible))
            {
                yield return child;
            }
        }
    }

    static void Tap(Element element)
    {
        switch (element)
        {
            // A disabled button makes the command fail, where a real screen simply ignores a tap
            // on it.
            case Button { IsEnabled: false } button:
                throw new InvalidOperationException(button.Text + " is disabled");
            case Button button:
                ((IButton)button).Clicked();
                break;
            case View view when view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap:
                // The platform reports taps through this internal hook.
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(tap, [view, null]);
                break;
            default:
                throw new InvalidOperationException("nothing to tap there");
        }
    }

    void Pick(string rest)
    {
        foreach (var picker in Visible(TopPage!).OfType<Picker>())
        {
            var names = NamesOf(TopPage!);
            var prefix = names.TryGetValue(picker, out var n) ? n + " " : null;
            if (prefix != null && rest.StartsWith(prefix))
            {
                var item = rest[prefix.Length..];
                var index = picker.Items.IndexOf(picker.Items.FirstOrDefault(i => i.Equals(item, StringComparison.OrdinalIgnoreCase)) ?? "");
                picker.SelectedIndex = index >= 0 ? index : throw new InvalidOperationException("no item " + item);
                return;
            }
        }
        throw new InvalidOperationException("no picker in " + rest);
    }

    /// <summary>Selects the first row whose text contains the words given.</summary>
    void Select(string rest)
    {
        foreach (var list in Visible(TopPage!).OfType<SelectableItemsView>())
        {
            var row = list.ItemsSource?.Cast<object>().FirstOrDefault(item => RowText(list.ItemTemplate, item).Contains(rest, StringComparison.OrdinalIgnoreCase));
            if (row != null)
            {
                list.SelectedItem = row;
                return;
            }
        }
        throw new InvalidOperationException("no row " + rest);
    }

    /// <summary>
    /// Waits until the main thread has had nothing to do, and the app no request out, for a
    /// moment longer than the app's own short pauses.
    /// </summary>
    async Task Settle()
    {
        var quietSince = DateTime.UtcNow;
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(50);
            if (loop.IsBusy || Requests.InFlight > 0)
            {
                quietSince = DateTime.UtcNow;
            }
            else if (DateTime.UtcNow - quietSince > TimeSpan.FromMilliseconds(700))
            {
                return;
            }
        }
    }

    /// <summary>Counts the app's HTTP requests under way, from the runtime's own HTTP events.</summary>
    sealed class Requests : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
    {
        static int inFlight;

        public static int InFlight => Volatile.Read(ref inFlight);

        public static void Watch() => DiagnosticListener.AllListeners.Subscribe(new Requests());

        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
            {
                listener.Subscribe(this, name => name.StartsWith("System.Net.Http.HttpRequestOut", StringComparison.Ordinal));
            }
        }

        public void OnNext(KeyValuePair<string, object?> e)
        {
            if (e.Key.EndsWith(".Start", StringComparison.Ordinal))
            {
                Interlocked.Increment(ref inFlight);
            }
            else if (e.Key.EndsWith(".Stop", StringComparison.Ordinal))
            {
                Interlocked.Decrement(ref inFlight);
            }
        }

        public void OnCompleted() { }

        public void OnError(Exception error) { }
    }
}
