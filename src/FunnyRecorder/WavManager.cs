using System.IO;
using System.Text;

namespace FunnyRecorder
{
    /// <summary>
    /// Writes the canonical 44-byte header of a 16-bit mono PCM WAV in front of the recorded samples, and
    /// fills in its sizes once the samples are written.
    /// </summary>
    public class WavManager
    {
        #region Data

        const short channels = 1;
        const short bitsPerSample = 16;

        #endregion

        #region Public methods

        /// <summary>
        /// Writes the header at the stream's position. The RIFF and data sizes are 0 until
        /// UpdateWavHeader fills them in.
        /// </summary>
        public void WriteWavHeader(Stream stream, int sampleRate)
        {
            short blockAlign = channels * bitsPerSample / 8;
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII, true))
            {
                // RIFF chunk
                writer.Write("RIFF".ToCharArray());
                writer.Write(0);
                writer.Write("WAVE".ToCharArray());
                // format chunk
                writer.Write("fmt ".ToCharArray());
                writer.Write(16);
                writer.Write((short)1);
                writer.Write(channels);
                writer.Write(sampleRate);
                writer.Write(sampleRate * blockAlign);
                writer.Write(blockAlign);
                writer.Write(bitsPerSample);
                // data chunk
                writer.Write("data".ToCharArray());
                writer.Write(0);
            }
        }

        /// <summary>
        /// Sets the RIFF size (the stream's length less 8) and the data size (the length less the
        /// 44 header bytes). The stream's position is kept.
        /// </summary>
        public void UpdateWavHeader(Stream stream)
        {
            long position = stream.Position;
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII, true))
            {
                writer.Seek(4, SeekOrigin.Begin);
                writer.Write((int)stream.Length - 8);
                writer.Seek(40, SeekOrigin.Begin);
                writer.Write((int)stream.Length - 44);
            }
            stream.Position = position;
        }

        #endregion
    }
}
