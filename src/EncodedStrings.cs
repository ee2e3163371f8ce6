// Stand-in for the table of strings that the shipped build hid from readers. They stay hidden:
// no plain text and no decoder here. Each key gives its own number as text, so every key still
// yields a distinct string.
using System.Globalization;

namespace SOLNOTEC
{
    internal static class EncodedStrings
    {
        internal static string Get(int key)
        {
            return key.ToString(CultureInfo.InvariantCulture);
        }
    }

    internal static class ao
    {
        internal static string kg(int key)
        {
            return EncodedStrings.Get(key);
        }
    }
}
