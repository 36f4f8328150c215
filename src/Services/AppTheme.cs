/*
 * Light, dark or system theme, with explicit integers 0 to 2.
 */
namespace Lupa.Services;

/// <summary>Тема приложения.</summary>
public enum AppTheme
{
    Light = 0,
    Dark = 1,
    System = 2
}
