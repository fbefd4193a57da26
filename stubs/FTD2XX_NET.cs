// Stand-in for FTDI's FTD2XX_NET wrapper and the cooled CCD camera behind it; it is not FTDI's
// code. It holds only the calls that src/Toucan.cs makes, so the API runs without the D2XX driver
// or a camera. A real camera needs FTDI's FTD2XX_NET assembly and driver in its place.
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_IO_ERROR, FT_OTHER_ERROR }

        public enum FT_DEVICE { FT_DEVICE_2232H }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public string SerialNumber;
        }

        /// <summary>
        /// A test sets this to unplug the camera; GetNumberOfDevices then reports 0.
        /// </summary>
        public static bool Unplugged = false;

        /// <summary>
        /// A test sets this to make each FIFO read return at most this many bytes, as a read that
        /// times out part way does.
        /// </summary>
        public static uint FifoReadLimit = uint.MaxValue;

        private const string SERIAL = "FT0001";

        // One camera, shared by every instance: its FPGA registers, the register selected for a
        // read, the MSP's mode, the UART's receive queue and the frame held in the FIFO.
        private static byte[] registers = new byte[256];
        private static byte selected = 0;
        private static bool inBootloader = false;
        private static Queue<byte> rxQueue = new Queue<byte>();
        private static byte[] frame = new byte[0];
        private static int framePos = 0;

        // Serial 1234, build date 12/03/24, build code TC100, then the ADC and DAC counts for 0 °C
        // (2000) and 40 °C (1000), low byte first.
        private static byte[] eeprom = { 0xD2, 0x04, 12, 3, 24, (byte)'T', (byte)'C', (byte)'1', (byte)'0', (byte)'0',
                                         0xD0, 0x07, 0xE8, 0x03, 0xD0, 0x07, 0xE8, 0x03 };

        private string channel = null;  // "A" (UART) or "B" (FIFO) while open

        static FTDI()
        {
            registers[0x7E] = 2;     // FPGA version 2.5
            registers[0x7F] = 5;
            registers[0xB4] = 0x02;  // Sensor width 512
            registers[0xB8] = 0x02;  // Sensor height 512
            registers[0x6E] = 0x05;  // CCD ADC 1500: room temperature, 20 °C
            registers[0x6F] = 0xDC;
            registers[0x70] = 0x01;  // Board sensor 360 sixteenths: 22.5 °C
            registers[0x71] = 0x68;
        }

        public FT_STATUS GetNumberOfDevices(ref UInt32 devcount)
        {
            devcount = Unplugged ? 0u : 2u;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            for (int i = 0; i < devicelist.Length && !Unplugged && i < 2; i++)
            {
                devicelist[i] = new FT_DEVICE_INFO_NODE { Type = FT_DEVICE.FT_DEVICE_2232H, SerialNumber = SERIAL + "AB"[i] };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            if (Unplugged || (serialnumber != SERIAL + "A" && serialnumber != SERIAL + "B"))
            {
                return FT_STATUS.FT_OTHER_ERROR;
            }
            channel = serialnumber.Substring(SERIAL.Length);
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Purge(UInt32 purgemask)
        {
            if (channel == "A")
            {
                rxQueue.Clear();
            }
            else if (channel == "B")
            {
                framePos = frame.Length;
            }
            return Status();
        }

        public FT_STATUS SetBaudRate(UInt32 BaudRate)
        {
            return Status();
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            return Status();
        }

        public FT_STATUS SetFlowControl(UInt16 FlowControl, byte Xon, byte Xoff)
        {
            return Status();
        }

        public FT_STATUS SetTimeouts(UInt32 ReadTimeout, UInt32 WriteTimeout)
        {
            return Status();
        }

        /// <summary>
        /// Answers a command packet at once: its data bytes, then the ack 0x50 and the packet's own
        /// checksum, which is its last byte. The status query 49 answers one byte alone.
        /// </summary>
        public FT_STATUS Write(byte[] dataBuffer, Int32 numBytesToWrite, ref UInt32 numBytesWritten)
        {
            if (channel == null)
            {
                return FT_STATUS.FT_OTHER_ERROR;
            }
            byte[] p = dataBuffer;
            numBytesWritten = (uint)numBytesToWrite;
            if (p[0] == 0x49)
            {
                rxQueue.Enqueue((byte)(inBootloader ? 4 : 0));
                return FT_STATUS.FT_OK;
            }
            if (p[0] == 0x53 && p[1] == 0xE0 && p[2] == 0x02)
            {
                WriteRegister(p[3], p[4]);
            }
            else if (p[0] == 0x53 && p[1] == 0xE0 && p[2] == 0x01)
            {
                selected = p[3];
            }
            else if (p[0] == 0x53 && p[1] == 0xE1)
            {
                // While the cooler (bit 0 of 00) is on, the CCD's ADC reads the set point in 03/04.
                bool cooled = (registers[0x00] & 1) != 0 && (selected == 0x6E || selected == 0x6F);
                rxQueue.Enqueue(registers[cooled ? selected - 0x6B : selected]);
            }
            else if (p[0] == 0x53 && p[1] == 0xAF)
            {
                foreach (byte b in eeprom)
                {
                    rxQueue.Enqueue(b);
                }
            }
            else if (p[0] == 0x56)
            {
                rxQueue.Enqueue(1);  // MSP version 1.7
                rxQueue.Enqueue(7);
            }
            else if (p[0] == 0x4F && (p[1] == 0x51 || p[1] == 0x52))
            {
                inBootloader = (p[1] == 0x51);
            }
            rxQueue.Enqueue(0x50);
            rxQueue.Enqueue(p[numBytesToWrite - 1]);
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(byte[] dataBuffer, UInt32 numBytesToRead, ref UInt32 numBytesRead)
        {
            if (channel == null)
            {
                return FT_STATUS.FT_OTHER_ERROR;
            }
            numBytesRead = 0;
            if (channel == "A")
            {
                while (numBytesRead < numBytesToRead && rxQueue.Count > 0)
                {
                    dataBuffer[numBytesRead++] = rxQueue.Dequeue();
                }
            }
            else
            {
                numBytesRead = (uint)Math.Min(Math.Min(numBytesToRead, FifoReadLimit), frame.Length - framePos);
                Array.Copy(frame, framePos, dataBuffer, 0, numBytesRead);
                framePos += (int)numBytesRead;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetSerialNumber(out string SerialNumber)
        {
            SerialNumber = (channel == null) ? "" : SERIAL + channel;
            return Status();
        }

        public FT_STATUS Close()
        {
            FT_STATUS status = Status();
            channel = null;
            return status;
        }

        private FT_STATUS Status()
        {
            return (channel == null) ? FT_STATUS.FT_OTHER_ERROR : FT_STATUS.FT_OK;
        }

        private static void WriteRegister(byte reg, byte data)
        {
            // A write to a sensor reading only selects it.
            if (reg >= 0x6E && reg <= 0x71)
            {
                selected = reg;
                return;
            }
            registers[reg] = data;
            // Setting bit 1 of F2 starts a capture: the FIFO then holds one binned frame, each
            // pixel its index, high byte first.
            if (reg == 0xF2 && (data & 2) != 0)
            {
                int yBin = ((registers[0xA2] & 0x80) != 0) ? 263 : registers[0xA2];
                int pixels = (((registers[0xB4] << 8) | registers[0xB5]) / (registers[0xA1] + 1)) * (((registers[0xB8] << 8) | registers[0xB9]) / (yBin + 1));
                frame = new byte[pixels * 2];
                for (int i = 0; i < pixels; i++)
                {
                    frame[2 * i] = (byte)(i >> 8);
                    frame[2 * i + 1] = (byte)i;
                }
                framePos = 0;
            }
        }
    }
}
