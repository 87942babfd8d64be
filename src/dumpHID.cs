/*
 * Holds shared static state and helpers for exchanging 64-byte HID reports with a device. It keeps
 * two ID pairs, the command codes, and the latest input and output buffers, and converts between
 * 32-bit ints and little-endian bytes. INPUT_CMD and PACKAGE_NO decode the first eight bytes of
 * INPUT_DATA, so that list must be filled before they are read. A checksum helper sums a byte
 * range, and read_ui_config loads a title line and the remaining text from a file beside the
 * executable.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HidLibrary;
namespace GPS
{
    class HIDControler
    {
        public static int VID = 0x0416;
        public static int PID = 0xA316;
        public static int AP_VID = 0x0417;
        public static int AP_PID = 0xA317;

        public const int CMD_READ_DATABASE_ID = 0x000006A0;


        public const int CMD_READ_WAVEDATA_ID = 0x000006A1;


        public const int CMD_WRITE_GPS_DATA = 0x000004A0;


        public const int CMD_READ_GPS_DATA = 0x000004B0;


        public const int CMD_DOWN_WAVE_DATA = 0x000002A0;


        public const int CMD_DOWN_DATA = 0x000003A0;


        public const int CMD_DOWN_HANDLE = 0x000003B0;


        public const int CMD_READ_HANDLE_DATA = 0x000003B1;


        public const int CMD_DELETE_HANDLE = 0x000003B2;


        public const int CMD_READ_DEV_ID = 0x000001B0;


        public const int CMD_READ_MCU_ID = 0x000001A0;


        public const int CMD_READ_SOFT_ID = 0x000001C0;


        public const int CMD_SET_SETUP_DATA = 0x000005A0;


        public const int CMD_READ_CHECKSUM = 0x000000C8;


        public const int CMD_SYNC_PACKNO = 0x000000A4;


        public const int CMD_UPDATE_APROM = 0x000000A0;


        public const int CMD_UPDATE_APROM_EN = 0x000000D8;


        public const int CMD_UPDATE_APROM_ST = 0x000000E8;



        public static int STATE = 0;


        public static int CHECK_SUM_DATA = 0;

        public static int MCU_MODE = 0;


        public static int PACKNO = 0;
        public static int BUFFER_SIZE = 64;


        public static int INPUT_CMD
        {
            // Decodes bytes 0 to 3 of INPUT_DATA, least significant first. The List indexer throws
            // if INPUT_DATA holds fewer than four bytes.
            get { return HIDControler.BYTE_TO_INT(HIDControler.INPUT_DATA[0], HIDControler.INPUT_DATA[1], HIDControler.INPUT_DATA[2], HIDControler.INPUT_DATA[3]); }
        }

        public static int PACKAGE_NO
        {
            // Decodes bytes 4 to 7, so INPUT_DATA needs at least eight bytes.
            get { return HIDControler.BYTE_TO_INT(HIDControler.INPUT_DATA[4], HIDControler.INPUT_DATA[5], HIDControler.INPUT_DATA[6], HIDControler.INPUT_DATA[7]); }
        }


        public static List<byte> INPUT_DATA = new List<byte>();
        public static List<byte> OUTPUT_DATA = new List<byte>();

        public static int BYTE_TO_INT(ref byte[] bdata, int start_index)
        {
            int value = 0;
            // Reads only when all four bytes lie inside the array. Otherwise it returns 0, which
            // looks the same as a stored zero.
            if ((start_index + 3) < bdata.Length)
            {
                // For example, bytes 01 02 03 04 starting at start_index give 0x04030201.
                value = (bdata[start_index + 3] << 24) + (bdata[start_index + 2] << 16) + (bdata[start_index + 1] << 8) + bdata[start_index];
            }
            return value;


        }

        public static int BYTE_TO_INT(byte b1, byte b2, byte b3, byte b4)
        {
            // b4 is the most significant byte, so a b4 of 0x80 or more gives a negative result.
            return (b4 << 24) + (b3 << 16) + (b2 << 8) + b1;
        }

        /// <summary>
        /// len is an exclusive end index, not a count. The end is clamped to the array length, and
        /// the method returns 0 when sindex is past the end.
        /// </summary>
        public static int check_sum_number(byte[] bdata, int sindex, int len)
        {

            int _sum = 0;

            int _end = 0;

            if (sindex > bdata.Length - 1)
            {
                return 0;
            }

            else if (len > bdata.Length)
            {

                _end = bdata.Length;

            }

            else
            {

                _end = len;

            }

            // When sindex is not below _end, the loop is skipped and the sum is 0.
            for (int index = sindex; index < _end; index++)
            {

                // + binds tighter than &, so this is (_sum + byte) masked to 32 bits as a long,
                // then cast back to int. For example, bytes FF and 01 sum to 0x100.
                _sum = (int)(_sum + bdata[index] & 0xffffffffL);
            }

            return _sum;


        }

        public static void INT_TO_BYTE(int idata, ref byte[] bdata, int start_index)
        {

            // Writes nothing when the four bytes do not fit, and reports nothing either.
            if ((start_index + 3) < bdata.Length)
            {
                bdata[start_index] = (byte)(idata & 0xFF);
                bdata[start_index + 1] = (byte)((idata >> 8) & 0xFF);
                bdata[start_index + 2] = (byte)((idata >> 16) & 0xFF);
                bdata[start_index + 3] = (byte)((idata >> 24) & 0xFF);

            }


        }

        /// <summary>
        /// title gets the file's first line, and the rest is returned. A missing file returns ""
        /// and leaves title unchanged. A read error returns the exception message.
        /// </summary>
        public static string read_ui_config(ref string title)
        {
            string _result;
            if (System.IO.File.Exists(System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "wrbb.txt")))
            {
                try
                {

                    // Text is decoded with Encoding.Default.
                    System.IO.StreamReader mreader = new System.IO.StreamReader(System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "wrbb.txt"), Encoding.Default);
                    title = mreader.ReadLine();
                    _result = mreader.ReadToEnd();
                    mreader.Close();

                }
                catch (Exception ex)
                {


                    _result = ex.Message;
                }


            }
            else { return ""; }

            return _result;

        }






    }


    public enum GPS_DATA_TYPE
    {
        GPS_TYPE_DATA, GPS_TYPE_VOL, GPS_TYPE_MCU, GPS_TYPE_USER
    }

}
