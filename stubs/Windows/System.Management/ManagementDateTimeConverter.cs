// Stand-in for Windows: CIM date conversion, for the dates in wmi.json in the machine folder.
using System.Globalization;

namespace System.Management;

/// <summary>Converts WMI's CIM date strings.</summary>
public static class ManagementDateTimeConverter
{
    /// <summary>
    /// The local time of a CIM date <c>yyyyMMddHHmmss.ffffff+UUU</c>, where UUU is the offset from
    /// UTC in minutes (sign + or -). A field written all in asterisks, as in
    /// <c>20230415000000.******+000</c>, counts as its least value. Anything else throws
    /// <see cref="ArgumentOutOfRangeException"/>.
    /// </summary>
    public static DateTime ToDateTime(string dmtfDate)
    {
        if (dmtfDate is not { Length: 25 } || dmtfDate[14] != '.' || dmtfDate[21] is not ('+' or '-'))
            throw new ArgumentOutOfRangeException(nameof(dmtfDate), dmtfDate, "Not a CIM date (yyyyMMddHHmmss.ffffff+UUU).");

        int Field(int start, int length, int least)
        {
            var text = dmtfDate.Substring(start, length);
            if (text.All(c => c == '*')) return least;
            if (!text.All(char.IsAsciiDigit))
                throw new ArgumentOutOfRangeException(nameof(dmtfDate), dmtfDate, "Not a CIM date (yyyyMMddHHmmss.ffffff+UUU).");
            return int.Parse(text, CultureInfo.InvariantCulture);
        }

        var local = new DateTime(Field(0, 4, 1), Field(4, 2, 1), Field(6, 2, 1),
            Field(8, 2, 0), Field(10, 2, 0), Field(12, 2, 0), DateTimeKind.Unspecified)
            .AddTicks(Field(15, 6, 0) * 10L);
        var offsetMinutes = Field(22, 3, 0) * (dmtfDate[21] == '-' ? -1 : 1);
        var utc = DateTime.SpecifyKind(local.AddMinutes(-offsetMinutes), DateTimeKind.Utc);
        return utc.ToLocalTime();
    }
}
