/*
 * Gates the app behind sign-in. Reset shows the choice panel, the click handlers switch between
 * the three panels through Show, and both forms submit through RunAsync, which awaits an
 * AccountService call. On success RunAsync raises SignedIn; on an AuthException it shows the
 * message and shakes the error box. Attach must run before any submit, because _accounts starts as
 * null! and the submit lambdas dereference it. One _isBusy flag covers both forms, so only one
 * submission runs at a time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lupa.Services;

namespace Lupa.Views;

/// <summary>
/// Login / registration screen shown before the app. This is the single
/// entry gate — until the user signs in, Lupa doesn't open at all.
/// </summary>
public partial class LoginView : UserControl
{
    /// <summary>
    /// Assigned only by Attach; until then the submit handlers would dereference null.
    /// </summary>
    private AccountService _accounts = null!;
    /// <summary>
    /// Set and cleared only by RunAsync and shared by both forms, so a register click during a
    /// pending sign-in is ignored.
    /// </summary>
    private bool _isBusy;

    /// <summary>Raised once the user is authenticated and Lupa may open.</summary>
    public event EventHandler? SignedIn;

    public LoginView()
    {
        InitializeComponent();
    }

    /// <summary>Wires the view to the account service.</summary>
    public void Attach(AccountService accounts)
    {
        _accounts = accounts;
    }

    /// <summary>Shows the sign-in page; the "account moved to the web" note
    /// appears only when local accounts existed before.</summary>
    public void Reset()
    {
        MovedNotice.Visibility = AccountService.HadLocalAccounts ? Visibility.Visible : Visibility.Collapsed;
        Show(ChoosePanel, "Вход в Лупу", "ИИ-репетитор, который объясняет решение по шагам");
    }

    // ---------------- panels ----------------

    private void Show(StackPanel panel, string title, string subtitle)
    {
        // Exactly one of the three panels ends up visible: the one passed in.
        foreach (var candidate in new[] { ChoosePanel, PasswordPanel, RegisterPanel })
        {
            candidate.Visibility = ReferenceEquals(candidate, panel) ? Visibility.Visible : Visibility.Collapsed;
        }

        Title.Text = title;
        Subtitle.Text = subtitle;
        // Back is hidden on the choice panel because Back_Click only returns there through Reset.
        BackButton.Visibility = ReferenceEquals(panel, ChoosePanel) ? Visibility.Collapsed : Visibility.Visible;
        HideError();

        MainWindow.FadeIn(panel, 10);
    }

    private void ShowPassword_Click(object sender, RoutedEventArgs e)
    {
        Show(PasswordPanel, "Вход", "Почта и пароль от аккаунта Лупы");
        LoginEmailBox.Focus();
    }

    private void ShowRegister_Click(object sender, RoutedEventArgs e)
    {
        Show(RegisterPanel, "Новый аккаунт", "Бесплатно: несколько задач каждый день");
        RegisterNameBox.Focus();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        Reset();
    }

    private void PasswordSignIn_Click(object sender, RoutedEventArgs e)
    {
        // The returned task is discarded; RunAsync reports AuthException failures itself.
        _ = RunAsync(
            LoginButton,
            () => _accounts.SignInWithPasswordAsync(LoginEmailBox.Text, LoginPasswordBox.Password));
    }

    private void Register_Click(object sender, RoutedEventArgs e)
    {
        _ = RunAsync(
            RegisterButton,
            () => _accounts.RegisterAsync(
                RegisterNameBox.Text,
                RegisterEmailBox.Text,
                RegisterPasswordBox.Password,
                RegisterRepeatBox.Password));
    }

    /// <summary>Enter submits the form of the field it is pressed in.</summary>
    private void Field_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter in an element whose Tag is a string is handled; every other key passes
        // through untouched.
        if (e.Key != Key.Enter || sender is not FrameworkElement { Tag: string tag })
        {
            return;
        }

        // Marked handled before the switch, so Enter in a field whose tag is neither "login" nor
        // "register" is still swallowed.
        e.Handled = true;
        switch (tag)
        {
            case "login":
                PasswordSignIn_Click(sender, e);
                break;
            case "register":
                Register_Click(sender, e);
                break;
        }
    }

    // ---------------- run / feedback ----------------

    private async Task RunAsync(Button button, Func<Task> action)
    {
        // A second submit while one is awaiting is dropped, not queued.
        if (_isBusy)
        {
            return;
        }

        _isBusy = true;
        // Kept so the finally block can restore the original label after the temporary "Подожди…".
        var previousLabel = button.Content;
        button.Content = "Подожди…";
        button.IsEnabled = false;
        HideError();
        try
        {
            await action();
            // Password boxes are cleared only after success; on failure they keep their text so
            // the user can correct it. Name and email boxes are never cleared here.
            LoginPasswordBox.Clear();
            RegisterPasswordBox.Clear();
            RegisterRepeatBox.Clear();
            SignedIn?.Invoke(this, EventArgs.Empty);
        }
        catch (AuthException ex)
        {
            // Only AuthException is shown to the user; the finally block still restores the button
            // for any exception.
            ErrorText.Text = ex.Message;
            ErrorBox.Visibility = Visibility.Visible;
            Shake(ErrorBox);
        }
        finally
        {
            button.Content = previousLabel;
            button.IsEnabled = true;
            _isBusy = false;
        }
    }

    private void HideError()
    {
        ErrorBox.Visibility = Visibility.Collapsed;
    }

    private static void Shake(FrameworkElement element)
    {
        // Each shake installs a fresh transform, replacing whatever RenderTransform the element
        // had.
        var transform = new TranslateTransform();
        element.RenderTransform = transform;
        var animation = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(360),
        };
        // Pairs are milliseconds and horizontal offset: the swing shrinks (-8, 7, -5, 3) and
        // returns to 0 at 360 ms, matching Duration.
        foreach (var (time, offset) in new[]
        {
            (0, 0.0), (60, -8.0), (120, 7.0), (180, -5.0), (240, 3.0), (360, 0.0),
        })
        {
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(
                offset, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(time))));
        }

        transform.BeginAnimation(TranslateTransform.XProperty, animation);
    }
}
