/*
 * Records mono 16-bit 44.1 kHz audio from a chosen input device into a temporary WAV file, then
 * turns it into an AAC clip with a 32-point waveform. The constructor starts capture immediately.
 * FinishAsync stops it and, on cancel or a failed stop, deletes the WAV. Otherwise it passes the
 * WAV to Encode on a worker thread and deletes it afterwards.
 */
using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.Compression;

namespace Syribex.Desktop;

internal sealed class DesktopVoiceRecorder
{
    private const int SampleRate = 44_100;
    internal const int MaximumMs = 300_000;
    private readonly string _wav;
    private readonly WaveFileWriter _writer;
    private readonly WaveInEvent _input;
    private readonly TaskCompletionSource _stopped = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Stopwatch _elapsed = new();
    private long _recordedBytes;
    private bool _finished;

    internal TimeSpan Elapsed => _elapsed.Elapsed;

    internal DesktopVoiceRecorder(string folder, int device)
    {
        if (WaveInEvent.DeviceCount == 0)
            throw new InvalidOperationException("Подключи микрофон и попробуй ещё раз.");
        Directory.CreateDirectory(folder);
        _wav = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".wav");
        var format = new WaveFormat(SampleRate, 16, 1);
        _writer = new(_wav, format);
        _input = new()
        {
            DeviceNumber = device,
            WaveFormat = format,
            BufferMilliseconds = 50
        };
        _input.DataAvailable += (_, args) =>
        {
            // At 88,200 bytes per second the cap is 300,000 × 88,200 / 1000 = 26,460,000 bytes.
            // The buffer that crosses the cap is trimmed, and later buffers are dropped while
            // capture keeps running.
            long limit = (long)MaximumMs * format.AverageBytesPerSecond / 1000;
            int count = (int)Math.Min(args.BytesRecorded, Math.Max(0, limit - _recordedBytes));
            if (count == 0) return;
            _writer.Write(args.Buffer, 0, count);
            _recordedBytes += count;
        };
        _input.RecordingStopped += (_, args) =>
        {
            if (args.Exception is not null) _stopped.TrySetException(args.Exception);
            else _stopped.TrySetResult();
        };
        try
        {
            _input.StartRecording();
            _elapsed.Start();
        }
        catch
        {
            // A failed start releases the device and writer and removes the empty WAV before
            // rethrowing.
            _input.Dispose();
            _writer.Dispose();
            File.Delete(_wav);
            throw;
        }
    }

    internal async Task<VoiceClip?> FinishAsync(string output, bool cancel)
    {
        // Second and later calls return null, so the device and writer are disposed only once.
        if (_finished) return null;
        _finished = true;
        _elapsed.Stop();
        try
        {
            _input.StopRecording();
            // Waits up to 5 seconds for RecordingStopped. A timeout throws, and the finally block
            // then deletes the WAV because the stop never completed successfully.
            await _stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally
        {
            _input.Dispose();
            _writer.Dispose();
            if (cancel || !_stopped.Task.IsCompletedSuccessfully) File.Delete(_wav);
        }
        if (cancel) return null;
        return await Task.Run(() =>
        {
            try { return Encode(_wav, output); }
            finally { File.Delete(_wav); }
        });
    }

    internal static VoiceClip? Encode(string input, string output)
    {
        using var reader = new WaveFileReader(input);
        int milliseconds = (int)Math.Min(MaximumMs, reader.TotalTime.TotalMilliseconds);
        // Audio shorter than one second, such as an 800 ms clip, writes no output file and returns
        // null.
        if (milliseconds < 1000) return null;
        int[] waveform = ReadWaveform(reader);
        // Rewinds the reader because ReadWaveform consumed it to the end.
        reader.Position = 0;
        MediaFoundationEncoder.EncodeToAac(reader, output, 64_000);
        return new(milliseconds, waveform);
    }

    private static int[] ReadWaveform(WaveFileReader reader)
    {
        var wave = new int[32];
        var buffer = new byte[3_200];
        long position = 0;
        int read;
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i + 1 < read; i += 2)
            {
                // Maps each sample's byte offset to one of 32 equal slots. In a 1-second file of
                // 88,200 bytes, offset 44,100 lands in slot 16. Each slot keeps its peak
                // amplitude, scaled so that full scale gives 100.
                int slot = (int)(((position + i) * 32) / reader.Length);
                short sample = BitConverter.ToInt16(buffer, i);
                wave[slot] = Math.Max(wave[slot], Math.Abs((int)sample) * 100 / 32_768);
            }
            position += read;
        }
        return wave;
    }
}
