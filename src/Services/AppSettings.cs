using Microsoft.Win32;
using System.Linq;
using System.Reflection;
using System.Windows;
using Lupa.Models;

namespace Lupa.Services;

/// <summary>
/// Modifiers uses the Win32 MOD_ flags below. Key is the virtual-key code of the letter in Name.
/// </summary>
public sealed record HotkeyPreset(string Name, uint Modifiers, uint Key)
{
    private const uint Alt = 0x0001;
    private const uint Control = 0x0002;
    private const uint Shift = 0x0004;

    public static IReadOnlyList<HotkeyPreset> All { get; } = new[]
    {
        // The main shortcut must not coincide with the shortcut of the screenshot tools:
        // at such a match, both handlers react at once.
        new HotkeyPreset("Ctrl+Shift+Q", Control | Shift, 0x51),
        new HotkeyPreset("Ctrl+Shift+S", Control | Shift, 0x53),
        new HotkeyPreset("Ctrl+Alt+Q", Control | Alt, 0x51),
        new HotkeyPreset("Alt+Shift+Q", Alt | Shift, 0x51),
        new HotkeyPreset("Ctrl+Shift+L", Control | Shift, 0x4C),
    };

    public static HotkeyPreset ByName(string name) =>
        All.FirstOrDefault(h => h.Name == name) ?? All[0];

    /// <summary>
    /// "Ctrl+Shift+Q" gives ["Ctrl", "Shift", "Q"].
    /// </summary>
    public string[] Keys => Name.Split('+');
}

public sealed class AppSettings
{
    private const string FileName = "settings.json";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "Lupa";

    // An extra mark on the command line: with it the program was started by Windows, not by the user,
    // and stays in the tray without a window.
    public const string AutostartArgument = "--autostart";

    // Settings saved by earlier versions get the default transparency,
    // so that after the update the window does not stay fully opaque.
    private const int CurrentVersion = 3;
    private const double DefaultOpacity = 0.88;

    public const string DefaultServerUrl = "https://study-helper.example/api";
    private const string OldServerUrl = "http://203.0.113.10/api";

    public int Version { get; set; }

    public AppTheme Theme { get; set; }

    public bool IsBlurEnabled { get; set; }

    public AnswerMode DefaultMode { get; set; }

    public bool SendWithCtrlEnter { get; set; }

    public bool IsSoundEnabled { get; set; }

    public static AppSettings Load()
    {
        var settings = Storage.Load<AppSettings>(FileName);
        // Version defaults to 0, so a file without one, or a fresh default, counts as old and gets
        // the default opacity.
        if (settings.Version < CurrentVersion)
        {
            settings.Opacity = DefaultOpacity;
            settings.Version = CurrentVersion;
            settings.Save();
        }
        // Settings still pointing at the old address are moved to the default server.
        if (settings.ServerUrl == OldServerUrl)
        {
            settings.ServerUrl = DefaultServerUrl;
            settings.Save();
        }
        return settings;
    }

    public void Save() => Storage.Save(FileName, this);

    // Return to the factory settings, except for the server address: it is not a preference, but the configuration of the installation.
    public void Reset()
    {
        // The factory copy carries the current ServerUrl, so the loop writes it back unchanged.
        // The loop also resets Version to 0, hence the line after it.
        var factory = new AppSettings { ServerUrl = ServerUrl };
        // GetProperties() also returns the static autostart property. Its registry state is read
        // and written back, so autostart keeps its on/off state.
        foreach (var property in typeof(AppSettings).GetProperties().Where(p => p.CanWrite))
            property.SetValue(this, property.GetValue(factory));

        // The version is not a preference: the settings are marked as current.
        Version = CurrentVersion;
        Save();
    }

    // Windows gives you the key itself, and which one does not matter for us: what matters is whether the program is there.
    public static bool IsAutostartEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            // Only a string value counts as enabled.
            return key?.GetValue(RunValueName) is string;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            // The path is quoted for spaces. Without a known process path, enabling removes the
            // entry instead.
            if (value && Environment.ProcessPath is { } path)
                key.SetValue(RunValueName, $"\"{path}\" {AutostartArgument}");
            else
                key.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
    }

    public double Opacity { get; set; } = DefaultOpacity;

    public double TextScale { get; set; } = 1;

    // Turns on the motion with which the whole interface slides.
    public bool AreAnimationsEnabled { get; set; } = true;

    // The first preset by default.
    public string Hotkey { get; set; } = HotkeyPreset.All[0].Name;

    // Close closes not the program, but the window — Lupa lives in the tray, and the hotkey will call again.
    public bool CloseToTray { get; set; } = true;

    public bool StartHidden { get; set; } = true;

    public bool IsMiniTopmost { get; set; } = true;

    // The default is the production server: a release build needs no setup.
    public string ServerUrl { get; set; } = DefaultServerUrl;
}
