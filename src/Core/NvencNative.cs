/*
 * Drives the NVIDIA hardware H.264 encoder through its native C API from managed code. Initialize
 * loads the driver library, fetches the function table, opens a session on a caller-supplied
 * Direct3D 11 device, configures it and creates a ring of output bitstream buffers. Each
 * EncodeNv12Texture or EncodeBgraTexture call registers the texture once, maps it, submits one
 * picture and returns the encoded packets now available; Flush sends end-of-stream and returns the
 * rest. Parameter blocks are raw zeroed unmanaged buffers filled at fixed byte offsets, and every
 * driver call goes through the table read by Fn. LastCheckpoint, LastFailureStage and
 * RuntimeSummary record progress and failures, and Dispose releases everything in reverse order of
 * creation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WelsaRix.Models;

namespace WelsaRix.Core;

/// <summary>
/// One instance owns one encoder session, its registered textures and its output buffer pool.
/// Initialize must succeed before any encode call, and after Dispose Initialize throws
/// ObjectDisposedException.
/// </summary>
internal sealed class NvencNative : IDisposable
{
    /// <summary>
    /// ApiMajor and ApiMinor form the minimum driver version checked in Initialize, here (12
    /// &lt;&lt; 4) | 0 = 192.
    /// </summary>
    private const uint ApiMajor = 12;
    private const uint ApiMinor = 0;
    /// <summary>
    /// ApiVersion goes into the low bits of every StructVersion and is written as the API version
    /// of each open-session block.
    /// </summary>
    private const uint ApiVersion = ApiMajor;
    /// <summary>
    /// Status codes returned by driver calls; the encode paths treat NvNeedMoreInput as deferred
    /// output rather than an error.
    /// </summary>
    private const int NvSuccess = 0;
    private const int NvNeedMoreInput = 17;
    private const int NvUnsupportedParam = 12;
    /// <summary>
    /// Zero selects DirectX both as the session device type and as the registered input resource
    /// type.
    /// </summary>
    private const int DeviceTypeDirectX = 0;
    private const int InputResourceTypeDirectX = 0;
    /// <summary>
    /// Buffer formats written when a texture is registered; the NV12 value also replaces a zero
    /// format reported by mapping.
    /// </summary>
    private const int BufferFormatArgb = 0x01000000;
    private const int BufferFormatNv12 = 0x00000001;
    private const int BufferUsageInputImage = 0;
    /// <summary>
    /// PicStructFrame marks each submitted picture as a whole frame; PicFlagEos is the only flag
    /// Flush sets.
    /// </summary>
    private const int PicStructFrame = 0x01;
    private const uint PicFlagEos = 0x08;
    /// <summary>
    /// Rate-control mode values written at offset 44 of the config; CBR is also used for any
    /// RateControl value other than VBR and CQP.
    /// </summary>
    private const int RcConstQp = 0;
    private const int RcVbr = 1;
    private const int RcCbr = 2;
    /// <summary>
    /// Size of the unmanaged buffer the driver fills with its function table.
    /// </summary>
    private const int FunctionListBytes = 4096;
    /// <summary>
    /// Every parameter block passed to the driver is allocated at this size and zeroed, so any
    /// field the code does not write reaches the driver as zero.
    /// </summary>
    private const int MaxDriverStructBytes = 8192;

    /// <summary>
    /// Codec GUID passed to the preset lookup and to session initialization.
    /// </summary>
    private static readonly Guid H264Guid = new("6BC82762-4E63-4CA4-AA85-1E50F321F6BF");
    /// <summary>
    /// Returned by ResolvePresetGuid for any preset value outside P1 to P7.
    /// </summary>
    private static readonly Guid DefaultPresetGuid = new("B2DFB705-4EBD-4C49-9B5F-24A777D3E587");
    // NVENC 12 Windows SDK preset GUIDs. P0 is not NV_ENC_PRESET_DEFAULT_GUID.
    private static readonly Guid PresetP1Guid = new("FC0A8D3E-45F8-4CF8-80C7-298871590EBF");
    private static readonly Guid PresetP2Guid = new("F581CFB8-88D6-4381-93F0-DF13F9C27DAB");
    private static readonly Guid PresetP3Guid = new("36850110-3A07-441F-94D5-3670631F91F6");
    private static readonly Guid PresetP4Guid = new("90A7B826-DF06-4862-B9D2-CD6D73A08681");
    private static readonly Guid PresetP5Guid = new("21C6E6B4-297A-4CBA-998F-B6CBDE72ADE3");
    private static readonly Guid PresetP6Guid = new("8E75C279-6299-4AB6-8302-0B215A335CF5");
    private static readonly Guid PresetP7Guid = new("84848C12-6F71-4C13-931B-53E283F57974");
    // NV_ENC_CODEC_PROFILE_* GUIDs from the NVENC SDK.
    private static readonly Guid ProfileAutoGuid = new("BFD6F8E7-233C-4341-8B3E-4818523803F4");
    private static readonly Guid ProfileMainGuid = new("60B5C1D4-67FE-4790-94D5-C4726D7B6E6D");
    private static readonly Guid ProfileHighGuid = new("E7CBC309-4F7A-4B89-AF2A-D537C92BE310");

    /// <summary>
    /// Handle of the loaded driver library; freed last in Dispose because the function pointers
    /// point into it.
    /// </summary>
    private nint _module;
    /// <summary>
    /// Unmanaged function table filled by NvEncodeAPICreateInstance; Fn reads entry pointers from
    /// it, so it must stay allocated until the session is destroyed.
    /// </summary>
    private nint _functionList;
    /// <summary>
    /// Recording session handle; zero until the session opens and again after Dispose.
    /// </summary>
    private nint _encoder;
    /// <summary>
    /// Kept so ProbeInitializeConfig can open its own session on the same device.
    /// </summary>
    private nint _d3d11Device;
    /// <summary>
    /// Output buffers created once by CreateBitstreamBuffers and handed out round-robin by
    /// AcquireOutputBuffer.
    /// </summary>
    private readonly List<nint> _bitstreams = [];
    /// <summary>
    /// Maps each texture pointer to its registration handle so a texture is registered once per
    /// session; entries are released only in Dispose.
    /// </summary>
    private readonly Dictionary<nint, nint> _registeredResources = [];
    /// <summary>
    /// Output buffers already submitted but not yet locked, in submission order; LockHeldOutputs
    /// empties it.
    /// </summary>
    private readonly Queue<nint> _heldOutputs = new();
    /// <summary>
    /// Round-robin index into _bitstreams; it only ever grows.
    /// </summary>
    private int _nextBitstream;
    private bool _initialized;
    private bool _disposed;
    /// <summary>
    /// Initialize clamps this to 2..16; it is 4 until then.
    /// </summary>
    public int OutputBufferCount { get; private set; } = 4;
    /// <summary>
    /// Diagnostic counters for registrations, cache reuses, deferred-output frames and encodes that
    /// drained packets.
    /// </summary>
    public long ResourceRegisterCount { get; private set; }
    public long ResourceCacheHits { get; private set; }
    public long NeedMoreInputCount { get; private set; }
    public long OutputDrainCount { get; private set; }
    /// <summary>
    /// Reads entry pointerIndex from the function table, whose pointers start 8 bytes in: on x64,
    /// index 29 sits at 8 + 29 * 8 = 240. A zero entry throws NotSupportedException instead of
    /// calling a null pointer, and each call builds a new delegate.
    /// </summary>
    private T Fn<T>(int pointerIndex) where T : Delegate
    {
        var ptr = Marshal.ReadIntPtr(_functionList, 8 + pointerIndex * nint.Size);
        if (ptr == nint.Zero) throw new NotSupportedException($"NVENC function pointer {pointerIndex} is unavailable.");
        return Marshal.GetDelegateForFunctionPointer<T>(ptr);
    }

    /// <summary>
    /// InitializeH264 overwrites this on success, and Check overwrites it with the failure text.
    /// </summary>
    public string RuntimeSummary { get; private set; } = "Not initialized";
    /// <summary>
    /// Names the last step reached; Check copies it into LastFailureStage when a driver call fails.
    /// </summary>
    public string LastCheckpoint { get; private set; } = "NVENC_NOT_STARTED";
    public string? LastFailureStage { get; private set; }
    public string? LastFailureMessage { get; private set; }
    /// <summary>
    /// Width through GopSeconds hold the clamped values Initialize actually uses, not the raw
    /// arguments.
    /// </summary>
    public int Width { get; private set; }
    public int Height { get; private set; }
    public int Fps { get; private set; }
    public int BitrateMbps { get; private set; }
    public NvencPreset Preset { get; private set; } = NvencPreset.P5;
    public NvencRateControl RateControl { get; private set; }
    public NvencH264Profile Profile { get; private set; } = NvencH264Profile.High;
    public NvencUsageMode UsageMode { get; private set; }
    public int MaxBitrateMbps { get; private set; }
    public int ConstQp { get; private set; }
    public int GopSeconds { get; private set; }

    /// <summary>
    /// Clamps the settings, then runs driver setup in a fixed order: load the library, check the
    /// version, fill the function table, open the session, configure H.264 and create the output
    /// buffers. A call after success returns without changes. If any step throws, _initialized
    /// stays false and handles already obtained stay in the fields for Dispose to release.
    /// </summary>
    public void Initialize(
        nint d3d11Device,
        int width,
        int height,
        int fps,
        int bitrateMbps,
        NvencPreset preset,
        NvencRateControl rateControl,
        NvencH264Profile profile,
        NvencUsageMode usageMode,
        int maxBitrateMbps,
        int constQp,
        int gopSeconds,
        int outputBufferCount)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(NvencNative));
        if (_initialized) return;
        // Every pointer field offset below assumes 8-byte pointers, hence the 64-bit check.
        if (nint.Size != 8) throw new PlatformNotSupportedException("Direct NVENC V18 requires an x64 process.");
        if (d3d11Device == nint.Zero) throw new ArgumentNullException(nameof(d3d11Device));

        _d3d11Device = d3d11Device;
        // Dimensions round down to even with a minimum of 2: 1921 becomes 1920, and 1 becomes 0
        // and then 2.
        Width = Math.Max(2, width & ~1);
        Height = Math.Max(2, height & ~1);
        Fps = Math.Clamp(fps, 1, 240);
        BitrateMbps = Math.Clamp(bitrateMbps, 1, 200);
        // Undefined enum values fall back to P5, CBR, High and LowLatency.
        Preset = Enum.IsDefined(preset) ? preset : NvencPreset.P5;
        RateControl = Enum.IsDefined(rateControl) ? rateControl : NvencRateControl.Cbr;
        Profile = Enum.IsDefined(profile) ? profile : NvencH264Profile.High;
        UsageMode = Enum.IsDefined(usageMode) ? usageMode : NvencUsageMode.LowLatency;
        // The peak bitrate is never below the average: with BitrateMbps 20, an input of 10 becomes
        // 20 and 500 becomes 400.
        MaxBitrateMbps = Math.Clamp(maxBitrateMbps, BitrateMbps, 400);
        ConstQp = Math.Clamp(constQp, 0, 51);
        GopSeconds = Math.Clamp(gopSeconds, 1, 30);
        OutputBufferCount = Math.Clamp(outputBufferCount, 2, 16);
        LastCheckpoint = "NVENC_LOAD_DLL";

        if (!NativeLibrary.TryLoad("nvEncodeAPI64.dll", out _module))
            throw new DllNotFoundException("nvEncodeAPI64.dll was not found. Install/update the NVIDIA display driver.");
        LastCheckpoint = "NVENC_DLL_LOADED";

        var versionPtr = NativeLibrary.GetExport(_module, "NvEncodeAPIGetMaxSupportedVersion");
        var createPtr = NativeLibrary.GetExport(_module, "NvEncodeAPICreateInstance");
        var getVersion = Marshal.GetDelegateForFunctionPointer<GetMaxSupportedVersionDelegate>(versionPtr);
        Check(getVersion(out var driverVersion), "NvEncodeAPIGetMaxSupportedVersion");
        // The driver reports its version as major << 4 | minor; 12.0 needs at least 192, and a
        // reported 0xC1 would be shown as 12.1 by FormatCompact.
        var required = (ApiMajor << 4) | ApiMinor;
        if (driverVersion < required)
            throw new NotSupportedException($"NVIDIA driver NVENC API {FormatCompact(driverVersion)} is older than required {ApiMajor}.{ApiMinor}.");

        // The table must be zeroed and carry its struct version in the first 4 bytes before the
        // driver fills it; StructVersion(2) is 0x7002000C.
        _functionList = Marshal.AllocHGlobal(FunctionListBytes);
        Zero(_functionList, FunctionListBytes);
        Marshal.WriteInt32(_functionList, unchecked((int)StructVersion(2)));
        LastCheckpoint = "NVENC_CREATE_API_INSTANCE";
        // _encoder is still zero here, so a failure in this call carries no driver error text.
        Check(Marshal.GetDelegateForFunctionPointer<CreateInstanceDelegate>(createPtr)(_functionList), "NvEncodeAPICreateInstance");
        LastCheckpoint = "NVENC_API_INSTANCE_CREATED";

        // The session is opened on the app-owned ID3D11Device.
        var openParams = Marshal.AllocHGlobal(MaxDriverStructBytes);
        try
        {
            Zero(openParams, MaxDriverStructBytes);
            // Open-session block: version, device type at 4, the D3D11 device at 8, a zero pointer
            // at 16 and the API version at 24.
            WriteU32(openParams, 0, StructVersion(1));
            WriteU32(openParams, 4, DeviceTypeDirectX);
            Marshal.WriteIntPtr(openParams, 8, d3d11Device);
            Marshal.WriteIntPtr(openParams, 16, nint.Zero);
            WriteU32(openParams, 24, ApiVersion);
            LastCheckpoint = "NVENC_OPEN_SESSION";
            // If Check throws here, the finally still frees the parameter block.
            Check(Fn<OpenSessionExDelegate>(29)(openParams, out _encoder), "NvEncOpenEncodeSessionEx");
            LastCheckpoint = "NVENC_SESSION_OPENED";
            if (_encoder == nint.Zero) throw new InvalidOperationException("NVENC returned a null encoder session.");
        }
        finally { Marshal.FreeHGlobal(openParams); }

        LastCheckpoint = "NVENC_INITIALIZE_ENCODER";
        // Output buffers are created only after configuration succeeds, and an exception from
        // either step leaves _initialized false.
        InitializeH264();
        LastCheckpoint = "NVENC_ENCODER_INITIALIZED";
        CreateBitstreamBuffers();
        LastCheckpoint = "NVENC_BITSTREAM_BUFFERS_READY";
        // InitializeH264's summary says which config path is active; only the pool size is added.
        RuntimeSummary += $" • output-pool {OutputBufferCount}";
        // Set last, so encode calls stay refused and Flush returns empty if any earlier step
        // threw.
        _initialized = true;
        LastCheckpoint = "NVENC_READY_FOR_GPU_RESOURCE";
    }

    /// <summary>
    /// Chooses between two ways to configure the session: the full custom config when a throw-away
    /// probe session accepts it, otherwise the driver defaults with a null config. A custom config
    /// the probe accepted but the recording session rejects throws instead of falling back. Any
    /// exception while building or probing only records probeFailure and leads to the fallback.
    /// </summary>
    private void InitializeH264()
    {
        var preset = ResolvePresetGuid(Preset);
        var configuredRate = nint.Zero;
        string? probeFailure = null;
        try
        {
            // Builds the driver's config for the selected preset and usage mode, then
            // writes the user's own CBR/VBR/CQP, bitrate, GOP and H.264 profile.
            // The config is proved on a separate throw-away NVENC session before
            // the recording session is initialized.
            configuredRate = BuildPresetRateControlConfig(preset);
            // When the probe rejects the config, its buffer is freed here and zero selects the
            // fallback path below.
            if (!ProbeInitializeConfig(configuredRate, preset, Tuning, out probeFailure))
            {
                Marshal.FreeHGlobal(configuredRate);
                configuredRate = nint.Zero;
            }
        }
        catch (Exception ex)
        {
            probeFailure = ex.Message;
            if (configuredRate != nint.Zero) Marshal.FreeHGlobal(configuredRate);
            configuredRate = nint.Zero;
        }

        if (configuredRate != nint.Zero)
        {
            try
            {
                // The finally frees the config buffer whether the session accepts it or not;
                // nothing reads it after this call.
                var configuredStatus = InitializeSession(_encoder, preset, Tuning, configuredRate, $"{Preset}/{UsageMode}/preset-config-rc");
                if (configuredStatus == NvSuccess)
                {
                    RuntimeSummary = $"NVENC API {ApiMajor}.{ApiMinor} • init {Preset}/preset-config • native {RateControlSummary()} • {UsageMode} • H.264 BGRA/NV12 • {Width}x{Height}@{Fps}";
                    LastFailureStage = null;
                    LastFailureMessage = null;
                    return;
                }
                throw new InvalidOperationException($"Verified NVENC preset config was rejected by the recording session: status {configuredStatus}.");
            }
            finally { Marshal.FreeHGlobal(configuredRate); }
        }

        // The fallback keeps the same preset and tuning, but rate control, bitrate, GOP and
        // profile come from the driver.
        var fallback = InitializeSession(_encoder, preset, Tuning, nint.Zero, $"{Preset}/{UsageMode}/null-config-fallback");
        if (fallback == NvSuccess)
        {
            RuntimeSummary = $"NVENC API {ApiMajor}.{ApiMinor} • init {Preset}/null-config fallback • {UsageMode} • driver-default RC • H.264 BGRA/NV12 • {Width}x{Height}@{Fps}";
            LastFailureStage = null;
            // On fallback success LastFailureStage is null but LastFailureMessage keeps the
            // probe's reason, which is how the fallback shows up afterwards.
            LastFailureMessage = probeFailure is null ? null : "Native RC probe rejected; safe V28.45 fallback active: " + probeFailure;
            return;
        }
        throw new InvalidOperationException($"NvEncInitializeEncoder V28.47 fallback failed with NVENC status {fallback}. Probe: {probeFailure ?? "n/a"}");
    }

    /// <summary>
    /// Asks the driver for the preset's config under the current tuning, copies it into a new
    /// buffer and writes the user's settings over it. Returns an unmanaged buffer the caller must
    /// free; on a driver error the preset buffer is freed before throwing.
    /// </summary>
    private unsafe nint BuildPresetRateControlConfig(Guid presetGuid)
    {
        var preset = Alloc(MaxDriverStructBytes);
        // The preset block carries its own version at 0 and the embedded config's version at 8,
        // both with the high bit set like the other extended structs here.
        WriteU32(preset, 0, StructVersion(4) | 0x8000_0000u);
        WriteU32(preset, 8, StructVersion(7) | 0x8000_0000u);
        // The tuning value is the same one later passed to InitializeSession, so the preset
        // config and the session agree on tuning.
        var status = Fn<GetPresetConfigExDelegate>(39)(_encoder, H264Guid, presetGuid, Tuning, preset);
        if (status != NvSuccess)
        {
            Marshal.FreeHGlobal(preset);
            throw new InvalidOperationException($"NvEncGetEncodePresetConfigEx({Preset}, {UsageMode}) failed with NVENC status {status}.");
        }

        // Start from the driver preset, then override profile, GOP and rate control.
        var config = Alloc(MaxDriverStructBytes);
        // The config starts 8 bytes into the preset block; copying MaxDriverStructBytes - 8 bytes
        // keeps the read inside the 8192-byte source.
        Buffer.MemoryCopy((void*)(preset + 8), (void*)config, MaxDriverStructBytes, MaxDriverStructBytes - 8);
        Marshal.FreeHGlobal(preset);
        Marshal.StructureToPtr(ResolveProfileGuid(Profile), config + 4, false);
        // GOP length in frames: 2 seconds at 60 fps gives 120.
        WriteU32(config, 20, (uint)Math.Max(1, GopSeconds * Fps));
        Marshal.WriteInt32(config, 24, 1);
        WriteU32(config, 32, 1);
        // From offset 40 comes the rate-control block: its version, the mode at 44, three QP
        // values at 48 to 56 and the average and peak bitrates at 60 and 64.
        WriteU32(config, 40, StructVersion(1));
        WriteU32(config, 44, RateControl switch { NvencRateControl.Vbr => (uint)RcVbr, NvencRateControl.ConstQp => (uint)RcConstQp, _ => (uint)RcCbr });
        // CQP writes the same QP into all three slots and leaves the bitrates as the preset set
        // them.
        if (RateControl == NvencRateControl.ConstQp)
        {
            WriteU32(config, 48, (uint)ConstQp);
            WriteU32(config, 52, (uint)ConstQp);
            WriteU32(config, 56, (uint)ConstQp);
        }
        else
        {
            // Mbps to bits per second: 20 becomes 20 000 000, and the largest clamped value, 400,
            // gives 400 000 000, so the checked casts stay in range.
            var bitrate = checked((uint)(BitrateMbps * 1_000_000));
            var maxBitrate = checked((uint)(MaxBitrateMbps * 1_000_000));
            WriteU32(config, 60, bitrate);
            // CBR sends the average as the peak too, so only VBR lets the rate rise above it.
            WriteU32(config, 64, RateControl == NvencRateControl.Vbr ? maxBitrate : bitrate);
        }
        return config;
    }

    /// <summary>
    /// Opens a second session on the same device, tries to initialize it with the config and
    /// destroys it in every case, so a config the driver rejects never touches the recording
    /// session. Driver errors give false with a short reason instead of an exception.
    /// </summary>
    private bool ProbeInitializeConfig(nint config, Guid presetGuid, uint tuning, out string? failure)
    {
        failure = null;
        var openParams = Alloc(MaxDriverStructBytes);
        var probe = nint.Zero;
        try
        {
            if (_d3d11Device == nint.Zero)
            {
                failure = "D3D11 device unavailable for safe RC probe.";
                return false;
            }
            WriteU32(openParams, 0, StructVersion(1));
            WriteU32(openParams, 4, DeviceTypeDirectX);
            Marshal.WriteIntPtr(openParams, 8, _d3d11Device);
            WriteU32(openParams, 24, ApiVersion);
            var openStatus = Fn<OpenSessionExDelegate>(29)(openParams, out probe);
            if (openStatus != NvSuccess || probe == nint.Zero)
            {
                failure = $"probe open status {openStatus}";
                return false;
            }
            // updateCheckpoint false keeps LastCheckpoint on the recording session's step.
            var status = InitializeSession(probe, presetGuid, tuning, config, "probe/preset-config-rc", updateCheckpoint: false);
            if (status != NvSuccess)
            {
                failure = $"probe initialize status {status}";
                return false;
            }
            return true;
        }
        finally
        {
            if (probe != nint.Zero)
            {
                // Destroy errors are swallowed so openParams is still freed.
                try { Fn<DestroyEncoderDelegate>(27)(probe); } catch { }
            }
            Marshal.FreeHGlobal(openParams);
        }
    }

    /// <summary>
    /// Marshals the init parameters and calls InitializeEncoder on the given session, returning the
    /// raw status so each caller decides whether to throw or fall back. A zero encodeConfig leaves
    /// the settings to the driver's preset.
    /// </summary>
    private int InitializeSession(nint encoder, Guid presetGuid, uint tuning, nint encodeConfig, string name, bool updateCheckpoint = true)
    {
        var init = new NvEncInitializeParams
        {
            version = StructVersion(5) | 0x8000_0000u,
            encodeGUID = H264Guid,
            presetGUID = presetGuid,
            encodeWidth = unchecked((uint)Width),
            encodeHeight = unchecked((uint)Height),
            darWidth = unchecked((uint)Width),
            darHeight = unchecked((uint)Height),
            frameRateNum = unchecked((uint)Fps),
            frameRateDen = 1,
            // Direct D3D11 input is encoded synchronously.
            enableEncodeAsync = 0,
            enablePTD = 1,
            initBitFields = 0,
            privDataSize = 0,
            privData = nint.Zero,
            encodeConfig = encodeConfig,
            maxEncodeWidth = 0,
            maxEncodeHeight = 0,
            tuningInfo = tuning,
            bufferFormat = 0
        };
        // The buffer is sized from the struct's declared 1808 bytes, matching what StructureToPtr
        // writes.
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<NvEncInitializeParams>());
        try
        {
            Zero(ptr, Marshal.SizeOf<NvEncInitializeParams>());
            Marshal.StructureToPtr(init, ptr, false);
            // The checkpoint names the path and the rate control in force, so a failure shows
            // which config was tried.
            if (updateCheckpoint) LastCheckpoint = $"NVENC_INITIALIZE_ENCODER:{name}:rc={(encodeConfig == nint.Zero ? "driver-default" : RateControlSummary())}";
            return Fn<InitializeEncoderDelegate>(11)(encoder, ptr);
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    private static Guid ResolvePresetGuid(NvencPreset preset) => preset switch
    {
        NvencPreset.P1 => PresetP1Guid,
        NvencPreset.P2 => PresetP2Guid,
        NvencPreset.P3 => PresetP3Guid,
        NvencPreset.P4 => PresetP4Guid,
        NvencPreset.P5 => PresetP5Guid,
        NvencPreset.P6 => PresetP6Guid,
        NvencPreset.P7 => PresetP7Guid,
        _ => DefaultPresetGuid,
    };

    /// <summary>
    /// Main and High map to their GUIDs; any other value maps to ProfileAutoGuid.
    /// </summary>
    private static Guid ResolveProfileGuid(NvencH264Profile profile) => profile switch
    {
        NvencH264Profile.Main => ProfileMainGuid,
        NvencH264Profile.High => ProfileHighGuid,
        _ => ProfileAutoGuid,
    };

    /// <summary>
    /// NV_ENC_TUNING_INFO for the usage mode: high quality (1) for Quality, low latency (2) otherwise.
    /// </summary>
    private uint Tuning => UsageMode == NvencUsageMode.Quality ? 1u : 2u;

    /// <summary>
    /// Text for RuntimeSummary and checkpoints; any value other than VBR or CQP is shown as CBR.
    /// </summary>
    private string RateControlSummary() => RateControl switch
    {
        NvencRateControl.Vbr => $"VBR {BitrateMbps}/{MaxBitrateMbps} Mbps",
        NvencRateControl.ConstQp => $"CQP {ConstQp}",
        _ => $"CBR {BitrateMbps} Mbps",
    };

    /// <summary>
    /// Creates OutputBufferCount driver-owned buffers. If one fails, the buffers already created
    /// stay in _bitstreams for Dispose to destroy.
    /// </summary>
    private void CreateBitstreamBuffers()
    {
        // A fixed pool keeps several encoded buffers in flight.
        for (int i = 0; i < OutputBufferCount; i++)
        {
            var create = Alloc(MaxDriverStructBytes);
            try
            {
                WriteU32(create, 0, StructVersion(1));
                Check(Fn<CreateBitstreamDelegate>(14)(_encoder, create), "NvEncCreateBitstreamBuffer");
                // The driver writes the new buffer handle at offset 16 of the create block.
                var buffer = Marshal.ReadIntPtr(create, 16);
                if (buffer == nint.Zero) throw new InvalidOperationException("NVENC returned a null bitstream buffer.");
                _bitstreams.Add(buffer);
            }
            finally { Marshal.FreeHGlobal(create); }
        }
    }

    /// <summary>
    /// Round-robin over the pool: with four buffers, frames 0 to 5 get buffers 0, 1, 2, 3, 0, 1.
    /// </summary>
    private nint AcquireOutputBuffer()
    {
        if (_bitstreams.Count == 0) throw new InvalidOperationException("NVENC output buffer pool is empty.");
        return _bitstreams[_nextBitstream++ % _bitstreams.Count];
    }

    /// <summary>
    /// The NV12 and BGRA entry points differ only in the format used when a texture is first
    /// registered.
    /// </summary>
    public List<byte[]> EncodeNv12Texture(nint nv12Texture, long timestamp100Ns, long duration100Ns, uint frameIndex)
        => EncodeTexture(nv12Texture, BufferFormatNv12, timestamp100Ns, duration100Ns, frameIndex);

    public List<byte[]> EncodeBgraTexture(nint bgraTexture, long timestamp100Ns, long duration100Ns, uint frameIndex)
        => EncodeTexture(bgraTexture, BufferFormatArgb, timestamp100Ns, duration100Ns, frameIndex);

    /// <summary>
    /// Encodes one texture synchronously: register once, map, submit, then lock every held output.
    /// Returns an empty list when the driver defers output, otherwise the packets of all frames
    /// held so far, oldest first. The input is unmapped in the finally even when encoding throws.
    /// </summary>
    private List<byte[]> EncodeTexture(nint texture, int bufferFormat, long timestamp100Ns, long duration100Ns, uint frameIndex)
    {
        EnsureInitialized();
        if (texture == nint.Zero) throw new ArgumentNullException(nameof(texture));
        // A texture pointer keeps the format of its first registration; later calls reuse that
        // handle whatever bufferFormat they pass.
        nint inputResource = GetOrRegisterResource(texture, bufferFormat);
        nint mappedInput = nint.Zero;
        nint map = Alloc(MaxDriverStructBytes), pic = Alloc(MaxDriverStructBytes);
        try
        {
            // Map block: version, registered resource at 16; the driver returns the mapped handle
            // at 24 and its format at 32.
            WriteU32(map, 0, StructVersion(4));
            Marshal.WriteIntPtr(map, 16, inputResource);
            LastCheckpoint = "NVENC_MAP_INPUT_RESOURCE";
            Check(Fn<MapInputResourceDelegate>(25)(_encoder, map), "NvEncMapInputResource");
            LastCheckpoint = "NVENC_INPUT_RESOURCE_MAPPED";
            mappedInput = Marshal.ReadIntPtr(map, 24);
            var inputFormat = Marshal.ReadInt32(map, 32);
            if (mappedInput == nint.Zero) throw new InvalidOperationException("NvEncMapInputResource returned a null input handle.");

            // Picture params: versioned header, then width, height and width again at offsets 4, 8
            // and 12.
            WriteU32(pic, 0, StructVersion(6) | 0x8000_0000u);
            WriteU32(pic, 4, (uint)Width);
            WriteU32(pic, 8, (uint)Height);
            WriteU32(pic, 12, (uint)Width);
            // The first frame is forced to an IDR picture.
            WriteU32(pic, 16, frameIndex == 0 ? 4u : 0u);
            WriteU32(pic, 20, frameIndex);
            // Negative timestamps become 0 and durations below 1 become 1 before the unsigned
            // cast, so no negative value wraps to a huge one.
            WriteU64(pic, 24, (ulong)Math.Max(0, timestamp100Ns));
            WriteU64(pic, 32, (ulong)Math.Max(1, duration100Ns));
            Marshal.WriteIntPtr(pic, 40, mappedInput);
            var outputBuffer = AcquireOutputBuffer();
            Marshal.WriteIntPtr(pic, 48, outputBuffer);
            // A mapped format of 0 is replaced by the NV12 value.
            WriteU32(pic, 64, inputFormat == 0 ? (uint)BufferFormatNv12 : (uint)inputFormat);
            WriteU32(pic, 68, (uint)PicStructFrame);

            LastCheckpoint = "NVENC_ENCODE_PICTURE";
            var encodeStatus = Fn<EncodePictureDelegate>(16)(_encoder, pic);
            // Any other status throws through Check; the output buffer is then neither held nor
            // locked.
            if (encodeStatus != NvSuccess && encodeStatus != NvNeedMoreInput) Check(encodeStatus, "NvEncEncodePicture");
            // On need-more-input the caller receives an empty list. Such a frame produces no
            // bytes now.
            if (encodeStatus == NvNeedMoreInput)
            {
                NeedMoreInputCount++;
                // The encoder may defer output for this input. Do NOT lock an
                // output that was never written; it is held until a later success or the EOS flush.
                _heldOutputs.Enqueue(outputBuffer);
                return [];
            }
            LastCheckpoint = "NVENC_LOCK_BITSTREAM";
            // The current buffer joins the queue behind any deferred ones, so LockHeldOutputs
            // returns packets in submission order.
            _heldOutputs.Enqueue(outputBuffer);
            var encoded = LockHeldOutputs();
            LastCheckpoint = "NVENC_FRAME_ENCODED";
            OutputDrainCount++;
            return encoded;
        }
        finally
        {
            if (mappedInput != nint.Zero)
            {
                try { Fn<UnmapInputResourceDelegate>(26)(_encoder, mappedInput); } catch { }
            }
            Marshal.FreeHGlobal(pic); Marshal.FreeHGlobal(map);
        }
    }

    /// <summary>
    /// Keys the cache on the texture pointer value, so callers that reuse the same textures pay
    /// registration once per texture.
    /// </summary>
    private nint GetOrRegisterResource(nint texture, int bufferFormat)
    {
        if (_registeredResources.TryGetValue(texture, out var cached))
        {
            ResourceCacheHits++;
            return cached;
        }
        var reg = Alloc(MaxDriverStructBytes);
        try
        {
            // Register block: version, resource type at 4, width and height at 8 and 12, texture
            // at 24, format at 40 and usage at 44; the driver returns the handle at 32.
            WriteU32(reg, 0, StructVersion(3));
            WriteU32(reg, 4, (uint)InputResourceTypeDirectX);
            WriteU32(reg, 8, (uint)Width);
            WriteU32(reg, 12, (uint)Height);
            Marshal.WriteIntPtr(reg, 24, texture);
            WriteU32(reg, 40, (uint)bufferFormat);
            WriteU32(reg, 44, (uint)BufferUsageInputImage);
            // The numeric buffer format in the checkpoint shows which format a failed registration
            // used.
            LastCheckpoint = $"NVENC_REGISTER_RESOURCE_{bufferFormat}";
            Check(Fn<RegisterResourceDelegate>(30)(_encoder, reg), "NvEncRegisterResource");
            LastCheckpoint = "NVENC_RESOURCE_REGISTERED";
            var inputResource = Marshal.ReadIntPtr(reg, 32);
            if (inputResource == nint.Zero) throw new InvalidOperationException("NvEncRegisterResource returned a null registered resource.");
            _registeredResources[texture] = inputResource;
            ResourceRegisterCount++;
            return inputResource;
        }
        finally { Marshal.FreeHGlobal(reg); }
    }

    /// <summary>
    /// Sends an end-of-stream picture with no input or output buffer and returns the packets of
    /// every held frame. Before initialization it returns an empty list without calling the driver.
    /// </summary>
    public List<byte[]> Flush()
    {
        if (!_initialized || _encoder == nint.Zero) return [];
        var pic = Alloc(MaxDriverStructBytes);
        try
        {
            WriteU32(pic, 0, StructVersion(6) | 0x8000_0000u);
            // NV_ENC_PIC_PARAMS on NVENC 12 treats 0x08 as NV_ENC_PIC_FLAG_EOS.
            // This is a completion signal only; we do not drain on every frame.
            WriteU32(pic, 16, PicFlagEos);
            LastCheckpoint = "NVENC_ENCODE_PICTURE";
            var status = Fn<EncodePictureDelegate>(16)(_encoder, pic);
            // Need-more-input is accepted for the end-of-stream call. The packets of the frames
            // the encoder still held are returned in submission order.
            if (status != NvSuccess && status != NvNeedMoreInput) Check(status, "NvEncEncodePicture(EOS)");
            return LockHeldOutputs();
        }
        finally { Marshal.FreeHGlobal(pic); }
    }

    /// <summary>
    /// Locks every output buffer still waiting, oldest first: one packet per submitted frame.
    /// </summary>
    private List<byte[]> LockHeldOutputs()
    {
        var packets = new List<byte[]>();
        while (_heldOutputs.Count > 0) packets.Add(LockAndCopyBitstream(_heldOutputs.Dequeue()));
        return packets;
    }

    /// <summary>
    /// Locks one output buffer, copies its bytes into a managed array and unlocks it. Size is read
    /// at offset 36 and the data pointer at 56 of the lock block; a zero size or null pointer gives
    /// an empty array. Unlock runs in a finally and is checked, so an unlock failure throws even
    /// after a successful copy.
    /// </summary>
    private byte[] LockAndCopyBitstream(nint bitstream)
    {
        var info = Alloc(MaxDriverStructBytes);
        try
        {
            WriteU32(info, 0, StructVersion(1));
            Marshal.WriteIntPtr(info, 8, bitstream);
            Check(Fn<LockBitstreamDelegate>(17)(_encoder, info), "NvEncLockBitstream");
            try
            {
                var size = Marshal.ReadInt32(info, 36);
                var ptr = Marshal.ReadIntPtr(info, 56);
                if (size <= 0 || ptr == nint.Zero) return [];
                var bytes = new byte[size];
                Marshal.Copy(ptr, bytes, 0, size);
                return bytes;
            }
            finally { Check(Fn<UnlockBitstreamDelegate>(18)(_encoder, bitstream), "NvEncUnlockBitstream"); }
        }
        finally { Marshal.FreeHGlobal(info); }
    }

    private void EnsureInitialized()
    {
        if (!_initialized || _encoder == nint.Zero) throw new InvalidOperationException("NVENC encoder is not initialized.");
    }

    /// <summary>
    /// Turns a non-success status into an exception after recording diagnostics: asks the driver
    /// for its last error text when a session exists, names the code, copies LastCheckpoint into
    /// LastFailureStage and overwrites RuntimeSummary. Status 8 from NvEncRegisterResource gives
    /// "NvEncRegisterResource failed: NV_ENC_ERR_INVALID_PARAM (8)" plus any driver text.
    /// </summary>
    private void Check(int status, string operation)
    {
        if (status == NvSuccess) return;
        string detail = "";
        try
        {
            // Errors while fetching the driver text are ignored so the original status is still
            // reported.
            if (_encoder != nint.Zero)
            {
                var err = Fn<GetLastErrorDelegate>(37)(_encoder);
                if (err != nint.Zero) detail = ": " + Marshal.PtrToStringAnsi(err);
            }
        }
        catch { }
        var status_name = status switch
        {
            0 => "NV_ENC_SUCCESS",
            1 => "NV_ENC_ERR_NO_ENCODE_DEVICE",
            2 => "NV_ENC_ERR_UNSUPPORTED_DEVICE",
            3 => "NV_ENC_ERR_INVALID_ENCODERDEVICE",
            4 => "NV_ENC_ERR_INVALID_DEVICE",
            5 => "NV_ENC_ERR_DEVICE_NOT_EXIST",
            6 => "NV_ENC_ERR_INVALID_PTR",
            7 => "NV_ENC_ERR_INVALID_EVENT",
            8 => "NV_ENC_ERR_INVALID_PARAM",
            9 => "NV_ENC_ERR_INVALID_CALL",
            10 => "NV_ENC_ERR_OUT_OF_MEMORY",
            11 => "NV_ENC_ERR_ENCODER_NOT_INITIALIZED",
            12 => "NV_ENC_ERR_UNSUPPORTED_PARAM",
            13 => "NV_ENC_ERR_LOCK_BUSY",
            14 => "NV_ENC_ERR_NOT_ENOUGH_BUFFER",
            15 => "NV_ENC_ERR_INVALID_VERSION",
            16 => "NV_ENC_ERR_MAP_FAILED",
            17 => "NV_ENC_ERR_NEED_MORE_INPUT",
            18 => "NV_ENC_ERR_ENCODER_BUSY",
            19 => "NV_ENC_ERR_EVENT_NOT_REGISTERED",
            20 => "NV_ENC_ERR_GENERIC",
            21 => "NV_ENC_ERR_INCOMPATIBLE_CLIENT_KEY",
            22 => "NV_ENC_ERR_UNIMPLEMENTED",
            23 => "NV_ENC_ERR_RESOURCE_REGISTER_FAILED",
            24 => "NV_ENC_ERR_RESOURCE_NOT_REGISTERED",
            25 => "NV_ENC_ERR_RESOURCE_NOT_MAPPED",
            26 => "NV_ENC_ERR_NEED_MORE_OUTPUT",
            _ => "NV_ENC_STATUS_UNKNOWN"
        };
        LastFailureStage = LastCheckpoint;
        LastFailureMessage = $"{operation} failed: {status_name} ({status}){detail}";
        RuntimeSummary = $"FAILED @ {LastFailureStage}: {LastFailureMessage}";
        throw new InvalidOperationException(LastFailureMessage);
    }

    /// <summary>
    /// Releases in dependency order: registered resources and bitstream buffers need the session,
    /// the session needs the function table, and the table's pointers need the loaded library. Each
    /// driver call swallows its own exception so one failure leaves no later handle unreleased, and
    /// a second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_encoder != nint.Zero)
        {
            foreach (var registered in _registeredResources.Values)
            {
                try { Fn<UnregisterResourceDelegate>(31)(_encoder, registered); } catch { }
            }
            _registeredResources.Clear();
        }
        if (_encoder != nint.Zero)
        {
            foreach (var bitstream in _bitstreams)
            {
                if (bitstream != nint.Zero) { try { Fn<DestroyBitstreamDelegate>(15)(_encoder, bitstream); } catch { } }
            }
            _bitstreams.Clear();
        }
        if (_encoder != nint.Zero) { try { Fn<DestroyEncoderDelegate>(27)(_encoder); } catch { } _encoder = nint.Zero; }
        if (_functionList != nint.Zero) { Marshal.FreeHGlobal(_functionList); _functionList = nint.Zero; }
        if (_module != nint.Zero) { NativeLibrary.Free(_module); _module = nint.Zero; }
    }

    /// <summary>
    /// Packs the API version into the low bits, the revision from bit 16 and 0x7 into the top
    /// nibble: revision 4 gives 0x7004000C. Callers OR in 0x8000_0000 for the structs that need it.
    /// </summary>
    private static uint StructVersion(uint revision) => ApiVersion | (revision << 16) | 0x7000_0000u;
    /// <summary>
    /// Reverses the version packing for messages: 0xC0 is shown as 12.0.
    /// </summary>
    private static string FormatCompact(uint value) => $"{value >> 4}.{value & 0xFu}";
    /// <summary>
    /// Every block from here starts zeroed, so unwritten driver fields are zero.
    /// </summary>
    private static nint Alloc(int bytes) { var p = Marshal.AllocHGlobal(bytes); Zero(p, bytes); return p; }
    private static void WriteU32(nint p, int offset, uint value) => Marshal.WriteInt32(p, offset, unchecked((int)value));
    private static void WriteU64(nint p, int offset, ulong value) => Marshal.WriteInt64(p, offset, unchecked((long)value));
    private static void WriteGuid(nint p, int offset, Guid value) => Marshal.Copy(value.ToByteArray(), 0, p + offset, 16);
    private static unsafe void Zero(nint p, int bytes) => new Span<byte>((void*)p, bytes).Clear();

    /// <summary>
    /// StdCall matches the driver exports; on x64 the runtime uses the single platform convention
    /// anyway.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetMaxSupportedVersionDelegate(out uint version);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateInstanceDelegate(nint functionList);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int OpenSessionExDelegate(nint openParams, out nint encoder);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetPresetConfigDelegate(nint encoder, Guid encodeGuid, Guid presetGuid, nint presetConfig);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetPresetConfigExDelegate(nint encoder, Guid encodeGuid, Guid presetGuid, uint tuningInfo, nint presetConfig);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int InitializeEncoderDelegate(nint encoder, nint initParams);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateBitstreamDelegate(nint encoder, nint createParams);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int RegisterResourceDelegate(nint encoder, nint registerParams);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int MapInputResourceDelegate(nint encoder, nint mapParams);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int EncodePictureDelegate(nint encoder, nint picParams);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int LockBitstreamDelegate(nint encoder, nint lockParams);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int UnlockBitstreamDelegate(nint encoder, nint bitstream);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int UnmapInputResourceDelegate(nint encoder, nint mapped);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int UnregisterResourceDelegate(nint encoder, nint registered);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int DestroyBitstreamDelegate(nint encoder, nint bitstream);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int DestroyEncoderDelegate(nint encoder);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nint GetLastErrorDelegate(nint encoder);

    /// <summary>
    /// Explicit offsets place each field where the driver's init struct expects it. Gaps such as 76
    /// to 79 and 104 to 135 stay zero because the struct is zero-initialized before its fields are
    /// set.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 1808)]
    private struct NvEncInitializeParams
    {
        [FieldOffset(0)] public uint version;
        [FieldOffset(4)] public Guid encodeGUID;
        [FieldOffset(20)] public Guid presetGUID;
        [FieldOffset(36)] public uint encodeWidth;
        [FieldOffset(40)] public uint encodeHeight;
        [FieldOffset(44)] public uint darWidth;
        [FieldOffset(48)] public uint darHeight;
        [FieldOffset(52)] public uint frameRateNum;
        [FieldOffset(56)] public uint frameRateDen;
        [FieldOffset(60)] public uint enableEncodeAsync;
        [FieldOffset(64)] public uint enablePTD;
        [FieldOffset(68)] public uint initBitFields;
        [FieldOffset(72)] public uint privDataSize;
        /// <summary>
        /// privData sits at 80 rather than 76 so the pointer is 8-byte aligned.
        /// </summary>
        [FieldOffset(80)] public nint privData;
        [FieldOffset(88)] public nint encodeConfig;
        [FieldOffset(96)] public uint maxEncodeWidth;
        [FieldOffset(100)] public uint maxEncodeHeight;
        [FieldOffset(136)] public uint tuningInfo;
        [FieldOffset(140)] public uint bufferFormat;
    }
}
