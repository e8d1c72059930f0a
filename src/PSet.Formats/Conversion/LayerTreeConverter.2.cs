/*
 * Converts a layer tree between domain nodes (dot layers, reference layers and folders) and DTOs,
 * in both directions. On save, ToDto walks siblings in order and recurses into folders. Each dot
 * cel that is not all 255 goes to the layer binary list, under a path built from a shared running
 * dot-layer index and the frame number. Each reference image goes to the reference binary list,
 * numbered by that list's count, and the DTOs hold only these paths. On load, PopulateChildren
 * rebuilds nodes by DTO type and fetches binaries by path through the supplied loader.
 * Out-of-range frames and missing reference images become warning strings, while missing or
 * wrong-sized cel data and bad ids throw ProjectDataCorruptedException.
 */
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Formats.Dto;
namespace PSet.Formats.Conversion;
/// <summary>
/// DOC-03 3.4 / 6.1.1 のレイヤーツリー DTO とドメイン `LayerNode` の相互変換。
/// ドット絵セル・下絵画像の生バイナリは `layers/` と `references/` 配下のエントリとして収集する。
/// </summary>
public static class LayerTreeConverter
{
    // --------------------------------------------------------------
    // Model -> DTO
    // --------------------------------------------------------------

    /// <summary>
    /// 兄弟列 children を順に DTO にする。ドットレイヤーの連番は、ツリーを上から順に
    /// 子フォルダへ降りながら走査した順に 0 から採番する。
    /// </summary>
    public static List<LayerNodeDto> ToDto(
        IEnumerable<LayerNode> children,
        List<BinaryEntry> layerBinaries,
        List<BinaryEntry> referenceBinaries,
        IImageEncoder imageEncoder)
    {
        // ドットレイヤーの連番カウンタ。再帰呼び出しの間で ref で共有する。
        int nextDotLayerIndex = 0;
        // The counter starts at 0 on every call, so each save numbers its dot layers from 0. The
        // two binary lists belong to the caller and are only appended to.
        return ToDtoCore(children, layerBinaries, referenceBinaries, imageEncoder, ref nextDotLayerIndex);
    }

    /// <summary>
    /// <see cref="ToDto(IEnumerable{LayerNode}, List{BinaryEntry}, List{BinaryEntry}, IImageEncoder)"/> の
    /// 本体。ドットレイヤーは <paramref name="nextDotLayerIndex"/> の値で採番し、その変数を +1 する。
    /// 同じ変数を再帰に渡すことで、走査順と一致する連番が得られる。
    /// </summary>
    private static List<LayerNodeDto> ToDtoCore(
        IEnumerable<LayerNode> children,
        List<BinaryEntry> layerBinaries,
        List<BinaryEntry> referenceBinaries,
        IImageEncoder imageEncoder,
        ref int nextDotLayerIndex)
    {
        var result = new List<LayerNodeDto>();
        foreach (var node in children)
        {
            // Each node is fully converted, including any folder subtree, before the next sibling,
            // so numbering follows depth-first order. For example, siblings [A dot, F folder{B
            // dot}, C dot] get A=0, B=1, C=2.
            result.Add(NodeToDto(node, layerBinaries, referenceBinaries, imageEncoder, ref nextDotLayerIndex));
        }
        return result;
    }

    /// <summary>DTO 列を変換して <paramref name="parent"/> の子に順に追加する。</summary>
    public static void PopulateChildren(
        LayerFolder parent,
        IReadOnlyList<LayerNodeDto> dtos,
        int canvasWidth,
        int canvasHeight,
        int frameCount,
        Func<string, byte[]?> loadBinary,
        IImageDecoder imageDecoder,
        List<string> warnings)
    {
        foreach (var dto in dtos)
        {
            // Each DTO is converted recursively, since folders re-enter this method, and is
            // appended after any children parent already has. An exception from one child stops
            // the remaining siblings, leaving parent partly filled.
            parent.Children.Add(DtoToNode(dto, canvasWidth, canvasHeight, frameCount, loadBinary, imageDecoder, warnings));
        }
    }

    private static LayerNodeDto NodeToDto(
        LayerNode node,
        List<BinaryEntry> layerBinaries,
        List<BinaryEntry> referenceBinaries,
        IImageEncoder imageEncoder,
        ref int nextDotLayerIndex)
    {
        // Any node type other than these three throws NotSupportedException, which ends the whole
        // conversion.
        return node switch
        {
            DotLayer dot => DotLayerToDto(dot, layerBinaries, ref nextDotLayerIndex),
            ReferenceLayer reference => ReferenceLayerToDto(reference, referenceBinaries, imageEncoder),
            LayerFolder folder => FolderToDto(folder, layerBinaries, referenceBinaries, imageEncoder, ref nextDotLayerIndex),
            _ => throw new NotSupportedException($"Unknown layer node type: {node.GetType()}."),
        };
    }

    private static void CopyCommonToDto(LayerNode node, LayerNodeDto dto)
    {
        // Id is written as Guid text, which CopyCommonFromDto parses back through ParseGuid on
        // load.
        dto.Id = node.Id.ToString();
        dto.Name = node.Name;
        dto.Visible = node.IsVisible;
        dto.Locked = node.IsLocked;
        dto.Opacity = node.Opacity;
    }

    private static DotLayerDto DotLayerToDto(
        DotLayer layer,
        List<BinaryEntry> layerBinaries,
        ref int nextDotLayerIndex)
    {
        var dto = new DotLayerDto
        {
            Clipped = layer.IsClipped,
            ClipTransparent = layer.IsClipTransparent,
        };
        CopyCommonToDto(layer, dto);
        WriteFrameStates(layer, dto);

        // 走査順に採番し、変数を +1 する。
        int index = nextDotLayerIndex++;

        // A single slot that TryGet fills by ref for each frame listed in FrameIndices; default!
        // only gives the ref argument a starting value.
        PixelBuffer cels = default!;
        // Frames are written in ascending order whatever order FrameIndices yields, which keeps
        // the cel order in the file stable.
        foreach (int frame in layer.Cels.FrameIndices.OrderBy(i => i))
        {
            layer.Cels.TryGet(frame, ref cels);
            string? dataPath = null;
            if (!IsAllUnset(cels.Data))
            {
                // For example, dot layer index 2, frame 5 with any byte other than 255 becomes
                // layers/2_5.bin.
                dataPath = $"layers/{index}_{frame}.bin";
                layerBinaries.Add(new BinaryEntry(dataPath, cels.Data));
            }
            // 全ピクセルが未設定値（255）のセルは "data" を持たないセルとして出力する（DOC-03 3.8）。
            // 読み込み側は data を持たないセルを全面未設定セルとして解釈する。
            dto.Cels.Add(new CelDto { Frame = frame, Data = dataPath });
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

        byte[] bytes;
        string extension;
        // When the layer still has its original file bytes they are stored unchanged, with an
        // extension taken from the source name. Otherwise the BGRA pixels are re-encoded as PNG.
        if (layer.Source.OriginalBytes is { } original)
        {
            bytes = original;
            extension = ResolveReferenceExtension(layer.SourceName);
        }
        else
        {
            using var ms = new MemoryStream();
            imageEncoder.EncodePng(ms, layer.Source.Bgra, layer.Source.Width, layer.Source.Height);
            bytes = ms.ToArray();
            extension = "png";
        }

        // Paths are numbered by how many reference entries the list already holds. With a fresh
        // list the first reference becomes references/0.png and a second JPEG one
        // references/1.jpg.
        string referencePath = $"references/{referenceBinaries.Count}.{extension}";
        referenceBinaries.Add(new BinaryEntry(referencePath, bytes));

        // Pixel size is stored as well so that a load can build a blank placeholder of the right
        // size when the image file is missing.
        dto.Source = new ReferenceSourceDto
        {
            Path = referencePath,
            OriginalName = layer.SourceName,
            PixelWidth = layer.Source.Width,
            PixelHeight = layer.Source.Height,
        };
        dto.Transform = new TransformDto
        {
            OffsetX = layer.Transform.OffsetX,
            OffsetY = layer.Transform.OffsetY,
            ScaleX = layer.Transform.ScaleX,
            ScaleY = layer.Transform.ScaleY,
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
        // Children share the same counter, so dot layers inside the folder take consecutive
        // indices before any later sibling of the folder.
        dto.Children = ToDtoCore(
            folder.Children, layerBinaries, referenceBinaries, imageEncoder, ref nextDotLayerIndex);
        return dto;
    }

    // frameStates.disabled は自ノードで無効化されたフレームの一覧（DOC-03 3.5）。
    // 無効化されたフレームが無ければ出力しない。

    private static void WriteFrameStates(LayerNode node, LayerNodeDto dto)
    {
        // The DTO gets its own list built from DisabledFrames rather than the node's collection.
        var disabled = new List<int>(node.DisabledFrames);
        if (disabled.Count == 0)
        {
            return;
        }
        dto.FrameStates = new FrameStatesDto { Disabled = disabled };
    }

    // --------------------------------------------------------------
    // DTO -> Model
    // --------------------------------------------------------------

    private static LayerNode DtoToNode(
        LayerNodeDto dto,
        int canvasWidth,
        int canvasHeight,
        int frameCount,
        Func<string, byte[]?> loadBinary,
        IImageDecoder imageDecoder,
        List<string> warnings)
    {
        // The type-specific builder runs first; CopyCommonFromDto then sets id, name, visibility,
        // lock and opacity, overriding anything the builder or constructor set.
        LayerNode node = dto switch
        {
            DotLayerDto d => DtoToDotLayer(d, canvasWidth, canvasHeight, frameCount, loadBinary, warnings),
            ReferenceLayerDto r => DtoToReferenceLayer(r, loadBinary, imageDecoder, warnings),
            LayerFolderDto f => DtoToFolder(f, canvasWidth, canvasHeight, frameCount, loadBinary, imageDecoder, warnings),
            _ => throw new NotSupportedException($"Unknown layer DTO type: {dto.GetType()}."),
        };
        CopyCommonFromDto(dto, node);
        return node;
    }

    private static void CopyCommonFromDto(LayerNodeDto dto, LayerNode node)
    {
        // A malformed id throws only after the node and its whole subtree have been built.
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
        List<string> warnings)
    {
        // The layer is created at canvas size with 255, the same value IsAllUnset treats as unset.
        // Frames with no cel, or with a cel that has no data, are left in that state.
        var layer = new DotLayer(canvasWidth, canvasHeight, 255)
        {
            IsClipped = dto.Clipped,
            IsClipTransparent = dto.ClipTransparent,
        };

        foreach (var cel in dto.Cels)
        {
            // Valid frames are 0 to frameCount-1. For example, frame 8 with frameCount 8 is
            // skipped with a warning.
            if (cel.Frame < 0 || cel.Frame >= frameCount)
            {
                warnings.Add($"レイヤー '{dto.Name}' のセル（frame={cel.Frame}）が frameCount（{frameCount}）の範囲外のため無視しました（DOC-03 3.8）。");
                continue;
            }
            if (cel.Data is null)
            {
                // data 省略 = 全ピクセル未設定値のセル（DOC-03 3.8）。
                continue;
            }
            // A cel that names a binary the loader cannot supply is a hard error, unlike a missing
            // reference image, which only adds a warning.
            var data = loadBinary(cel.Data)
                ?? throw new ProjectDataCorruptedException($"'{cel.Data}' was not found (DOC-03 3.9).");
            // Cels hold one byte per pixel, so a 32x24 canvas needs exactly 768 bytes.
            int expected = canvasWidth * canvasHeight;
            if (data.Length != expected)
            {
                throw new ProjectDataCorruptedException(
                    $"Pixel data length mismatch for '{cel.Data}': expected {expected}, got {data.Length} (DOC-03 3.9).");
            }
            // GetOrCreate returns the frame's buffer, and the whole loaded array is copied into it
            // in place.
            var buffer = layer.Cels.GetOrCreate(cel.Frame);
            Array.Copy(data, buffer.Data, data.Length);
        }

        // Frame states are applied after the cels and use the same range check against frameCount.
        ApplyFrameStates(dto, layer, frameCount, warnings);
        return layer;
    }

    private static ReferenceLayer DtoToReferenceLayer(
        ReferenceLayerDto dto,
        Func<string, byte[]?> loadBinary,
        IImageDecoder imageDecoder,
        List<string> warnings)
    {
        // A null result does not fail the load. It sets IsSourceMissing and leads to a transparent
        // placeholder image.
        var bytes = loadBinary(dto.Source.Path);
        bool missing = bytes is null;
        DecodedImage decoded;
        if (bytes is not null)
        {
            using var ms = new MemoryStream(bytes);
            var d = imageDecoder.Decode(ms);
            // The loaded bytes are kept as OriginalBytes, so a later save writes them unchanged
            // instead of re-encoding.
            decoded = new DecodedImage
            {
                Bgra = d.Bgra,
                Width = d.Width,
                Height = d.Height,
                OriginalBytes = bytes,
            };
        }
        else
        {
            // Stored sizes below 1 are clamped to 1. A 0x0 record yields a 1x1 image of 4 zero
            // bytes, and a 100x50 record yields 20000 zero bytes.
            int w = Math.Max(1, dto.Source.PixelWidth);
            int h = Math.Max(1, dto.Source.PixelHeight);
            decoded = new DecodedImage
            {
                Bgra = new byte[w * h * 4], // 完全透明
                Width = w,
                Height = h,
            };
            warnings.Add($"下絵レイヤー '{dto.Name}' の画像データ '{dto.Source.Path}' が見つからないため、画像欠損として読み込みました（DOC-03 3.9）。");
        }

        // Transform values are copied field by field into a new Transform2D.
        var layer = new ReferenceLayer
        {
            Source = decoded,
            SourceName = dto.Source.OriginalName,
            IsSourceMissing = missing,
            Transform = new PSet.Core.Geometry.Transform2D
            {
                OffsetX = dto.Transform.OffsetX,
                OffsetY = dto.Transform.OffsetY,
                ScaleX = dto.Transform.ScaleX,
                ScaleY = dto.Transform.ScaleY,
            },
        };
        return layer;
    }

    private static LayerFolder DtoToFolder(
        LayerFolderDto dto,
        int canvasWidth,
        int canvasHeight,
        int frameCount,
        Func<string, byte[]?> loadBinary,
        IImageDecoder imageDecoder,
        List<string> warnings)
    {
        var folder = new LayerFolder();
        // Children are built before the folder's own frame states are applied; its common fields
        // are set afterwards by DtoToNode.
        PopulateChildren(folder, dto.Children, canvasWidth, canvasHeight, frameCount, loadBinary, imageDecoder, warnings);
        ApplyFrameStates(dto, folder, frameCount, warnings);
        return folder;
    }

    /// <summary>
    /// 無効化されたフレームの一覧（disabled リスト）に従い、該当フレームを非適用にする（DOC-03 3.5）。
    /// 範囲外のフレームは警告を残して無視する。
    /// </summary>
    private static void ApplyFrameStates(
        LayerNodeDto dto,
        LayerNode node,
        int frameCount,
        List<string> warnings)
    {
        var states = dto.FrameStates;
        // A null FrameStates leaves every frame as the new node started. Only listed frames are
        // changed.
        if (states is null)
        {
            return;
        }

        foreach (var disabled in states.Disabled)
        {
            if (disabled < 0 || disabled >= frameCount)
            {
                warnings.Add($"レイヤー '{dto.Name}' の frameStates.disabled（frame={disabled}）が frameCount（{frameCount}）の範囲外のため無視しました（DOC-03 3.9）。");
                continue;
            }
            // Marks the frame as not applied; a frame listed twice is just set twice.
            node.SetAppliedAt(disabled, false);
        }
    }

    // --------------------------------------------------------------
    // Helpers
    // --------------------------------------------------------------

    private static Guid ParseGuid(string value, string what)
    {
        // Null, or text that Guid.TryParse rejects, becomes a ProjectDataCorruptedException naming
        // the field.
        if (!Guid.TryParse(value, out var result))
        {
            throw new ProjectDataCorruptedException($"Invalid GUID for {what}: '{value}'.");
        }
        return result;
    }

    private static string ResolveReferenceExtension(string sourceName)
    {
        // Only png, jpg, jpeg and bmp are kept, compared in lower case. "Scan.JPG" gives "jpg",
        // while "sketch.gif" or a name with no extension gives "png".
        var extension = Path.GetExtension(sourceName).TrimStart('.').ToLowerInvariant();
        return extension is "png" or "jpg" or "jpeg" or "bmp" ? extension : "png";
    }

    private static bool IsAllUnset(ReadOnlySpan<byte> data)
    {
        // An empty span also returns true, so a cel with no bytes would be written without data.
        foreach (var value in data)
        {
            if (value != 255)
            {
                return false;
            }
        }
        return true;
    }
}
