// Stand-in (net48 only) for the two NAudio capture devices that AudioRecorder opens and that come
// from NAudio.Wasapi and NAudio.WinMM on Windows: WasapiLoopbackCapture (system sound through
// WASAPI loopback, a float stereo format) and WaveInEvent (the microphone through WinMM, a 16-bit
// mono format). This host has no sound device, so each behaves as one: in real time it raises
// DataAvailable with a generated tone in its WaveFormat, and RecordingStopped on stop. Only the
// members AudioRecorder calls.
namespace NAudio.Wave;

public abstract class ToneCaptureStandIn : IWaveIn
{
    private readonly double _frequency;
    private volatile bool _stop;

    protected ToneCaptureStandIn(WaveFormat format, double frequency)
    {
        WaveFormat = format;
        _frequency = frequency;
    }

    public WaveFormat WaveFormat { get; set; }
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        _stop = false;
        new Thread(Run) { IsBackground = true, Name = GetType().Name + " stand-in" }.Start();
    }

    public void StopRecording() => _stop = true;

    public void Dispose() => _stop = true;

    /// <summary>
    /// Every 20 ms, delivers the frames the elapsed real time calls for.
    /// </summary>
    private void Run()
    {
        var started = DateTime.UtcNow;
        long frames = 0;
        while (!_stop)
        {
            Thread.Sleep(20);
            var due = (long)((DateTime.UtcNow - started).TotalSeconds * WaveFormat.SampleRate);
            var buffer = new byte[(due - frames) * WaveFormat.BlockAlign];
            for (var offset = 0; frames < due; frames++)
            {
                var sample = 0.25 * Math.Sin(2 * Math.PI * _frequency * frames / WaveFormat.SampleRate);
                for (var c = 0; c < WaveFormat.Channels; c++, offset += WaveFormat.BitsPerSample / 8)
                {
                    if (WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat)
                        BitConverter.GetBytes((float)sample).CopyTo(buffer, offset);
                    else
                        BitConverter.GetBytes((short)(sample * short.MaxValue)).CopyTo(buffer, offset);
                }
            }
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
        }
        RecordingStopped?.Invoke(this, new StoppedEventArgs());
    }
}

public sealed class WasapiLoopbackCapture : ToneCaptureStandIn
{
    public WasapiLoopbackCapture() : base(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), 440) { }
}

public sealed class WaveInEvent : ToneCaptureStandIn
{
    public WaveInEvent() : base(new WaveFormat(8000, 16, 1), 660) { }
}
