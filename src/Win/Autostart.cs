/*
 * Reads and toggles the per-user Run registry value by starting reg.exe with query, add or delete
 * arguments. Outside Windows, IsEnabled returns false and SetEnabled does nothing. RunReg's exit
 * code is the only signal of success, where 0 means the value exists or the change worked.
 */
using System.Diagnostics;

namespace Shepot.Win;

/// <summary>Автозапуск с Windows — через запись в реестр (значение в HKCU\...\Run).</summary>
public static class Autostart
{
    private const string RunKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Shepot";

    public static bool IsEnabled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        return RunReg($@"query ""{RunKey}"" /v {ValueName}") == 0;
    }

    public static void SetEnabled(bool on)
    {
        if (!OperatingSystem.IsWindows()) return;
        string exe = Environment.ProcessPath ?? "";
        // The path is wrapped in escaped quotes so the stored command stays one token even when it
        // contains spaces. /f overwrites an existing value without prompting.
        if (on) RunReg($@"add ""{RunKey}"" /v {ValueName} /t REG_SZ /d ""\""{exe}\"""" /f");
        else RunReg($@"delete ""{RunKey}"" /v {ValueName} /f");
    }

    private static int RunReg(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = "reg.exe",
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true
            })!;
            // If reg.exe runs longer than 5 seconds, reading ExitCode throws, and the catch turns
            // that into 1, the same as a failure to start.
            p.WaitForExit(5000);
            return p.ExitCode;
        }
        catch { return 1; }
    }
}
