/*
 * Holds the cel contents copied from several layers, keyed by layer id, and raises Changed
 * whenever the whole set is replaced.
 */
using PSet.Core.Commands;

namespace PSet.App.Services;

/// <summary>複数レイヤー分のセル内容を一度にためておく。</summary>
public sealed class CelClipboard
{
    public IReadOnlyList<Entry> Entries { get; private set; } = Array.Empty<Entry>();

    public bool HasContent => Entries.Count > 0;

    public void Set(IReadOnlyList<Entry> entries)
    {
        // Keeps the caller's list as given; it is not merged with what was held before.
        Entries = entries;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // 指定レイヤーの内容が含まれているか。
    public bool ContainsLayer(Guid layerId)
    {
        // Linear scan; returns true on the first entry whose layer id matches.
        foreach (Entry entry in Entries)
        {
            if (entry.LayerId == layerId)
            {
                return true;
            }
        }

        return false;
    }

    public event EventHandler? Changed;

    public sealed record Entry(Guid LayerId, CelSnapshot Content);
}
