using Graft.Core.Text;

namespace Graft.Core.Formats;

/// <summary>
/// The format's own vocabulary for a diff: the count nouns in their one/few/many forms, the plural,
/// the layout-only and editor-state-only wording, and the noun used for the card.
/// </summary>
public sealed record DiffTerms(string One, string Few, string Many, string Plural, string LayoutOnly, string EditorStateOnly,
                               string CardNoun = "Objects")
{
    /// <summary>
    /// The generic terms, read from the app's text resources; the default for any format without its own.
    /// </summary>
    public static DiffTerms Generic { get; } = new(
        Texts.Get("App.DiffTerms.34"),
        Texts.Get("App.DiffTerms.35"),
        Texts.Get("App.DiffTerms.36"),
        Texts.Get("App.DiffTerms.37"),
        Texts.Get("App.DiffTerms.38"),
        Texts.Get("App.DiffTerms.39"),
        "Objects");

    /// <summary>
    /// The term for <paramref name="count"/>: <see cref="One"/> for a last digit of 1, <see cref="Few"/> for
    /// a last digit of 2 to 4, and <see cref="Many"/> otherwise — and always for 11 to 14.
    /// </summary>
    public string Of(long count)
    {
        // Math.Abs keeps negative counts on the same rule as positive ones, so -21 gives the same
        // term as 21. Only the last two digits matter: 112 becomes 12, which gives Many.
        var lastTwo = Math.Abs(count) % 100;
        var lastDigit = lastTwo % 10;
        // The teens test has to come before the last-digit test. Otherwise 11 would take One and
        // 12 to 14 would take Few.
        if (lastTwo >= 11 && lastTwo <= 14)
        {
            return Many;
        }

        if (lastDigit == 1)
        {
            return One;
        }

        // Zero and the digits 5 to 9 fall through to Many, so 0, 25 and 100 all give Many.
        return lastDigit >= 2 && lastDigit <= 4 ? Few : Many;
    }
}
