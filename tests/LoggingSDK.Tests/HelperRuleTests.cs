/*
 * Pins down rules of CmdHelper, CryptoHelper and LoggerPath that other code relies on: how
 * arguments are quoted, how process output comes back, the byte layout of RSA encryption and how
 * special folder names are matched.
 */
using LoggingSDK.Helpers;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace LoggingSDK.Tests
{
    public class HelperRuleTests
    {
        [Fact]
        public void QuoteArgumentStripsQuotesAndWrapsNullAsEmpty()
        {
            Assert.Equal("\"ab\"", CmdHelper.QuoteArgument("a\"b"));
            Assert.Equal("\"\"", CmdHelper.QuoteArgument(null));
        }

        [Fact]
        public async Task ExecuteReportsWhetherTheProcessRanAndReturnsItsOutput()
        {
            Assert.False(CmdHelper.Execute("/no/such/program", ""));
            // Output comes back without its trailing newline, and with Environment.NewLine between
            // lines.
            Assert.Equal("one two", CmdHelper.ExecuteAndGetOutput("/bin/echo", "one two"));
            Assert.Equal("one" + Environment.NewLine + "two", CmdHelper.ExecuteAndGetOutput("/bin/sh", "-c \"echo one; echo two\"", true));

            // More on stderr than its pipe holds, before stdout ends.
            var noisy = Task.Run(() => CmdHelper.ExecuteAndGetOutput("/bin/sh", "-c \"head -c 100000 /dev/zero | tr '\\0' x >&2; echo done\""));
            // Racing against a 20-second delay turns a pipe deadlock into a failed assertion
            // instead of a hung test run.
            Assert.Same(noisy, await Task.WhenAny(noisy, Task.Delay(TimeSpan.FromSeconds(20))));
            Assert.Equal("done", await noisy);
        }

        [Theory]
        [InlineData(1024)]
        [InlineData(2048)]
        public void RsaEncryptLayoutIsWhatRsaDecryptReadsWithTheKeysBlockSize(int keySize)
        {
            using (var rsa = new RSACryptoServiceProvider(keySize))
            {
                byte[] plain = Encoding.UTF8.GetBytes("ETW trace " + new string('x', 100));
                byte[] encrypted = CryptoHelper.RsaEncrypt(plain, rsa.ToXmlString(false));

                // The 110 plain bytes fit this as 112 (the next multiple of 16) plus two RSA
                // blocks of keySize/8 bytes; for 1024 bits that is 112 + 2 × 128 = 368.
                Assert.Equal(112 + 2 * keySize / 8, encrypted.Length);
                Assert.Equal(plain, CryptoHelper.RsaDecrypt(encrypted, rsa.ToXmlString(true)));
            }
        }

        [Fact]
        public void GetSpecialFolderMatchesTheExactNameAndFallsBackToDesktop()
        {
            Assert.Equal(Environment.SpecialFolder.CommonApplicationData, LoggerPath.GetSpecialFolder("CommonApplicationData"));
            // Matching is exact, so a lowercase name falls back to Desktop just as null does.
            Assert.Equal(Environment.SpecialFolder.Desktop, LoggerPath.GetSpecialFolder("commonapplicationdata"));
            Assert.Equal(Environment.SpecialFolder.Desktop, LoggerPath.GetSpecialFolder(null));
        }
    }
}
