using System;

namespace PSet.Core.Tools;

/// <summary>
/// 現在押されている修飾キーの状態。
/// ポインター入力に同梱させ、修飾キーが変わったときの再計算にも使う。
/// </summary>
[Flags]
public enum ToolModifiers
{
    /// <summary>
    /// These are bit flags, so combinations such as Shift|Ctrl are tested with HasFlag.
    /// </summary>
    None = 0,
    Shift = 1 << 0,
    Ctrl = 1 << 1,
    Alt = 1 << 2
}
