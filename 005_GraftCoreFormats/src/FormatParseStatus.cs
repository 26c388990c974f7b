namespace Graft.Core.Formats;

/// <summary>Uitkomst van een inspectie.</summary>
public enum FormatParseStatus
{
    /// <summary>Herkend en volledig gelezen.</summary>
    Parsed,

    /// <summary>Geen bekend formaat — een bestand dat Graft niet kan uitbreiden. Het blijft beschikbaar, en je merget het als een geheel.</summary>
    Unsupported,

    /// <summary>Een formaat dat Graft herkent, maar waarvan dit bestand niet te lezen was. Beide versies worden dan als één geheel behandeld.</summary>
    Failed
}
