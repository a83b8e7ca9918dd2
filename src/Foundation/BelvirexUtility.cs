using System.Diagnostics;

namespace Belvirex.Foundation;

public record CommandResult(string StandardOutput, string StandardError, int ExitCode);

public static class BelvirexUtility
{
    /// <summary>
    /// Runs a program to its end. Throws when it cannot start or exits with a non-zero code, so callers
    /// treat a failed command like a missing one.
    /// </summary>
    public static CommandResult Command(string fileName, string arguments, string? workingDirectory = null)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory ?? "",
        };
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"无法启动 {fileName}");
        var errorTask = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        var result = new CommandResult(output, errorTask.Result, process.ExitCode);
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"{fileName} {arguments} 退出码 {result.ExitCode}: {result.StandardError}{result.StandardOutput}");
        return result;
    }
}
