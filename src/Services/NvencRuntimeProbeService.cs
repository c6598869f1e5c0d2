using System.Runtime.InteropServices;
using WelsaRix.Core;
using WelsaRix.Models;

namespace WelsaRix.Services;

/// <summary>
/// How far a trial NVENC H.264 session got, in the order the steps happen. CheckpointsReached
/// counts NvencNative's ten initialization checkpoints the trial reached, 0 when it never started.
/// </summary>
public sealed record NvencRuntimeProbeResult(
    bool D3D11DeviceCreated,
    bool NvencLibraryLoaded,
    bool ApiInstanceCreated,
    bool D3D11SessionOpened,
    bool DirectH264FoundationReady,
    int CheckpointsReached,
    string Summary);

/// <summary>
/// Only the driver can say whether direct D3D11 encode works, so the probe opens a real, small
/// H.264 session on its own hardware device and reports where it stopped instead of throwing.
/// </summary>
public sealed class NvencRuntimeProbeService
{
    /// <summary>
    /// NvencNative.Initialize's checkpoints in the order it sets them.
    /// </summary>
    private static readonly string[] Checkpoints =
    [
        "NVENC_LOAD_DLL", "NVENC_DLL_LOADED", "NVENC_CREATE_API_INSTANCE", "NVENC_API_INSTANCE_CREATED",
        "NVENC_OPEN_SESSION", "NVENC_SESSION_OPENED", "NVENC_INITIALIZE_ENCODER", "NVENC_ENCODER_INITIALIZED",
        "NVENC_BITSTREAM_BUFFERS_READY", "NVENC_READY_FOR_GPU_RESOURCE"
    ];

    public NvencRuntimeProbeResult Probe()
    {
        nint device = nint.Zero;
        nint context = nint.Zero;
        var nvenc = new NvencNative();
        Exception? failure = null;
        try
        {
            // Only the native device and context are needed; the WinRT wrapper goes at once.
            using (WindowsGraphicsCaptureInterop.CreateDirect3DDevice(out device, out context)) { }
            nvenc.Initialize(device, 256, 144, 30, 4, NvencPreset.P4, NvencRateControl.Vbr, NvencH264Profile.High,
                NvencUsageMode.LowLatency, 8, 23, 2, 2);
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        finally
        {
            try { nvenc.Dispose(); } catch { }
            if (context != nint.Zero) Marshal.Release(context);
            if (device != nint.Zero) Marshal.Release(device);
        }

        // Checkpoints set inside encoder initialization carry ":details" after the stage name.
        int reached = Array.IndexOf(Checkpoints, nvenc.LastCheckpoint.Split(':')[0]) + 1;
        string summary = failure is null
            ? $"NVENC probe passed: {nvenc.RuntimeSummary}."
            : device == nint.Zero
                ? $"NVENC probe stopped: no hardware D3D11 device ({Reason(failure)})."
                : $"NVENC probe stopped at {nvenc.LastCheckpoint} ({reached}/{Checkpoints.Length} checkpoints): {Reason(failure)}.";
        return new NvencRuntimeProbeResult(device != nint.Zero, reached >= 2, reached >= 4, reached >= 6, failure is null, reached, summary);
    }

    private static string Reason(Exception ex) => $"{ex.GetType().Name}: {ex.Message.TrimEnd('.')}";
}
