namespace Belvirex.Foundation;

/// <summary>
/// The program's log. Every line goes to the console and to <see cref="Logging"/> with ANSI colours;
/// warnings and errors are also raised alone, for the log window's tabs and notifications.
/// </summary>
public static class BelvirexLog
{
    public static event Action<string>? Logging;
    public static event Action<string>? WarningLogged;
    public static event Action<string>? ErrorLogged;

    private static readonly object writeLock = new();

    public static void LogInfo(string message) => Write("INFO", "\u001b[32m", message);

    public static void LogWarning(string message)
    {
        Write("WARN", "\u001b[33m", message);
        WarningLogged?.Invoke(message);
    }

    public static void LogError(string message)
    {
        Write("ERROR", "\u001b[31m", message);
        ErrorLogged?.Invoke(message);
    }

    public static void LogError(Exception exception) => LogError(exception.ToString());

    private static void Write(string level, string colour, string message)
    {
        var line = $"\u001b[90m{DateTime.Now:HH:mm:ss}\u001b[0m {colour}[{level}]\u001b[0m {message}";
        lock (writeLock)
            Console.WriteLine(line);
        Logging?.Invoke(line);
    }
}
