using System.Globalization;

namespace Graft.Gui.ViewModels;

/// <summary>
/// The count and the noun of what it counts, agreed: one of three forms of the noun, chosen by the number.
/// </summary>
public static class Plural
{
    /// <summary>
    /// The number, a space, and the form of the noun that the number calls for.
    /// </summary>
    public static string Of(int count, string one, string few, string many)
    {
        // Only the last two digits decide the form, sign ignored: 112 counts as 12, 21 as 21.
        var n = Math.Abs(count) % 100;

        // 11 to 14 take the "many" form, though they end in 1 to 4: 11 → many, 21 → one, 23 → few,
        // 25 → many.
        var form = n is >= 11 and <= 14
            ? many
            : (n % 10) switch
            {
                1 => one,
                2 or 3 or 4 => few,
                _ => many,
            };

        // The number keeps its sign and is written with invariant digits, so -3 gives "-3 " and
        // the "few" form.
        return count.ToString(CultureInfo.InvariantCulture) + " " + form;
    }
}
