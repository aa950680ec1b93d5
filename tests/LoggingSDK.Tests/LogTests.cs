/*
 * Checks Log's masking helpers and the line format that Write and WriteBytes hand to LogUpdated
 * subscribers.
 */
using LoggingSDK.Diagnostics;
using System.Collections.Generic;
using Xunit;

namespace LoggingSDK.Tests
{
    public class LogTests
    {
        [Fact]
        public void MaskStringHidesTheFirstTwoOfEveryFourCharacters()
        {
            Assert.Equal("**cd**g", Log.MaskString("abcdefg"));
            // A lone fifth character stays visible, while the trailing three characters of
            // "abcdefg" lose their first two.
            Assert.Equal("**cde", Log.MaskString("abcde"));
            Assert.Equal("**cd**gh", Log.MaskString("abcdefgh"));
        }

        [Fact]
        public void MaskUserNameFromPathHidesOnlyTheProfileName()
        {
            Assert.Equal(@"C:\Users\****\Documents\a.zip", Log.MaskUserNameFromPath(@"C:\Users\bob\Documents\a.zip"));
            // Only the segment after Users is masked, matched without regard to case and always as
            // four asterisks, and only when another segment follows it.
            Assert.Equal(@"d:\users\****\x", Log.MaskUserNameFromPath(@"d:\users\Alice\x"));
            Assert.Equal(@"C:\Users\bob", Log.MaskUserNameFromPath(@"C:\Users\bob"));
            Assert.Equal(@"C:\Temp\bob\x", Log.MaskUserNameFromPath(@"C:\Temp\bob\x"));
        }

        [Fact]
        public void WritePrefixesTagFileMethodAndLineAndWriteBytesClampsToTheBuffer()
        {
            var lines = new List<string>();
            void OnLog(object sender, string line) => lines.Add(line);
            Log.LogUpdated += OnLog;
            try
            {
                Log.Write("hello", "Method", System.IO.Path.Combine("src", "Some.cs"), 12);
                // Offset 1 with count 5 runs past the three-byte array, so only FF and 01 are
                // expected, each followed by a space.
                Log.WriteBytes(new byte[] { 0x0A, 0xFF, 0x01 }, 1, 5, "M", "F.cs", 3);
            }
            finally
            {
                Log.LogUpdated -= OnLog;
            }

            Assert.Equal(2, lines.Count);
            Assert.EndsWith("[Some] [Method] (12) hello", lines[0]);
            Assert.StartsWith("[" + Log.Tag + "] ", lines[0]);
            Assert.EndsWith("[F] [M] (3) FF 01 ", lines[1]);
        }
    }
}
