/*
 * Extends the capture backend with a way to poll for and wait on GPU-resident frames.
 */
using System;

namespace WelsaRix.Core;

public interface IGpuCaptureBackend : ICaptureBackend, IDisposable
{
    bool SupportsGpuFrames { get; }

    bool TryAcquireGpuFrame(out GpuFrameDescriptor frame);

    bool WaitForGpuFrame(int timeoutMilliseconds);
}
