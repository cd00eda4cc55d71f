/*
 * Checks that clsEvaluateInstructions.decompress turns reply frames into instruction bytes: plain
 * frames, Brotli frames and one-byte status codes.
 */
using System.IO;
using System.Text;
using MobileKasseReports.Classes;
using Xunit;

namespace MobileKasseReports.Tests
{
    /// <summary>Reply frames as the server sends them: [flag][payload][one trailing byte].</summary>
    public class DecompressTests
    {
        static DecompressTests()
        {
            // Code page 1252 can only be used on .NET Core after this provider is registered;
            // without it GetEncoding(1252) throws.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        static byte[] Rahmen(byte flag, byte[] payload)
        {
            var ms = new MemoryStream();
            ms.WriteByte(flag);
            ms.Write(payload);
            // The trailing byte that decompress has to drop together with the flag.
            ms.WriteByte(0);
            return ms.ToArray();
        }

        [Fact]
        public void PlainFrameGivesThePayloadWithoutFlagAndTrailingByte()
        {
            byte[] text = Encoding.GetEncoding(1252).GetBytes("SHOW-DBOXDIV\r\nAuswertung für Kasse");

            Assert.Equal(text, clsEvaluateInstructions.decompress(Rahmen(0, text), false));
        }

        [Fact]
        public void BrotliFrameIsDecompressed()
        {
            byte[] text = Encoding.GetEncoding(1252).GetBytes("MBOX-O-I\r\nHallo\r\nNEWINST\r\nSHOW-REPORT");
            byte[] packed = new byte[1024];
            // TryCompress returns false if the 1024-byte buffer is too small; the frame uses only
            // the first length bytes.
            Assert.True(System.IO.Compression.BrotliEncoder.TryCompress(text, packed, out int length));

            Assert.Equal(text, clsEvaluateInstructions.decompress(Rahmen(1, packed[..length]), false));
        }

        [Theory]
        [InlineData(1, "GETDATA")]
        [InlineData(2, "RETRY")]
        [InlineData(3, "LOST-CONNECTION")]
        public void OneByteStatusCodesBecomeInstructions(byte code, string instruction)
        {
            // A frame of a single byte is read as a status code, not as a flag followed by a
            // payload.
            Assert.Equal(instruction, Encoding.ASCII.GetString(clsEvaluateInstructions.decompress(new[] { code }, false)));
        }
    }
}
