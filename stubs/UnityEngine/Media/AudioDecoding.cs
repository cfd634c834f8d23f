// Stand-in for Unity's audio importers (not the real engine): WAV is read here, MP3 through NLayer and Ogg Vorbis through NVorbis.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>Random access to a decoded audio stream, frame by frame (one frame = one sample of every channel).
    /// Streamed clips keep one open and decode only the blocks that are read.</summary>
    internal abstract class ClipReader : IDisposable
    {
        const int BlockFrames = 4096, CachedBlocks = 4;
        readonly object m_Lock = new object();
        readonly float[][] m_Blocks = new float[CachedBlocks][];
        readonly long[] m_BlockIndex = { -1, -1, -1, -1 };
        readonly int[] m_BlockFrames = new int[CachedBlocks];
        int m_NextSlot;

        public int Channels { get; protected set; }
        public int Frequency { get; protected set; }
        public long Frames { get; protected set; }

        /// <summary>Decodes frames [frame, frame+count) into buffer at offset (interleaved); returns the frames read.</summary>
        protected abstract int Decode(long frame, float[] buffer, int offset, int count);
        public abstract ClipReader Reopen();
        public abstract void Dispose();

        public int Read(long frame, float[] buffer, int offset, int count)
        {
            lock (m_Lock) return Decode(frame, buffer, offset, count);
        }

        /// <summary>One sample, through a cache of the last few decoded blocks (the mixer reads sample by sample).</summary>
        public float Sample(long frame, int channel)
        {
            lock (m_Lock)
            {
                long index = frame / BlockFrames;
                int slot = Array.IndexOf(m_BlockIndex, index);
                if (slot < 0)
                {
                    slot = m_NextSlot; m_NextSlot = (m_NextSlot + 1) % CachedBlocks;
                    if (m_Blocks[slot] == null) m_Blocks[slot] = new float[BlockFrames * Channels];
                    long start = index * BlockFrames;
                    m_BlockIndex[slot] = index;
                    m_BlockFrames[slot] = Decode(start, m_Blocks[slot], 0, (int)Math.Min(BlockFrames, Frames - start));
                }
                int at = (int)(frame - index * BlockFrames);
                return at < m_BlockFrames[slot] ? m_Blocks[slot][at * Channels + channel] : 0f;
            }
        }

        /// <summary>Decodes the whole stream into interleaved samples.</summary>
        public float[] ReadAll()
        {
            var data = new float[Frames * Channels];
            long done = 0;
            while (done < Frames)
            {
                int chunk = (int)Math.Min(65536, Frames - done);
                int read = Read(done, data, (int)(done * Channels), chunk);
                if (read <= 0) break;
                done += read;
            }
            return data;
        }

        /// <summary>Opens a decoder for the given type; UNKNOWN looks at the first bytes.</summary>
        public static ClipReader Open(Func<Stream> open, AudioType type)
        {
            if (type == AudioType.UNKNOWN)
            {
                var head = new byte[4];
                using (Stream s = open()) { int n = s.Read(head, 0, 4); if (n < 4) throw new InvalidDataException("Audio data is too short"); }
                string magic = Encoding.ASCII.GetString(head);
                // Any header other than RIFF or OggS goes to the MPEG decoder, while Unity's
                // importer also reads AIFF.
                type = magic == "RIFF" ? AudioType.WAV : magic == "OggS" ? AudioType.OGGVORBIS : AudioType.MPEG;
            }
            switch (type)
            {
                case AudioType.WAV: return new WavReader(open);
                case AudioType.OGGVORBIS: return new VorbisClipReader(open);
                case AudioType.MPEG: return new MpegClipReader(open);
                default: throw new NotSupportedException("Audio type " + type + " is not supported");
            }
        }
    }

    /// <summary>RIFF WAVE: PCM 8/16/24/32-bit and IEEE float 32/64-bit (also in WAVE_FORMAT_EXTENSIBLE).</summary>
    internal sealed class WavReader : ClipReader
    {
        readonly Func<Stream> m_Open;
        readonly Stream m_Stream;
        readonly long m_DataOffset;
        readonly int m_BlockAlign, m_Bits;
        readonly bool m_Float;
        byte[] m_Bytes = Array.Empty<byte>();

        public WavReader(Func<Stream> open)
        {
            m_Open = open;
            m_Stream = open();
            try
            {
                var r = new BinaryReader(m_Stream, Encoding.ASCII, true);
                if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a RIFF file");
                r.ReadUInt32();
                if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file");
                int format = 0; bool haveFormat = false;
                while (true)
                {
                    if (m_Stream.Position + 8 > m_Stream.Length) throw new InvalidDataException("WAVE file has no data chunk");
                    string id = new string(r.ReadChars(4));
                    uint size = r.ReadUInt32();
                    long next = m_Stream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        format = r.ReadUInt16();
                        Channels = r.ReadUInt16();
                        Frequency = (int)r.ReadUInt32();
                        r.ReadUInt32();
                        m_BlockAlign = r.ReadUInt16();
                        m_Bits = r.ReadUInt16();
                        if (format == 0xFFFE && size >= 40)
                        {
                            r.ReadUInt16(); r.ReadUInt16(); r.ReadUInt32();
                            format = r.ReadUInt16();
                        }
                        haveFormat = true;
                    }
                    else if (id == "data")
                    {
                        if (!haveFormat) throw new InvalidDataException("WAVE data chunk before its format");
                        m_DataOffset = m_Stream.Position;
                        long bytes = Math.Min(size, m_Stream.Length - m_DataOffset);
                        Frames = m_BlockAlign > 0 ? bytes / m_BlockAlign : 0;
                        break;
                    }
                    m_Stream.Position = next;
                }
                if (format == 3) m_Float = true;
                else if (format != 1) throw new NotSupportedException("WAVE format " + format + " is not supported");
                if (Channels <= 0 || Frequency <= 0 || m_BlockAlign != Channels * (m_Bits / 8) ||
                    (m_Float ? m_Bits != 32 && m_Bits != 64 : m_Bits != 8 && m_Bits != 16 && m_Bits != 24 && m_Bits != 32))
                    throw new InvalidDataException("Unsupported WAVE layout");
            }
            catch { m_Stream.Dispose(); throw; }
        }

        protected override int Decode(long frame, float[] buffer, int offset, int count)
        {
            if (frame >= Frames) return 0;
            count = (int)Math.Min(count, Frames - frame);
            int need = count * m_BlockAlign;
            if (m_Bytes.Length < need) m_Bytes = new byte[need];
            m_Stream.Position = m_DataOffset + frame * m_BlockAlign;
            int got = 0;
            while (got < need) { int n = m_Stream.Read(m_Bytes, got, need - got); if (n <= 0) break; got += n; }
            int frames = got / m_BlockAlign, values = frames * Channels, bytesPer = m_Bits / 8;
            for (int i = 0; i < values; i++)
            {
                int p = i * bytesPer;
                float v;
                if (m_Float) v = m_Bits == 32 ? BitConverter.ToSingle(m_Bytes, p) : (float)BitConverter.ToDouble(m_Bytes, p);
                else switch (m_Bits)
                {
                    case 8: v = (m_Bytes[p] - 128) / 128f; break;
                    case 16: v = (short)(m_Bytes[p] | m_Bytes[p + 1] << 8) / 32768f; break;
                    case 24: v = ((m_Bytes[p] << 8 | m_Bytes[p + 1] << 16 | m_Bytes[p + 2] << 24) >> 8) / 8388608f; break;
                    default: v = BitConverter.ToInt32(m_Bytes, p) / 2147483648f; break;
                }
                buffer[offset + i] = v;
            }
            return frames;
        }

        public override ClipReader Reopen() => new WavReader(m_Open);
        public override void Dispose() => m_Stream.Dispose();
    }

    /// <summary>A compressed stream read front to back: the decoders' own seeking does not land on the exact sample, so a read
    /// ahead decodes and drops the samples in between, and a read behind starts again from the beginning.</summary>
    internal abstract class SequentialClipReader : ClipReader
    {
        long m_Next; // frame the decoder produces next
        float[] m_Skip;

        /// <summary>Decodes up to count frames from the current position; returns the frames decoded.</summary>
        protected abstract int ReadNext(float[] buffer, int offset, int count);
        /// <summary>Goes back to the first frame.</summary>
        protected abstract void Restart();

        int ReadFully(float[] buffer, int offset, int count)
        {
            int want = count * Channels, got = 0;
            while (got < want)
            {
                int n = ReadNext(buffer, offset + got, (want - got) / Channels);
                if (n <= 0) break;
                got += n * Channels;
            }
            m_Next += got / Channels;
            return got / Channels;
        }

        protected override int Decode(long frame, float[] buffer, int offset, int count)
        {
            if (frame >= Frames) return 0;
            if (frame < m_Next) { Restart(); m_Next = 0; }
            while (m_Next < frame)
            {
                if (m_Skip == null) m_Skip = new float[4096 * Channels];
                if (ReadFully(m_Skip, 0, (int)Math.Min(4096, frame - m_Next)) == 0) return 0;
            }
            return ReadFully(buffer, offset, (int)Math.Min(count, Frames - frame));
        }
    }

    /// <summary>MPEG audio (MP3) through NLayer.</summary>
    internal sealed class MpegClipReader : SequentialClipReader
    {
        readonly Func<Stream> m_Open;
        NLayer.MpegFile m_File;

        public MpegClipReader(Func<Stream> open)
        {
            m_Open = open;
            m_File = OpenFile();
            Channels = m_File.Channels;
            Frequency = m_File.SampleRate;
            // Length counts the decoded float output in bytes.
            Frames = m_File.Length / (sizeof(float) * Math.Max(1, Channels));
            if (Channels <= 0 || Frequency <= 0 || Frames <= 0) { m_File.Dispose(); throw new InvalidDataException("No MPEG audio frames found"); }
        }

        NLayer.MpegFile OpenFile()
        {
            Stream stream = m_Open();
            try { return new NLayer.MpegFile(stream); }
            catch { stream.Dispose(); throw; }
        }

        protected override int ReadNext(float[] buffer, int offset, int count) => m_File.ReadSamples(buffer, offset, count * Channels) / Channels;
        protected override void Restart() { m_File.Dispose(); m_File = OpenFile(); }
        public override ClipReader Reopen() => new MpegClipReader(m_Open);
        public override void Dispose() => m_File.Dispose();
    }

    /// <summary>Ogg Vorbis through NVorbis.</summary>
    internal sealed class VorbisClipReader : SequentialClipReader
    {
        readonly Func<Stream> m_Open;
        NVorbis.VorbisReader m_Reader;

        public VorbisClipReader(Func<Stream> open)
        {
            m_Open = open;
            m_Reader = OpenReader();
            Channels = m_Reader.Channels;
            Frequency = m_Reader.SampleRate;
            Frames = m_Reader.TotalSamples;
            if (Channels <= 0 || Frequency <= 0 || Frames <= 0) { m_Reader.Dispose(); throw new InvalidDataException("No Vorbis audio found"); }
        }

        NVorbis.VorbisReader OpenReader()
        {
            Stream stream = m_Open();
            try { return new NVorbis.VorbisReader(stream, true); }
            catch { stream.Dispose(); throw; }
        }

        protected override int ReadNext(float[] buffer, int offset, int count) => m_Reader.ReadSamples(buffer, offset, count * Channels) / Channels;
        protected override void Restart() { m_Reader.Dispose(); m_Reader = OpenReader(); }
        public override ClipReader Reopen() => new VorbisClipReader(m_Open);
        public override void Dispose() => m_Reader.Dispose();
    }
}
