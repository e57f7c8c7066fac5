using System.Windows;

namespace ObsaRex.Services;

/// <summary>
/// Локализация C#-строк: значение строкового ресурса приложения по ключу.
/// Вне WPF-приложения или без перевода возвращает сам ключ.
/// </summary>
public static class Loc
{
    /// <summary>Ресурс языка; вне WPF-приложения — сам ключ.
    /// Из чужого потока — через диспетчер приложения.</summary>
    public static string T(string key)
    {
        if (Application.Current is not { } app)
        {
            return key;
        }
        // Resource lookup happens on the UI thread. The calling thread waits until the UI thread
        // can run it.
        if (!app.Dispatcher.CheckAccess())
        {
            return app.Dispatcher.Invoke(() => T(key));
        }
        // A resource that is not a string also returns the key.
        return app.TryFindResource(key) as string ?? key;
    }

    /// <summary>
    /// Without a translation, the key itself becomes the format string.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(T(key), args);
}
