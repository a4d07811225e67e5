using System;
using System.Text;
using System.Globalization;

namespace FenveNor.ConversionModel
{
    /// <summary>
    /// this class defines the types of conversions that are likely to be required by another class
    /// 
    /// </summary>
    public class Conversion
    {
        /// <summary>
        /// this function provides the conversion between a string and an array of bytes
        /// </summary>
        /// <param name="str">the string to be converted to a byte array</param>
        /// <returns>an array of bytes</returns>
        public static byte[] StringToByteArray(string str)
        {
            // ASCII encoding turns characters above 0x7F into '?', and a null str throws
            // ArgumentNullException.
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();

            return encoding.GetBytes(str);
        }

        /// <summary>
        /// this function provides the conversion between an array of bytes and a string
        /// </summary>
        /// <param name="bytes">byte array to be converted to a string</param>
        /// <returns>a string</returns>
        public static string ByteArrayToString(byte[] bytes)
        {
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            // Bytes above 0x7F decode as '?'. Only trailing NULs are trimmed, so 41 42 00 00 gives
            // "AB" but a NUL between characters is kept.
            string str = encoding.GetString(bytes);

            // strip off any padding characters at end of string
            str = str.TrimEnd(new char[] {(char)0});

            return str;
        }

        /// <summary>
        /// convert bcd to int
        /// the bcd value is represented in a byte where the top 4 bits are the tens pad
        /// and the bottom 4 bits are the units digits
        /// </summary>
        /// <param name="data">the bcd value to convert</param>
        /// <returns>the integer</returns>
        public static int BcdToInt(byte data)
        {
            // Example: 0x42 gives 4 * 10 + 2 = 42.
            return ((data & 0xf0) >> 4) * 10 + (data & 0x0f);
        }

        /// <summary>
        /// Generic function to add speech marks to a string
        /// </summary>
        /// <param name="text">String you wish to have quoted</param>
        /// <returns>String returned with speech marks added</returns>
        public static string QuoteString(string text)
        {
            if (text == null)
            {
                // Null stays null rather than becoming a pair of quotes.
                return null;
            }

            return "\"" + text + "\"";
        }

        /// <summary>
        /// Generic function to add speech marks to 2 strings
        /// </summary>
        /// <param name="text1">First string to quote</param>
        /// <param name="text2">Second string to quote</param>
        /// <returns>Strings returned with speech marks added</returns>
        public static string QuoteStrings(string text1, string text2)
        {
            string text;

            // A null argument concatenates as empty, so (null, "b") gives "","b". Quotes inside
            // the text are copied unchanged.
            text = "\"" + text1 + "\",\"" + text2 + "\"";

            return text;
        }

        /// <summary>
        /// Generic function to add speech marks to 3 strings
        /// </summary>
        /// <param name="text1">First string to quote</param>
        /// <param name="text2">Second string to quote</param>
        /// <param name="text3">Third string to quote</param>
        public static string QuoteStrings(string text1, string text2, string text3)
        {
            string text;

            text = "\"" + text1 + "\",\"" + text2 + "\",\"" + text3 + "\"";

            return text;
        }


        /// <summary>
        /// Generic function to remove any speech marks from the start and end of a string
        /// </summary>
        public static string UnQuoteString(string text)
        {
            if (text == null)
            {
                return null;
            }

            // Strings of zero or one character, and strings not held in speech marks, are returned
            // unchanged.
            if (text.Length < 2 || text[0] != '"' || text[text.Length-1] != '"')
            {
                return text;
            }

            // Removes the speech marks at both ends, so "\"ab\"" gives ab.
            return (text.Substring(1, text.Length-2));
        }

        /// <summary>
        /// converts an integer to BCD and returns it in one byte
        /// </summary>
        /// <param name="data">integer value to convert (should be in range 0..99)</param>
        /// <returns>the BCD equivalent in a byte</returns>
        public static byte ByteToBCD(int data)
        {
            int tens;	/* tens pad integer value */
            int unit;	/* unit digit integer value */

            /* validate the value */
            if (data < 0)
            {
                // Negative input clamps to 0 instead of throwing.
                return 0;
            }
            else
            {
                if (data > 99)
                {
                    // Input above 99 clamps to BCD 99.
                    return 0x99;
                }
            }

            /* convert the integer to BCD */
            tens = data / 10;
            // Example: 57 gives tens 5 and unit 7, returned as 0x57.
            unit = data % 10;

            /* return it in a byte */
            return (byte)((tens << 4) | unit);
        }

        /// <summary>
        /// this function will convert a double to a string using en-gb
        /// </summary>
        /// <param name="value">the System.Double value to convert</param>
        /// <param name="format">the format string to use</param>
        /// <returns>the string</returns>
        public static string DoubleToStringGB(double value, string format)
        {
            // A fixed culture keeps the output independent of the thread culture; 1234.5 with "N1"
            // gives "1,234.5".
            CultureInfo provider = new CultureInfo("en-GB");
            string str = value.ToString(format, provider);

            return str;
        }

        /// <summary>
        /// convert an integer to a string
        /// </summary>
        /// <param name="value">the integer value to convert</param>
        /// <returns>the string value</returns>
        public static string IntToStringGB(int value)
        {
            // Same fixed culture as DoubleToStringGB, so integer text does not vary with the
            // thread culture.
            CultureInfo provider = new CultureInfo("en-GB");
            string str = value.ToString(provider);

            return str;
        }
    }
}
