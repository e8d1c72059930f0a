/*
 * Sets up the static Serilog logger, which writes daily rolling files under the app's log folder,
 * and flushes it on exit. Initialize must run before any Log call for output to reach a file.
 */
using PSet.App.Bootstrap;
using Serilog;
using System;
using System.IO;

namespace PSet.App.Logging;

public static class LoggingBootstrap
{
    public static void Initialize()
    {
        Directory.CreateDirectory(AppDataPaths.Logs);

        // Serilog inserts the date between "pset-" and ".log". Each file stops growing at the size
        // cap, and only the 31 newest files are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(AppDataPaths.Logs, "pset-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1_073_741_824, // 1GiB
                retainedFileCountLimit: 31,
                outputTemplate:
                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }

    public static void Shutdown() => Log.CloseAndFlush();
}
