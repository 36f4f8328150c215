/*
 * Runs a settings overlay on top of a dimmed backdrop. Attach must be called first to supply the
 * account service and the settings object. Open then loads every control from them through
 * Refresh, selects a section and animates the panel in, and Close animates it out before raising
 * Closed. While Refresh writes stored values into the controls, _isLoading tells the change
 * handlers not to save them back. App-section handlers copy control states into the settings
 * object, call Save and raise SettingsChanged. Account actions go through AccountService and
 * report results in inline message blocks, and hotkey changes are delegated to the ChangeHotkey
 * callback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lupa.Models;
using Lupa.Services;

namespace Lupa.Views;

/// <summary>
/// Настройки — панель поверх затемнённого экрана: аккаунт, тариф, приложение, о программе.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Names must match the Tag strings on the section radio buttons, because Tab_Checked turns a
    /// Tag into a value with Enum.Parse, and a Tag with no matching name throws.
    /// </summary>
    public enum Tab { Account, Plan, App, About }

    /// <summary>
    /// Stays null until Attach, and members that use it with the null-forgiving operator assume
    /// Attach has already run.
    /// </summary>
    private AccountService?      _accounts;
    private AppSettings?         _settings;
    /// <summary>
    /// True only while Refresh fills the controls, so the ValueChanged and Click handlers fired by
    /// those assignments neither save nor raise SettingsChanged.
    /// </summary>
    private bool                 _isLoading;
    /// <summary>
    /// The first click on delete, clear history or reset only arms the action and changes the
    /// label, and the next click on the same button performs it. Open disarms delete, and Refresh
    /// disarms clear and reset.
    /// </summary>
    private bool                 _isDeleteArmed;
    private bool                 _isClearArmed;
    private bool                 _isResetArmed;

    /// <summary>
    /// Raised only after the fade-out finishes. SignedOut follows sign-out or account deletion, and
    /// by then the view is already collapsed without animation.
    /// </summary>
    public event EventHandler? Closed;
    public event EventHandler? SettingsChanged;
    public event EventHandler? SignedOut;

    public SettingsView() { InitializeComponent(); }

    public void Attach(AccountService accounts, AppSettings settings)
    {
        _accounts = accounts;
        _settings = settings;
        // The text is built here rather than in XAML because it embeds the actual Storage.Folder
        // path.
        DataText.Text = $"Аккаунт и тариф хранятся на сервере Лупы, история чатов и настройки — только на этом компьютере: {Storage.Folder}. На ИИ-сервер уходит только сам вопрос — он не сохраняется.";
    }

    private void RefreshServer()
    {
        Version? v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = $"Версия {v?.ToString(3)}";
        ServerUrlBox.Text = _settings!.ServerUrl;
        ServerStatus.Text = "Вход, тариф и ответы ИИ идут через этот сервер. Менять адрес нужно, только если попросила поддержка.";
        // A resource reference, unlike a brush assigned once, keeps following theme switches.
        ServerStatus.SetResourceReference(TextBlock.ForegroundProperty, "Text3Brush");
        HideMessage(ServerMessage);
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        string url = ServerUrlBox.Text.Trim().TrimEnd('/');
        if (url.Length == 0) url = "https://gateway.example/api";
        ShowMessage(ServerMessage, "Проверяю связь с сервером…", false);
        // The address is stored only after this check passes, so a failed check leaves the
        // previous server in use.
        bool ready = await GatewayAnswerService.IsServerReadyAsync(url, default);
        if (!ready)
        {
            ShowMessage(ServerMessage, "Сервер не отвечает или ИИ на нём не настроен. Проверь адрес и интернет.", true);
            return;
        }
        _settings!.ServerUrl = url;
        _settings.Save();
        // RefreshServer hides ServerMessage, so the success message has to be shown after it.
        RefreshServer();
        ShowMessage(ServerMessage, "Связь есть, ИИ на сервере работает.", false);
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Открыть на нужном разделе.</summary>
    public void Open(Tab tab)
    {
        // Refresh runs before the section is ticked. ShowPanel is also called directly, because
        // ticking a button that is already checked raises no Checked event and the panel would not
        // be shown or re-faded.
        Refresh();
        DisarmDelete();
        (tab switch { Tab.Plan => PlanTab, Tab.App => AppTab, Tab.About => AboutTab, _ => AccountTab })
            .IsChecked = true;
        ShowPanel(tab);
        // The control is made visible before animating, so the fade-in is actually seen.
        Visibility = Visibility.Visible;
        Animate(isIn: true);
    }

    public void Close()
    {
        // The early return stops a second fade-out, and a second Closed, when the overlay is
        // already hidden.
        if (Visibility != Visibility.Visible) return;
        Animate(isIn: false, () =>
        {
            Visibility = Visibility.Collapsed;
            Closed?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Opening scales the panel from 0.94 to 1 over 300 ms with a slight BackEase overshoot, while
    /// the backdrop fades in over 220 ms. Closing shrinks from 1 to 0.96 with CubicEase and fades
    /// both parts in 180 ms.
    /// </summary>
    private void Animate(bool isIn, Action? done = null)
    {
        TimeSpan dur = TimeSpan.FromMilliseconds(isIn ? 300 : 180);
        IEasingFunction ease = isIn
            ? new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.25 }
            : new CubicEase { EasingMode = EasingMode.EaseIn };

        double from = isIn ? 0.94 : 1.0, to = isIn ? 1.0 : 0.96;

        Backdrop.BeginAnimation(OpacityProperty, new DoubleAnimation(
            isIn ? 0 : 1, isIn ? 1 : 0, TimeSpan.FromMilliseconds(isIn ? 220 : 180)));

        var alpha = new DoubleAnimation(
            isIn ? 0 : 1, isIn ? 1 : 0, dur);
        // The callback is attached only to the panel's opacity animation, so Close hides the
        // control once the panel itself has faded.
        if (done is not null) alpha.Completed += (_, _) => done();
        Panel.BeginAnimation(OpacityProperty, alpha);

        PanelScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(from, to, dur) { EasingFunction = ease });
        PanelScale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(from, to, dur) { EasingFunction = ease });
    }

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Fires on user clicks and when Open ticks a button programmatically. The Tag string is
        // parsed as a Tab name.
        if (sender is RadioButton rb && rb.Tag is string name)
            ShowPanel(Enum.Parse<Tab>(name));
    }

    /// <summary>
    /// Shows one section, hides the other three and scrolls to the top.
    /// </summary>
    private void ShowPanel(Tab tab)
    {
        AccountPanel.Visibility = tab == Tab.Account ? Visibility.Visible : Visibility.Collapsed;
        PlanPanel.Visibility    = tab == Tab.Plan    ? Visibility.Visible : Visibility.Collapsed;
        AppPanel.Visibility     = tab == Tab.App     ? Visibility.Visible : Visibility.Collapsed;
        AboutPanel.Visibility   = tab == Tab.About   ? Visibility.Visible : Visibility.Collapsed;
        ContentScroll.ScrollToTop();
        // Each child gets a stagger of min(i, 8) × 45 ms, so the delays run 0, 45, …, 360 and stay
        // at 360 from the ninth child onward.
        int i = 0;
        foreach (object? child in (tab switch { Tab.Plan => PlanPanel, Tab.App => AppPanel, Tab.About => AboutPanel, _ => AccountPanel }).Children)
            if (child is FrameworkElement fe) MainWindow.FadeIn(fe, 14, Math.Min(i++, 8) * 45);
    }

    /// <summary>Сменили тему в Приложении — перерисовать тариф.</summary>
    public void RefreshTheme()
    {
        // Plan cards take brushes through ThemeBrush once, when they are built, so they do not
        // follow a theme change until rebuilt.
        if (Visibility == Visibility.Visible && _accounts?.Current is not null)
            RefreshPlan();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Clicking the dimmed area outside the panel closes the overlay the same way the close button
    /// does.
    /// </summary>
    private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e) => Close();

    /// <summary>
    /// Returns the brush as it is at the moment of the call, so elements built with it do not
    /// change when the theme changes.
    /// </summary>
    private static Brush ThemeBrush(string key) => (Brush)Application.Current.Resources[key];

    private void Refresh()
    {
        // Returns without touching the controls when nobody is signed in or Attach has not run.
        Account? account = _accounts?.Current;
        if (account is null || _settings is null) return;
        _isLoading = true;

        AvatarText.Text    = account.Initials;
        ProfileName.Text   = account.Name;
        ProfileSubtitle.Text = account.Subtitle;
        NameBox.Text       = account.Name;
        EmailBox.Text      = account.Email;
        HideMessage(ProfileMessage);
        CurrentPasswordBox.Clear();
        NewPasswordBox.Clear();
        RepeatPasswordBox.Clear();
        HideMessage(PasswordMessage);

        RefreshPlan();

        // The slider shows transparency, so a stored Opacity of 0.85 appears as 15, rounded to a
        // whole percent.
        OpacitySlider.Value = Math.Round((1 - _settings.Opacity) * 100);
        OpacityValue.Text   = $"{OpacitySlider.Value:0}%";
        BlurSwitch.IsChecked       = _settings.IsBlurEnabled;
        AnimationsSwitch.IsChecked = _settings.AreAnimationsEnabled;
        SoundSwitch.IsChecked      = _settings.IsSoundEnabled;
        // Autostart is read from a static AppSettings property, not from the settings instance.
        AutostartSwitch.IsChecked  = AppSettings.IsAutostartEnabled;
        StartHiddenSwitch.IsChecked = _settings.StartHidden;
        CloseToTraySwitch.IsChecked = _settings.CloseToTray;
        TopmostSwitch.IsChecked     = _settings.IsMiniTopmost;

        Check(ThemeOptions,   _settings.Theme.ToString());
        Check(DefaultModes,   _settings.DefaultMode.ToString());
        // Invariant formatting writes 1.1 as "1.1" even on systems that use a decimal comma. It
        // must match the XAML tags and the parse in Setting_Click.
        Check(TextScales,     _settings.TextScale.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Check(SendModes,      _settings.SendWithCtrlEnter ? "ctrl" : "enter");
        // The hotkey chips are rebuilt on every refresh so that the checked chip matches the
        // stored hotkey.
        BuildHotkeys();
        RefreshServer();
        HideMessage(HotkeyMessage);
        HideMessage(DataMessage);
        // Leaving and reopening the overlay cancels a half-confirmed clear or reset and restores
        // both labels.
        _isClearArmed = _isResetArmed = false;
        ClearHistoryText.Text = "Очистить историю чатов";
        ResetText.Text = "Сбросить настройки";
        _isLoading = false;
    }

    /// <summary>
    /// Checks the button whose Tag equals tag and unchecks the rest. If no tag matches, the whole
    /// group ends up unchecked.
    /// </summary>
    private static void Check(Panel group, string tag)
    {
        foreach (object child in group.Children)
            if (child is RadioButton rb && rb.Tag is string v)
                rb.IsChecked = v == tag;
    }

    /// <summary>
    /// Returns the Tag of the first checked button that has a string Tag, or null when none is
    /// checked.
    /// </summary>
    private static string? Selected(Panel group)
    {
        foreach (object child in group.Children)
            if (child is RadioButton rb && rb.IsChecked == true && rb.Tag is string v)
                return v;
        return null;
    }

    private void BuildHotkeys()
    {
        Hotkeys.Children.Clear();
        foreach (HotkeyPreset preset in HotkeyPreset.All)
        {
            // GroupName "hotkey" is how Setting_Click tells a hotkey chip from the other radio
            // buttons.
            var rb = new RadioButton
            {
                Style = (Style)FindResource("ModeChip"),
                GroupName = "hotkey", Tag = preset.Name, Content = preset.Name,
                IsChecked = preset.Name == _settings!.Hotkey
            };
            // Click is used instead of Checked, so setting IsChecked in code does not trigger a
            // hotkey change.
            rb.Click += Setting_Click;
            Hotkeys.Children.Add(rb);
        }
    }

    /// <summary>Вызывается из MainWindow, когда хоткей перерегистрировался или не смог.</summary>
    public void ShowHotkeyResult(bool isOk, string name)
    {
        ShowMessage(HotkeyMessage, isOk
            ? $"Готово: теперь задача выделяется по {name}."
            : $"{name} уже занята другой программой — оставили прежнюю.", !isOk);
        // On failure the clicked chip is already checked, so the chip of the stored hotkey is
        // checked again.
        if (!isOk) Check(Hotkeys, _settings!.Hotkey);
    }

    /// <summary>Заполняет вкладку «Тариф».</summary>
    private void RefreshPlan()
    {
        // Requires a signed-in account, because a null Current throws here.
        Account? a = _accounts!.Current;
        Plan p = a!.CurrentPlan;
        int pct = _accounts.PercentLeft;

        CurrentPlanName.Text  = p.Name;
        // When PlanEndsAt has a value, the price gets the local end date in dd.MM.yyyy form.
        // Otherwise only the price is shown.
        CurrentPlanPrice.Text = a.PlanEndsAt is { } ends ? $"{p.PriceText} · до {ends.ToLocalTime():dd.MM.yyyy}" : p.PriceText;
        // Whole hours come from truncating TotalHours, and the minutes from the Minutes component,
        // so 5 h 47 min until reset reads "5 ч 47 мин".
        UsageText.Text        = $"Осталось сегодня: {pct}% из {p.DailyTokens:N0} токенов · обновится через {(int)AccountService.UntilReset.TotalHours} ч {AccountService.UntilReset.Minutes} мин";

        UsageBar.Width = 0;
        // Removing the handler before adding it keeps exactly one Loaded subscription however many
        // times RefreshPlan runs.
        UsageBar.Loaded -= ResizeUsageBar;
        UsageBar.Loaded += ResizeUsageBar;
        // Если родитель уже смонтирован — сразу считаем ширину, Loaded страхует от первого рендера.
        if (UsageBar.Parent is FrameworkElement usageParent && usageParent.ActualWidth > 0)
            UsageBar.Width = usageParent.ActualWidth * pct / 100;

        // The cards are rebuilt from scratch, which is also how they pick up new theme brushes.
        PlanCards.Children.Clear();
        foreach (Plan candidate in Plan.All)
            PlanCards.Children.Add(PlanCard(candidate, candidate.Id == p.Id));
    }

    private void ResizeUsageBar(object sender, RoutedEventArgs e)
    {
        // Width is the parent's width times PercentLeft / 100. With a parent 300 wide and 40%
        // left, the bar is 120 wide.
        if (_accounts?.Current is not null && UsageBar.Parent is FrameworkElement p)
            UsageBar.Width = p.ActualWidth * _accounts.PercentLeft / 100;
    }

    /// <summary>
    /// Builds one plan card from a header with the name and an optional badge, then the price,
    /// tagline, one check-icon row per feature and a disabled action button.
    /// </summary>
    private Border PlanCard(Plan plan, bool isCurrent)
    {
        var stack = new StackPanel();

        var head = new Grid();
        // The first column takes the remaining width, so the "Популярный" badge in the auto column
        // sits at the right edge.
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(new TextBlock { Text = plan.Name, FontSize = 16, FontWeight = FontWeights.SemiBold });

        if (plan.IsPopular)
        {
            var badge = new Border
            {
                Background = ThemeBrush("AccentBrush"), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 2, 8, 3), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "Популярный", FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeBrush("OnAccentBrush")
                }
            };
            Grid.SetColumn(badge, 1);
            head.Children.Add(badge);
        }
        stack.Children.Add(head);

        stack.Children.Add(new TextBlock
        {
            Text = plan.PriceText, FontSize = 24, FontWeight = FontWeights.SemiBold,
            Foreground = ThemeBrush("AccentTextBrush"), Margin = new Thickness(0, 6, 0, 2)
        });
        stack.Children.Add(new TextBlock
        {
            Text = plan.Tagline, FontSize = 12.5, Foreground = ThemeBrush("Text2Brush"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
        });

        foreach (string feature in plan.Features)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
            row.Children.Add(new ContentControl
            {
                Style = (Style)Application.Current.Resources["Icon"],
                Tag = Application.Current.Resources["IcoSolve"],
                Foreground = ThemeBrush("SuccessBrush"), Width = 14, Height = 14
            });
            row.Children.Add(new TextBlock { Text = feature, FontSize = 13, Margin = new Thickness(8, 0, 0, 0) });
            stack.Children.Add(row);
        }

        // The button is disabled in every case, and only its label and style vary: the current
        // plan, the free plan and the paid plans each get a different caption.
        var cta = new Button
        {
            Style = (Style)Application.Current.Resources[isCurrent ? "BigGhostButton" : "AccentButton"],
            Content = isCurrent ? "Текущий тариф"
                    : plan.PriceRub == 0 ? "После окончания платного" : "Оплата скоро",
            IsEnabled = false, Margin = new Thickness(0, 12, 0, 0)
        };
        stack.Children.Add(cta);

        // The current plan gets the checked-chip background, and both the current and the popular
        // plan get the accent border.
        return new Border
        {
            Background = isCurrent ? ThemeBrush("ChipCheckedBrush") : ThemeBrush("CardBrush"),
            BorderBrush = isCurrent || plan.IsPopular ? ThemeBrush("AccentStrokeBrush") : ThemeBrush("StrokeBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 14, 16, 14), Margin = new Thickness(6, 0, 6, 12),
            Child = stack
        };
    }

    private async void SaveName_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Server or validation refusals arrive as AuthException and are shown under the
            // profile fields.
            await _accounts!.UpdateNameAsync(NameBox.Text);
            // Refresh updates the initials, header name and subtitle. It also hides
            // ProfileMessage, which is why the confirmation is shown afterwards.
            Refresh();
            ShowMessage(ProfileMessage, "Имя сохранено.", false);
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (AuthException ex) { ShowMessage(ProfileMessage, ex.Message, true); }
    }

    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _accounts!.ChangePasswordAsync(CurrentPasswordBox.Password, NewPasswordBox.Password, RepeatPasswordBox.Password);
            // Refresh also empties all three password boxes after a successful change.
            Refresh();
            ShowMessage(PasswordMessage, "Пароль изменён. На других компьютерах нужно будет войти заново.", false);
        }
        catch (AuthException ex) { ShowMessage(PasswordMessage, ex.Message, true); }
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        _accounts!.SignOut();
        // Hides at once, without the closing animation and without raising Closed.
        Visibility = Visibility.Collapsed;
        SignedOut?.Invoke(this, EventArgs.Empty);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The first click only reveals the password confirmation and focuses it. The second click
        // sends the typed password.
        if (!_isDeleteArmed)
        {
            _isDeleteArmed = true;
            DeleteText.Text = "Удалить навсегда";
            DeleteConfirmBlock.Visibility = Visibility.Visible;
            MainWindow.FadeIn(DeleteConfirmBlock, 6, 0);
            DeletePasswordBox.Focus();
            return;
        }
        try
        {
            await _accounts!.DeleteAccountAsync(DeletePasswordBox.Password);
            Visibility = Visibility.Collapsed;
            SignedOut?.Invoke(this, EventArgs.Empty);
        }
        catch (AuthException ex) { ShowMessage(DeleteMessage, ex.Message, true); }
    }

    private void DisarmDelete()
    {
        _isDeleteArmed = false;
        DeleteText.Text = "Удалить аккаунт";
        DeleteConfirmBlock.Visibility = Visibility.Collapsed;
        DeletePasswordBox.Clear();
        HideMessage(DeleteMessage);
    }

    private static void ShowMessage(TextBlock target, string text, bool isError)
    {
        target.Text = text;
        // A resource reference keeps the message colour in step with later theme switches.
        target.SetResourceReference(TextBlock.ForegroundProperty, isError ? "ErrorBrush" : "SuccessBrush");
        target.Visibility = Visibility.Visible;
        MainWindow.FadeIn(target, 6, 0);
    }

    private static void HideMessage(TextBlock target) => target.Visibility = Visibility.Collapsed;

    // ===================== Приложение =====================

    private void OpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while XAML is still loading, before OpacityValue has been
        // assigned.
        if (OpacityValue is null) return;
        OpacityValue.Text = $"{e.NewValue:0}%";
        if (_isLoading || _settings is null) return;
        // A slider value of 20 is stored as Opacity 0.8.
        _settings.Opacity = 1 - e.NewValue / 100; // слайдер говорит про прозрачность, храним непрозрачность
        _settings.Save();
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Setting_Click(object sender, RoutedEventArgs e)
    {
        // One handler serves every switch and chip. It rewrites all settings from the current
        // control states, not just the one that was clicked.
        if (_isLoading || _settings is null) return;
        _settings.IsBlurEnabled       = BlurSwitch.IsChecked == true;
        _settings.AreAnimationsEnabled = AnimationsSwitch.IsChecked == true;
        _settings.IsSoundEnabled      = SoundSwitch.IsChecked == true;
        _settings.StartHidden          = StartHiddenSwitch.IsChecked == true;
        _settings.CloseToTray          = CloseToTraySwitch.IsChecked == true;
        _settings.IsMiniTopmost        = TopmostSwitch.IsChecked == true;

        // Tags must match the AppTheme and AnswerMode names exactly, or Enum.Parse throws.
        if (Selected(ThemeOptions) is { } theme)
            _settings.Theme = Enum.Parse<AppTheme>(theme);
        if (Selected(DefaultModes) is { } mode)
            _settings.DefaultMode = Enum.Parse<AnswerMode>(mode);
        if (Selected(TextScales) is { } scale)
            _settings.TextScale = double.Parse(scale, System.Globalization.CultureInfo.InvariantCulture);

        // With no send chip checked, this stores false, meaning Enter sends.
        _settings.SendWithCtrlEnter = Selected(SendModes) == "ctrl";

        // Autostart is written only when its own switch was clicked, which avoids touching it on
        // every other change.
        if (sender == AutostartSwitch)
            AppSettings.IsAutostartEnabled = AutostartSwitch.IsChecked == true;

        // Runs only when a different hotkey chip is clicked. With no ChangeHotkey callback, the
        // change counts as failed and the stored hotkey stays.
        if (sender is RadioButton rb && rb.GroupName == "hotkey" && rb.Tag is string hotkeyName
            && hotkeyName != _settings.Hotkey)
        {
            var preset = HotkeyPreset.ByName(hotkeyName);
            bool ok = ChangeHotkey?.Invoke(preset) == true;
            if (ok) _settings.Hotkey = preset.Name;
            ShowHotkeyResult(ok, preset.Name);
        }

        _settings.Save();
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Смена хоткея через MainWindow; true — если новую комбинацию удалось зарегистрировать.</summary>
    public Func<HotkeyPreset, bool>? ChangeHotkey { get; set; }

    /// <summary>
    /// Only signals the request, and the subscriber does the actual clearing.
    /// </summary>
    public event EventHandler? HistoryCleared;

    private void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        if (!_isClearArmed)
        {
            _isClearArmed = true;
            ClearHistoryText.Text = "Точно очистить? Нажми ещё раз";
            return;
        }
        _isClearArmed = false;
        ClearHistoryText.Text = "Очистить историю чатов";
        HistoryCleared?.Invoke(this, EventArgs.Empty);
        ShowMessage(DataMessage, "История чатов очищена.", false);
    }

    private void OpenData_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first so Explorer can open it before anything has been saved. The
        // path is quoted so spaces in it survive.
        Directory.CreateDirectory(Storage.Folder);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Storage.Folder}\"") { UseShellExecute = true });
    }

    private void ResetSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!_isResetArmed)
        {
            _isResetArmed = true;
            ResetText.Text = "Сбросить всё? Нажми ещё раз";
            return;
        }
        string oldHotkey = _settings!.Hotkey;
        _settings.Reset();
        // When reset changes the hotkey, the default is registered. If that fails, the old hotkey
        // is put back so the setting matches what is actually registered.
        if (oldHotkey != _settings.Hotkey && ChangeHotkey?.Invoke(HotkeyPreset.ByName(_settings.Hotkey)) != true)
            _settings.Hotkey = oldHotkey;
        // Reloads every control from the reset values, and also disarms clear and reset.
        Refresh();
        SettingsChanged?.Invoke(this, EventArgs.Empty);
        ShowMessage(DataMessage, "Настройки сброшены к исходным.", false);
    }
}
