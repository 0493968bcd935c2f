using System;
using System.IO;
using System.Linq;
using welsaLix.LivePatch;
using Xunit;

namespace welsaLix.Tests.Dialogs
{
    // PatchedEcu's log is static: its tests run one after the other.
    [Collection("Live patch")]
    public class PatchedEcuTests : IDisposable
    {
        private readonly string input = Path.GetTempFileName(), output = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(input);
            File.Delete(output);
        }

        private static PatchedEcu.PatchConfiguration Configuration()
        {
            var configuration = new PatchedEcu.PatchConfiguration
            {
                BrandGroup = "VAG",
                Name = "MED17",
                Pattern = new PatternCatalog.PatternEntry { Pattern = "12 34 00 00 56", Mask = "xx??x" },
                Signature = new byte[] { 0xB7, 0x1F },
                type = new[] { PatchType.FAST_LOGGER },
            };
            configuration.Payloads[PatchType.FAST_LOGGER] = new byte[] { 0xA1, 0xA2, 0xA3 };
            configuration.Definitions[PatchType.FAST_LOGGER] = "/begin MEASUREMENT FastLogger \"\" UBYTE NO_COMPU_METHOD 0 0 0 255 /end MEASUREMENT";
            return configuration;
        }

        // A bdc image: code with the hook pattern, then erased flash.
        private static byte[] Image(bool withHook)
        {
            byte[] image = Enumerable.Repeat((byte)0xFF, 64).ToArray();
            byte[] code = withHook ? new byte[] { 0, 0x12, 0x34, 0xAA, 0xBB, 0x56, 0 } : new byte[] { 0, 0x12, 0x35, 0xAA, 0xBB, 0x56, 0 };
            code.CopyTo(image, 3);
            return image;
        }

        [Fact]
        public void PatchGoesIntoFreeSpaceAndTheHookPointsAtIt()
        {
            File.WriteAllBytes(input, Image(true));

            Assert.Equal(0, PatchedEcu.ApplyPatch(Configuration(), input, output));

            byte[] patched = File.ReadAllBytes(output);
            Assert.Equal(new byte[] { 0xA1, 0xA2, 0xA3, 0xB7, 0x1F }, patched.Skip(16).Take(5));   // first aligned erased region
            Assert.Equal(new byte[] { 0x12, 0x34, 16, 0, 0x56 }, patched.Skip(4).Take(5));           // '?' bytes = payload offset
            Assert.Contains("0x00000010", PatchedEcu.GetPatchLog());

            // the signature marks it: a second patch is refused
            Assert.Equal(2, PatchedEcu.ApplyPatch(Configuration(), output, input));
            Assert.Contains("already patched", PatchedEcu.GetPatchLog());
        }

        [Fact]
        public void NoPatternNoPatch()
        {
            File.WriteAllBytes(input, Image(false));
            File.Delete(output);

            Assert.Equal(1, PatchedEcu.ApplyPatch(Configuration(), input, output));

            Assert.Contains("pattern not found", PatchedEcu.GetPatchLog());
            Assert.False(File.Exists(output));
        }

        [Theory]
        [InlineData("/begin PROJECT P \"\"\n/begin MODULE M \"\"\n/end MODULE\n/end PROJECT\n", 0)]
        [InlineData("/begin PROJECT P \"\"\n/end PROJECT\n", 1)]
        public void DefinitionPatchAddsTheMeasurementsToTheModule(string a2l, int expected)
        {
            File.WriteAllText(input, a2l);

            Assert.Equal(expected, PatchedEcu.ApplyDefinitionPatch(Configuration(), input, output));

            if (expected == 0)
            {
                string patched = File.ReadAllText(output);
                Assert.True(patched.IndexOf("FastLogger") < patched.IndexOf("/end MODULE"));
            }
        }
    }
}
