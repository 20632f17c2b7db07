/*
 * Collects a message, its category, an optional contact and a required consent, then posts them as
 * JSON to a fixed web endpoint, closing the dialog only when the server confirms. The send handler
 * validates first, reports problems in a single status line, and disables the send button while
 * the request is in flight. Diagnostics can travel along as a nested meta map built from the same
 * report and log tail that the preview button displays. On rejection or any exception, the status
 * line points the user to a fallback mail contact and the button is re-enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Shepot.Core;

namespace Shepot.UI;

/// <summary>Send feedback via the site's API (no SMTP on this side).</summary>
public sealed class FeedbackDialog : Window
{
    const string Endpoint = "https://feedback.example/api/feedback";
    const string MailFallback = "support@feedback.example";

    public FeedbackDialog()
    {
        Title = "Обратная связь — Шёпот";
        Width = 520; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var kind = new ComboBox
        {
            ItemsSource = new[] { "🐞 Ошибка", "💡 Идея", "❓ Вопрос" },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 200,
        };
        var text = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 150,
            Watermark = "Что случилось или чего не хватает? Чем подробнее — тем быстрее разберёмся.",
        };
        var contactBox = new TextBox
        {
            Watermark = "Как с вами связаться: почта, телефон или Telegram (необязательно)",
        };
        // The negative top margin pulls this note up toward the contact box, offsetting part of
        // the panel's 10-unit spacing.
        var contactNote = new TextBlock
        {
            Text = "Если оставите контакт, мы сможем связаться с вами и уточнить детали проблемы. Без контакта ответить будет некуда — сообщение придёт анонимно.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
            Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
            Margin = new Thickness(0, -6, 0, 0),
        };
        var consent = new CheckBox
        {
            Content = new TextBlock
            {
                Text = "Я прочитал(а) политику конфиденциальности (feedback.example/privacy) и соглашаюсь на обработку персональных данных",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11.5,
            },
        };
        var meta = new CheckBox
        {
            IsChecked = true,
            Content = new TextBlock
            {
                Text = "Приложить сведения о системе и состоянии программы: версия, модель, микрофон, клавиши, настройки и последние строки журнала (помогает чинить)",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11.5,
            },
        };
        // before sending, show what leaves with the message
        var showPayload = new Button
        {
            Content = "Что будет отправлено?", Padding = new Thickness(10, 3), FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, -4, 0, 0),
        };
        // Opens a non-modal window owned by this dialog, showing the report and log tail as they
        // are at click time. Both are computed again at send time, so the sent copy may differ.
        // The version, build, OS and model fields are not shown here.
        showPayload.Click += (_, __) =>
        {
            var win = new Window
            {
                Title = "Сведения, которые уйдут вместе с сообщением",
                Width = 640, Height = 520, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new TextBox
                {
                    Text = Diagnostics.Report() + "\n\n── журнал (хвост)\n" + Diagnostics.LogTail(60, 8000),
                    IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                    FontFamily = new FontFamily("Consolas, Courier New, monospace"),
                    FontSize = 11.5, Margin = new Thickness(12),
                },
            };
            win.Show(this);
        };

        var status = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x45, 0x45)), TextWrapping = TextWrapping.Wrap };
        status.IsVisible = false;

        var cancel = new Button { Content = "Отмена", Padding = new Thickness(18, 5) };
        cancel.Click += (_, __) => Close();

        var send = new Button
        {
            Content = "Отправить", Padding = new Thickness(22, 5),
            Background = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)),
            Foreground = Brushes.White,
        };
        send.Click += async (_, __) =>
        {
            var msg = (text.Text ?? "").Trim();
            var contact = (contactBox.Text ?? "").Trim();
            // Only a contact with an at sign and no space fills email: "me@host" does, while "+1
            // 555 0100" leaves email empty. The full contact is sent either way.
            var email = contact.Contains('@') && !contact.Contains(' ') ? contact : "";
            // Length is measured after trimming, so nine letters padded with spaces are still
            // rejected. This check runs before the consent check, so only one message shows at a
            // time.
            if (msg.Length < 10)
            { status.Text = "Опишите чуть подробнее — от 10 символов."; status.IsVisible = true; return; }
            if (!(consent.IsChecked ?? false))
            { status.Text = "Отметьте согласие с политикой обработки персональных данных (feedback.example/privacy) — без него отправка невозможна."; status.IsVisible = true; return; }

            // Disabling the button stops a second click from posting the same message while the
            // request is pending.
            status.IsVisible = false; send.IsEnabled = false; send.Content = "Отправляю…";
            try
            {
                // The order must match the combo box items. Math.Max turns an unselected index of
                // -1 into the first entry, "bug".
                var kinds = new[] { "bug", "idea", "question" };
                // Meta is either the filled map or an empty one, never null, so the key always
                // appears in the JSON.
                var payload = new Dictionary<string, object>
                {
                    ["kind"] = kinds[Math.Max(0, kind.SelectedIndex)],
                    ["message"] = msg,
                    // contact exactly as typed: mail or phone or Telegram
                    ["email"] = email,
                    ["contact"] = contact,
                    ["consent"] = consent.IsChecked ?? false,
                    ["website"] = "", // honeypot — humans leave it empty
                    ["meta"] = (meta.IsChecked ?? false) ? new[]
                    {
                        ("app", "shepot-win"),
                        ("version", App.Version),
                        ("build", App.Build.ToString()),
                        ("os", Environment.OSVersion.ToString()),
                        ("extra", "модель: " + Settings.Shared.ModelId),
                        ("diag", Diagnostics.Report()),
                        ("log", Diagnostics.LogTail(60, 8000)),
                    }.ToDictionary(x => x.Item1, x => x.Item2) : new Dictionary<string, string>(),
                };
                // A fresh client is created for each send and disposed afterwards. Hitting the
                // 20-second timeout raises an exception that the catch below handles.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                var resp = await http.PostAsync(Endpoint,
                    new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8,
                        new MediaTypeHeaderValue("application/json")));
                var body = await resp.Content.ReadAsStringAsync();
                // Success needs a 2xx status and the exact compact text "ok":true in the body; a
                // reply written with a space after the colon counts as rejection.
                if (resp.IsSuccessStatusCode && body.Contains("\"ok\":true")) { Close(); return; }
                status.Text = "Сервер не принял сообщение. Напишите нам: " + MailFallback;
            }
            catch { status.Text = "Сеть недоступна. Напишите нам: " + MailFallback; }
            // Reached after either failure path, never after success, which returned above. It
            // shows the message and restores the button for another try.
            status.IsVisible = true; send.IsEnabled = true; send.Content = "Отправить";
        };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10 };
        actions.Children.Add(cancel); actions.Children.Add(send);

        Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 10,
            Children = { kind, text, contactBox, contactNote, consent, meta, showPayload, status, actions },
        };
    }
}
