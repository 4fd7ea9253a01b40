/*
 * Converts between DateTime and the stored date texts, always with the invariant culture so local
 * settings never change the digits.
 */
using System;
using System.Globalization;

namespace SoldeVex.PriveBex.Core.Util
{
    /// <summary>
    /// Dates are stored as text: yyyyMMdd, or yyyyMMddHHmmss for time stamps.
    /// </summary>
    public class DateConverter
    {
        /// <summary>
        /// Shared instance; the class holds no state.
        /// </summary>
        public static DateConverter Instance { get; } = new DateConverter();

        public string DatetimeToDateStrDB8(DateTime date)
        {
            return date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        public string DatetimeToDateStrDB14(DateTime date)
        {
            return date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        public DateTime DateStrDB8ToDatetime(string date)
        {
            // Throws FormatException unless the text is exactly eight digits forming a valid
            // calendar date.
            return DateTime.ParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture);
        }
    }
}
