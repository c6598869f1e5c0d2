/*
 * Frame-capture source: Initialize takes a capture area, and CaptureFrame returns a Bitmap with
 * the cursor drawn in or left out.
 */
using System;
using System.Drawing;

namespace WelsaRix.Core;

public interface ICaptureBackend : IDisposable
{
    public string Name { get; }
    public Size FrameSize { get; }
    public void Initialize(Rectangle captureArea);
    public Bitmap CaptureFrame(bool includeCursor);
}
