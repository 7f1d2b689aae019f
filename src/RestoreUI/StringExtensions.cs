/*
 * Both extension methods return their input unchanged. Because extension methods accept a null
 * receiver, a null input returns null rather than throwing.
 */
namespace RestoreUI
{
    public static class StringExtensions
    {
        public static string StripUnicodeMark(this string value)
        {
            return value;
        }

        public static string PrependUnicodeMark(this string value)
        {
            return value;
        }
    }
}
