using NAudio.CoreAudioApi;
using Shepot.Core;

namespace Shepot.Win;

/// <summary>«Приглушать звук компьютера на время диктовки»: выключает звук устройства вывода по
/// умолчанию и оставляет метку в папке данных, чтобы после сбоя звук вернулся при запуске.</summary>
public static class OutputMute
{
    private static string Marker => Path.Combine(Paths.Support, "output-muted");
    private static string? _mutedId;   // the device Begin muted; nothing else is unmuted

    public static void Begin()
    {
        if (!OperatingSystem.IsWindows() || _mutedId != null) return;
        try
        {
            using var devices = new MMDeviceEnumerator();
            using var device = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            if (device.AudioEndpointVolume.Mute) return;
            // The marker goes first: if it can't be written, the sound is left alone.
            File.WriteAllText(Marker, device.ID);
            device.AudioEndpointVolume.Mute = true;
            _mutedId = device.ID;
        }
        catch (Exception e) { Log.Info("Не удалось приглушить звук: " + e.Message); }
    }

    public static void End()
    {
        if (!OperatingSystem.IsWindows() || _mutedId == null) return;
        Unmute(_mutedId);
        _mutedId = null;
    }

    public static void RecoverAfterCrash()
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(Marker)) return;
        Log.Info("Прошлый запуск оставил звук выключенным — включаю");
        try { Unmute(File.ReadAllText(Marker).Trim()); }
        catch (Exception e) { Log.Info("Метка приглушения не читается: " + e.Message); }
    }

    private static void Unmute(string id)
    {
        try
        {
            using var devices = new MMDeviceEnumerator();
            using var device = devices.GetDevice(id);
            device.AudioEndpointVolume.Mute = false;
        }
        catch (Exception e) { Log.Info("Не удалось вернуть звук: " + e.Message); }
        try { File.Delete(Marker); } catch { }
    }
}
