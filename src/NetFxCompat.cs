using System.Runtime.CompilerServices;

/// <summary>
/// The few newer .NET members that the program calls and net48 lacks (Polyfill gives the rest).
/// </summary>
internal static class NetFxCompat
{
    static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(Environment)
    {
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    extension(Array)
    {
        public static void Fill<T>(T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++) array[i] = value;
        }
    }

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    /// <summary>net48 has no placeholder: the text is kept and not shown.</summary>
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set { Placeholders.Remove(box); Placeholders.Add(box, value); }
        }
    }
}

internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
