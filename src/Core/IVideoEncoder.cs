/*
 * Defines what every video encoder offers: takes frame packets, reports output path and frames
 * written.
 */
using System;
using WelsaRix.Models;

namespace WelsaRix.Core
{
    public interface IVideoEncoder : IDisposable
    {
        string Name { get; }
        string OutputPath { get; }
        long FramesWritten { get; }
        bool SupportsTimestamps { get; }

        void WriteFrame(VideoFramePacket packet);
    }
}
