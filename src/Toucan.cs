/*
 * Drives a camera through two FTDI 2232H ports: commands written as hex text go out over the UART
 * port and get acknowledged replies, while pixel data streams in over the FIFO port. Public
 * methods call private helpers that build register read and write strings, and TxPacket frames,
 * checksums, sends and collects each reply. The port handles, camera info, image detail and
 * calibration factors are static, so every instance shares them. None of the async methods awaits
 * anything, so each finishes on the calling thread before its task returns. initDevice must run
 * first, and the values read by getCameraDetails feed later timeouts, frame sizes and temperature
 * conversions.
 */
using FTD2XX_NET;
using System;
using System.Threading.Tasks;
using ToucanApi.entity;
using Newtonsoft.Json;

namespace ToucanApi
{
    public class Toucan
    {

        /// <summary>
        /// Port whose serial number ends in B; getSingleFrame reads raw pixel bytes from it. Being
        /// static, the open handle is shared by all instances.
        /// </summary>
        private static FTDI FtdiFIFO = new FTDI();
        /// <summary>
        /// Port whose serial number ends in A; every command and reply in TxPacket goes through it.
        /// </summary>
        private static FTDI FtdiUART = new FTDI();
        /// <summary>
        /// Holds only the status of the most recent driver call; each call overwrites it.
        /// </summary>
        private FTDI.FT_STATUS FtStatus;

        /// <summary>
        /// Filled by getCameraStatus and the temperature readers, then serialized by
        /// getCameraDetails and getTemperature.
        /// </summary>
        private static CameraInfo cameraInfo = new CameraInfo();
        /// <summary>
        /// Holds the dimensions, binning and timeout that acquireFrame and calcMaxDelayPerFrameMs
        /// depend on, plus the latest frame.
        /// </summary>
        private static ImageDetail imageDetail = new ImageDetail();
        /// <summary>
        /// Default calibration factors, used until CCDTempCal replaces them with values computed
        /// from the EEPROM counts.
        /// </summary>
        private static float TEC_DAC_gradient = 19.531f;
        private static float TEC_DAC_intercept = -47.248f;
        private static float TEC_ADC_gradient = 9.8320f;
        private static float TEC_ADC_intercept = 163.77f;
        /// <summary>
        /// Set for the length of a capture; getFrame checks it before starting another.
        /// </summary>
        private static  bool isAcquireFrame = false;

        public async Task<object> getNumberOfDevices(string param)
        {
            UInt32 NumDevices = 0;
            // Counts attached devices without opening any port, so it can run before initDevice.
            FtStatus = FtdiUART.GetNumberOfDevices(ref NumDevices);
            return NumDevices;
        }

        /// <summary>
        /// Returns the number of FTDI devices, or 0 if none or if the UART or the FIFO did not open;
        /// the UART setup below runs whether or not a port opened.
        /// </summary>
        public async Task<object> initDevice(string param)
        {

            bool isUARTFound = false;
            bool isFIFOFound = false;
            UInt32 _ftdiDeviceCount = 0;

            FtStatus = FtdiUART.GetNumberOfDevices(ref _ftdiDeviceCount);
            // With no devices present, no port is opened or configured.
            if (_ftdiDeviceCount == 0)
            {
                return 0;
            }

            Console.WriteLine("FtdiDeviceCount = " + _ftdiDeviceCount.ToString());


            FTDI.FT_DEVICE_INFO_NODE[] deviceList = new FTDI.FT_DEVICE_INFO_NODE[_ftdiDeviceCount];

            FtStatus = FtdiUART.GetDeviceList(deviceList);

            string[] deviceSerials = new string[_ftdiDeviceCount];

            int i = 0;

            for (i = 0; i < _ftdiDeviceCount; i++)
            {
                // Only devices whose type name contains 2232H are considered. The first serial
                // ending in A that opens becomes the command port and the first ending in B that
                // opens becomes the data port; once a port has opened, later matches for it are
                // skipped.
                if (deviceList[i].Type.ToString().ToUpper().Contains("2232H"))
                {
                    deviceSerials[i] = deviceList[i].SerialNumber;

                    if (deviceSerials[i].EndsWith("A") && !isUARTFound)
                    {
                        FtStatus = FtdiUART.OpenBySerialNumber(deviceSerials[i]);
                        if (FtStatus == FTDI.FT_STATUS.FT_OK)
                        {
                            isUARTFound = true;
                        }
                        Console.WriteLine("FtStatus1A = " + FtStatus.ToString());
                    }
                    else if (deviceSerials[i].EndsWith("B") && !isFIFOFound)
                    {
                        FtStatus = FtdiFIFO.OpenBySerialNumber(deviceSerials[i]);
                        if (FtStatus == FTDI.FT_STATUS.FT_OK)
                        {
                            isFIFOFound = true;
                        }
                        Console.WriteLine("FtStatus1B = " + FtStatus.ToString());
                    }
                }
            }
            // Both purges drop stale bytes. The UART is set to 115200 baud, 8 data bits, one stop
            // bit, no parity, no flow control with XON 17 and XOFF 19, and a 5000 ms read timeout;
            // TxPacket later lowers the timeout to 20 ms.
            FtStatus = FtdiUART.Purge(Constants.FT_PURGE_RX | Constants.FT_PURGE_TX);
            FtStatus = FtdiUART.SetBaudRate(115200);
            FtStatus = FtdiUART.SetDataCharacteristics(8, 0, 0);
            FtStatus = FtdiUART.SetFlowControl(0, 17, 19);
            FtStatus = FtdiUART.SetTimeouts(5000, 0);
            FtStatus = FtdiFIFO.Purge(Constants.FT_PURGE_RX | Constants.FT_PURGE_TX);
            Console.WriteLine("FtdiDeviceCount = " + _ftdiDeviceCount.ToString());
            // The count is returned here as a boxed UInt32, but the early return gives a boxed
            // Int32 zero.
            return (isUARTFound && isFIFOFound) ? _ftdiDeviceCount : 0;
        }

        public async Task<object> getCameraDetails(string param)
        {
            // getCameraStatus must come first, because it reads the sizes, binning and calibration
            // that later calls rely on.
            getCameraStatus();
            setNumberOfCapture();
            return JsonConvert.SerializeObject(cameraInfo);
        }

        public async Task<object> getFrame(double exposureTime)
        {

            // If the flag is already set, it is cleared and the current detail is returned with an
            // empty frame instead of reading again.
            if(isAcquireFrame)
            {
                isAcquireFrame = false;
                imageDetail.frameCell = new int[0];
                return JsonConvert.SerializeObject(imageDetail);
            }
            isAcquireFrame = true;
            acquireFrame();
            isAcquireFrame = false;

            // The serialized result includes the whole frameCell array as JSON numbers.
            return JsonConvert.SerializeObject(imageDetail);
        }

        public async Task<object> setExposureTime(double integrationTime)
        {

            // The input is scaled by EXP_SCALE, rounded to the nearest integer, and split into
            // five bytes across ED to F1, most significant first. For 200: 200 * 40000 = 8,000,000
            // = 0x7A1200, written as 00, 00, 7A, 12, 00. The byte casts drop any bits above 40.
            Int64 ints = Convert.ToInt64(integrationTime * Constants.EXP_SCALE);

            string byteVal = "ED";
            byte txByte = (byte)(ints >> 32);
            string txText = i2cWriteReg(byteVal, txByte.ToString("X").PadLeft(2, '0'));
            TxPacket(txText, 0);

            byteVal = "EE";
            txByte = (byte)(ints >> 24);
            txText = i2cWriteReg(byteVal, txByte.ToString("X").PadLeft(2, '0'));
            TxPacket(txText, 0);

            byteVal = "EF";
            txByte = (byte)(ints >> 16);
            txText = i2cWriteReg(byteVal, txByte.ToString("X").PadLeft(2, '0'));
            TxPacket(txText, 0);

            byteVal = "F0";
            txByte = (byte)(ints >> 8);
            txText = i2cWriteReg(byteVal, txByte.ToString("X").PadLeft(2, '0'));
            TxPacket(txText, 0);

            byteVal = "F1";
            txByte = (byte)ints;
            txText = i2cWriteReg(byteVal, txByte.ToString("X").PadLeft(2, '0'));
            TxPacket(txText, 0);
            // Stores the scaled count, not the input, so 200 becomes 8,000,000. The timeout
            // computed next uses the sizes and binning already in imageDetail, so it is meaningful
            // only after those have been read.
            imageDetail.exposureTime = ints;
            // The timeout is the exposure in milliseconds plus the readout and transfer estimate.
            imageDetail.timeout = calcMaxDelayPerFrameMs((uint)integrationTime, 0);
            return 0;
        }

        public async Task<object> setYBinning(int binValue)
        {
            // Bit 2 of D2 is cleared before the new bin value is written to A2. getYDim then
            // re-reads size and bin, so yDim matches the hardware.
            resetFPGAregbit(2, "D2");

            string byteVal = "A2";
            // The cast keeps only the low byte, so 256 would write 00. A value with bit 7 set,
            // such as 128, makes getYDim use a bin of 263, giving yDim = ySize / 264, e.g. 512 /
            // 264 = 1.
            byte txByte = (byte)binValue;  // Unbinned.
            string txText = i2cWriteReg(byteVal, txByte.ToString("X").PadLeft(2, '0'));
            Console.WriteLine("setYBinning = " + txText);
            TxPacket(txText, 0);
            getYDim();
            return 0;
        }

        private void resetBufferOfFrame()
        {
            // Writes the low byte of the current yDim to A2, reads D2 and discards the reply, then
            // writes 03 to D2. A yDim of 300 would be written as 2C.
            string byteVal = "A2";
            byte txByte = (byte)imageDetail.yDim;  // Unbinned.
            string txText = i2cWriteReg(byteVal, txByte.ToString("X").PadLeft(2, '0'));
            TxPacket(txText, 0);

            byte[] buffer = new byte[ToucanApi.Constants.RX_BUF_LEN];

            TxPacket(i2cReadReg("D2"), 0);
            buffer = TxPacket(i2cRead(),1);
            TxPacket(i2cWriteReg("D2", "03"), 0);
        }

        public async Task<object> setXBinning(int binValue)
        {
            // Unlike setYBinning, no D2 bit is cleared first. getXDim re-reads the sizes so that
            // xDim follows the new bin.
            string byteVal = "A1";
            byte txByte = (byte)binValue;  // Unbinned.
            string txText = i2cWriteReg(byteVal, txByte.ToString("X").PadLeft(2, '0'));
            Console.WriteLine("setXBinning = " + txText);
            TxPacket(txText, 0);
            getXDim();
            return 0;
        }

        public async Task<object> getExposureTime(string param)
        {
            // Reads ED to F1 most significant first, shifting 8 bits per register, which rebuilds
            // the scaled count setExposureTime wrote. For example, 00 00 7A 12 00 gives 8,000,000,
            // which is 200 * EXP_SCALE. Each register takes a select packet followed by a one-byte
            // read.
            long ints = 0;
            byte[] buffer = new byte[ToucanApi.Constants.RX_BUF_LEN];

            TxPacket(i2cReadReg("ED"), 0);
            buffer = TxPacket(i2cRead(), 1);
            ints += Convert.ToInt64(buffer[0]);

            TxPacket(i2cReadReg("EE"), 0);
            buffer = TxPacket(i2cRead(), 1);
            ints = (ints << 8) + Convert.ToInt64(buffer[0]);

            TxPacket(i2cReadReg("EF"), 0);
            buffer = TxPacket(i2cRead(), 1);
            ints = (ints << 8) + Convert.ToInt64(buffer[0]);

            TxPacket(i2cReadReg("F0"), 0);
            buffer = TxPacket(i2cRead(), 1);
            ints = (ints << 8) + Convert.ToInt64(buffer[0]);

            TxPacket(i2cReadReg("F1"), 0);
            buffer = TxPacket(i2cRead(), 1);
            ints = (ints << 8) + Convert.ToInt64(buffer[0]);
            return ints;
        }

        public async Task<object> setTECTemperature(float temperature)
        {
            // Inverts the DAC calibration and truncates toward zero. With the default factors, 0
            // degrees gives 47.248 / 19.531 = 2.42, so the count is 2. The high byte goes to
            // register 03 and the low byte to 04, so a count of 0x0123 is written as 01 and 23.
            int _tecSetCnt = (int)((temperature - TEC_DAC_intercept) / TEC_DAC_gradient);
            Console.WriteLine("temperature = " + temperature.ToString() + ", _tecSetCnt = " + _tecSetCnt.ToString() + ", TEC_DAC_intercept=" + TEC_DAC_intercept.ToString() + ", TEC_DAC_gradient=" + TEC_DAC_gradient.ToString());
            string byteVal = "03";
            byte txByte = (byte)(_tecSetCnt >> 8);
            string txText = i2cWriteReg(byteVal, txByte.ToString("X").PadLeft(2, '0'));

            TxPacket(txText, 0);


            byteVal = "04";
            txByte = (byte)_tecSetCnt;
            txText = i2cWriteReg(byteVal, txByte.ToString("X").PadLeft(2, '0'));

            TxPacket(txText, 0);


            return 0;
        }

        public async Task<object> getTemperature(string param)
        {
            // Refreshes the three temperature fields with the current calibration factors, without
            // re-reading the EEPROM.
            getPCBTemp();
            getCCDTemp();
            getTECSetPoint();
            return JsonConvert.SerializeObject(cameraInfo);
        }

        public async Task<object> setTECEnable(bool isOn)
        {
            // Bit 0 of FPGA register 00 turns the TEC on when set.
            if (isOn)
            {
                setFPGAregbit(0, "00");
            }
            else {
                resetFPGAregbit(0, "00");
            }
            return 0;

        }

        public async Task<object> setHighGain(bool isHigh)
        {
            // High gain clears bit 7 of register 00, and getFPGAStatus reads that same bit back,
            // with clear meaning high gain.
            if (isHigh)
            {
                resetFPGAregbit(7, "00");
            }
            else
            {
                setFPGAregbit(7, "00");
            }
            return 0;

        }

        public async Task<object> close(string param)
        {
            string serialNumber;
            // The serial numbers are read only for the log lines. After both handles close,
            // initDevice has to open them again before further commands.
            FtdiUART.GetSerialNumber(out serialNumber);
            Console.WriteLine("Close " + serialNumber);
            FtdiUART.Close();

            FtdiFIFO.GetSerialNumber(out serialNumber);
            Console.WriteLine("Close " + serialNumber);
            FtdiFIFO.Close();
            return 0;
        }


        private void getCameraStatus()
        {
            // Order matters here. The EEPROM read supplies the calibration counts that CCDTempCal
            // turns into factors, and the temperature reads after it use those factors. The
            // dimension reads also fill imageDetail for later timeouts and frame sizes.
            getSerNoAndBuildData();
            getFPGAVersion();
            getMSPVersion();
            getXDim();
            getYDim();
            getFPGAStatus();
            CCDTempCal();
            getPCBTemp();
            getCCDTemp();
            getTECSetPoint();
        }



        private void acquireFrame()
        {
             
            // Sets bit 1 of F2 and bits 2 and 7 of D4, each as a separate read-modify-write,
            // before pixel data is read.
            setFPGAregbit(1, "F2");
            setFPGAregbit(2, "D4");
            setFPGAregbit(7, "D4");

            // The buffer is sized from the last xDim and yDim read, so 2048 by 256 gives 524,288
            // cells.
            imageDetail.frameCell = new int[imageDetail.xDim * imageDetail.yDim];
            getSingleFrame();
        }

       
        private void setNumberOfCapture()
        {
            string pDark = "01";
            string sDark = "00";

            // Writes 01 to F8 and FA and 00 to F9 and FB, each time waiting for 10 reply bytes
            // plus acknowledge and checksum.
            TxPacket(i2cWriteReg("F8", pDark), 10);
            TxPacket(i2cWriteReg("F9", sDark), 10);
            TxPacket(i2cWriteReg("FA", pDark), 10);
            TxPacket(i2cWriteReg("FB", sDark), 10);
            return;
        }

        private void getSingleFrame()
        {
            // Each pixel takes two bytes, and reads come in blocks of at most 65536 bytes. For
            // example, 524,288 pixels need 1,048,576 bytes, which is 16 full blocks.
            uint dataToRead = Convert.ToUInt32(imageDetail.frameCell.Length * 2);
            UInt32 blockToRead = 0;
            UInt32 dataRead = 0;
            UInt32 dataCounter = 0;
            UInt32 indexer = 0;
            UInt32 bytesLeft = 0;
            byte[] buffer = new byte[65536];
            bool isHighByte = false;
            byte highByte = 0;

            // Cleared first so that cells not reached when a read stops early stay zero.
            Array.Clear(imageDetail.frameCell, 0, imageDetail.frameCell.Length);
            while (dataCounter < dataToRead)
            {
                bytesLeft = dataToRead - dataCounter;
                if ((bytesLeft / buffer.Length) != 0)
                {
                    blockToRead = (uint)buffer.Length;
                }
                else
                {
                    blockToRead = bytesLeft;
                }
                // Each read may wait the whole estimated frame time from calcMaxDelayPerFrameMs.
                FtStatus = FtdiFIFO.SetTimeouts(Convert.ToUInt32(imageDetail.timeout), 0);
                FtStatus = FtdiFIFO.Read(buffer, blockToRead, ref dataRead);
                // A driver error, or a read that returns no bytes, ends the capture with only the
                // cells decoded so far. The caller is not told.
                if (FtStatus == FTDI.FT_STATUS.FT_OTHER_ERROR)
                {
                    return;
                }
                else if (FtStatus == FTDI.FT_STATUS.FT_IO_ERROR)
                {
                    return;
                }
                else if ((FtStatus == FTDI.FT_STATUS.FT_OK) && (dataRead == 0))
                {
                    return;
                }
                dataCounter = dataCounter + dataRead;
                // Only the bytes read are decoded; the high byte is kept, so a pixel may span two
                // reads.
                for (int j = 0; (j < dataRead) && (indexer < imageDetail.frameCell.Length); j++)
                {
                    // Bytes alternate high then low, so 01 followed by 2C stores 300. The loop
                    // also stops once every cell is filled, and any extra bytes are ignored.
                    isHighByte = !isHighByte;
                    if (isHighByte)
                    {
                        highByte = buffer[j];
                    }
                    else
                    {
                        int cellData = highByte << 8;
                        cellData += buffer[j];
                        imageDetail.frameCell[indexer] = (ushort)cellData;
                        indexer++;
                    }
                }
                blockToRead = 0;
            }
        }

        private void getSerNoAndBuildData()
        {
            byte[] buffer = new byte[ToucanApi.Constants.RX_BUF_LEN];
            bool reset = true;

            TxPacket("4F 53 50", 0);    // Check MSP is in normal operating mode, not bootloader

            // A packet starting with 49 skips the reply checks in TxPacket. The bootloader is
            // entered only when bit 2 of the first reply byte is clear, but the exit command is
            // sent either way.
            buffer = TxPacket("49 50", 1);
            if ((buffer[0] &= System.Convert.ToByte(4)) == 0)
                reset = false;

            if (reset == false)
                TxPacket("4F 51 50", 0);        // Enter bootloader mode

            TxPacket("53 AE 05 01 00 00 02 00 50", 0);    // Select SPI Slave MSP430
            // 18 EEPROM bytes are expected, and the decode below reads indexes 0 to 17.
            buffer = TxPacket("53 AF 12 50", 0x12);	// Read Eeprom Parameters
            TxPacket("4F 52 50", 0);	// Exit bootloader mode

            // Decode Eeprom values
            cameraInfo.camSerialNo = System.Convert.ToInt32(buffer[1] * 256 + buffer[0]);
            // Multi-byte values are little-endian, so bytes 01 and 02 give serial 2 * 256 + 1 =
            // 513. The date is three zero-padded decimal bytes joined with slashes, and the build
            // code is five bytes taken as characters.
            cameraInfo.camBuildDate = buffer[2].ToString().PadLeft(2, '0') + "/" + buffer[3].ToString().PadLeft(2, '0') + "/" + buffer[4].ToString().PadLeft(2, '0');
            cameraInfo.camBuildCode = ((char)buffer[5]).ToString() + ((char)buffer[6]).ToString() + ((char)buffer[7]).ToString() + ((char)buffer[8]).ToString() + ((char)buffer[9]).ToString();

            // Four little-endian pairs follow: ADC counts at 0 and 40 degrees, then DAC counts at
            // 0 and 40 degrees. CCDTempCal turns them into factors.
            cameraInfo.camADCCal0 = System.Convert.ToInt32(buffer[11] * 256 + buffer[10]);
            cameraInfo.camADCCal40 = System.Convert.ToInt32(buffer[13] * 256 + buffer[12]);
            cameraInfo.camDACCal0 = System.Convert.ToInt32(buffer[15] * 256 + buffer[14]);
            cameraInfo.camDACCal40 = System.Convert.ToInt32(buffer[17] * 256 + buffer[16]);
        }

        private void getFPGAVersion()
        {
            byte[] buffer = new byte[ToucanApi.Constants.RX_BUF_LEN];

            // Each FPGA register read takes two packets: one names the register, and the next
            // fetches a single byte. Versions 3 and 12 give "3.12".
            buffer = TxPacket(i2cReadReg("7E"), 0); // Issue i2c command to FPGA and then start up read...
            buffer = TxPacket(i2cRead(), 1);
            cameraInfo.camFPGAVer = System.Convert.ToString(buffer[0]);
            buffer = TxPacket(i2cReadReg("7F"), 0);
            buffer = TxPacket(i2cRead(), 1);
            cameraInfo.camFPGAVer = cameraInfo.camFPGAVer + "." + System.Convert.ToString(buffer[0]);
        }

        private void getMSPVersion()
        {

            byte[] buffer = new byte[ToucanApi.Constants.RX_BUF_LEN];

            // A direct MSP command that expects two data bytes, joined as major.minor.
            buffer = TxPacket("56 50", 2);
            cameraInfo.camMSPVer = System.Convert.ToString(buffer[0]) + "." + System.Convert.ToString(buffer[1]);
        }

        private void getYDim()
        {

            byte[] buffer = new byte[ToucanApi.Constants.RX_BUF_LEN];

            TxPacket(i2cReadReg("B8"), 0);
            buffer = TxPacket(i2cRead(), 1);
            // The size is big-endian across B8 (high byte) and B9 (low byte).
            imageDetail.ySize = buffer[0] << 8;

            TxPacket(i2cReadReg("B9"), 0);
            buffer = TxPacket(i2cRead(), 1);
            imageDetail.ySize |= buffer[0];
            cameraInfo.ySize = imageDetail.ySize;

            TxPacket(i2cReadReg("A2"), 0);
            buffer = TxPacket(i2cRead(), 1);
            imageDetail.yBin = buffer[0];
            // A bin register with bit 7 set is treated as 263, which makes the divisor 264.
            if ((System.Convert.ToByte(imageDetail.yBin) & 0b10000000) != 0)
                imageDetail.yBin = 263;

            // Integer division: ySize 512 with bin 1 gives 256 rows, while bin 0 keeps all 512.
            imageDetail.yDim = (imageDetail.ySize / (imageDetail.yBin + 1));
        }

        private void getXDim()
        {

            byte[] buffer = new byte[ToucanApi.Constants.RX_BUF_LEN];

            TxPacket(i2cReadReg("B4"), 0);
            buffer = TxPacket(i2cRead(), 1);
            imageDetail.xSize = buffer[0] << 8;

            TxPacket(i2cReadReg("B5"), 0);
            buffer = TxPacket(i2cRead(), 1);
            imageDetail.xSize |= buffer[0];
            cameraInfo.xSize = imageDetail.xSize;

            TxPacket(i2cReadReg("A1"), 0);
            buffer = TxPacket(i2cRead(), 1);
            imageDetail.xBin = buffer[0];
            // Same integer division as for Y, but without the bit-7 rule, so xSize 2048 with bin 3
            // gives 512.
            imageDetail.xDim = (imageDetail.xSize / (imageDetail.xBin + 1));
        }

        private void getFPGAStatus()
        {
            byte[] buffer = new byte[ToucanApi.Constants.RX_BUF_LEN];

            TxPacket(i2cReadReg("00"), 0);
            buffer = TxPacket(i2cRead(), 1);
            // Bit 7 clear means high gain, the same bit that setHighGain writes.
            imageDetail.isHighGain = ((buffer[0] & 128) == 0);
        }


        private void getPCBTemp()
        {
            byte[] buffer = new byte[ToucanApi.Constants.RX_BUF_LEN];

            // The register is selected with the write form and data 00 rather than with
            // i2cReadReg, and a one-byte read follows.
            TxPacket(i2cWriteReg("70", "00"), 0);
            buffer = TxPacket(i2cRead(), 1);
            int temp = buffer[0];

            TxPacket(i2cWriteReg("71", "00"), 0);
            buffer = TxPacket(i2cRead(), 1);
            temp = temp * 256 + buffer[0];
            // The 16-bit reading holds whole degrees in bits 4 to 11 and sixteenths in the low 4
            // bits. For bytes 01 98 the value is 408: 408 / 16 = 25, and the low byte of 408 * 16
            // is 0x80, whose top nibble 8 gives 8 * 625 = 5000, shown as 25.50.
            buffer[1] = (byte)(temp * 16);
            buffer[0] = (byte)(temp / 16);
            // A whole part of 128 or more is negative in two's complement, shown as "-(256 -
            // value)" and "16 - fraction", one degree less when the fraction is not zero.
            if (buffer[0] < 128)
            {
                // The fraction digits are sixteenths times 625, padded to four digits and cut to
                // two, so 1 sixteenth shows as .06.
                string realTemp = System.Convert.ToString(buffer[0]) + "." + System.Convert.ToString((buffer[1] / 16) * 625).PadLeft(4, '0').Substring(0, 2);
                cameraInfo.pcbTemperature = realTemp;
            }
            else
            {
                // For a whole part of 255 with fraction 12, this gives 256 - 255 - 1 = 0 and (16 -
                // 12) * 625 = 2500, shown as -0.25.
                string realTemp = System.Convert.ToString("-" + (256 - buffer[0] - (buffer[1] / 16 == 0 ? 0 : 1)).ToString()) + "." + System.Convert.ToString(((16 - (buffer[1] / 16)) % 16) * 625).PadLeft(4, '0').Substring(0, 2);
                cameraInfo.pcbTemperature = realTemp;
            }
        }

        private void getCCDTemp()
        {
            byte[] buffer = new byte[ToucanApi.Constants.RX_BUF_LEN];

            TxPacket(i2cWriteReg("6E", "00"), 0);
            buffer = TxPacket(i2cRead(), 1);
            int temp = buffer[0];
            TxPacket(i2cWriteReg("6F", "00"), 0);
            buffer = TxPacket(i2cRead(), 1);
            temp = temp * 256 + buffer[0];
            // Applies the ADC calibration from CCDTempCal: with gradient 0.02 and intercept -20, a
            // count of 1500 gives 10.00. The F format gives two decimals in the current culture.
            cameraInfo.ccdCurrentTemperature = ((temp * TEC_ADC_gradient) + TEC_ADC_intercept).ToString("F");
        }

        private void getTECSetPoint()
        {
            byte[] buffer = new byte[ToucanApi.Constants.RX_BUF_LEN];

            // Check if TEC is off...
            TxPacket(i2cReadReg("00"), 0);
            buffer = TxPacket(i2cRead(), 1);

            // When bit 0 of register 00 reads as set, setFPGAregbit writes that bit back as set.
            if ((buffer[0] & 1) != 0)
            {
                setFPGAregbit(0, "00");
            }

            TxPacket(i2cReadReg("03"), 0);
            buffer = TxPacket(i2cRead(), 1);
            // Two one-byte reads follow each register selection, and only the second reply is
            // kept.
            buffer = TxPacket(i2cRead(), 1);
            int TECSetPoint = buffer[0];

            TxPacket(i2cReadReg("04"), 0);
            buffer = TxPacket(i2cRead(), 1);
            buffer = TxPacket(i2cRead(), 1);
            int val = (TECSetPoint << 8) + buffer[0];
            // This is the inverse of setTECTemperature: with the default factors, a count of 2
            // gives 2 * 19.531 - 47.248 = -8.19.
            cameraInfo.ccdTargetTemperature = ((val * TEC_DAC_gradient) + TEC_DAC_intercept).ToString("F");
        }


        private string i2cWriteReg(string reg, string data)
        {
            // 53 E0 02 xx yy 50   - Write to MSP i2c long data yy to reg xx.
            string txText = "53 E0 02 " + reg + " " + data + " 50";
            // Register and data must each be exactly two hex digits, because TxPacket parses
            // fields three characters apart. For example, i2cWriteReg("A2", "80") gives "53 E0 02
            // A2 80 50".
            return txText;
        }

        private string i2cReadReg(string reg)
        {
            // 53 E0 01 xx 50 - Let MSP know i2c register to read from MSP

            string txText = "53 E0 01 " + reg + " 50";
            return txText;
        }

        private string i2cRead()
        {
            // 53 E1 01 50 - Read from i2c
            string txText = "53 E1 01 50";

            // Fetches one byte from the register last named by i2cReadReg. Callers pass rxLen 1
            // and take the byte from index 0 of the reply.
            return txText;
        }

        // Set a bit in the FPGA.  Bits are cleared for 0, and set for 1. As per TIMING_SETTINGS file....
        private byte setFPGAregbit(int bit, string reg)
        {
            // Read-modify-write: a value of 0x04 with bit 7 becomes 0x84, written as "84". If the
            // read gets no reply, index 0 of the reply buffer is 0, so only the chosen bit ends up
            // set. Returns the value written.
            byte[] buffer = new byte[ToucanApi.Constants.RX_BUF_LEN];

            TxPacket(i2cReadReg(reg), 0);
            buffer = TxPacket(i2cRead(), 1);
            buffer[0] |= System.Convert.ToByte(1 << bit);
            TxPacket(i2cWriteReg(reg, buffer[0].ToString("X").PadLeft(2, '0')), 0);
            return buffer[0];
        }

        // Clear a bit in the FPGA.  Bits are cleared for 0, and set for 1. As per TIMING_SETTINGS file....
        private byte resetFPGAregbit(int bit, string reg)
        {
            // Clears using the mask 0xFF XOR (1 << bit): bit 2 gives 0xFB, which turns 0x0F into
            // 0x0B. Returns the value written.
            byte[] buffer = new byte[ToucanApi.Constants.RX_BUF_LEN];

            TxPacket(i2cReadReg(reg), 0);
            buffer = TxPacket(i2cRead(), 1);
            buffer[0] &= System.Convert.ToByte(0xFF ^ (1 << bit));
            TxPacket(i2cWriteReg(reg, buffer[0].ToString("X").PadLeft(2, '0')), 0);
            return buffer[0];
        }

        private void CCDTempCal()
        {
            //  Calculations for the temperature based on cameraInfo structure:
            //	-	TEC Setting Calibration values
            //		DAC values for 0C and 40C
            float DAC0 = 0.0f;
            // Fits a line through the points (DAC_0, 0 degrees) and (DAC_40, 40 degrees). Counts
            // 1000 and 3000 give gradient -40 / -2000 = 0.02 and intercept 40 - 0.02 * 3000 = -20,
            // so a count of 1000 maps to 0. Equal counts divide by zero and give an infinite
            // gradient.
            float DAC40 = 40.0f;
            float DAC_0 = cameraInfo.camDACCal0;
            float DAC_40 = cameraInfo.camDACCal40;

            TEC_DAC_gradient = (DAC0 - DAC40) / (DAC_0 - DAC_40);
            TEC_DAC_intercept = DAC40 - (TEC_DAC_gradient * DAC_40);
            //  DAC setting from temperature: 
            //	DAC = (temp - tecInt)/tecGrad;

            //	-	TEC Temperature Calibration values
            //		ADC values for 0C and 40C
            float ADC0 = 0.0f;
            // The same fit for the ADC points, which getCCDTemp later uses.
            float ADC40 = 40.0f;
            float ADC_0 = cameraInfo.camADCCal0;
            float ADC_40 = cameraInfo.camADCCal40;

            TEC_ADC_gradient = (ADC0 - ADC40) / (ADC_0 - ADC_40);
            TEC_ADC_intercept = ADC40 - (TEC_ADC_gradient * ADC_40);
            // Temperature from ADC:
            // Temp = (adc * adcGrad) + adcInt;
        }

        //---------------------------------------------------------------------------
        //------------------------ Production Commands ----------------------------
        //---------------------------------------------------------------------------
        private byte[] TxPacket(string txText, int rxLen)
        {
            // Each byte is two hex digits plus a separator, so n characters hold (n + 1) / 3
            // bytes, and one checksum byte is added. "53 E1 01 50" has 11 characters, giving 4
            // bytes plus the checksum, 5 in all.
            int _txLength = (txText.Length + 1) / 3 + chkSumInt();  // Add chksum byte and to tx packets.
            byte[] _txData = new byte[_txLength];
            byte[] rxCh = new byte[1];
            // The reply buffer is also the return value. Reply bytes fill it from index 0, and
            // index 127 carries a status code, which is 0 when none was set.
            byte[] errPacket = new byte[ToucanApi.Constants.RX_BUF_LEN];

            int _writeAttempts = 0;
            int _rxLength = 0;
            byte checksum = 0;

            errPacket[127] = 0;

            // At most two passes: a NACK reply code or a bad checksum on the first pass sends the
            // packet again.
            while (_writeAttempts < 2)
            {
                _txLength = (txText.Length + 1) / 3 + chkSumInt();
                _rxLength = 0;
                checksum = 0;

                // Purging on each pass keeps bytes from an earlier reply out of this one.
                FtStatus = FtdiUART.Purge(Constants.FT_PURGE_RX | Constants.FT_PURGE_TX);

                int j = 0;
                for (j = 0; j < _txLength - chkSumInt(); j++)
                {
                    // A field that is not hex stops the method before anything is sent, with
                    // INVALID_CMD at index 127.
                    if (System.Text.RegularExpressions.Regex.IsMatch(txText.Substring(j * 3, 2), @"\A\b[0-9a-fA-F]+\b\Z"))
                    {
                        _txData[j] = (byte)Convert.ToInt32(txText.Substring(j * 3, 2), 16);
                        // The checksum is the XOR of all command bytes; for 53 E1 01 50 it is
                        // 0xE3.
                        checksum ^= _txData[j];
                    }
                    else
                    {
                        errPacket[127] = ToucanApi.Constants.INVALID_CMD;
                        return errPacket;
                    }
                }
                _txData[_txLength - 1] = checksum;
                uint numBytesWritten = 0;

                FtStatus = FtdiUART.Write(_txData, _txData.Length, ref numBytesWritten);
                if (FtStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return errPacket;
                }
                // Replies are read one byte at a time with a 20 ms wait, until rxLen data bytes
                // plus acknowledge and checksum have arrived.
                FtStatus = FtdiUART.SetTimeouts(20, 0);
                while ((rxLen + cmdAckInt() + chkSumInt()) != 0)
                {
                    if (_rxLength == (rxLen + cmdAckInt() + chkSumInt()))
                    {
                        break;
                    }
                    else
                    {
                        byte[] readData = new byte[64];
                        uint numBytesRead = 0;
                       
                        FtStatus = FtdiUART.Read(readData, 1, ref numBytesRead);

                        if (FtStatus == FTDI.FT_STATUS.FT_OTHER_ERROR)
                        {
                            break;
                        }
                        else if (FtStatus == FTDI.FT_STATUS.FT_IO_ERROR)
                        {
                            break;
                        }
                        else if ((FtStatus == FTDI.FT_STATUS.FT_OK) && (numBytesRead == 0))
                        {
                            // A 20 ms gap with no byte ends the reply early and marks RX_TIMEOUT.
                            // A later check may overwrite that code.
                            errPacket[127] = ToucanApi.Constants.RX_TIMEOUT;
                            break;
                        }
                        else if ((FtStatus == FTDI.FT_STATUS.FT_OK) && (numBytesRead == 1))
                        {

                            rxCh[0] = readData[0];
                            errPacket[_rxLength] = rxCh[0];
                            _rxLength++;
                        }
                    }
                }
                // Packets beginning with 49 return whatever arrived, with no acknowledge or
                // checksum checks.
                if (_txData[0] == 0x49)
                {
                    break;
                }
                else if (_rxLength == 0)
                {
                    // No reply at all is reported as NACK_RXD.
                    errPacket[127] = ToucanApi.Constants.NACK_RXD;
                    return errPacket;
                }
                else if (_rxLength < 2)
                {
                    //  Return buffer.
                    return errPacket;
                }
                else if (((errPacket[_rxLength - 1 - chkSumInt()] != ToucanApi.Constants.ACK_RXD) || (errPacket[_rxLength - 1] != checksum)) && (++_writeAttempts < 2))
                {
                    // The acknowledge code sits just before the final byte, and that final byte
                    // must equal the checksum of the packet sent. A mismatch in either on the
                    // first pass resends once. On the second pass control falls through to the
                    // checks below, which turn a known error code, any other code or a checksum
                    // mismatch into NACK_RXD.
                    continue;
                }
                // Check reply codes.
                else if (errPacket[_rxLength - 1 - chkSumInt()] == ToucanApi.Constants.ETX_SER_TIMEOUT)  /* CY_SER_TIMEOUT */
                {
                    errPacket[127] = ToucanApi.Constants.NACK_RXD;
                    return errPacket;
                }
                else if (errPacket[_rxLength - 1 - chkSumInt()] == ToucanApi.Constants.ETX_CK_SUM_ERR)  /* CHKSUM ERROR */
                {
                    errPacket[127] = ToucanApi.Constants.NACK_RXD;
                    return errPacket;
                }
                else if (errPacket[_rxLength - 1 - chkSumInt()] == ToucanApi.Constants.ETX_I2C_ERR)  /* I2C BUS ERROR */
                {
                    errPacket[127] = ToucanApi.Constants.NACK_RXD;
                    return errPacket;
                }
                else if (errPacket[_rxLength - 1 - chkSumInt()] == ToucanApi.Constants.ETX_UNKNOWN_CMD)  /* UNKNOWN CMD */
                {
                    errPacket[127] = ToucanApi.Constants.NACK_RXD;
                    return errPacket;
                }
                else if (errPacket[_rxLength - 1 - chkSumInt()] == ToucanApi.Constants.ETX_DONE_LOW)  /* DONE low */
                {
                    errPacket[127] = ToucanApi.Constants.NACK_RXD;
                    return errPacket;
                }
                else if (errPacket[_rxLength - 1 - chkSumInt()] != ToucanApi.Constants.ACK_RXD)  /* UNKNOWN REPLY */
                {
                    errPacket[127] = ToucanApi.Constants.NACK_RXD;
                    return errPacket;
                }
                else if (errPacket[_rxLength - 1] != checksum)  /* Checksum error */
                {
                    errPacket[127] = ToucanApi.Constants.NACK_RXD;
                    return errPacket;
                }
                else
                {
                    // On success, index 127 stays 0 and the data bytes sit at the start of the
                    // buffer.
                    break;
                }
            }
            return errPacket;
        }

        private int chkSumInt()
        {
            // Every length calculation counts one checksum byte, so this value shapes packet
            // framing throughout.
            return 1;
        }

        private int cmdAckInt()
        {
            // One acknowledge byte is expected after the data in every reply.
            return 1;
        }

        /// <summary>
        /// The argument is the exposure in milliseconds; the fixed terms add row shifts, reset per
        /// pixel, and 2 bytes per pixel at 8 MHz.
        /// </summary>
        private uint calcMaxDelayPerFrameMs(uint exposureMs, uint addedDelayMs)
        {
            // The unit conversions give 0.032 ms per row, 0.002 ms per pixel reset, and 0.000125
            // ms per byte over USB.
            double rowtime = (((double)ToucanApi.Constants.V_CLK_SPEED / (Convert.ToDouble(1000000))) * 1000);    //converting the vertical clock speed in us to ms (unit conversion devided by million)
            double resetTime = ((1 / ((Convert.ToDouble(ToucanApi.Constants.H_CLK_SPEED)) * 1000)) * 1000);      //converting the horizontal clock speed in KHz to ms (unit conversion devided by thousand)
            double usbSpeed = ((1 / (Convert.ToDouble(ToucanApi.Constants.USB_SPEED) * 1000 * 1000)) * 1000);     //converting the USB speed in MHz to ms (unit conversion devided by million)

            double expTime = exposureMs;
            // The dark samples add 3048 * 0.002 = 6.096 ms, and each row pass adds 0.032 ms per
            // unbinned row.
            double darkDelay = resetTime * Convert.ToInt32(ToucanApi.Constants.DARK_SMPL_CNT);
            double rowDelayPDark = rowtime * imageDetail.ySize;
            double rseTime = resetTime * (imageDetail.xSize / (imageDetail.xBin + 1)) * (imageDetail.ySize / (imageDetail.yBin + 1));
            double rowDelaySDark = rowtime * imageDetail.ySize;
            double transferTime = ((imageDetail.xSize / (imageDetail.xBin + 1)) * (imageDetail.ySize / (imageDetail.yBin + 1)) * usbSpeed) * 2;
            // Example with exposure 200, xSize 2048, ySize 512 and no binning: 200 + 6.096 +
            // 16.384 + 2097.152 + 16.384 + 262.144 = 2598.16, truncated to 2598. While the sizes
            // are still 0, only the exposure and dark time remain.
            uint totalDelay = (uint)(expTime + darkDelay + rowDelayPDark + rseTime + rowDelaySDark + transferTime + addedDelayMs);
            return totalDelay;
        }

        private long getExposure()
        {
            // Reads the same five registers as getExposureTime and returns the scaled count as a
            // plain long.
            long ints = 0;

            byte[] buffer = new byte[ToucanApi.Constants.RX_BUF_LEN];

            TxPacket(i2cReadReg("ED"), 0);
            buffer = TxPacket(i2cRead(), 1);
            ints += Convert.ToInt64(buffer[0]);

            TxPacket(i2cReadReg("EE"), 0);
            buffer = TxPacket(i2cRead(), 1);
            ints = (ints << 8) + Convert.ToInt64(buffer[0]);

            TxPacket(i2cReadReg("EF"), 0);
            buffer = TxPacket(i2cRead(), 1);
            ints = (ints << 8) + Convert.ToInt64(buffer[0]);

            TxPacket(i2cReadReg("F0"), 0);
            buffer = TxPacket(i2cRead(), 1);
            ints = (ints << 8) + Convert.ToInt64(buffer[0]);

            TxPacket(i2cReadReg("F1"), 0);
            buffer = TxPacket(i2cRead(), 1);
            ints = (ints << 8) + Convert.ToInt64(buffer[0]);
            return ints;
        }



    }
}
