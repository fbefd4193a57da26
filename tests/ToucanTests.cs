/*
 * Drives the Toucan camera API end to end against the FTDI class in FTD2XX_NET, whose camera state
 * is static, and checks what comes back as JSON or console text. Each test builds a Toucan, calls
 * initDevice to open the channels, sets values through the API and parses the returned JSON to
 * compare against the register values and EEPROM calibration held by that class. Because register
 * contents persist across instances and tests, a value written in one test, such as the exposure
 * count, can still be read after close and reopen. Tests that change the static Unplugged or
 * FifoReadLimit switches restore them in a finally block so later tests see a normal camera.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FTD2XX_NET;
using Newtonsoft.Json.Linq;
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
        public async Task TestRunTimesTenCapturesAndTheTotal()
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Captures console output; the finally block restores the previous writer even if
            // DoAsync throws, so other tests do not write into this StringWriter.
            Console.SetOut(output);
            try
            {
                await Test.DoAsync();
            }
            finally
            {
                Console.SetOut(console);
            }
            string text = output.ToString();
            Assert.Contains("FtdiDeviceCount = 2", text);
            // Matches a register write packet 53 E0 02 setting register A2 to 0x80, the y binning
            // flag that means 263, followed by the ack byte 0x50.
            Assert.Contains("setYBinning = 53 E0 02 A2 80 50", text);
            Assert.Equal(10, Regex.Matches(text, @"^diff = \d+, time = \d+\r?$", RegexOptions.Multiline).Count);
            // The last diff line has time = 10 and the total line must be the final line of
            // output.
            Assert.Matches(@"time = 10\r?\ntotal = \d+\r?\n$", text);
        }

        [Fact]
        public async Task GetNumberOfDevicesCountsBothChannels()
        {
            // Channels A and B of the one camera are listed as separate devices, so the count is
            // 2.
            Assert.Equal(2u, await new Toucan().getNumberOfDevices(""));
        }

        [Fact]
        public async Task InitDeviceOpensUartAndFifo()
        {
            Toucan tc = new Toucan();
            await tc.initDevice("");
            await tc.setExposureTime(200);
            await tc.close("");
            FTDI.Unplugged = true;
            try
            {
                Assert.Equal(0, await tc.initDevice(""));
            }
            finally
            {
                FTDI.Unplugged = false;
            }
            // With both channels closed and reopening failed, the exposure read yields 0.
            Assert.Equal(0L, await tc.getExposureTime(""));

            Assert.Equal(2u, await tc.initDevice(""));
            // The exposure count survives close and reopen because the camera's registers are
            // static.
            Assert.Equal(8000000L, await tc.getExposureTime(""));
            await tc.setYBinning(0);
            int[] frameCell = JObject.Parse((string)await tc.getFrame(0))["frameCell"].ToObject<int[]>();
            // Pixels carry their own index, so cell 1 holds 1 whatever x binning an earlier test
            // left.
            Assert.Equal(1, frameCell[1]);
        }

        [Fact]
        public async Task GetCameraDetailsReadsEepromAndRegisters()
        {
            Toucan tc = new Toucan();
            await tc.initDevice("");
            await tc.setTECEnable(false);
            JObject info = JObject.Parse((string)await tc.getCameraDetails(""));
            Assert.Equal(1234, (int)info["camSerialNo"]);
            Assert.Equal("12/03/24", (string)info["camBuildDate"]);
            Assert.Equal("TC100", (string)info["camBuildCode"]);
            Assert.Equal("2.5", (string)info["camFPGAVer"]);
            Assert.Equal("1.7", (string)info["camMSPVer"]);
            Assert.Equal(512, (int)info["xSize"]);
            Assert.Equal(512, (int)info["ySize"]);
            // With the cooler off the CCD ADC reads 1500, halfway between the 2000 count at 0 °C
            // and the 1000 count at 40 °C, which gives 20.00.
            Assert.Equal("20.00", (string)info["ccdCurrentTemperature"]);
        }

        [Fact]
        public async Task SetExposureTimeWritesTheCountThatGetExposureTimeReads()
        {
            Toucan tc = new Toucan();
            await tc.initDevice("");
            await tc.setXBinning(0);
            await tc.setYBinning(0);
            await tc.setExposureTime(200);
            Assert.Equal(8000000L, await tc.getExposureTime(""));
            JObject frame = JObject.Parse((string)await tc.getFrame(0));
            Assert.Equal(8000000L, (long)frame["exposureTime"]);
            // 200 ms, plus the readout and transfer of 512 x 512 pixels.
            Assert.Equal(828L, (long)frame["timeout"]);
        }

        [Fact]
        public async Task BinningSetsTheNextFrameSize()
        {
            Toucan tc = new Toucan();
            await tc.initDevice("");
            await tc.setXBinning(1);
            await tc.setYBinning(3);
            JObject frame = JObject.Parse((string)await tc.getFrame(0));
            Assert.Equal(256, (int)frame["xDim"]);
            // Binning value n merges n + 1 pixels: 512 / 2 = 256 columns and 512 / 4 = 128 rows.
            Assert.Equal(128, (int)frame["yDim"]);
            Assert.Equal(256 * 128, frame["frameCell"].Count());

            await tc.setYBinning(0x80);
            frame = JObject.Parse((string)await tc.getFrame(0));
            Assert.Equal(263, (int)frame["yBin"]);
            // Setting bit 7 selects a y binning of 263, so 512 / 264 leaves a single row.
            Assert.Equal(512 / 264, (int)frame["yDim"]);
        }

        [Fact]
        public async Task GetFrameDecodesEveryPixelAcrossBlocks()
        {
            Toucan tc = new Toucan();
            await tc.initDevice("");
            await tc.setXBinning(0);
            await tc.setYBinning(0);
            await tc.getCameraDetails("");
            int[] frameCell = JObject.Parse((string)await tc.getFrame(0))["frameCell"].ToObject<int[]>();
            // Each pixel has only two bytes, so index i reads back as i & 0xFFFF.
            Assert.Equal(Enumerable.Range(0, 512 * 512).Select(i => i & 0xFFFF), frameCell);

            // Partial reads of an odd byte count: only the bytes read are decoded, and a pixel's
            // two bytes may fall in two reads.
            FTDI.FifoReadLimit = 1001;
            try
            {
                frameCell = JObject.Parse((string)await tc.getFrame(0))["frameCell"].ToObject<int[]>();
            }
            finally
            {
                FTDI.FifoReadLimit = uint.MaxValue;
            }
            Assert.Equal(Enumerable.Range(0, 512 * 512).Select(i => i & 0xFFFF), frameCell);
        }

        [Fact]
        public async Task SetTECTemperatureSetsTheTarget()
        {
            Toucan tc = new Toucan();
            await tc.initDevice("");
            await tc.getCameraDetails("");
            await tc.setTECTemperature(-10);
            JObject temps = JObject.Parse((string)await tc.getTemperature(""));
            // One DAC step is 40 °C over the 1000 counts between the calibration points.
            Assert.InRange(float.Parse((string)temps["ccdTargetTemperature"]), -10.04f, -9.96f);
            // The board sensor holds 360 sixteenths of a degree, which is 22.50 °C.
            Assert.Equal("22.50", (string)temps["pcbTemperature"]);
        }

        [Fact]
        public async Task SetTECEnableCoolsTheCcdToTheTarget()
        {
            Toucan tc = new Toucan();
            await tc.initDevice("");
            await tc.getCameraDetails("");
            await tc.setTECTemperature(-10);
            await tc.setTECEnable(true);
            JObject temps = JObject.Parse((string)await tc.getTemperature(""));
            // While the cooler is on, the CCD ADC reads the set point registers, so current equals
            // target.
            Assert.Equal((string)temps["ccdTargetTemperature"], (string)temps["ccdCurrentTemperature"]);

            await tc.setTECEnable(false);
            temps = JObject.Parse((string)await tc.getTemperature(""));
            // Turning the cooler off returns the ADC to its 1500 reading, 20.00 °C.
            Assert.Equal("20.00", (string)temps["ccdCurrentTemperature"]);
        }

        [Fact]
        public async Task SetHighGainShowsInTheFrame()
        {
            Toucan tc = new Toucan();
            await tc.initDevice("");
            await tc.setHighGain(false);
            await tc.getCameraDetails("");
            Assert.False((bool)JObject.Parse((string)await tc.getFrame(0))["isHighGain"]);

            await tc.setHighGain(true);
            await tc.getCameraDetails("");
            Assert.True((bool)JObject.Parse((string)await tc.getFrame(0))["isHighGain"]);
        }

        [Fact]
        public async Task CloseClosesBothChannels()
        {
            Toucan tc = new Toucan();
            await tc.initDevice("");
            await tc.setExposureTime(200);
            await tc.close("");
            Assert.Equal(0L, await tc.getExposureTime(""));
            // With the FIFO closed, getFrame ends at once with an empty frame.
            Assert.All(JObject.Parse((string)await tc.getFrame(0))["frameCell"].ToObject<int[]>(), cell => Assert.Equal(0, cell));

            Assert.Equal(2u, await tc.initDevice(""));
            // Reopening reports 2 devices again, and the exposure written before close is still
            // there.
            Assert.Equal(8000000L, await tc.getExposureTime(""));
        }
    }
}
