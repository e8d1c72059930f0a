/*
 * Only a message id crosses this boundary; callers pass no text.
 */
namespace PSet.Core.Services;

/// <summary>ツールからステータスバーへメッセージを出す口。</summary>
public interface IStatusReporter
{
    void ShowMessage(StatusMessageId id);
}
