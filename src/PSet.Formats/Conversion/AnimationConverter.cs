/*
 * Copies the animation settings between AnimationInfo and its DTO: frame rate, loop flag, each
 * frame's optional duration and the playback tracks. Loading rebuilds the frame list in place with
 * frameCount frames and reports a frames list of another length as a warning.
 */
using PSet.Core.Model;
using PSet.Formats.Dto;

namespace PSet.Formats.Conversion;

/// <summary>アニメーション情報（<see cref="AnimationInfo"/>）のDTO変換（DOC-03 3.2）。</summary>
public static class AnimationConverter
{
    public static AnimationInfoDto ToDto(AnimationInfo animation)
    {
        var frames = new List<AnimationFrameDto>(animation.Frames.Count);
        foreach (AnimationFrame frame in animation.Frames)
        {
            frames.Add(new AnimationFrameDto { DurationMs = frame.DurationMs });
        }
        var tracks = new List<AnimationTrackDto>(animation.Tracks.Count);
        foreach (AnimationTrack track in animation.Tracks)
        {
            tracks.Add(new AnimationTrackDto
            {
                Id = track.Id.ToString(),
                Name = track.Name,
                Frames = new List<int>(track.FrameSequence),
                Fps = track.Fps,
                Loop = track.Loop
            });
        }
        return new AnimationInfoDto
        {
            FrameCount = animation.FrameCount,
            Fps = animation.Fps,
            Loop = animation.Loop,
            Frames = frames,
            Tracks = tracks
        };
    }

    /// <summary>
    /// DTOの値を <paramref name="target"/> へ書き込む。フレーム一覧は frameCount 件で作り直す。
    /// The caller checks frameCount first. An Fps or duration out of range throws
    /// ArgumentOutOfRangeException from the model setters.
    /// </summary>
    public static void ApplyTo(AnimationInfo target, AnimationInfoDto dto, List<string> warnings)
    {
        target.Fps = dto.Fps;
        target.Loop = dto.Loop;

        if (dto.Frames is not null && dto.Frames.Count != dto.FrameCount)
        {
            warnings.Add(
                $"animation.frames の件数（{dto.Frames.Count}）が frameCount（{dto.FrameCount}）と一致しないため、"
                + "不足分は表示時間を指定なしとし超過分は捨てました（DOC-03 3.8）。");
        }
        target.Frames.Clear();
        for (int i = 0; i < dto.FrameCount; i++)
        {
            int? durationMs = dto.Frames is not null && i < dto.Frames.Count ? dto.Frames[i].DurationMs : null;
            target.Frames.Add(new AnimationFrame { DurationMs = durationMs });
        }

        target.Tracks.Clear();
        if (dto.Tracks is null)
        {
            return;
        }
        foreach (AnimationTrackDto trackDto in dto.Tracks)
        {
            // A track id that is not a GUID gets a new one.
            var track = new AnimationTrack
            {
                Id = Guid.TryParse(trackDto.Id, out Guid id) ? id : Guid.NewGuid(),
                Name = trackDto.Name,
                Fps = trackDto.Fps,
                Loop = trackDto.Loop
            };
            foreach (int frame in trackDto.Frames)
            {
                track.FrameSequence.Add(frame);
            }
            target.Tracks.Add(track);
        }
    }
}
