/*
 * Lets a video encoder report audio-mux state and take a PCM wave track.
 */
namespace WelsaRix.Core;

public interface IAudioMuxCapableVideoEncoder
{
    public bool AudioStreamEnabled { get; }
    public long AudioPcmBytesWritten { get; }
    public void WritePcmWaveTrack(string wavePath);
}
