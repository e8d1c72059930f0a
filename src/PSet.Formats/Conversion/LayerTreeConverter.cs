/*
 * Converts a layer tree to DTOs plus separate binary entries, and back again. The save path walks
 * siblings in order, dispatches each node by type and recurses into folders. A by-ref counter
 * gives every dot layer a distinct index in depth-first order, and that index together with the
 * frame number names its pixel binaries. Reference images go to their own list. The load path
 * rebuilds nodes through a caller-supplied binary lookup; it throws ProjectDataCorruptedException
 * for missing or wrongly sized pixel data and bad ids, but drops out-of-range frames and work
 * values with a warning.
 */
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Services;
using PSet.Formats.Dto;

namespace PSet.Formats.Conversion;

/// <summary>レイヤーツリー（<see cref="LayerNode"/>）⇔ DTO の変換（DOC-03 3.4 / 3.5 / 3.6・3.8）。</summary>
public static class LayerTreeConverter
{
    /* ---------- Model → DTO ---------- */

    /// <summary>
    /// 兄弟ノードの列を DTO の列へ変換する（再帰）。ドットレイヤーのセルは
    /// <paramref name="layerBinaries"/>（<c>layers/</c> 配下のエントリ）のパスを参照し、各エントリへ
    /// ピクセルデータを追加する。参照レイヤーの画像は <paramref name="referenceBinaries"/>
    /// （<c>references/</c> 配下）へ。参照レイヤーの生書式画像（<see cref="DecodedImage.OriginalBytes"/>）は
    /// そのまま、確保していない（新規作成の）場合は <paramref name="imageEncoder"/> でエンコードした PNG を
    /// 保存する。
    /// </summary>
    public static List<LayerNodeDto> ToDto(
        IEnumerable<LayerNode> children,
        List<BinaryEntry> layerBinaries,
        List<BinaryEntry> referenceBinaries,
        IImageEncoder imageEncoder)
    {
        // Numbering restarts at 0 for each call and is shared by reference through all nested
        // folders. So a root dot layer, then a folder holding two dot layers, then another root
        // dot layer get indexes 0, 1, 2 and 3.
        int nextDotLayerIndex = 0;
        return ToDtoCore(children, layerBinaries, referenceBinaries, imageEncoder, ref nextDotLayerIndex);
    }

    private static List<LayerNodeDto> ToDtoCore(
        IEnumerable<LayerNode> children,
        List<BinaryEntry> layerBinaries,
        List<BinaryEntry> referenceBinaries,
        IImageEncoder imageEncoder,
        ref int nextDotLayerIndex)
    {
        var list = new List<LayerNodeDto>();
        foreach (LayerNode node in children)
        {
            // Output order follows the enumeration order of children, so sibling order survives
            // the round trip.
            list.Add(NodeToDto(node, layerBinaries, referenceBinaries, imageEncoder, ref nextDotLayerIndex));
        }
        return list;
    }

    /// <summary>
    /// Dispatches on the runtime type; a node of any other type throws NotSupportedException and
    /// aborts the save.
    /// </summary>
    private static LayerNodeDto NodeToDto(
        LayerNode node,
        List<BinaryEntry> layerBinaries,
        List<BinaryEntry> referenceBinaries,
        IImageEncoder imageEncoder,
        ref int nextDotLayerIndex) => node switch
    {
        DotLayer dot => DotLayerToDto(dot, layerBinaries, ref nextDotLayerIndex),
        ReferenceLayer reference => ReferenceLayerToDto(reference, referenceBinaries, imageEncoder),
        LayerFolder folder => FolderToDto(folder, layerBinaries, referenceBinaries, imageEncoder, ref nextDotLayerIndex),
        _ => throw new NotSupportedException($"Unknown layer node type: {node.GetType()}."),
    };

    private static void CopyCommonToDto(LayerNode node, LayerNodeDto dto)
    {
        // The Guid is written in its default ToString form, and ParseGuid reads it back on load.
        dto.Id = node.Id.ToString();
        dto.Name = node.Name;
        dto.Visible = node.IsVisible;
        dto.Locked = node.IsLocked;
        dto.Opacity = node.Opacity;
    }

    private static DotLayerDto DotLayerToDto(DotLayer layer, List<BinaryEntry> layerBinaries, ref int nextDotLayerIndex)
    {
        var dto = new DotLayerDto
        {
            Clipped = layer.IsClipped,
            ClipTransparent = layer.IsClipTransparent
        };
        CopyCommonToDto(layer, dto);
        // Frame states are written only when at least one frame is disabled.
        WriteFrameStates(layer, dto);

        // The index is taken before any cel is examined, so a dot layer with no cels, or only
        // empty ones, still uses up an index.
        int layerIndex = nextDotLayerIndex++;
        // Cels are written in ascending frame order, however the cel store enumerates them.
        foreach (int frame in layer.Cels.FrameIndices.OrderBy(i => i))
        {
            layer.Cels.TryGet(frame, out PixelBuffer buffer);
            string? dataPath = null;
            // A data plane in which every byte is 255 is not stored, and its cel gets a null Data
            // path. Otherwise, for layer index 2 and frame 5, the file is layers/2_5.bin.
            if (!IsAllUnset(buffer.Data))
            {
                dataPath = $"layers/{layerIndex}_{frame}.bin";
                layerBinaries.Add(new BinaryEntry(dataPath, buffer.Data));
            }

            string? workPath = null;
            // The work plane is stored as a second binary beside the data, for example
            // layers/2_5_work.bin, and only when the buffer reports it non-empty.
            if (!buffer.IsWorkEmpty())
            {
                workPath = $"layers/{layerIndex}_{frame}_work.bin";
                layerBinaries.Add(new BinaryEntry(workPath, buffer.Work!));
            }

            // A cel entry is recorded even when both paths are null; the loader skips such
            // entries, so no cell is created for that frame.
            dto.Cels.Add(new CelDto { Frame = frame, Data = dataPath, Work = workPath });
        }
        return dto;
    }

    private static ReferenceLayerDto ReferenceLayerToDto(
        ReferenceLayer layer,
        List<BinaryEntry> referenceBinaries,
        IImageEncoder imageEncoder)
    {
        var dto = new ReferenceLayerDto();
        CopyCommonToDto(layer, dto);

        byte[] imageBytes;
        string extension;
        // Bytes kept from loading are saved unchanged, so a re-save keeps the image's own
        // encoding.
        if (layer.Source.OriginalBytes != null)
        {
            // 読み込んだ元の書式のまま保存する（DOC-03 3.6）
            imageBytes = layer.Source.OriginalBytes;
            // The extension comes from the source name, not from the bytes, so a name with an
            // unrecognized extension stores the unchanged bytes under a .png path.
            extension = ResolveReferenceExtension(layer.SourceName);
        }
        else
        {
            // 元の書式のデータが無い場合は PNG へエンコードして保存する
            using var stream = new MemoryStream();
            // Encodes the in-memory BGRA pixels at the source's width and height.
            imageEncoder.EncodePng(stream, layer.Source.Bgra, layer.Source.Width, layer.Source.Height);
            imageBytes = stream.ToArray();
            extension = "png";
        }
        // Files are numbered by how many entries the list already holds, so successive references
        // become references/0.png, references/1.jpg and so on.
        string path = $"references/{referenceBinaries.Count}.{extension}";
        referenceBinaries.Add(new BinaryEntry(path, imageBytes));

        dto.Source = new ReferenceSourceDto
        {
            Path = path,
            OriginalName = layer.SourceName,
            PixelWidth = layer.Source.Width,
            PixelHeight = layer.Source.Height
        };
        // The transform's offsets and scales are copied unchanged.
        dto.Transform = new TransformDto
        {
            OffsetX = layer.Transform.OffsetX,
            OffsetY = layer.Transform.OffsetY,
            ScaleX = layer.Transform.ScaleX,
            ScaleY = layer.Transform.ScaleY
        };
        return dto;
    }

    private static LayerFolderDto FolderToDto(
        LayerFolder folder,
        List<BinaryEntry> layerBinaries,
        List<BinaryEntry> referenceBinaries,
        IImageEncoder imageEncoder,
        ref int nextDotLayerIndex)
    {
        var dto = new LayerFolderDto();
        CopyCommonToDto(folder, dto);
        WriteFrameStates(folder, dto);
        // The same counter is passed on, so dot layers inside the folder continue the numbering of
        // those before it.
        dto.Children = ToDtoCore(folder.Children, layerBinaries, referenceBinaries, imageEncoder, ref nextDotLayerIndex);
        return dto;
    }

    /// <summary>フレーム単位 OFF の成分を <see cref="LayerNodeDto.FrameStates"/> へ書く（DOC-03 3.5）。省略は「すべて適用」。</summary>
    private static void WriteFrameStates(LayerNode node, LayerNodeDto dto)
    {
        // The disabled frames are copied into a new list; when there are none, FrameStates is left
        // as it was on the new DTO.
        List<int> disabled = new(node.DisabledFrames);
        if (disabled.Count == 0)
        {
            return;
        }
        dto.FrameStates = new FrameStatesDto { Disabled = disabled };
    }

    /* ---------- DTO → Model ---------- */

    /// <summary>
    /// 兄弟ノードの DTO 列を読み込んで <paramref name="parent"/> の子へ追加する（再帰）。
    /// 枚数不一致（DOC-03 3.8）や旧値は <paramref name="warnings"/> に記録して補正して読み込む。
    /// </summary>
    public static void PopulateChildren(
        LayerFolder parent,
        IReadOnlyList<LayerNodeDto> dtos,
        int canvasWidth,
        int canvasHeight,
        int frameCount,
        Func<string, byte[]?> loadBinary,
        IImageDecoder imageDecoder,
        List<string> warnings,
        byte canvasDefaultIndex = 255)
    {
        // Children are appended after any the parent already holds, in DTO order.
        foreach (LayerNodeDto dto in dtos)
        {
            parent.Children.Add(DtoToNode(
                dto, canvasWidth, canvasHeight, frameCount, loadBinary, imageDecoder, warnings, canvasDefaultIndex));
        }
    }

    private static LayerNode DtoToNode(
        LayerNodeDto dto,
        int canvasWidth,
        int canvasHeight,
        int frameCount,
        Func<string, byte[]?> loadBinary,
        IImageDecoder imageDecoder,
        List<string> warnings,
        byte canvasDefaultIndex)
    {
        // The subtype is built first and shared properties are copied afterward, so a folder's
        // children are all loaded before the folder's own id is parsed.
        LayerNode node = dto switch
        {
            DotLayerDto dot => DtoToDotLayer(dot, canvasWidth, canvasHeight, frameCount, loadBinary,
                warnings, canvasDefaultIndex),
            ReferenceLayerDto reference => DtoToReferenceLayer(reference, loadBinary, imageDecoder, warnings),
            LayerFolderDto folder => DtoToFolder(folder, canvasWidth, canvasHeight, frameCount,
                loadBinary, imageDecoder, warnings, canvasDefaultIndex),
            _ => throw new NotSupportedException($"Unknown layer DTO type: {dto.GetType()}."),
        };
        CopyCommonFromDto(dto, node);
        return node;
    }

    private static void CopyCommonFromDto(LayerNodeDto dto, LayerNode node)
    {
        // An id that is not a valid GUID throws ProjectDataCorruptedException and stops the whole
        // load.
        node.Id = ParseGuid(dto.Id, "layer id");
        node.Name = dto.Name;
        node.IsVisible = dto.Visible;
        node.IsLocked = dto.Locked;
        node.Opacity = dto.Opacity;
    }

    private static DotLayer DtoToDotLayer(
        DotLayerDto dto,
        int canvasWidth,
        int canvasHeight,
        int frameCount,
        Func<string, byte[]?> loadBinary,
        List<string> warnings,
        byte canvasDefaultIndex)
    {
        var layer = new DotLayer(canvasWidth, canvasHeight, PixelBuffer.TransparentIndex)
        {
            IsClipped = dto.Clipped,
            IsClipTransparent = dto.ClipTransparent
        };

        // Each pixel takes one byte, so a 64×48 canvas expects 3072 bytes for each data or work
        // plane.
        int expectedLength = canvasWidth * canvasHeight;
        foreach (CelDto cel in dto.Cels)
        {
            // With frameCount 4, frames -1 and 4 are dropped here, while frames 0 to 3 are read.
            if (cel.Frame < 0 || cel.Frame >= frameCount)
            {
                // 枚数の不一致は読み込みを拒否せず、範囲外のセルを無視して補正ログへ残す（DOC-03 3.8）
                warnings.Add($"レイヤー '{dto.Name}' のセル（frame={cel.Frame}）が frameCount（{frameCount}）の範囲外のため無視しました（DOC-03 3.8）。");
                continue;
            }
            // Only cels naming at least one binary produce a cell; other frames keep no cell.
            if (cel.Data == null && cel.Work == null)
            {
                continue;
            }

            // 壊れたデータは読み込みを継続できないため拒否する（ProjectDataCorrupted）。値仕様の不整合は
            // 破棄して値省略と同等に扱い、警告して読み込む（DOC-03 3.9）。
            PixelBuffer? buffer = null;
            if (cel.Data != null)
            {
                // A path the lookup cannot resolve (a null result) is treated as corruption rather
                // than as an empty cel.
                byte[]? data = loadBinary(cel.Data)
                    ?? throw new ProjectDataCorruptedException($"'{cel.Data}' was not found (DOC-03 3.9).");
                if (data.Length != expectedLength)
                {
                    throw new ProjectDataCorruptedException(
                        $"Pixel data length mismatch for '{cel.Data}': expected {expectedLength}, " +
                        $"got {data.Length} (DOC-03 3.9).");
                }
                // The data is copied into the layer's own buffer for the frame rather than
                // adopted.
                buffer = layer.Cels.GetOrCreate(cel.Frame);
                Array.Copy(data, buffer.Data, data.Length);
            }

            if (cel.Work != null)
            {
                byte[]? rawWork = loadBinary(cel.Work)
                    ?? throw new ProjectDataCorruptedException($"'{cel.Work}' was not found (DOC-03 3.9).");
                if (rawWork.Length != expectedLength)
                {
                    throw new ProjectDataCorruptedException(
                        $"Work data length mismatch for '{cel.Work}': expected {expectedLength}, " +
                        $"got {rawWork.Length} (DOC-03 3.9).");
                }
                // ワーク色面だけのタイルでも本体値の作り直しへ渡すため、セルを確保して未使用初期値で埋める
                if (buffer == null)
                {
                    buffer = layer.Cels.GetOrCreate(cel.Frame);
                    Array.Fill(buffer.Data, canvasDefaultIndex);
                }
                // The work pass may rewrite both rawWork and the buffer's data plane before the work
                // plane is stored.
                ApplyWorkPlane(dto.Name, cel, rawWork, buffer, canvasDefaultIndex, warnings);
            }
        }

        // Frame states are applied after all cels are read.
        ApplyFrameStates(dto, layer, frameCount, warnings);
        return layer;
    }

    /// <summary>
    /// ワーク色面へ 33〜255 を含むタイルの読み込みの正規化を行う（DOC-03 3.9・DATA-FORMAT 3.4）。
    /// 33〜255 の値は破棄して未設定扱い（0）へ直し、超えた総数をまとめて警告する。有効ワーク（1〜32）を
    /// 持つ場合は、本体値が未使用初期値以外の場所だけを未使用初期値へ直す（超えたワークは本体値のみで扱う）。
    /// </summary>
    private static void ApplyWorkPlane(
        string layerName,
        CelDto cel,
        byte[] rawWork,
        PixelBuffer buffer,
        byte canvasDefaultIndex,
        List<string> warnings)
    {
        // outOfRangeWorkCount counts work bytes above 32, and resetDataCount counts valid work positions
        // whose data byte had to be reset.
        int outOfRangeWorkCount = 0;
        int resetDataCount = 0;
        bool anyValidWork = false;
        byte[] data = buffer.Data;
        // Worked example with canvasDefaultIndex 255: rawWork [0, 5, 40] and data [255, 7, 9]
        // become rawWork [0, 5, 0] and data [255, 255, 9]. That gives one value above 32, one
        // reset data byte, and valid work present.
        for (int i = 0; i < rawWork.Length; i++)
        {
            byte work = rawWork[i];
            if (work == 0)
            {
                continue;
            }
            // Values above 32 are cleared in place, so that position keeps its data byte and
            // relies on the data plane alone.
            if (work > WorkPalette.EntryCount)
            {
                rawWork[i] = 0;
                outOfRangeWorkCount++;
                continue;
            }
            anyValidWork = true;
            // Under a valid work value the data byte must equal canvasDefaultIndex; any other
            // value is overwritten.
            if (data[i] != canvasDefaultIndex)
            {
                data[i] = canvasDefaultIndex;
                resetDataCount++;
            }
        }
        // Each kind of correction yields at most one warning per cel, carrying its total.
        if (outOfRangeWorkCount > 0)
        {
            warnings.Add($"レイヤー '{layerName}' のセル（frame={cel.Frame}）のワーク色面に32を超える値が{outOfRangeWorkCount}ドットあったため、非ワークとして扱いました（DOC-03 3.9）。");
        }
        if (resetDataCount > 0)
        {
            warnings.Add($"レイヤー '{layerName}' のセル（frame={cel.Frame}）で、ワーク色のドット{resetDataCount}個の本体値が" +
                         $"canvasDefaultIndex（{canvasDefaultIndex}）でなかったため、本体値を未描画へ直しました（DOC-03 3.9）。");
        }
        // The work plane is allocated only when a value from 1 to 32 remains. A plane holding only
        // zeros and cleared values leaves the buffer without one.
        if (anyValidWork)
        {
            Array.Copy(rawWork, buffer.EnsureWork(), rawWork.Length);
        }
    }

    private static ReferenceLayer DtoToReferenceLayer(
        ReferenceLayerDto dto,
        Func<string, byte[]?> loadBinary,
        IImageDecoder imageDecoder,
        List<string> warnings)
    {
        // A null result from the lookup means the image is missing; that case is handled below
        // instead of throwing.
        byte[]? bytes = loadBinary(dto.Source.Path);
        DecodedImage image;
        bool missing = bytes == null;
        if (bytes != null)
        {
            using var stream = new MemoryStream(bytes);
            // Decoder exceptions are not caught here and propagate to the caller.
            DecodedImage decoded = imageDecoder.Decode(stream);
            // The file bytes are kept as OriginalBytes so that the next save writes them back
            // unchanged.
            image = new DecodedImage
            {
                Bgra = decoded.Bgra,
                Width = decoded.Width,
                Height = decoded.Height,
                OriginalBytes = bytes
            };
        }
        else
        {
            // 画像欠損でも読み込みを継続する（DOC-03 3.9）
            int width = Math.Max(1, dto.Source.PixelWidth);
            int height = Math.Max(1, dto.Source.PixelHeight);
            // Computed in long so the product cannot overflow int. For example, 50000×50000×4 =
            // 10,000,000,000 exceeds Array.MaxLength and is rejected.
            long byteCount = (long)width * height * 4;
            if (byteCount > Array.MaxLength)
            {
                throw new ProjectDataCorruptedException(
                    $"Reference image size {width}x{height} for '{dto.Source.Path}' is out of range (DOC-03 3.9).");
            }
            // The placeholder buffer is zero-filled, so every pixel has alpha 0.
            image = new DecodedImage { Bgra = new byte[byteCount], Width = width, Height = height };
            warnings.Add($"下絵レイヤー '{dto.Name}' の画像データ '{dto.Source.Path}' が見つからないため、画像欠損として読み込みました（DOC-03 3.9）。");
        }

        // IsSourceMissing is true exactly when the placeholder above was built.
        return new ReferenceLayer
        {
            Source = image,
            SourceName = dto.Source.OriginalName,
            IsSourceMissing = missing,
            Transform = new PSet.Core.Geometry.Transform2D
            {
                OffsetX = dto.Transform.OffsetX,
                OffsetY = dto.Transform.OffsetY,
                ScaleX = dto.Transform.ScaleX,
                ScaleY = dto.Transform.ScaleY
            }
        };
    }

    private static LayerFolder DtoToFolder(
        LayerFolderDto dto,
        int canvasWidth,
        int canvasHeight,
        int frameCount,
        Func<string, byte[]?> loadBinary,
        IImageDecoder imageDecoder,
        List<string> warnings,
        byte canvasDefaultIndex)
    {
        var folder = new LayerFolder();
        PopulateChildren(folder, dto.Children, canvasWidth, canvasHeight, frameCount, loadBinary,
            imageDecoder, warnings, canvasDefaultIndex);
        // Frame states are applied after the children are loaded.
        ApplyFrameStates(dto, folder, frameCount, warnings);
        return folder;
    }

    /// <summary>
    /// フレーム状態成分を読み込む（外部編集された場合に備える，DOC-03 3.9）。
    /// 範囲外のフレーム番号は破棄して警告する。
    /// </summary>
    private static void ApplyFrameStates(
        LayerNodeDto dto, LayerNode node, int frameCount, List<string> warnings)
    {
        FrameStatesDto? states = dto.FrameStates;
        // A DTO without FrameStates leaves every frame at the node's existing applied state.
        if (states == null)
        {
            return;
        }
        foreach (int frame in states.Disabled)
        {
            // Invalid frame numbers are skipped one by one, so valid entries in the same list are
            // still applied.
            if (frame < 0 || frame >= frameCount)
            {
                warnings.Add($"レイヤー '{dto.Name}' の frameStates.disabled（frame={frame}）が frameCount（{frameCount}）の範囲外のため無視しました（DOC-03 3.9）。");
                continue;
            }
            // A frame listed twice is simply marked off again.
            node.SetAppliedAt(frame, false);
        }
    }

    private static Guid ParseGuid(string value, string what)
    {
        // A failed parse throws ProjectDataCorruptedException naming what was being read.
        if (!Guid.TryParse(value, out Guid guid))
        {
            throw new ProjectDataCorruptedException($"Invalid GUID for {what}: '{value}'.");
        }
        return guid;
    }

    private static string ResolveReferenceExtension(string sourceName)
    {
        // For example, "Sketch.JPG" gives "jpg", while "scan.tiff" or a name with no extension
        // falls back to "png".
        string ext = Path.GetExtension(sourceName).TrimStart('.').ToLowerInvariant();
        return ext is "png" or "jpg" or "jpeg" or "bmp" ? ext : "png";
    }

    private static bool IsAllUnset(ReadOnlySpan<byte> data)
    {
        foreach (byte value in data)
        {
            // The unset value is fixed at 255 here, independent of the palette's
            // canvasDefaultIndex, and an empty span counts as all unset.
            if (value != PixelBuffer.TransparentIndex)
            {
                return false;
            }
        }
        return true;
    }
}
