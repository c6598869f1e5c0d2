/*
 * Builds the list of video encoders the app can offer, each with an availability flag and a detail
 * line for display. The MJPEG entry is always available, and the Media Foundation H.264 entry
 * depends only on the Windows version. The three NVENC entries depend on a GPU name read from
 * nvidia-smi and on a runtime probe. The probe service is called only when a name is found;
 * otherwise a failed result is built locally.
 */
using WelsaRix.Models;

namespace WelsaRix.Services;

public sealed class EncoderCapabilitiesService
{
    private readonly NvencRuntimeProbeService _nvencProbe = new();

    public IReadOnlyList<EncoderCapability> Detect()
    {
        var caps = new List<EncoderCapability>
        {
            new(VideoEncoderKind.BuiltInMjpeg, "Built-in MJPEG / AVI", true, true, "Internal encoder; no external runtime required."),
            new(VideoEncoderKind.MediaFoundationH264, "Windows Media Foundation H.264 / MP4", OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0), true, "Windows-native Media Foundation Sink Writer. Hardware transforms are requested when Windows has a compatible encoder MFT; otherwise Windows may use a software H.264 MFT.")
        };

        // A null name means nvidia-smi could not start, failed, timed out or printed no usable
        // line, so every GPU-dependent flag below stays false.
        var gpu = DetectNvidiaGpu();
        var isNvidia = gpu is not null;
        // The null-forgiving operator relies on isNvidia short-circuiting the name check when no
        // GPU was found.
        var looksB40OrNewer = isNvidia && LooksLikeAdaOrNewer(gpu!);
        var probe = isNvidia
            ? _nvencProbe.Probe()
            : new NvencRuntimeProbeResult(false, false, false, false, false, 0, "NVIDIA GPU not detected by nvidia-smi.");

        // With no GPU the prefix is empty, so the detail starts directly with the probe summary.
        var nvencDetail = (gpu is null ? "" : gpu + " • ") + probe.Summary + " V19 keeps direct D3D11/NV12 NVENC encode, indexes compressed access units, then remuxes them into MP4 with optional Media Foundation AAC. The original .h264 stream is preserved as a recovery artifact.";
        caps.Add(new EncoderCapability(VideoEncoderKind.NvidiaH264, "NVIDIA NVENC H.264 (direct • experimental MP4)", probe.DirectH264FoundationReady, true, nvencDetail));
        // HEVC needs both a detected GPU and an opened D3D11 session, while AV1 additionally needs
        // the name check to pass.
        caps.Add(new EncoderCapability(VideoEncoderKind.NvidiaHevc, "NVIDIA NVENC H.265 / HEVC (direct)", isNvidia && probe.D3D11SessionOpened, false, isNvidia ? (gpu + " • direct session preflight ready; HEVC encode path not wired yet.") : "NVIDIA GPU not detected by nvidia-smi."));
        caps.Add(new EncoderCapability(VideoEncoderKind.NvidiaAv1, "NVIDIA NVENC AV1 (direct)", looksB40OrNewer && probe.D3D11SessionOpened, false, looksB40OrNewer ? (gpu + " • direct session preflight ready; AV1 encode path not wired yet.") : "AV1 encode-capable NVIDIA GPU was not positively detected."));
        return caps;
    }

    private static string? DetectNvidiaGpu()
    {
        try
        {
            using var p = new System.Diagnostics.Process();
            p.StartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "nvidia-smi.exe",
                Arguments = "--query-gpu=name --format=csv,noheader",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            if (!p.Start()) return null;
            var outText = p.StandardOutput.ReadToEnd();
            // Output is read to its end before waiting. If the process then has not exited within
            // 1.5 seconds, it is killed, any kill failure is ignored, and no name is returned.
            if (!p.WaitForExit(1500)) { try { p.Kill(); } catch { } return null; }
            // Only the first non-empty line is used, so the first GPU listed decides. A
            // whitespace-only line trims to empty and yields null.
            return outText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() is { Length: > 0 } gpu ? gpu : null;
        }
        catch { return null; }
    }

    private static bool LooksLikeAdaOrNewer(string gpu)
    {
        // Upper-casing makes the substring matches case-insensitive, so a name containing "ada" in
        // any casing counts.
        var x = gpu.ToUpperInvariant();
        // Best-effort UI guidance only; the encoder path still depends on real runtime/driver support.
        return x.Contains("RTX 40") || x.Contains("RTX 50") || x.Contains("RTX 60") || x.Contains("ADA") || x.Contains("BLACKWELL");
    }
}
