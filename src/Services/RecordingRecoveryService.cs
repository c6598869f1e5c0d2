using WelsaRix.Core;

namespace WelsaRix.Services;

/// <summary>
/// An interrupted recording: the .avi.partial file the built-in encoder leaves when it is not stopped cleanly.
/// </summary>
public sealed record RecoveryCandidate(string PartialFile, long Bytes);

public sealed record RecoveryResult(RecoveryCandidate Candidate, bool Success, int FrameCount, string Message);

/// <summary>
/// Finds interrupted recordings in the output folder and makes each a playable .avi in place, so a
/// crash loses at most the frame being written. A finished recording of the same name is never
/// overwritten: the partial file is then left as it is for the user to move.
/// </summary>
public sealed class RecordingRecoveryService
{
    private const string PartialSuffix = ".partial";

    public IReadOnlyList<RecoveryCandidate> Scan(string folder) =>
        string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)
            ? []
            : Directory.GetFiles(folder, "*.avi" + PartialSuffix).Select(f => new RecoveryCandidate(f, new FileInfo(f).Length)).ToList();

    public RecoveryResult Recover(RecoveryCandidate candidate)
    {
        var target = candidate.PartialFile.Substring(0, candidate.PartialFile.Length - PartialSuffix.Length);
        // Checked before Repair so that a refused file is not modified either.
        if (File.Exists(target))
            return new(candidate, false, 0, Path.GetFileName(target) + " already exists; the partial file was left as it is.");
        try
        {
            // Repair reads the file before it writes: a file that is no MJPEG AVI fails untouched.
            var frames = MjpegAviWriter.Repair(candidate.PartialFile);
            File.Move(candidate.PartialFile, target);
            return new(candidate, true, frames, $"Recovered {frames} frame(s) into {Path.GetFileName(target)}.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return new(candidate, false, 0, ex.Message);
        }
    }
}
