/*
 * Tests Utility helpers on their own, without a host or backend: the SHA-256 hex digest, email
 * validation and the QR code image file. It also carries the assembly-wide attribute that turns
 * off parallel test runs.
 */
using System.IO;
using System.Threading.Tasks;
using QRCoder;
using SkiaSharp;
using Xunit;

// The app keeps its state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GptMate.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void ComputeSHA256Hash_GivesTheKnownLowerCaseDigest()
        {
            // The expected value is the known SHA-256 digest of "abc" written in lower-case hex.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Utility.ComputeSHA256Hash("abc"));
        }

        [Fact]
        public void IsValidEmail_AcceptsAnAddressAndRefusesOneWithoutADomain()
        {
            Assert.True(Utility.IsValidEmail("new.user@mail.example"));
            // A domain without a dot is refused, and so is the empty string.
            Assert.False(Utility.IsValidEmail("new.user@mail"));
            Assert.False(Utility.IsValidEmail(""));
        }

        [Fact]
        public async Task GenerateQRCodeImage_WritesAPngOfTwentyPixelsAModule()
        {
            const string url = "https://promo.example/ABC123";
            // The helper writes the image to a file and returns its path; the test deletes that
            // file at the end.
            var path = await Utility.GenerateQRCodeImage(url);

            int modules = new QRCodeGenerator().CreateQrCode(url, QRCodeGenerator.ECCLevel.L).ModuleMatrix.Count;
            using var codec = SKCodec.Create(path);
            Assert.Equal(SKEncodedImageFormat.Png, codec.EncodedFormat);
            // Twenty pixels per module, in both width and height, means the image is square and
            // sized by the code's module count.
            Assert.Equal(modules * 20, codec.Info.Width);
            Assert.Equal(modules * 20, codec.Info.Height);
            File.Delete(path);
        }
    }
}
