/*
 * Formats a DateTime as a local short date, a space, then a short time in the current culture.
 */
using System;
using System.Globalization;

namespace FNReplayStats
{
    public static class LocalDisplay
    {
        public static string DateTime(System.DateTime value)
        {
            // Unspecified Kind counts as UTC here; true keeps the user's own date and time
            // settings.
            return Format(value.ToLocalTime(),
                new CultureInfo(CultureInfo.CurrentCulture.Name, true));
        }

        public static string Format(System.DateTime local, CultureInfo culture)
        {
            return local.ToString("d", culture) + " " + local.ToString("t", culture);
        }
    }
}
