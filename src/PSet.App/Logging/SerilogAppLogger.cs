/*
 * Adapts the core IAppLogger interface to the static Serilog Log, so messages go wherever
 * LoggingBootstrap configured output.
 */
using PSet.Core.Services;
using Serilog;
using System;

namespace PSet.App.Logging;

public sealed class SerilogAppLogger : IAppLogger
{
    public void Info(string message) => Log.Information(message);

    public void Warning(string message) => Log.Warning(message);

    public void Error(string message, Exception? exception = null)
    {
        // Passing the exception separately lets Serilog fill {Exception} in the output template.
        if (exception is not null)
            Log.Error(exception, message);
        else
            Log.Error(message);
    }
}
