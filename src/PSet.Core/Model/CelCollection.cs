/*
 * Maps frame numbers to one layer's pixel buffers and creates a buffer only when a frame is first
 * written; a missing frame counts as blank. New buffers take the collection's current width,
 * height and fill value. The internal frame operations renumber keys so each cel follows its frame
 * when frames are inserted, removed or moved. LayerNode's methods of the same names apply the
 * identical renumbering to its disabled-frame set.
 */
namespace PSet.Core.Model;

/// <summary>
/// フレーム番号から <see cref="PixelBuffer"/> への写像。
/// 不在エントリは透明＋作業色0で表現する（DOC-02 11.3「セル不在の扱い」）。
/// キャンバスサイズは CelCollection 単位で一様。
/// </summary>
public sealed class CelCollection
{
    /// <summary>
    /// Index written into every dot of a newly created cel; 255 unless the caller passes another
    /// value.
    /// </summary>
    private readonly byte _fillValue;
    private readonly Dictionary<int, PixelBuffer> _cels = new();
    private int _width;
    private int _height;

    /// <summary>キャンバスサイズ（幅・高さ）を指定してセル集合を初期化する。</summary>
    /// <param name="width">キャンバス幅（ドット）。</param>
    /// <param name="height">キャンバス高さ（ドット）。</param>
    /// <param name="fillValue">新規セルを埋めるインデックス値。</param>
    public CelCollection(int width, int height, byte fillValue = PixelBuffer.TransparentIndex)
    {
        // Sizes are not checked here; a width or height below 1 throws only when GetOrCreate
        // builds the first buffer.
        _width = width;
        _height = height;
        _fillValue = fillValue;
    }

    /// <summary>キャンバス幅（ドット）を取得する。</summary>
    public int Width => _width;

    /// <summary>キャンバス高さ（ドット）を取得する。</summary>
    public int Height => _height;

    /// <summary>指定フレームのセルを取得する。</summary>
    /// <param name="frameIndex">フレーム番号。</param>
    /// <param name="buffer">見つかったセル。見つからない場合は null。</param>
    /// <returns>セルが存在する場合は <c>true</c>、不在の場合は <c>false</c>。</returns>
    public bool TryGet(int frameIndex, out PixelBuffer buffer)
    {
        // The null-forgiving out hides that buffer is null whenever this returns false.
        return _cels.TryGetValue(frameIndex, out buffer!);
    }

    /// <summary>指定フレームのセルを取得し、存在しなければ作成して登録する。</summary>
    /// <param name="frameIndex">フレーム番号。</param>
    /// <returns>既存または新規に作成したセル。</returns>
    public PixelBuffer GetOrCreate(int frameIndex)
    {
        // Allocation happens only here, so reading through TryGet never creates a cel.
        if (!_cels.TryGetValue(frameIndex, out var buffer))
        {
            buffer = new PixelBuffer(_width, _height, _fillValue);
            _cels[frameIndex] = buffer;
        }

        return buffer;
    }

    /// <summary>指定フレームのセルを削除する。</summary>
    public void Remove(int frameIndex)
    {
        _cels.Remove(frameIndex);
    }

    /// <summary>登録済みのフレーム番号を列挙する。</summary>
    public IEnumerable<int> FrameIndices => _cels.Keys;

    /// <summary>深いコピーを作成する。</summary>
    public CelCollection Clone()
    {
        // The copy shares no arrays: each cel is recreated and its bytes copied, and a work plane
        // is allocated only where the source had one, so absent planes stay absent.
        var copy = new CelCollection(_width, _height, _fillValue);
        foreach (var (index, buffer) in _cels)
        {
            var newBuffer = copy.GetOrCreate(index);
            Array.Copy(buffer.Data, newBuffer.Data, buffer.Data.Length);
            var work = buffer.Work;
            if (work != null)
            {
                Array.Copy(work, newBuffer.EnsureWork(), work.Length);
            }
        }

        return copy;
    }

    /// <summary>指定フレームのセル参照を直接差し替える。</summary>
    internal void Replace(int frameIndex, PixelBuffer buffer)
    {
        // Stores the given buffer as is, replacing any cel already at that frame; its size is not
        // compared with the collection's.
        _cels[frameIndex] = buffer;
    }

    /// <summary>キャンバスサイズを変更する。</summary>
    /// <param name="width">新しい幅（ドット）。</param>
    /// <param name="height">新しい高さ（ドット）。</param>
    internal void Resize(int width, int height)
    {
        // Only the size used for cels created later changes; existing buffers keep their own
        // dimensions.
        _width = width;
        _height = height;
    }

    /// <summary>指定位置にフレームを挿入し、それ以降のフレームを1つずつ後ろへ再配置する。</summary>
    internal void InsertFrame(int at)
    {
        // Every key at or after `at` shifts up by one, which leaves slot `at` empty for the new
        // frame.
        var toMove = new List<int>();
        foreach (var key in _cels.Keys)
        {
            if (key >= at)
            {
                toMove.Add(key);
            }
        }

        // Keys are moved in descending order, so key+1 is always already vacated. With keys 2 and
        // 3 and at=2, 3→4 runs first, then 2→3, and nothing is overwritten.
        toMove.Sort((a, b) => b.CompareTo(a));

        foreach (var key in toMove)
        {
            var buffer = _cels[key];
            _cels.Remove(key);
            _cels[key + 1] = buffer;
        }
    }

    /// <summary>フレームを削除し、以降のフレームを1つずつ前へ詰める。</summary>
    internal void RemoveFrame(int at)
    {
        // The deleted frame's cel is discarded first, so key `at` is free for the next frame to
        // shift into.
        _cels.Remove(at);

        var toMove = new List<int>();
        foreach (var key in _cels.Keys)
        {
            if (key > at)
            {
                toMove.Add(key);
            }
        }

        // Keys are moved in ascending order, so key-1 is vacated before it is written. With keys 4
        // and 5 and at=3, 4→3 runs, then 5→4.
        toMove.Sort();

        foreach (var key in toMove)
        {
            var buffer = _cels[key];
            _cels.Remove(key);
            _cels[key - 1] = buffer;
        }
    }

    /// <summary>フレーム並び替えに伴うセルの移動・再配置を行う。</summary>
    internal void MoveFrame(int from, int to)
    {
        if (from == to)
        {
            return;
        }

        // Take the moving cel out first so its slot can receive a neighbour during the shift.
        var existed = _cels.TryGetValue(from, out var moving);
        _cels.Remove(from);

        // Moving later shifts frames from+1 through to back by one. Example from=1, to=3: 2→1,
        // 3→2, then the old frame 1 lands at 3.
        if (from < to)
        {
            for (var i = from + 1; i <= to; i++)
            {
                if (_cels.TryGetValue(i, out var shifting))
                {
                    _cels.Remove(i);
                    _cels[i - 1] = shifting;
                }
            }
        }
        else
        {
            // Moving earlier walks downward from from-1 to `to`, shifting each frame forward; slot
            // i+1 has always just been emptied.
            for (var i = from - 1; i >= to; i--)
            {
                if (_cels.TryGetValue(i, out var shifting))
                {
                    _cels.Remove(i);
                    _cels[i + 1] = shifting;
                }
            }
        }

        // When the source frame had no cel, `to` stays empty after the shift, so a blank frame
        // stays blank.
        if (existed)
        {
            _cels[to] = moving!;
        }
    }

    /// <summary>別フレームのセルを複製する（複製: C = 常時コピー）。</summary>
    internal void CopyFrame(int from, int to)
    {
        // An absent source copies nothing, and any cel already at `to` is left as it was rather
        // than cleared.
        if (!TryGet(from, out var source))
        {
            return;
        }

        var target = GetOrCreate(to);
        // The target's work plane is overwritten only when the source has one; otherwise the
        // target keeps whatever work plane it already held.
        Array.Copy(source.Data, target.Data, source.Data.Length);
        var work = source.Work;
        if (work != null)
        {
            Array.Copy(work, target.EnsureWork(), work.Length);
        }
    }
}
