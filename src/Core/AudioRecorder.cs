using System.Diagnostics;
using NAudio.FileFormats.Wav;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using WelsaRix.Models;

namespace WelsaRix.Core;

/// <summary>
/// The audio of one recording. System sound (WASAPI loopback) and the microphone (WinMM) each
/// write their own WAV beside the video, placed by the engine's recording clock so that paused
/// time is left out and a device's silent gaps become silence; at stop the WAVs are made as long
/// as the video, mixed, handed to the video and tidied up. A source that cannot start is left out
/// and named in the report.
/// </summary>
public sealed class AudioRecorder : IDisposable
{
    private readonly RecorderSettings _settings;
    private readonly string _baseName;
    private readonly Stopwatch _clock;
    private readonly List<Source> _sources = new();
    private readonly List<string> _notes = new();
    private string? _mixPath;
    private bool _trackInVideo;

    private AudioRecorder(RecorderSettings settings, string baseName, Stopwatch clock)
    {
        _settings = settings;
        _baseName = baseName;
        _clock = clock;
    }

    public bool SystemActive => _sources.Any(s => s.Tag == "SYSTEM" && s.Running);
    public bool MicrophoneActive => _sources.Any(s => s.Tag == "MIC" && s.Running);

    /// <summary>
    /// The one WAV that should go into the video: MIX.wav, or the only source when no mix was
    /// built; null when there is none.
    /// </summary>
    public string? TrackPath { get; private set; }

    /// <summary>
    /// Starts the sources the settings ask for; null when they ask for none. Audio counts only
    /// while <paramref name="clock"/> runs.
    /// </summary>
    public static AudioRecorder? Start(RecorderSettings settings, string baseName, Stopwatch clock)
    {
        if (!settings.RecordSystemAudio && !settings.RecordMicrophone) return null;
        var recorder = new AudioRecorder(settings, baseName, clock);
        if (settings.RecordSystemAudio)
            recorder.TryStart("SYSTEM", "System sound (WASAPI)", settings.SystemAudioGainPercent, () => new WasapiLoopbackCapture());
        if (settings.RecordMicrophone)
            recorder.TryStart("MIC", "Microphone (WinMM)", settings.MicrophoneGainPercent, () => new WaveInEvent { WaveFormat = new WaveFormat(44100, 16, 1) });
        return recorder;
    }

    private void TryStart(string tag, string label, int gainPercent, Func<IWaveIn> open)
    {
        Source? source = null;
        try
        {
            source = new Source(tag, label, $"{_baseName}.{tag}.wav", gainPercent, open(), _clock);
            source.Device.StartRecording();
            source.Running = true;
            _sources.Add(source);
        }
        catch (Exception ex)
        {
            _notes.Add($"{label} could not start ({ex.Message}); recorded without it.");
            source?.Discard();
        }
    }

    /// <summary>
    /// Stops the devices, makes every WAV as long as the video, builds MIX.wav and, when the
    /// encoder muxes audio, writes the track into it. Call after the encoder has its last frame
    /// and before it is disposed.
    /// </summary>
    public void Finish(IVideoEncoder encoder)
    {
        // A video without timestamps (MJPEG) lasts its frame count, which ends up to one frame slot
        // before the clock did; one with timestamps keeps every recorded moment.
        var end = encoder.SupportsTimestamps
            ? _clock.Elapsed
            : TimeSpan.FromTicks(encoder.FramesWritten * (TimeSpan.TicksPerSecond / Math.Max(1, _settings.FramesPerSecond)));
        foreach (var source in _sources)
        {
            var error = source.Stop(end);
            if (error is not null) _notes.Add($"{source.Label} stopped early: {error}");
        }
        if (_sources.Count == 0) return;
        var muxer = encoder as IAudioMuxCapableVideoEncoder;
        var videoTakesAudio = muxer is { AudioStreamEnabled: true } || (encoder is NvencH264Encoder && _settings.MuxAudioIntoMp4);
        TrackPath = _sources.Count == 1 ? _sources[0].Path : null;
        // Two sources, or one whose gain is not 100 %, go into the video as their mix even when
        // no MIX.wav is kept.
        if (_settings.BuildMixedAudioTrack || (videoTakesAudio && (_sources.Count > 1 || _sources[0].GainPercent != 100)))
        {
            try
            {
                _mixPath = _baseName + ".MIX.wav";
                Mix(_sources.Select(s => (s.Path, s.GainPercent)).ToList(), _mixPath);
                TrackPath = _mixPath;
            }
            catch (Exception ex)
            {
                _notes.Add($"MIX.wav could not be built: {ex.Message}");
                _mixPath = null;
            }
        }
        if (TrackPath is not null && muxer is { AudioStreamEnabled: true })
        {
            try
            {
                muxer.WritePcmWaveTrack(TrackPath);
                _trackInVideo = muxer.AudioPcmBytesWritten > 0;
            }
            catch (Exception ex) { _notes.Add($"The audio track could not go into the video: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Records that a muxer after the encoder (NVENC's MP4) carried the track.
    /// </summary>
    public void MarkTrackInVideo() => _trackInVideo = true;

    /// <summary>
    /// Deletes each source WAV whose audio now lives in MIX.wav or in the saved video, unless the
    /// user keeps separate files, and a mix made only for the video; returns what happened for the
    /// finalize message.
    /// </summary>
    public string CleanUp(bool videoSaved)
    {
        var kept = new List<string>();
        var mixKept = _mixPath is not null && _settings.BuildMixedAudioTrack;
        var trackInVideo = videoSaved && _trackInVideo;
        foreach (var source in _sources)
        {
            var elsewhere = mixKept || (trackInVideo && (TrackPath == source.Path || TrackPath == _mixPath));
            if (elsewhere && !_settings.KeepSeparateAudioFiles)
            {
                try { File.Delete(source.Path); continue; }
                catch (Exception ex) { _notes.Add($"{Path.GetFileName(source.Path)} could not be deleted: {ex.Message}"); }
            }
            kept.Add(Path.GetFileName(source.Path));
        }
        if (mixKept) kept.Add(Path.GetFileName(_mixPath!));
        else if (_mixPath is not null) File.Delete(_mixPath);
        var text = kept.Count == 0 ? "" : $"Audio: {string.Join(", ", kept)}{(trackInVideo ? "; the track is in the video" : "")}.";
        return string.Join(" ", _notes.Prepend(text).Where(x => x.Length > 0));
    }

    /// <summary>
    /// The mix rule: every input is brought to the highest sample rate and to stereo (mono when
    /// all inputs are mono), scaled by its gain percent, summed, and clipped to full scale, so a
    /// loud sum saturates instead of wrapping round. Written as 16-bit PCM as long as the longest
    /// input.
    /// </summary>
    public static void Mix(IReadOnlyList<(string Path, int GainPercent)> inputs, string outputPath)
    {
        var readers = inputs.Select(i => new WaveFileReader(i.Path)).ToList();
        try
        {
            var rate = readers.Max(r => r.WaveFormat.SampleRate);
            var channels = readers.Any(r => r.WaveFormat.Channels > 1) ? 2 : 1;
            var mixer = new MixingSampleProvider(readers.Select((reader, n) =>
            {
                var samples = reader.ToSampleProvider();
                if (samples.WaveFormat.SampleRate != rate) samples = new WdlResamplingSampleProvider(samples, rate);
                // Mono is copied to both sides; beyond stereo only the front pair is kept.
                samples = new MultiplexingSampleProvider(new[] { samples }, channels);
                return (ISampleProvider)new VolumeSampleProvider(samples) { Volume = inputs[n].GainPercent / 100f };
            }));
            using var writer = new WaveFileWriter(outputPath, new WaveFormat(rate, 16, channels));
            var buffer = new float[rate * channels / 10];
            var pcm = new short[buffer.Length];
            int read;
            while ((read = mixer.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (var i = 0; i < read; i++)
                    pcm[i] = (short)Math.Round(Math.Clamp(buffer[i], -1f, 1f) * short.MaxValue);
                writer.WriteSamples(pcm, 0, read);
            }
        }
        finally
        {
            readers.ForEach(r => r.Dispose());
        }
    }

    /// <summary>
    /// Whether any source is recording, so the video declares an audio track only when one will come.
    /// </summary>
    public bool HasSources => _sources.Count > 0;

    /// <summary>
    /// Drops every source and its WAV, for a recording that could not start.
    /// </summary>
    public void Discard() => _sources.ForEach(s => s.Discard());

    public void Dispose()
    {
        foreach (var source in _sources) source.Stop(_clock.Elapsed);
    }

    /// <summary>
    /// One device and its WAV. Bytes land at the clock's position: a buffer that arrives more
    /// than GapTolerance behind is preceded by silence (WASAPI loopback sends nothing while the
    /// computer is silent), and nothing is written past the clock, so what arrives while paused
    /// or after stop is dropped.
    /// </summary>
    private sealed class Source
    {
        private static readonly TimeSpan GapTolerance = TimeSpan.FromMilliseconds(200);
        private readonly object _lock = new();
        private readonly Stopwatch _clock;
        private readonly WaveFileWriter _writer;
        private readonly ManualResetEventSlim _stopped = new();
        private long _written;
        private bool _closed;
        private string? _error;

        public Source(string tag, string label, string path, int gainPercent, IWaveIn device, Stopwatch clock)
        {
            Tag = tag;
            Label = label;
            Path = path;
            GainPercent = gainPercent;
            Device = device;
            _clock = clock;
            var format = device.WaveFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : device.WaveFormat;
            _writer = new WaveFileWriter(path, format);
            device.DataAvailable += OnData;
            device.RecordingStopped += (_, e) =>
            {
                Running = false;
                if (e.Exception is not null) _error = e.Exception.Message;
                _stopped.Set();
            };
        }

        public string Tag { get; }
        public string Label { get; }
        public string Path { get; }
        public int GainPercent { get; }
        public IWaveIn Device { get; }
        public volatile bool Running;

        private long BytesAt(TimeSpan time) =>
            (long)(time.TotalSeconds * _writer.WaveFormat.SampleRate) * _writer.WaveFormat.BlockAlign;

        private void OnData(object? sender, WaveInEventArgs e)
        {
            lock (_lock)
            {
                if (_closed || !_clock.IsRunning) return;
                var target = BytesAt(_clock.Elapsed);
                var count = e.BytesRecorded;
                if (target - _written - count > BytesAt(GapTolerance)) WriteSilence(target - _written - count);
                var skip = (int)Math.Min(count, Math.Max(0, _written + count - target));
                _writer.Write(e.Buffer, skip, count - skip);
                _written += count - skip;
            }
        }

        private void WriteSilence(long bytes)
        {
            var zeros = new byte[Math.Min(bytes, 1 << 16)];
            for (var left = bytes; left > 0; left -= zeros.Length)
                _writer.Write(zeros, 0, (int)Math.Min(left, zeros.Length));
            _written += bytes;
        }

        /// <summary>
        /// WaveFileWriter only appends, so a WAV is cut by shortening the file and rewriting the
        /// sizes in its header.
        /// </summary>
        private void Truncate(long dataBytes)
        {
            using var file = new FileStream(Path, FileMode.Open, FileAccess.ReadWrite);
            var header = new WaveFileChunkReader();
            header.ReadWaveHeader(file);
            file.SetLength(header.DataChunkPosition + dataBytes);
            using var writer = new BinaryWriter(file);
            file.Position = 4;
            writer.Write((uint)(file.Length - 8));
            file.Position = header.DataChunkPosition - 4;
            writer.Write((uint)dataBytes);
            if (header.RiffChunks.FirstOrDefault(c => c.IdentifierAsString == "fact") is { } fact)
            {
                file.Position = fact.StreamPosition;
                writer.Write((uint)(dataBytes / _writer.WaveFormat.BlockAlign));
            }
        }

        /// <summary>
        /// Drops a source that never started, and its empty WAV.
        /// </summary>
        public void Discard()
        {
            _closed = true;
            try { Device.Dispose(); } catch { }
            _writer.Dispose();
            File.Delete(Path);
        }

        /// <summary>
        /// Stops the device and pads the WAV with silence, or cuts it, to <paramref name="end"/>.
        /// RecordingStopped may be posted to a busy UI thread, so the wait for it is short.
        /// </summary>
        public string? Stop(TimeSpan end)
        {
            lock (_lock)
            {
                if (_closed) return null;
                _closed = true;
            }
            try { Device.StopRecording(); _stopped.Wait(1000); }
            catch (Exception ex) { _error ??= ex.Message; }
            lock (_lock)
            {
                var target = BytesAt(end);
                if (_written < target) WriteSilence(target - _written);
                _writer.Dispose();
                if (_written > target) Truncate(target);
            }
            try { Device.Dispose(); } catch { }
            Running = false;
            return _error;
        }
    }
}
