using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ToucanApi.Tests
{
    /// <summary>
    /// Toucan and the stand-in camera hold static state, so every test stays in this one class and
    /// runs one after another.
    /// </summary>
    public class ToucanTests
    {
        [Fact]
        public void TestRunTimesTenCapturesAndTheTotal()
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                Test.DoAsync();
            }
            finally
            {
                Console.SetOut(console);
            }
            string text = output.ToString();
            Assert.Contains("FtdiDeviceCount = 2", text);
            Assert.Contains("setYBinning = 53 E0 02 A2 80 50", text);
            Assert.Equal(10, Regex.Matches(text, @"^diff = \d+, time = \d+\r?$", RegexOptions.Multiline).Count);
            Assert.Matches(@"time = 10\r?\ntotal = \d+\r?\n$", text);
        }
    }
}
