/*
 * A video encoder that can also take frames described by a GPU frame descriptor.
 */
using System;

namespace WelsaRix.Core;

public interface IGpuVideoEncoder : IVideoEncoder, IDisposable
{
    public bool SupportsD3D11TextureInput { get; }
    public bool WriteGpuFrame(VideoFramePacket packet, GpuFrameDescriptor gpuFrame);
}
