/*
 * Resamples a multichannel float source by linear interpolation between a current and a next
 * source frame, with Rate giving source frames consumed per output frame. ReadSourceFrame hands
 * out frames one at a time from a reusable 4096-frame buffer, refilling it from the source when
 * spent. Read primes both frames on the first call, then blends them by the carried fraction and
 * steps through source frames as the fraction passes 1. Once the source yields nothing, the
 * provider stays ended and Read returns 0.
 */
using System;
using NAudio.Wave;

namespace Llamp.Audio;

/// <summary>
/// Streaming rate-driven resampler by linear interpolation across adjacent
/// source frames.
/// </summary>
/// <remarks>
/// Realtime-safe: no per-buffer allocation – the input scratch and frame
/// buffers are pre-sized in the constructor and reused on every Read.
/// </remarks>
public sealed class VarispeedSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly float[] _readBuffer;
    private int _readOffset;
    private int _readCount;
    private readonly float[] _currentFrame;
    private readonly float[] _nextFrame;
    private bool _initialized;
    private bool _sourceEnded;

    private double _fraction;

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>
    /// Source frames advanced per output frame. Real value, stable across
    /// buffers — the provider carries fractional phase.
    /// </summary>
    public double Rate { get; set; } = 1.0;

    public VarispeedSampleProvider(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        _currentFrame = new float[_channels];
        _nextFrame = new float[_channels];
        _readBuffer = new float[_channels * 4096];
    }

    /// <summary>
    /// Returns false only when the buffer is spent and a refill reads nothing; otherwise copies one
    /// interleaved frame and advances the offset.
    /// </summary>
    private bool ReadSourceFrame(float[] frame)
    {
        if (_readOffset >= _readCount)
        {
            _readCount = _source.Read(_readBuffer, 0, _readBuffer.Length);
            _readOffset = 0;
            if (_readCount == 0) return false;
        }

        for (var channel = 0; channel < _channels; channel++)
            frame[channel] = _readBuffer[_readOffset++];

        return true;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        if (_sourceEnded)
        {
            return 0;
        }

        if (!_initialized)
        {
            if (!ReadSourceFrame(_currentFrame))
            {
                _sourceEnded = true;
                return 0;
            }

            // A single-frame source duplicates that frame into the next slot, so the current call
            // still emits it before the ended flag stops later reads.
            if (!ReadSourceFrame(_nextFrame))
            {
                Array.Copy(_currentFrame, _nextFrame, _channels);
                _sourceEnded = true;
            }

            _initialized = true;
            _fraction = 0;
        }

        var rate = Rate;
        var numFrames = count / _channels;
        var outputIdx = 0;

        for (var frameIdx = 0; frameIdx < numFrames; frameIdx++)
        {
            for (var c = 0; c < _channels; c++)
            {
                var currentSample = _currentFrame[c];
                var nextSample = _nextFrame[c];
                buffer[offset + outputIdx++] = (float)(currentSample + (nextSample - currentSample) * _fraction);
            }

            // Rate 1.5 from fraction 0: the first output is the current frame, then one advance
            // leaves fraction 0.5, so the next output is midway between the following two frames;
            // Rate 0.5 advances every second output.
            _fraction += rate;
            while (_fraction >= 1.0)
            {
                _fraction -= 1.0;
                Array.Copy(_nextFrame, _currentFrame, _channels);
                if (!ReadSourceFrame(_nextFrame))
                {
                    _sourceEnded = true;
                    // Returns the samples written so far, fewer than count.
                    return outputIdx;
                }
            }
        }
        
        return outputIdx;
    }
}
