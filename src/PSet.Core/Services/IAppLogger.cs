/*
 * Logging contract for Core and the app; the app adapts it to its logging library.
 */
namespace PSet.Core.Services;

/// <summary>Writes log messages at info, warning and error level.</summary>
public interface IAppLogger
{
    void Info(string message);

    void Warning(string message);

    void Error(string message, Exception? exception = null);
}
