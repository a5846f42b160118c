/*
 * Tone presets, each a list of frequency and duration pairs, are looked up by id and played on a
 * background task through kernel32 Beep. Each note is clamped before it plays, and a 25 ms gap
 * follows it. If a Beep fails, a two-tone fallback is tried, and if that fails as well, user32
 * MessageBeep is called. Every exception is swallowed inside the task, so callers never see a
 * failure.
 */
namespace CalendarWidget;

using System.Runtime.InteropServices;

/// <summary>Тоновые preset-звуки через kernel32 Beep (с запасным MessageBeep).</summary>
public sealed class SoundPreset
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Pairs are (frequency in Hz, duration in ms), played in list order.
    /// </summary>
    public List<(int freqHz, int durMs)> Notes { get; set; } = new();

    /// <summary>
    /// Built once and shared by every call; ids p01 to p20 are unique, so the lookup finds at most
    /// one match.
    /// </summary>
    public static IReadOnlyList<SoundPreset> All { get; } = new List<SoundPreset>
    {
        new() { Id = "p01", Name = "Тон 01", Notes = new() { (900, 180), (1100, 180) } },
        new() { Id = "p02", Name = "Тон 02", Notes = new() { (700, 220), (900, 220) } },
        new() { Id = "p03", Name = "Тон 03", Notes = new() { (650, 260) } },
        new() { Id = "p04", Name = "Тон 04", Notes = new() { (1000, 170), (1200, 170), (1000, 170) } },
        new() { Id = "p05", Name = "Тон 05", Notes = new() { (520, 230), (760, 230) } },
        new() { Id = "p06", Name = "Тон 06", Notes = new() { (1200, 140), (1000, 140), (820, 180) } },
        new() { Id = "p07", Name = "Тон 07", Notes = new() { (600, 180), (760, 180), (930, 180) } },
        new() { Id = "p08", Name = "Тон 08", Notes = new() { (1050, 170), (780, 220) } },
        new() { Id = "p09", Name = "Тон 09", Notes = new() { (760, 160), (760, 160), (1050, 210) } },
        new() { Id = "p10", Name = "Тон 10", Notes = new() { (480, 300) } },
        new() { Id = "p11", Name = "Тон 11", Notes = new() { (1300, 130), (1120, 130), (940, 130), (760, 180) } },
        new() { Id = "p12", Name = "Тон 12", Notes = new() { (640, 170), (820, 170), (1020, 220) } },
        new() { Id = "p13", Name = "Тон 13", Notes = new() { (560, 180), (560, 180), (820, 240) } },
        new() { Id = "p14", Name = "Тон 14", Notes = new() { (840, 150), (1020, 150), (1220, 180) } },
        new() { Id = "p15", Name = "Тон 15", Notes = new() { (420, 220), (560, 220), (720, 220) } },
        new() { Id = "p16", Name = "Тон 16", Notes = new() { (1480, 120), (1260, 120), (980, 150), (740, 180) } },
        new() { Id = "p17", Name = "Тон 17", Notes = new() { (720, 170), (920, 170), (720, 210) } },
        new() { Id = "p18", Name = "Тон 18", Notes = new() { (500, 220), (980, 180) } },
        new() { Id = "p19", Name = "Тон 19", Notes = new() { (1050, 140), (1050, 140), (1050, 140), (760, 220) } },
        new() { Id = "p20", Name = "Тон 20", Notes = new() { (600, 170), (780, 170), (980, 170), (1220, 190) } },
    };
}

public static class SoundService
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool Beep(int dwFreq, int dwDuration);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool MessageBeep(uint uType);

    /// <summary>
    /// Returns at once without awaiting the task, so two quick calls can sound at the same time. A
    /// null, blank or unknown id plays nothing.
    /// </summary>
    public static void PlayPresetAsync(string presetId)
    {
        if (string.IsNullOrWhiteSpace(presetId))
            return;
        // The comparison ignores case, so "P03" finds p03.
        var p = SoundPreset.All.FirstOrDefault(x => string.Equals(x.Id, presetId, StringComparison.OrdinalIgnoreCase));
        if (p is null)
            return;

        _ = Task.Run(() =>
        {
            try
            {
                foreach (var (f,d) in p.Notes)
                {
                    var freq = Math.Clamp(f, 37, 32767);  // диапазон Console.Beep
                    // For example, (900, 50) would play at 900 Hz for 90 ms. Every shown preset
                    // already lies inside both ranges.
                    var dur = Math.Clamp(d, 90, 600);
                    // After a failed note the fallback plays once and the remaining notes are
                    // skipped.
                    if (!Beep(freq, dur))
                    {
                        TryFallbackBeep();
                        break;
                    }
                    // The gap lets repeated equal notes, such as the two 760 Hz tones of p09, be
                    // heard separately.
                    Thread.Sleep(25);
                }
            }
            catch
            {
                // На новых Windows / в упакованных сборках Beep может выбросить исключение;
                // не роняем таймер предупреждений.
                TryFallbackBeep();
            }
        });
    }

    /// <summary>
    /// Runs on the player task, so its sleep blocks only that thread.
    /// </summary>
    private static void TryFallbackBeep()
    {
        try
        {
            // A Beep that returns false has failed as surely as one that throws, so both reach
            // MessageBeep.
            if (!Beep(1000, 180))
                throw new System.ComponentModel.Win32Exception();
            Thread.Sleep(40);
            if (!Beep(1200, 180))
                throw new System.ComponentModel.Win32Exception();
        }
        catch
        {
            try
            {
                // 0xFFFFFFFF requests the simple default beep rather than a system sound.
                _ = MessageBeep(0xFFFFFFFF);
            }
            catch
            {
                /* тишина */
            }
        }
    }
}
