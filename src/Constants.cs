namespace ToucanApi
{
    /// <summary>
    /// Shared constants for the serial command protocol, exposure scaling and frame-time
    /// estimation.
    /// </summary>
    class Constants
    {

        public const int GUI_VERSION_MAJOR = 1;
        public const int GUI_VERSION_MINOR = 0;

        public const int FT_PURGE_RX = 1;
        public const int FT_PURGE_TX = 2;
        public const int RX_BUF_LEN = 128;

        // Commands
        public const int INVALID_CMD = 255;
        /// <summary>
        /// ACK_RXD is the same value as ETX, so a reply ending in 0x50 counts as success in
        /// TxPacket.
        /// </summary>
        public const int ACK_RXD = 0x50; // 80
        public const int NACK_RXD = 0xfe; // 254 	// Correct response to an unknown command
        public const int RX_TIMEOUT = 0xfd; // 253
        // Extended Response (ACK or NACK) Messages
        public const int ETX = 0x50;  // 80 	/* All OK */
        public const int ETX_SER_TIMEOUT = 0x51; // 81 /* CY_SER_TIMEOUT */
        public const int ETX_CK_SUM_ERR = 0x52; // 82 /* DON'T BOTHER SENDING THIS ONE !! */
        public const int ETX_I2C_ERR = 0x53; // 83 /* I2C bus error */
        public const int ETX_UNKNOWN_CMD = 0x54; // 84 /* Can't match cmd */
        public const int ETX_DONE_LOW = 0x55; // 85 /* DONE line timed out - Altera didn't respond */

        public const int CL_ERR_TIMEOUT = -10004;

        //For exposure time [ED,EE,EF,F0,F1]
        public const int EXP_SCALE = 40000;
        /// <summary>
        /// EXP_SCALE_SECS is EXP_SCALE times 1000, the scale for a time given in seconds rather
        /// than milliseconds.
        /// </summary>
        public const int EXP_SCALE_SECS = 40000000;
        //For frame time in milli seconds calculation
        public const int H_CLK_SPEED = 500;	//in KHz
        public const int V_CLK_SPEED = 32;  //in us
        public const int USB_SPEED = 8;  //in MHz
        /// <summary>
        /// Dark sample count used in the frame timeout estimate, multiplied by the per-pixel reset
        /// time.
        /// </summary>
        public const int DARK_SMPL_CNT = 3048; //in pixels

        public const string RAW_IMG_FILEPATH_DIR = @"C:\TOUCAN_FTDI_IMAGE\";
        public const string RAW_IMG_FILEPATH_EXT = @".data";
    }
}
