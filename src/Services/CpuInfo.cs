/*
 * Reports the processor's name and thread count and derives how many parallel workers to use. The
 * name and the worker count are computed on first access and kept in nullable static fields
 * through ??=, while the thread count is read fresh on every access. Name detection queries a
 * different source per operating system and falls back to a generic label when nothing is found or
 * an exception occurs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace SoundFactory.Services;

public static class CpuInfo
{
    private static string? _processorName;
    private static int? _optimalParallelism;

    /// <summary>
    /// DetectProcessorName never returns null, so once a result is stored later reads skip the
    /// detection.
    /// </summary>
    public static string ProcessorName => _processorName ??= DetectProcessorName();
    public static int ThreadCount => Environment.ProcessorCount;

    public static int OptimalParallelism => _optimalParallelism ??= CalculateParallelism();

    public static void LogInfo()
    {
    }

    private static int CalculateParallelism()
    {
        int threads = Environment.ProcessorCount;
        // Reserves more threads on larger machines: 4 threads give 3, 8 give 6, 16 give 14, 32
        // give 28.
        int parallel = threads > 4 ? (threads > 16 ? threads - 4 : threads - 2) : threads - 1;
        // Floors at 2 so one- and two-thread machines still get two workers, and caps at 48, so 64
        // threads give 48 instead of 60.
        return Math.Clamp(parallel, 2, 48);
    }

    private static string DetectProcessorName()
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Reads the first processor's key; a missing key or value yields null and falls
                // through to the fallback.
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                var name = key?.GetValue("ProcessorNameString")?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(name)) return name;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                if (File.Exists("/proc/cpuinfo"))
                {
                    foreach (var line in File.ReadLines("/proc/cpuinfo"))
                    {
                        // Stops at the first "model name" line; a matching line without a colon is
                        // skipped and the scan continues.
                        if (line.StartsWith("model name", StringComparison.OrdinalIgnoreCase))
                        {
                            var idx = line.IndexOf(':');
                            // Returns the text after the first colon, trimmed.
                            if (idx >= 0) return line[(idx + 1)..].Trim();
                        }
                    }
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Runs sysctl with stdout redirected and reads it to the end.
                var psi = new ProcessStartInfo("sysctl", "-n machdep.cpu.brand_string")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi);
                var name = p?.StandardOutput.ReadToEnd().Trim();
                if (!string.IsNullOrEmpty(name)) return name;
            }
        }
        catch { /* best effort */ }

        // For example "Unknown (8 threads)" on an eight-thread machine, or on any platform other
        // than the three checked.
        return $"Unknown ({Environment.ProcessorCount} threads)";
    }
}
