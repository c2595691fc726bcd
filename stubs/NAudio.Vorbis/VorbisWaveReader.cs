// Stand-in for the NAudio.Vorbis package (not served by any registry reachable here).
// Decodes Ogg Vorbis files through the NVorbis package into 32-bit IEEE float samples, so that
// NAudio's ToSampleProvider and the project's players can read .ogg files.
using System;
using NAudio.Wave;

namespace NAudio.Vorbis
{
    public class VorbisWaveReader : WaveStream
    {
        private readonly NVorbis.VorbisReader _reader;
        private readonly WaveFormat _waveFormat;
        private float[] _floatBuffer = new float[0];

        public VorbisWaveReader(string fileName)
        {
            _reader = new NVorbis.VorbisReader(fileName);
            _waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
        }

        public override WaveFormat WaveFormat => _waveFormat;

        public override long Length => _reader.TotalSamples * _waveFormat.BlockAlign;

        public override long Position
        {
            get => _reader.SamplePosition * _waveFormat.BlockAlign;
            set => _reader.SamplePosition = value / _waveFormat.BlockAlign;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Whole sample frames only: the byte count is cut down to a multiple of the block size.
            int floats = count / _waveFormat.BlockAlign * _waveFormat.Channels;
            if (_floatBuffer.Length < floats)
                _floatBuffer = new float[floats];

            int read = _reader.ReadSamples(_floatBuffer, 0, floats);
            Buffer.BlockCopy(_floatBuffer, 0, buffer, offset, read * sizeof(float));
            return read * sizeof(float);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _reader.Dispose();
            base.Dispose(disposing);
        }
    }
}
