// Stand-in for the phone platform: the display. It draws the shown page as text, its visible
// controls in visual-tree order, and numbers every control that can be used so that commands
// can name it. A CollectionView gets its header, then one row per item, each row made from the
// item template with the item as its BindingContext, as a platform list would make it.
using System.Runtime.CompilerServices;
using System.Text;
using ZXing.Net.Maui.Controls;

namespace Host;

sealed class Screen
{
    readonly StringBuilder text = new();
    readonly ItemViews itemViews;

    Screen(ItemViews itemViews) => this.itemViews = itemViews;

    /// <summary>The numbered controls, [1] first, and whether each can be used.</summary>
    public List<(View View, bool Enabled)> Controls { get; } = new();

    public string Text => text.ToString();

    public static Screen Draw(Page page, ItemViews itemViews)
    {
        var screen = new Screen(itemViews);
        string name = page.GetType().Name;
        screen.text.AppendLine(string.IsNullOrEmpty(page.Title) ? $"== {name} ==" : $"== {name}: {page.Title} ==");
        screen.Walk(page, true, null);
        return screen;
    }

    void Walk(Element element, bool enabled, List<string> row)
    {
        if (element is VisualElement visual)
        {
            if (!visual.IsVisible)
                return;
            enabled &= visual.IsEnabled;
        }

        switch (element)
        {
            case Image or ActivityIndicator or BoxView:
                return;
            case View view when view.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                Add(view, "tap", string.Join(" ", LabelsIn(view)), enabled, row);
                return;
            case Label label:
                if (!string.IsNullOrEmpty(label.Text))
                    Put(label.Text, row);
                return;
            case Button button:
                Add(button, "button", button.Text, enabled, row);
                return;
            case Entry entry:
                Add(entry, "entry", entry.Text, enabled, row);
                return;
            case Editor editor:
                Add(editor, "editor", editor.Text, enabled, row);
                return;
            case Picker picker:
                string selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "";
                Add(picker, "picker", selected + " | " + string.Join(", ", picker.Items), enabled, row);
                return;
            case DatePicker datePicker:
                Add(datePicker, "date", datePicker.Date?.ToString("yyyy-MM-dd"), enabled, row);
                return;
            case CheckBox checkBox:
                Add(checkBox, "check", checkBox.IsChecked ? "[x]" : "[ ]", enabled, row);
                return;
            case WebView webView:
                Add(webView, "web", (webView.Source as UrlWebViewSource)?.Url, enabled, row);
                return;
            case CameraBarcodeReaderView camera:
                Add(camera, "camera", null, enabled, row);
                return;
            case CollectionView list:
                Rows(list, enabled);
                return;
        }

        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren())
        {
            if (child is Element childElement)
                Walk(childElement, enabled, row);
        }
    }

    void Rows(CollectionView list, bool enabled)
    {
        if (list.Header is Element header)
            Walk(header, enabled, null);
        if (list.ItemsSource == null)
            return;
        foreach (var item in list.ItemsSource)
        {
            var row = new List<string>();
            Walk(itemViews.Get(list, list.ItemTemplate, item), enabled, row);
            text.AppendLine("  - " + string.Join(" | ", row));
        }
    }

    void Add(View view, string kind, string value, bool enabled, List<string> row)
    {
        Controls.Add((view, enabled));
        string line = $"[{Controls.Count}] {kind}";
        if (view is not CameraBarcodeReaderView)
            line += ": " + value;
        if (!enabled)
            line += " (disabled)";
        Put(line, row);
    }

    void Put(string line, List<string> row)
    {
        if (row != null)
            row.Add(line);
        else
            text.AppendLine(line);
    }

    static IEnumerable<string> LabelsIn(Element element)
    {
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren())
        {
            if (child is VisualElement { IsVisible: false })
                continue;
            if (child is Label label)
            {
                if (!string.IsNullOrEmpty(label.Text))
                    yield return label.Text;
            }
            else if (child is Element childElement)
            {
                foreach (var inner in LabelsIn(childElement))
                    yield return inner;
            }
        }
    }
}

/// <summary>
/// The views made for the items of each list, kept for each item so that what a command does to a
/// row (a ticked check box, typed text) stays on that row's view and item.
/// </summary>
sealed class ItemViews
{
    readonly ConditionalWeakTable<Element, Dictionary<object, (DataTemplate Template, View View)>> lists = new();

    public View Get(Element list, DataTemplate template, object item)
    {
        var views = lists.GetValue(list, _ => new Dictionary<object, (DataTemplate, View)>(ReferenceEqualityComparer.Instance));
        object key = item ?? list;
        if (views.TryGetValue(key, out var made) && made.Template == template)
            return made.View;

        var view = (View)template.CreateContent();
        view.BindingContext = item;
        views[key] = (template, view);
        return view;
    }
}
