/*
 * Keeps one reusable window for editing trigger phrases and their replacement text, which are read
 * from and written to MacroStore. Reload fills an observable list of rows sorted by trigger in
 * ordinal order. Selecting a row copies it into two text boxes, and edits in those boxes are
 * written back into the row. Each edit restarts a 600 ms timer that ends in SaveNow. The _loading
 * flag is shared by Reload, ShowSelected and EditChanged, so changes made by code are not taken
 * for user edits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Shepot.Core;

namespace Shepot.UI;

/// <summary>
/// Редактор макросов: фраза-триггер слева, подставляемый текст справа. Сохраняет изменения
/// автоматически.
/// </summary>
public sealed class MacroEditorWindow : Window
{
    /// <summary>
    /// The single window reused by ShowEditor; because OnClosing hides instead of closing, this
    /// instance stays usable after the user closes it.
    /// </summary>
    private static MacroEditorWindow? _instance;

    /// <summary>
    /// Posts to the UI thread, so callers on other threads can use it; the first call builds the
    /// window (whose constructor loads the data), and later calls reload from the store before
    /// showing it.
    /// </summary>
    public static void ShowEditor() => Dispatcher.UIThread.Post(() =>
    {
        if (_instance is null) _instance = new MacroEditorWindow();
        else _instance.Reload();
        _instance.Show();
        _instance.Activate();
    });

    /// <summary>
    /// Mutable holder for one pair; the ListBox has no item template and shows ToString, so the
    /// list displays the trigger.
    /// </summary>
    private sealed class Row
    {
        public string Trigger { get; set; } = "";
        public string Body { get; set; } = "";
        public override string ToString() => Trigger;
    }

    private readonly System.Collections.ObjectModel.ObservableCollection<Row> _rows = new();
    private readonly ListBox _list;
    private readonly TextBox _trigger, _body;
    private readonly TextBlock _status;
    private DispatcherTimer? _saveTimer;
    /// <summary>
    /// Set while code fills the boxes, the rows or the selection; the event handlers check it and
    /// ignore those changes.
    /// </summary>
    private bool _loading;

    private MacroEditorWindow()
    {
        Title = "Макросы — Шёпот";
        Width = 700; Height = 470;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _list = new ListBox { ItemsSource = _rows, MinWidth = 220 };
        _list.SelectionChanged += (_, _) => { if (!_loading) ShowSelected(); };

        _trigger = new TextBox { Watermark = "ключевая фраза (произносится отдельным предложением)" };
        _trigger.TextChanging += (_, _) => EditChanged(triggerChanged: true);

        _body = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 232,
                              Watermark = "текст, который подставится вместо фразы" };
        _body.TextChanging += (_, _) => EditChanged(triggerChanged: false);

        _status = new TextBlock { FontSize = 11.5,
            Foreground = new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x80)),
            TextWrapping = TextWrapping.Wrap };

        var add = new Button { Content = "+ Добавить", Padding = new Thickness(12, 4) };
        add.Click += (_, _) =>
        {
            // UniqueName keeps the new trigger distinct, so adding several rows does not create
            // repeats that SaveNow would skip.
            _rows.Add(new Row { Trigger = UniqueName(), Body = "" });
            _list.SelectedIndex = _rows.Count - 1;
            _trigger.Focus();
            ScheduleSave();
        };
        var del = new Button { Content = "− Удалить", Padding = new Thickness(12, 4) };
        del.Click += (_, _) =>
        {
            if (_list.SelectedItem is not Row row) return;
            _rows.Remove(row);
            // Refreshes the boxes to match the selection left after removal, and clears and
            // disables them if nothing is selected.
            ShowSelected();
            ScheduleSave();
        };
        var openFile = new Button { Content = "Файл…", Padding = new Thickness(12, 4) };
        openFile.Click += (_, _) => OpenInNotepad();

        var left = new DockPanel { Width = 240 };
        var row1 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
        row1.Children.Add(add); row1.Children.Add(del);
        DockPanel.SetDock(row1, Dock.Bottom);
        left.Children.Add(row1);
        left.Children.Add(_list);

        var right = new StackPanel { Spacing = 6 };
        right.Children.Add(new TextBlock { Text = "Ключевая фраза:", FontWeight = FontWeight.SemiBold });
        right.Children.Add(_trigger);
        right.Children.Add(new TextBlock { Text = "Подставляемый текст:", FontWeight = FontWeight.SemiBold });
        right.Children.Add(_body);
        right.Children.Add(new TextBlock
        {
            Text = "Доступны подстановки {дата}, {дата_кратко}, {время}. "
                 + "Фраза срабатывает, когда произнесена целиком и отдельно.",
            FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x80)),
        });

        var grid = new Grid
        {
            ColumnDefinitions = new("Auto,*"), ColumnSpacing = 14,
            Children = { left, right },
        };
        Grid.SetColumn(left, 0); Grid.SetColumn(right, 1);

        var footer = new Grid
        {
            ColumnDefinitions = new("*,Auto"), ColumnSpacing = 10,
            Children = { _status, openFile },
        };
        Grid.SetColumn(_status, 0); Grid.SetColumn(openFile, 1);

        Content = new StackPanel { Margin = new Thickness(16), Spacing = 10, Children = { grid, footer } };

        Reload();
    }

    private void Reload()
    {
        // Clearing and refilling _rows can raise SelectionChanged; the flag keeps ShowSelected
        // from running against a half-filled list.
        _loading = true;
        _rows.Clear();
        foreach (var (k, v) in MacroStore.LoadRaw().OrderBy(p => p.Key, StringComparer.Ordinal))
            _rows.Add(new Row { Trigger = k, Body = v });
        _loading = false;
        // Selection is set after the flag is cleared, so the handler also runs; the explicit call
        // below covers an empty store, where nothing gets selected.
        if (_rows.Count > 0) _list.SelectedIndex = 0;
        ShowSelected();
        _status.Text = $"Макросов: {_rows.Count}. Изменения сохраняются сами.";
    }

    private string UniqueName()
    {
        const string baseName = "новый макрос";
        var name = baseName;
        var i = 2;
        while (_rows.Any(r => r.Trigger == name)) name = $"{baseName} {i++}";
        return name;
    }

    private void ShowSelected()
    {
        _loading = true;
        if (_list.SelectedItem is Row row)
        {
            _trigger.Text = row.Trigger;
            _body.Text = row.Body;
            _trigger.IsEnabled = _body.IsEnabled = true;
        }
        else
        {
            _trigger.Text = "";
            _body.Text = "";
            // Disabling the boxes with no row selected leaves typed text nowhere to go, since
            // EditChanged would drop it anyway.
            _trigger.IsEnabled = _body.IsEnabled = false;
        }
        _loading = false;
    }

    private void EditChanged(bool triggerChanged)
    {
        // Writing Text into the boxes from ShowSelected or Reload fires TextChanging; without this
        // guard, merely selecting a row would overwrite it and schedule a save.
        if (_loading) return;
        if (_list.SelectedItem is not Row row) return;
        // The body is copied on every edit, trigger edits included, so the row always mirrors both
        // boxes.
        row.Body = _body.Text ?? "";
        if (triggerChanged)
        {
            row.Trigger = _trigger.Text ?? "";
            // ListBox не всегда перерисовывает поле отображения — дёргаем повторно через ObservableCollection.
            var index = _rows.IndexOf(row);
            // Reassigning the item can make the ListBox drop its selection; the flag suppresses
            // the resulting SelectionChanged, and resetting SelectedIndex restores the selection
            // without reloading the boxes under the cursor.
            if (index >= 0) { _loading = true; _rows[index] = row; _list.SelectedIndex = index; _loading = false; }
        }
        ScheduleSave();
    }

    private void ScheduleSave()
    {
        // Each call stops the previous timer and starts a fresh one, so a burst of keystrokes
        // leads to one save 600 ms after the last keystroke.
        _saveTimer?.Stop();
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // The timer stops on its first tick, so each schedule causes at most one save.
        _saveTimer.Tick += (_, _) => { _saveTimer!.Stop(); SaveNow(); };
        _saveTimer.Start();
    }

    private void SaveNow()
    {
        var dict = new Dictionary<string, string>();
        var duplicates = new List<string>();
        foreach (var row in _rows)
        {
            // Keys are trimmed and blank ones are dropped; the first row with a given key wins.
            // For example, rows "привет" and " привет " save one entry and report "привет" as a
            // repeat.
            var key = (row.Trigger ?? "").Trim();
            if (key.Length == 0) continue;
            if (dict.ContainsKey(key)) duplicates.Add(key);
            else dict[key] = row.Body ?? "";
        }
        var ok = MacroStore.SaveRaw(dict);
        // A false result from SaveRaw shows the failure text; otherwise the saved count is shown,
        // with any skipped repeats listed once each.
        _status.Text = !ok
            ? "Не удалось сохранить macros.json — проверьте права на папку."
            : duplicates.Count > 0
                ? $"Сохранено {dict.Count}. Повторы пропущены: {string.Join(", ", duplicates.Distinct())}"
                : $"Сохранено · макросов: {dict.Count}";
    }

    private static void OpenInNotepad()
    {
        try
        {
            MacroStore.EnsureFile();
            // The path is wrapped in quotes so that spaces in it survive; Windows uses Notepad and
            // other systems use the open command. The catch swallows any launch error, so a
            // failure shows no message.
            Process.Start(new ProcessStartInfo
            {
                FileName = OperatingSystem.IsWindows() ? "notepad.exe" : "open",
                Arguments = "\"" + Paths.MacrosFile + "\"",
                UseShellExecute = true,
            });
        }
        catch { }
    }

    // Окно-синглтон: закрытие просто скрывает до следующего открытия.
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Stops a pending save and writes at once, so edits made in the last 600 ms are kept
        // before the window is hidden.
        _saveTimer?.Stop();
        SaveNow();
        e.Cancel = true;
        Hide();
    }
}
