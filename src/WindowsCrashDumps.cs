/*
 * Reports and changes Windows Error Reporting local-dump settings for AMo.exe. Status reads the
 * LocalDumps key under HKLM in each registry view and returns one record per view, with the dump
 * folder passed through LaunchDiagnostics.Redact. ConfigureAsync writes an embedded PowerShell
 * script to local app data and runs it elevated in Enable or Restore mode, throwing if it fails.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace LordeLio;

public static class WindowsCrashDumps
{
    private const string Key = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\AMo.exe";

    public static object Status()
    {
        // A 64-bit OS has two registry views and the key may exist in either, so both are read; a
        // 32-bit OS has only one.
        var views = Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
            : new[] { RegistryView.Registry32 };

        var items = new List<object>();
        foreach (var view in views)
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = root.OpenSubKey(Key);
            items.Add(new
            {
                view = view.ToString(),
                captureConfigured = key is not null,
                dumpType = key?.GetValue("DumpType"),
                dumpCount = key?.GetValue("DumpCount"),
                folder = LaunchDiagnostics.Redact(key?.GetValue("DumpFolder", null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString() ?? "")
            });
        }
        return items;
    }

    public static async Task ConfigureAsync(bool enable)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LordeLio", "CrashDumpSetup");
        Directory.CreateDirectory(directory);
        var script = Path.Combine(directory, "Torvaro-CrashDumps.ps1");
        // FileMode.Create overwrites any earlier copy, so the script always matches the embedded
        // resource.
        using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("LordeLio.CrashDumpSetup") ?? throw new IOException("Не найден встроенный сборщик дампов."))
        using (var target = new FileStream(script, FileMode.Create, FileAccess.Write, FileShare.Read))
            source.CopyTo(target);

        var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        // The runas verb requests elevation and only works with UseShellExecute set to true.
        var info = new ProcessStartInfo(powershell) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        foreach (var argument in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script, "-Mode", enable ? "Enable" : "Restore" })
            info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new IOException("Не удалось настроить дампы Windows.");
        await process.WaitForExitAsync();
        // A nonzero exit code means the script did not apply the setting.
        if (process.ExitCode != 0)
            throw new IOException("Windows не применила настройку дампов. Проверьте права администратора. Код: " + process.ExitCode);
    }
}
