/*
 * Shows a borderless, topmost pill window near the bottom of the primary screen that reflects
 * dictation state without taking focus. Each public state method sets the shared mode flags
 * (_recordingMode, _busyDot, _transient, _onTap) and which elements are visible, then calls
 * Reveal. Reveal cancels any pending auto-hide, shows the window, lets ApplyStyle lay it out and
 * size it for the HUD style setting, and re-centres it. Transient states start a DispatcherTimer
 * that hides the window. User intent goes out through OnDone and OnCancelClick, and live data
 * comes in through UpdateTimer and UpdateLevel.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Shepot.Core;
using Shepot.Win;
using Avalonia.Threading;

namespace Shepot.UI
{
    /// <summary>Закруглённая полупрозрачная плашка внизу по центру экрана. Не активирует окно и
    /// не крадёт фокус. Вид задаётся настройкой стиля HUD: полный (текст, таймер, уровень, кнопки)
    /// или компактный (точка либо короткий текст/счётчик).</summary>
    public sealed class HudWindow : Window
    {
        private static readonly IBrush RecBrush = new SolidColorBrush(Color.FromRgb(255, 69, 69));
        /// <summary>
        /// Orange is used only when _busyDot is set and the style resolves to dot-only; every other
        /// state paints the dot with RecBrush.
        /// </summary>
        private static readonly IBrush BusyBrush = new SolidColorBrush(Color.FromRgb(245, 166, 35));

        /// <summary>
        /// Raised by the Done button in non-transient states, and by a click on the pill during
        /// compact-style recording.
        /// </summary>
        public Action? OnDone;
        /// <summary>
        /// Raised by the ✕ button only when the pill is not transient; in transient states ✕ just
        /// hides.
        /// </summary>
        public Action? OnCancelClick;

        private readonly Border _levelFill, _levelTrack, _shell;
        private readonly StackPanel _textCol, _buttons;
        private readonly TextBlock _status, _timer;
        private readonly Ellipse _dot;
        private readonly Button _doneBtn;
        /// <summary>
        /// Set only by ShowProcessing; ApplyStyle reads it to choose the dot-only layout and the
        /// orange fill.
        /// </summary>
        private bool _busyDot;
        /// <summary>
        /// The auto-hide timer of the current transient state. Reveal and Hide stop it and drop it,
        /// so an older timer cannot hide a state shown after it.
        /// </summary>
        private DispatcherTimer? _hideTimer;

        public HudWindow()
        {
            SystemDecorations = SystemDecorations.None;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            Background = Brushes.Transparent; // плашка — закруглённый Border внутри, окно само прозрачное по углам
            Topmost = true;
            ShowInTaskbar = false;
            CanResize = false;
            ShowActivated = false;   // не крадёт фокус
            Focusable = false;
            // This size is for the full style; the compact styles overwrite Width and Height in
            // ApplyStyle with the measured size of the pill.
            Width = HudWidth; Height = HudHeight;
            Title = "Шёпот";

            // _dotScale is declared lower in the class, but field initializers run before the
            // constructor body, so it is already created here.
            _dot = new Ellipse { Width = 10, Height = 10, Fill = RecBrush, VerticalAlignment = VerticalAlignment.Center, RenderTransform = _dotScale, RenderTransformOrigin = RelativePoint.Center };
            _status = new TextBlock { Foreground = Brushes.White, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 300 };
            _timer = new TextBlock { Foreground = new SolidColorBrush(Color.FromArgb(0xB0, 0xFF, 0xFF, 0xFF)), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
            _levelFill = new Border { Background = new SolidColorBrush(Color.FromRgb(0x4C, 0xC2, 0x66)), CornerRadius = new CornerRadius(2), Width = 0, Height = 4, HorizontalAlignment = HorizontalAlignment.Left };
            // The track is 70 wide, and UpdateLevel multiplies the level by the same 70; change
            // both together.
            _levelTrack = new Border { Background = new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF)), CornerRadius = new CornerRadius(2), Width = 70, Height = 4, VerticalAlignment = VerticalAlignment.Center, Child = _levelFill };
            _doneBtn = MakeButton("✓ Готово", Color.FromRgb(46, 125, 50));
            // In preview, badge and flash states the Done button does nothing.
            _doneBtn.Click += delegate { if (!_transient) OnDone?.Invoke(); };
            var cancelBtn = MakeButton("✕", Color.FromRgb(96, 96, 104));
            cancelBtn.Click += delegate { if (_transient) Hide(); else OnCancelClick?.Invoke(); };  // во временной плашке ✕ = «закрыть»
            _buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            _buttons.Children.Add(_doneBtn);
            _buttons.Children.Add(cancelBtn);

            _textCol = new StackPanel { Orientation = Orientation.Vertical, Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            _textCol.Children.Add(_status);
            _textCol.Children.Add(_timer);
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(_dot);
            stack.Children.Add(_textCol);
            stack.Children.Add(_levelTrack);
            stack.Children.Add(_buttons);

            _shell = new Border { Background = new SolidColorBrush(Color.FromArgb(0xE8, 0x1E, 0x1E, 0x28)), CornerRadius = new CornerRadius(16), Padding = new Thickness(18, 8), Child = stack };
            _shell.PointerPressed += delegate
            {
                // In a compact style during real recording, a click anywhere on the pill acts as
                // Done.
                if (_recordingMode && !_transient && Settings.Shared.HudStyle != "full")
                {
                    OnDone?.Invoke();   // клик по точке = «Готово, вставить»
                    return;
                }
                // The tap action is copied to a local and cleared before hiding, because Hide also
                // clears _onTap. Clearing it first also makes a second click do nothing.
                var tap = _onTap; if (tap == null) return;
                _onTap = null; Hide(); tap();
            };
            Content = _shell;
            // Each time the window opens, the no-activate styles are applied and the window is
            // placed using its current size.
            Opened += delegate { MakeNoActivate(); PositionBottomCenter(); };
        }

        private static Button MakeButton(string text, Color bg) => new()
        {
            Content = text, Background = new SolidColorBrush(bg), Foreground = Brushes.White,
            FontSize = 12.5, Padding = new Thickness(10, 4), CornerRadius = new CornerRadius(9),
            Focusable = false, VerticalAlignment = VerticalAlignment.Center,
        };

        private void MakeNoActivate()
        {
            // This only runs on Windows. Any failure is swallowed, so the pill still shows but may
            // take activation.
            if (!OperatingSystem.IsWindows()) return;
            try
            {
                var h = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
                if (h == IntPtr.Zero) return;
                long ex = Native.GetWindowLongPtrW(h, -20).ToInt64();   // GWL_EXSTYLE
                ex |= 0x08000000L | 0x80L;   // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW: не активировать + не светиться в alt+tab
                Native.SetWindowLongPtrW(h, -20, new IntPtr(ex));
            }
            catch { }
        }

        private bool _recordingMode;
        private Action? _onTap;   // действие по клику по плашке
        private readonly ScaleTransform _dotScale = new(1, 1);   // точка «дышит» в такт речи — HUD не «зависла» при записи

        /// <summary>
        /// "full" style shows the text column and level bar at a fixed 460×66. Every other style
        /// picks one of three compact layouts, then sizes the window to the pill. Dot-only applies
        /// when the style is "dot" and the pill is recording or busy, timer-only applies while
        /// recording, and status-only covers the rest. For example, Flash with style "dot" takes
        /// the status-only branch.
        /// </summary>
        private void ApplyStyle()
        {
            var st = Settings.Shared.HudStyle;
            bool showText = st == "full", dotOnly = st == "dot" && (_recordingMode || _busyDot);
            // HudOpacity is a percentage, so 80 becomes 0.8.
            _shell.Opacity = Settings.Shared.HudOpacity / 100.0;
            // The pulse is reset here; UpdateLevel enlarges it again during compact recording.
            _dotScale.ScaleX = _dotScale.ScaleY = 1;
            _dot.Fill = _busyDot && dotOnly ? BusyBrush : RecBrush;   // оранжевый = «распознаю» даже в режиме «только точка»
            if (showText)
            {
                // In full style, the visibility of the dot, timer and buttons stays as the calling
                // state method set it.
                _status.IsVisible = _levelTrack.IsVisible = _textCol.IsVisible = true;
                _status.FontSize = 14; _status.MaxWidth = 300;
                _shell.Padding = new Thickness(18, 8);
                _shell.MinHeight = 0;
                Width = HudWidth; Height = HudHeight;
                return;
            }
            // Every compact layout hides the level bar and the Done button.
            _levelTrack.IsVisible = false;
            _doneBtn.IsVisible = false;
            _status.FontSize = 12.5;
            _status.MaxWidth = 420;
            if (dotOnly)
            {
                _dot.IsVisible = true;
                _status.IsVisible = _timer.IsVisible = _buttons.IsVisible = false;
                _shell.Padding = new Thickness(8);
            }
            else if (_recordingMode)
            {
                _status.IsVisible = false;
                _timer.IsVisible = true;
                _buttons.IsVisible = false;
                _shell.Padding = new Thickness(12, 7);
            }
            else
            {
                _status.IsVisible = true;
                _timer.IsVisible = false;
                _shell.Padding = new Thickness(12, 4);
            }
            _shell.MinHeight = dotOnly ? 26 : 30;
            _textCol.IsVisible = _status.IsVisible || _timer.IsVisible;
            _shell.InvalidateMeasure();
            // The pill is measured with unlimited space to get its natural size, and the window is
            // rounded up to whole units (87.3 becomes 88). The window is then exactly the pill,
            // and PositionBottomCenter centres the visible shape.
            _shell.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Width = Math.Ceiling(_shell.DesiredSize.Width);
            Height = Math.Ceiling(_shell.DesiredSize.Height);
        }

        private bool _transient;   // временная плашка: закрывается сама, ✕ просто закрывает
        private const double HudWidth = 460;
        private const double HudHeight = 66;

        /// <summary>Короткая форма счётчика для компактной плашки: часть строки до первого « · ».</summary>
        private static string ShortTimer(string s)
        {
            // For "0:07 · Enter — готово · Esc — отмена" this returns "0:07". If the separator is
            // missing or at index 0, the whole string comes back.
            int dot = s.IndexOf(" · ", StringComparison.Ordinal);
            return dot > 0 ? s[..dot] : s;
        }

        private void PositionBottomCenter()
        {
            var screen = Screens?.Primary;
            if (screen == null) return;
            var area = screen.WorkingArea;
            double scale = screen.Scaling;
            // Window size is in device-independent units, so it is scaled to pixels. At scaling
            // 1.5, a 460×66 pill is 690×99 px. In a working area at 0,0 that is 1920×1040, that
            // gives x = 615 and y = 1040 − 99 − 60 = 881.
            int w = (int)(Width * scale), h = (int)(Height * scale);
            Position = new PixelPoint(area.X + (area.Width - w) / 2, area.Y + area.Height - h - (int)(40 * scale));
        }


        private void Reveal()
        {
            // The old timer is stopped first so it cannot hide the new state. Layout comes before
            // positioning so the new size is used. Callers start their own timer only after Reveal
            // returns.
            _hideTimer?.Stop(); _hideTimer = null;
            if (!IsVisible) Show();
            ApplyStyle();
            PositionBottomCenter();
        }

        /// <summary>Плашка записи: «Говорите…», счётчик и кнопки «Готово» / «✕».</summary>
        public void ShowRecording()
        {
            // Clearing _transient marks this as real recording, so Preview and UpdateTimer can
            // tell it apart from a preview.
            _transient = false;
            RecordingLook("0:00 · Enter — готово · Esc — отмена");
        }

        private void RecordingLook(string timer)
        {
            _recordingMode = true;          // _transient выставляют вызывающие: ShowRecording сбрасывает, Preview ставит
            _busyDot = false;
            _onTap = null;
            _dot.IsVisible = _doneBtn.IsVisible = _buttons.IsVisible = _timer.IsVisible = true;
            _status.Text = "Говорите…";
            // в компактных стилях — только счётчик, без подсказок клавиш
            _timer.Text = Settings.Shared.HudStyle == "full" ? timer : ShortTimer(timer);
            // Empties the level bar. Because _recordingMode is already true, it also resets the
            // dot pulse in compact styles.
            UpdateLevel(0);
            Reveal();
        }

        /// <summary>Предпросмотр плашки записи на 2,5 с. При уже идущей записи ничего не трогает.</summary>
        public void Preview()
        {
            // A visible recording or processing pill is left alone; a visible preview, badge or
            // flash is replaced.
            if (IsVisible && !_transient) return;
            _transient = true;
            RecordingLook("0:07 · Enter — готово · Esc — отмена");
            // The timer is created after RecordingLook, because Reveal stops any existing timer.
            _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _hideTimer.Tick += delegate { Hide(); };
            _hideTimer.Start();
        }

        /// <summary>Состояние распознавания: текст в полном стиле, оранжевая точка в стиле «только точка».</summary>
        public void ShowProcessing(string text = "Распознаю…")
        {
            _recordingMode = false;
            // Processing is not transient and has no timer, so it stays until another state or
            // Hide replaces it.
            _busyDot = true; _onTap = null; _transient = false;
            _dot.IsVisible = false;
            _buttons.IsVisible = false;
            _timer.IsVisible = false;
            _status.Text = text;
            UpdateLevel(0);
            Reveal();
        }

        /// <summary>Плашка с текстом и подсказкой под ним; клик по плашке вызывает <paramref name="onTap"/>.
        /// Закрывается сама через 6 с.</summary>
        public void ShowTappableBadge(string text, string hint, Action onTap)
        {
            _recordingMode = false;
            _busyDot = false; _transient = true;
            _dot.IsVisible = false;
            _doneBtn.IsVisible = false;
            // The button row is shown without Done, leaving only ✕, which closes the pill in
            // transient mode.
            _buttons.IsVisible = _timer.IsVisible = true;
            _timer.Text = hint;
            _status.Text = text;
            UpdateLevel(0);
            // The tap action is set before Reveal. A click on the pill then hides it and runs the
            // action once.
            _onTap = onTap;
            Reveal();
            _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            _hideTimer.Tick += delegate { Hide(); };
            _hideTimer.Start();
        }

        /// <summary>
        /// A short transient message that hides itself after 2.4 s and offers only ✕.
        /// </summary>
        public void Flash(string text)
        {
            _recordingMode = false;
            _busyDot = false;
            _onTap = null;
            _transient = true;
            _dot.IsVisible = false;
            _doneBtn.IsVisible = false;
            _buttons.IsVisible = true;
            _timer.IsVisible = false;
            UpdateLevel(0);
            _status.Text = text;
            Reveal();
            _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.4) };
            _hideTimer.Tick += delegate { Hide(); };
            _hideTimer.Start();
        }

        public void Hide()
        {
            _hideTimer?.Stop(); _hideTimer = null;
            // Clearing _transient means a later DismissIfTransient will not hide a state shown
            // after this one.
            _onTap = null; _transient = false;
            base.Hide();
        }

        /// <summary>Скрыть плашку, если она временная и видна.</summary>
        public void DismissIfTransient()
        {
            if (_transient && IsVisible) Hide();
        }

        /// <summary>Обновить счётчик записи; в компактном стиле при смене длины плашку перемерить и заново поставить по центру.</summary>
        public void UpdateTimer(string s)
        {
            // Only real recording takes updates, so the sample counter of a preview stays as it
            // is.
            if (!_recordingMode || _transient) return;
            if (Settings.Shared.HudStyle == "full") { _timer.Text = s; return; }   // full-режим: полная строка
            string shortForm = ShortTimer(s);
            // Only a change of length re-lays the pill. "0:59" to "1:00" keeps the size, while
            // "9:59" to "10:00" grows by one character and triggers ApplyStyle.
            bool changed = shortForm.Length != (_timer.Text?.Length ?? 0);
            _timer.Text = shortForm;
            if (changed && IsVisible)   // метка сменилась по длине — перемерить и подвинуть
            {
                ApplyStyle(); PositionBottomCenter();
            }
        }

        public void UpdateLevel(float lvl)
        {
            // The level is clamped to 0..1. A level of 0.5 fills 35 of the 70 track units, and in
            // compact recording it scales the dot to 1.3×.
            lvl = Math.Max(0, Math.Min(1, lvl));
            _levelFill.Width = lvl * 70;
            if (_recordingMode && Settings.Shared.HudStyle != "full")
                _dotScale.ScaleX = _dotScale.ScaleY = 1 + lvl * 0.6;   // точка пульсирует в такт речи (до 1.6×)
        }

        /// <summary>Снимок плашки в файл — для демо/проверок без захвата экрана.</summary>
        public void Snapshot(string path)
        {
            // At 96 DPI one unit equals one pixel, so the bitmap matches the window size. Only the
            // pill is rendered, without any desktop behind it.
            using var rtb = new Avalonia.Media.Imaging.RenderTargetBitmap(
                new PixelSize((int)Width, (int)Height), new Vector(96, 96));
            rtb.Render(_shell);
            rtb.Save(path);
        }

        /// <summary>
        /// The window is never really closed, so this same instance can be shown again.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            e.Cancel = true;   // закрытие окна только скрывает плашку
            Hide();
        }
    }
}
