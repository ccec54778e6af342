/*
 * Converts between raw byte counts and readable sizes in binary units, stepping by 1024 from Bytes
 * through EB. A size of -1 is a sentinel: FormatSize passes it through as -1 with empty strings,
 * and ToBytes returns it as -1. The class also copies a list of boxed DateTime values into an
 * array and holds a date-time format pattern.
 */
using System;
using System.Collections;

namespace TimeTraveler
{
    class ConversionUtilities
    {
        public static void ConvertPointsInTime(ref ArrayList source, out DateTime[] pointsInTime)
        {
            // Copies every element except the last, so a list of 4 gives an array of 3. An empty
            // list makes the length -1, which throws, and any element that is not a DateTime fails
            // the unboxing cast.
            pointsInTime = new DateTime[source.Count - 1];
            for (int i = 0; i < source.Count - 1; i++)
            {
                pointsInTime[i] = (DateTime)source[i];
            }
        }

        /// <summary>
        /// Returns the scaled value and unit name, plus the unit's size in bytes. For example,
        /// 3145728 gives 3.0, "MB" and 1048576. Any other unit name leaves bytesPerUnit at 1.
        /// </summary>
        public static void FormatSize(double size, out double unitSize, out string unitName, out double bytesPerUnit)
        {
            // Stays at 1 when the inner call returns an empty unit. That happens for the -1
            // sentinel and for sizes of 1024 EB and above.
            bytesPerUnit = 1;
            
            FormatSize(size, out unitSize, out unitName);

            switch (unitName)
            {
                case "Bytes":
                    bytesPerUnit = System.Math.Pow(1024, 0);
                    break;
                case "KB":
                    bytesPerUnit = System.Math.Pow(1024, 1);
                    break;
                case "MB":
                    bytesPerUnit = System.Math.Pow(1024, 2);
                    break;
                case "GB":
                    bytesPerUnit = System.Math.Pow(1024, 3);
                    break;
                case "TB":
                    bytesPerUnit = System.Math.Pow(1024, 4);
                    break;
                case "PB":
                    bytesPerUnit = System.Math.Pow(1024, 5);
                    break;
                case "EB":
                    bytesPerUnit = System.Math.Pow(1024, 6);
                    break;
            }
        }

        public static string    FormatSize(double size, out double unitSize, out string unit)
        {
            // A size of -1 means no size: unitSize mirrors it, and both the unit and the returned
            // text are empty.
            if (size == -1.0)
            {
                unitSize = -1.0;
                unit = "";
                return "";
            }
            // currentSize is divided by 1024 once per step, and the first unit where it drops
            // below 1 is chosen. For example, 1536 gives 1.5, which is not below 1, and then about
            // 0.0015, so the result is KB with unitSize 1.5. The text uses the "F" format with the
            // culture's default decimals, such as "1.50 KB". Negative sizes other than -1 fall
            // into Bytes.
            double currentSize = size / (1024);
            unitSize = 0.0;
            unit = "";
            
            if ((currentSize) < 1.0)
            {
                unitSize = size;
                unit = "Bytes";
                return unitSize.ToString("F") + " " + unit;
            }
            currentSize /= (1024);
            if ((currentSize) < 1.0)
            {
                unitSize = size / (1024);
                unit = "KB";
                return unitSize.ToString("F") + " " + unit;
            }
            currentSize /= (1024);
            if ((currentSize) < 1.0)
            {
                unitSize = size / (1024 * 1024);
                unit = "MB";
                return unitSize.ToString("F") + " " + unit;
            }
            currentSize /= (1024.0);
            if ((currentSize) < 1.0)
            {
                unitSize = size / (1024 * 1024 * 1024);
                unit = "GB";
                return unitSize.ToString("F") + " " + unit;
            }
            currentSize /= (1024.0);
            if ((currentSize) < 1.0)
            {
                unitSize = size / (1024.0 * 1024.0 * 1024.0 * 1024.0);
                unit = "TB";
                return unitSize.ToString("F") + " " + unit;
            }
            currentSize /= (1024);
            if ((currentSize) < 1.0)
            {
                unitSize = size / (1024.0 * 1024.0 * 1024.0 * 1024.0 * 1024);
                unit = "PB";
                return unitSize.ToString("F") + " " + unit;
            }
            currentSize /= (1024);
            if ((currentSize) < 1.0)
            {
                unitSize = size / (1024.0 * 1024.0 * 1024.0 * 1024.0 * 1024 * 1024);
                unit = "EB";
                return unitSize.ToString("F") + " " + unit;
            }
            // Reached at 1024 EB or more. unitSize stays 0.0, and both the unit and the text are
            // empty.
            return "";        
        }

        /// <summary>
        /// Multiplies by 1024 per unit step, so 3 with "MB" gives 3145728. EB and unknown units
        /// return the value unchanged. PB values of 8192 or more go beyond the long range.
        /// </summary>
        public static long  ToBytes(long value, string unit)
        {
            if (value==-1)
                return -1;

            if (unit=="Bytes")
                return value;

            if (unit=="KB")
                return value*1024;

            if  (unit=="MB")
                return value*1024*1024;

            if (unit=="GB")
                return value*1024*1024*1024;

            if  (unit=="TB")
                return value*1024*1024*1024*1024;

            if (unit=="PB")
                return value*1024*1024*1024*1024*1024;

            return value;
        }

        /// <summary>
        /// A custom DateTime pattern with dot-separated fields, a hyphen between date and time, and
        /// a 24-hour clock, so formatted values contain no slashes, colons or spaces.
        /// </summary>
        public static string s_urlTimeFormat = "yyyy.MM.dd-HH.mm.ss";
    }
}
