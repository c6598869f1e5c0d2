using System.Diagnostics;
using NAudio.Wave;
using WelsaRix.Core;
using Xunit;

namespace WelsaRix.Tests;

/// <summary>
/// Issue #5: the mix rule, WAVs as long as the video, and which WAVs survive the stop.
/// </summary>
public class AudioTests
{
    [Fact]
    public void MixAppliesGainsClipsAndConvertsRatesAndChannels()
    {
        var dir = TestSupport.NewFolder();
        string Write(string name, WaveFormat format, float[] samples)
        {
            var path = Path.Combine(dir, name);
            using var w = new WaveFileWriter(path, format);
            foreach (var s in samples) w.WriteSample(s);
            return path;
        }
        // Mono 8 kHz at 0.6 for 1 s; float stereo 16 kHz at +0.5/-0.5 for the first 0.5 s.
        var a = Write("a.wav", new WaveFormat(8000, 16, 1), Enumerable.Repeat(0.6f, 8000).ToArray());
        var b = Write("b.wav", WaveFormat.CreateIeeeFloatWaveFormat(16000, 2), Enumerable.Range(0, 16000).Select(i => i % 2 == 0 ? 0.5f : -0.5f).ToArray());
        var mix = Path.Combine(dir, "mix.wav");
        AudioRecorder.Mix(new[] { (a, 50), (b, 200) }, mix);

        using var r = new WaveFileReader(mix);
        Assert.Equal((16000, 2), (r.WaveFormat.SampleRate, r.WaveFormat.Channels));
        Assert.Equal(1.0, r.TotalTime.TotalSeconds, 2);
        var s = new float[32000];
        r.ToSampleProvider().Read(s, 0, s.Length);
        (float L, float R) At(double seconds) => (s[(int)(seconds * 16000) * 2], s[(int)(seconds * 16000) * 2 + 1]);
        // 0.3 + 1.0 clips at full scale instead of wrapping; 0.3 - 1.0 = -0.7.
        Assert.Equal(1.0, At(0.25).L, 2);
        Assert.Equal(-0.7, At(0.25).R, 2);
        // After b ends only a is left, the mono copied to both sides.
        Assert.Equal(0.3, At(0.75).L, 2);
        Assert.Equal(0.3, At(0.75).R, 2);
    }

    [Fact]
    public async Task RecordingGivesSystemMicAndMixAsLongAsTheVideo()
    {
        var dir = TestSupport.NewFolder();
        var settings = TestSupport.RegionSettings(dir);
        settings.FramesPerSecond = 20;
        settings.RecordSystemAudio = settings.RecordMicrophone = settings.KeepSeparateAudioFiles = settings.BuildMixedAudioTrack = true;
        using var engine = new RecorderEngine();
        engine.Start(settings);
        Thread.Sleep(1000);
        Assert.True(engine.SystemAudioActive && engine.MicrophoneActive);
        engine.Pause();
        Thread.Sleep(700);
        engine.Resume();
        Thread.Sleep(1000);
        await engine.StopAsync("test");

        Assert.True(engine.LastFinalizeSucceeded, engine.LastFinalizeMessage);
        using var avi = MjpegAviReader.Open(engine.CurrentFile);
        var video = avi.FrameCount / (double)avi.FramesPerSecond;
        Assert.InRange(video, 1.8, 2.3); // the pause is left out
        var stem = Path.ChangeExtension(engine.CurrentFile, null);
        foreach (var tag in new[] { "SYSTEM", "MIC", "MIX" })
        {
            using var wav = new WaveFileReader($"{stem}.{tag}.wav");
            Assert.InRange(wav.TotalTime.TotalSeconds, video - 0.1, video + 0.1);
        }
    }

    [Fact]
    public void SourceWavsGoOnlyWhenTheirAudioLivesElsewhere()
    {
        var dir = TestSupport.NewFolder();
        var trackPeak = 0f;
        string[] Record(bool mix, bool mic, bool videoCarriesAudio, int systemGain = 100)
        {
            var settings = TestSupport.RegionSettings(dir);
            (settings.RecordSystemAudio, settings.RecordMicrophone, settings.BuildMixedAudioTrack, settings.KeepSeparateAudioFiles) = (true, mic, mix, false);
            settings.SystemAudioGainPercent = systemGain;
            var stem = Guid.NewGuid().ToString("N");
            var clock = Stopwatch.StartNew();
            var audio = AudioRecorder.Start(settings, Path.Combine(dir, stem), clock)!;
            Thread.Sleep(300);
            clock.Stop();
            var encoder = new FakeEncoder(videoCarriesAudio);
            audio.Finish(encoder);
            trackPeak = encoder.TrackPeak;
            audio.CleanUp(videoSaved: true);
            return Directory.GetFiles(dir, stem + ".*").Select(f => Path.GetFileName(f).Split('.')[1]).OrderBy(x => x).ToArray();
        }
        // Sources in MIX.wav go; MIX.wav stays.
        Assert.Equal(new[] { "MIX" }, Record(mix: true, mic: true, videoCarriesAudio: false));
        // Without a mix, a source a video such as the AVI does not carry holds its audio nowhere else.
        Assert.Equal(new[] { "SYSTEM" }, Record(mix: false, mic: false, videoCarriesAudio: false));
        // A source the video carries goes; the tone stand-in peaks at 0.25.
        Assert.Empty(Record(mix: false, mic: false, videoCarriesAudio: true));
        Assert.InRange(trackPeak, 0.24f, 0.26f);
        // One source at 50 % goes into the video through a mix with its gain, and that mix goes too.
        Assert.Empty(Record(mix: false, mic: false, videoCarriesAudio: true, systemGain: 50));
        Assert.InRange(trackPeak, 0.12f, 0.13f);
        // Two sources go into the video as their mix, which is not kept as a file.
        Assert.Empty(Record(mix: false, mic: true, videoCarriesAudio: true));
    }

    private sealed class FakeEncoder(bool audio) : IVideoEncoder, IAudioMuxCapableVideoEncoder
    {
        public string Name => "fake";
        public string OutputPath => "";
        public long FramesWritten => 0;
        public bool SupportsTimestamps => true;
        public bool AudioStreamEnabled => audio;
        public long AudioPcmBytesWritten { get; private set; }
        public float TrackPeak { get; private set; }
        public void WritePcmWaveTrack(string wavePath)
        {
            AudioPcmBytesWritten = new FileInfo(wavePath).Length;
            using var reader = new WaveFileReader(wavePath);
            var samples = new float[reader.SampleCount * reader.WaveFormat.Channels];
            TrackPeak = samples.Take(reader.ToSampleProvider().Read(samples, 0, samples.Length)).Max(Math.Abs);
        }
        public void WriteFrame(VideoFramePacket packet) { }
        public void Dispose() { }
    }
}
