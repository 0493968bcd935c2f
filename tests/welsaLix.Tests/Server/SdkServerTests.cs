using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using braviLin.Client.Sdk;
using welsaLix.Files;
using welsaLix.Tools.Server;
using Xunit;

namespace welsaLix.Tests.Server
{
    [Collection("braviLin server")]
    public class SdkServerTests
    {
        private readonly ServerFixture fixture;

        public SdkServerTests(ServerFixture fixture)
        {
            this.fixture = fixture;
            fixture.SignOut();
        }

        [Fact]
        public void SignInByOtpIsRefused()
        {
            Assert.False(Profile.sendOtp("0A1B2C3D"));
            Assert.False(Profile.authenticate("123456"));
            Assert.False(Profile.authenticated);
        }

        [Fact]
        public void LicenceIsSyncedToTheProfile()
        {
            fixture.SignIn();
            fixture.Write("license.json", System.Text.Encoding.UTF8.GetBytes(@"{""data"": {""welsalix_type"": ""Master"",
                ""serial_number"": ""0A1B2C3D"", ""device_hash"": ""ab12"", ""name"": ""Garage Nord"", ""email"": ""nord@example.org"",
                ""expires_at"": ""2030-01-31T00:00:00"", ""created_at"": ""2024-01-01T00:00:00"", ""first_contact_at"": ""2024-01-02T00:00:00"",
                ""master"": {""serial_number"": ""0A1B2C3D"", ""device_hash"": ""ab12"", ""welsalix_type"": ""Master""},
                ""slaves"": [{""serial_number"": ""11223344"", ""welsalix_type"": ""Meditag"", ""name"": ""Garage Sud""}],
                ""environments"": [{""name"": ""Beta"", ""default"": false}]}}"));

            Profile.refresh();

            Assert.Equal("Master", Helper.GetDeviceType());
            Assert.Equal("Garage Nord", Helper.GetDeviceOwnerName());
            Assert.Equal("0A1B2C3D", Helper.GetMasterSerialNumber());
            Assert.Equal(new[] { "11223344" }, Helper.GetSlaves().Select(d => d.serial_number));
            Assert.Equal("Garage Sud", Helper.GetSlaves()[0].name);
            Assert.Equal(new DateTime(2030, 1, 31), Profile.License.expires_at);
            Assert.NotNull(Profile.Environment.get("Beta"));
        }

        [Fact]
        public void EncodingKeysNeedTheLicence()
        {
            string status = Helper.GetEncodingKey("Permanent", new[] { "0A1B2C3D" }, out byte[] headerKey, out byte[] key);

            Assert.Equal("Invalid Error, cannot compute encoding", status);
            Assert.Null(key);
        }

        [Fact]
        public void SdkLogEntryDoesNotCarryItsKeyInClear()
        {
            var entry = new EncryptedPayloadWriter();
            entry.StreamWriter.Write("request sent");

            Assert.Equal(0, Convert.ToInt32(entry.ToString().Substring(0, 4), 16));    // no server key here: no key is written
        }

        [Fact]
        public void EncodingKeyPairRoundTrips()
        {
            fixture.SignIn();

            Assert.Null(Helper.GetEncodingKey("Permanent", new[] { "0A1B2C3D" }, out byte[] headerKey, out byte[] key));
            Assert.Null(Helper.GetDecodingKeyFromHeaderKey(headerKey, out byte[] decoded));
            Assert.Equal(32, key.Length);
            Assert.Equal(key, decoded);

            Assert.Equal("Unknown encryption", Helper.GetDecodingKeyFromHeaderKey(new byte[16], out decoded));
        }

        [Fact]
        public void ListedProtocolFileDownloadsWithItsMd5()
        {
            fixture.SignIn();
            ProtocolFile listed = ProtocolFile.all("EDC17").Single();

            Assert.Equal(0, Download.DownloadProtocolFileIfExist("EDC17", listed.name, out byte[] data));
            Assert.Equal(listed.md5, Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant());
            Assert.Equal(new byte[] { 9, 8, 7, 6, 5 }, data);
        }

        [Fact]
        public void PakProtocolFileIsUnpacked()
        {
            fixture.SignIn();
            byte[] original = System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("EDC17 flash layout ", 50)));
            fixture.Write("protocol-files/EDC17/layout.pak", Lzma(original));

            Assert.Equal(0, Download.DownloadPakProtocolFileIfExist("EDC17", "layout.pak", out byte[] data));
            Assert.Equal(original, data);
        }

        private static byte[] Lzma(byte[] data)
        {
            using (var packed = new MemoryStream())
            {
                var encoder = new SharpCompress.Compressors.LZMA.LzmaStream(new SharpCompress.Compressors.LZMA.LzmaEncoderProperties(), false, packed);
                encoder.Write(data, 0, data.Length);
                encoder.Dispose();
                return encoder.Properties.Concat(BitConverter.GetBytes((long)data.Length)).Concat(packed.ToArray()).ToArray();
            }
        }

        [Fact]
        public void HelpLinkCarriesAServerToken()
        {
            fixture.SignIn();

            Assert.Equal(0, welsaLix.Tools.Server.Help.GetHelpToken("VAG", "Bosch", "EDC17C46", "TC1796", "OBD", out string link));
            Assert.Matches("^" + welsaLix.Tools.Server.Common.BaseHelpPath + "\\?token=[0-9a-f]{32}&bg=VAG&s=Bosch&cu=EDC17C46&p=TC1796&m=OBD$", link);
        }

        [Theory]
        [InlineData("vag/edc17.bin", 0, "default")]
        [InlineData("vag/missing.bin", 10, "")]
        public void ProtocolModuleDownloads(string path, int expected, string environment)
        {
            fixture.SignIn();

            Assert.Equal(expected, Download.DownloadProtocolModuleIfExist(path, out string env, out byte[] data));
            Assert.Equal(environment, env);
            Assert.Equal(expected == 0 ? 4 : 0, data.Length);
        }

        [Theory]
        [InlineData("read", new[] { "0x1000", "64" }, 0, "read(0x1000,64)")]
        [InlineData("", new string[0], 3, "EMPTY_COMMAND\nNo command name")]
        public void DistantJobReturnsTheServerAnswer(string name, string[] args, int expected, string result)
        {
            fixture.SignIn();

            Assert.Equal(expected, DistantJobs.ExecuteCommand(name, args, out string answer));
            Assert.Equal(result, answer);
        }

        [Fact]
        public void TransactionIsOpenedAndClosedOnTheServer()
        {
            fixture.SignIn();
            var transaction = new Transactions(Transactions.ReadFlashTransactionName, "VAG", "EDC17");

            Assert.Equal(0, transaction.BeginTransaction(Transactions.ReadFlashTransactionName));
            transaction.AppendToTransaction("read 2 MB");
            Assert.Equal(0, transaction.EndTransaction(1));
            Assert.Equal(1, transaction.EndTransaction(1));
        }

        [Theory]
        [InlineData(-1, null)]
        [InlineData(-20, "Error downloading file")]
        [InlineData(6, "Unknown encryption")]
        [InlineData(0, "Error downloading file")]
        public void FileEncodedForSlavesDecodesBackOrIsRefused(int damageAt, string error)
        {
            fixture.SignIn();
            byte[] original = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            string path = Path.Combine(fixture.Data, Guid.NewGuid().ToString("N") + ".sbdc");

            Assert.True(WelsaLixDataContainer.ExportFileForSlaves(path, original, new[] { "0A1B2C3D" }, "Permanent"));
            if (damageAt != -1)
            {
                byte[] file = File.ReadAllBytes(path);
                file[damageAt < 0 ? file.Length + damageAt : damageAt] ^= 0x5A;
                File.WriteAllBytes(path, file);
            }

            Assert.Equal(error == null, WelsaLixDataContainer.ImportFileFromSlave(path, out byte[] decoded));
            Assert.Equal(error == null ? original : null, decoded);
            if (error != null)
                Assert.Equal(error, WelsaLixDataContainer.GetImportErrorDescription());
        }
    }
}
