/*
 * Maps a file path to a SyntaxLanguage and splits a single line of text into highlight tokens for
 * that language, without regular expressions. LanguageOf picks the language from the file name or
 * its extension through a case-insensitive table. Tokenize sends the line to one per-language
 * scanner, with C-like, JSON, Python and Shell sharing the general Code scanner and its Classify
 * word lookup. Each scanner appends tokens built from a start index, a length and a kind, only for
 * spans it recognizes. Every call sees one line alone and no state is carried between lines, so
 * multi-line constructs are guessed from how a line begins; Yaml reuses Code in Shell mode for the
 * text after a key.
 */
using System.Collections.Frozen;
using System.Globalization;

namespace Graft.Gui.Syntax;

/// <summary>
/// Lightweight regex-free token classification.
/// </summary>
public static class SyntaxHighlighter
{
    /// <summary>
    /// Returns None for a null or empty path. Trailing slashes are trimmed first so a path ending
    /// in a separator still yields its last segment; e.g. "src/Foo.CPP" gives ".CPP", which the
    /// case-insensitive table maps to CLike.
    /// </summary>
    public static SyntaxLanguage LanguageOf(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return SyntaxLanguage.None;
        }

        var fileName = Path.GetFileName(path.TrimEnd('/', '\\'));
        // These two names have no extension, so they are matched by whole name, ignoring case,
        // before the table lookup.
        if (fileName.Equals("Dockerfile", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("Makefile", StringComparison.OrdinalIgnoreCase))
        {
            return SyntaxLanguage.Shell;
        }

        var extension = Path.GetExtension(fileName);
        // When GetExtension finds nothing for a name starting with a dot, the whole name is tried
        // as the key; names such as ".gitignore" already come back whole from GetExtension and hit
        // the table's dot-file entries directly.
        if (extension.Length == 0 && fileName.StartsWith('.'))
        {
            extension = fileName;
        }

        // Unknown extensions give None, which Tokenize answers with no tokens.
        return _byExtension.GetValueOrDefault(extension, SyntaxLanguage.None);
    }

    /// <summary>
    /// Splits one line into highlight tokens from index start onward; the result lists only the
    /// spans a scanner recognized, and text outside them gets no token. A null line throws; None,
    /// or a start at or past the end, gives an empty list.
    /// </summary>
    public static IReadOnlyList<SyntaxToken> Tokenize(
        string line, SyntaxLanguage language, int start = 0)
    {
        ArgumentNullException.ThrowIfNull(line);
        var tokens = new List<SyntaxToken>();
        if (language == SyntaxLanguage.None || start >= line.Length)
        {
            return tokens;
        }

        switch (language)
        {
            case SyntaxLanguage.Ini:
                Ini(line, start, tokens);
                break;
            case SyntaxLanguage.Xml:
                Xml(line, start, tokens);
                break;
            case SyntaxLanguage.Markdown:
                Markdown(line, start, tokens);
                break;
            case SyntaxLanguage.Yaml:
                Yaml(line, start, tokens);
                break;
            // CLike, Json, Python and Shell, and any other language value, share the general
            // scanner.
            default:
                Code(line, start, language, tokens);
                break;
        }

        return tokens;
    }

    /// <summary>
    /// Walks the line once and at each position tries, in turn, line comments, block comments,
    /// quoted strings, numbers and words; a recognized span is added and the index jumps to its
    /// end, otherwise the character is skipped. Whitespace-only lines add nothing.
    /// </summary>
    private static void Code(
        string line, int start, SyntaxLanguage language, List<SyntaxToken> tokens)
    {
        var first = FirstNonSpace(line, start);
        if (first < 0)
        {
            return;
        }

        if (language == SyntaxLanguage.CLike)
        {
            // A '#' as the first non-space character marks the whole rest of the line as
            // preprocessor text, whatever follows it.
            if (line[first] == '#')
            {
                tokens.Add(new SyntaxToken(first, line.Length - first, SyntaxTokenKind.Preprocessor));
                return;
            }

            if (line[first] == '*' || line.AsSpan(first).StartsWith("/*"))
            {
                // A continuation of a `/* */` block opened on an earlier line.
                var close = line.IndexOf("*/", first + 1, StringComparison.Ordinal);
                var end = close < 0 ? line.Length : close + 2;
                tokens.Add(new SyntaxToken(first, end - first, SyntaxTokenKind.Comment));
                start = end;
            }
        }

        var hashComments = language is SyntaxLanguage.Python or SyntaxLanguage.Shell;

        for (var i = start; i < line.Length; i++)
        {
            var ch = line[i];
            // Strings are consumed whole before this check sees their characters, so a '#' inside
            // quotes does not start a comment.
            if (hashComments && ch == '#')
            {
                tokens.Add(new SyntaxToken(i, line.Length - i, SyntaxTokenKind.Comment));
                return;
            }

            if (language != SyntaxLanguage.Python
                && language != SyntaxLanguage.Shell
                && ch == '/' && i + 1 < line.Length)
            {
                if (line[i + 1] == '/')
                {
                    tokens.Add(new SyntaxToken(i, line.Length - i, SyntaxTokenKind.Comment));
                    return;
                }

                if (line[i + 1] == '*')
                {
                    var close = line.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    var end = close < 0 ? line.Length : close + 2;
                    tokens.Add(new SyntaxToken(i, end - i, SyntaxTokenKind.Comment));
                    i = end - 1;
                    continue;
                }
            }

            // Single, double and back quotes all open a literal, which StringEnd closes.
            if (ch is '"' or '\'' or '`')
            {
                var end = StringEnd(line, i);
                var kind = SyntaxTokenKind.Quoted;
                // In JSON a string followed, after optional spaces, by ':' is a property name:
                // "name" in a line like "name": 1 becomes Key, while "x" followed by a comma stays
                // Quoted.
                if (language == SyntaxLanguage.Json)
                {
                    var next = NextNonSpace(line, end);
                    if (next >= 0 && line[next] == ':')
                    {
                        kind = SyntaxTokenKind.Key;
                    }
                }

                tokens.Add(new SyntaxToken(i, end - i, kind));
                i = end - 1;
                continue;
            }

            // A digit starts a number only when not preceded by a letter, digit or underscore, so
            // "abc1" stays one word. The number then swallows letters, digits, dots and
            // underscores: "0x1F", "1.5e3" and "10_000" are single tokens, but "1e-3" splits at
            // the '-' into "1e" and "3".
            if (char.IsAsciiDigit(ch) && (i == 0 || !IsWordChar(line[i - 1])))
            {
                var end = i + 1;
                while (end < line.Length
                    && (char.IsAsciiLetterOrDigit(line[end])
                        || line[end] is '.' or '_'))
                {
                    end++;
                }

                tokens.Add(new SyntaxToken(i, end - i, SyntaxTokenKind.Number));
                i = end - 1;
                continue;
            }

            // Words start with a letter, '_', '$' or '@' and continue with letters, digits and
            // '_', so "$HOME" is one word while a second '$' starts a new one. Words that classify
            // as Plain add no token.
            if (IsWordStart(ch))
            {
                var end = i + 1;
                while (end < line.Length && IsWordChar(line[end]))
                {
                    end++;
                }

                var kind = Classify(line[i..end], language);
                if (kind != SyntaxTokenKind.Plain)
                {
                    tokens.Add(new SyntaxToken(i, end - i, kind));
                }

                i = end - 1;
            }
        }
    }

    /// <summary>
    /// Looks a word up in the sets for its language; for CLike the keyword set is checked before
    /// the type set, and for Shell keywords come before the '$' rule, so "$PATH" in Shell becomes
    /// Type. Languages without sets, and misses, give Plain.
    /// </summary>
    private static SyntaxTokenKind Classify(string word, SyntaxLanguage language)
    {
        return language switch
        {
            SyntaxLanguage.CLike when _cKeywords.Contains(word)
                => SyntaxTokenKind.Keyword,
            SyntaxLanguage.CLike when _cTypes.Contains(word)
                => SyntaxTokenKind.Type,
            SyntaxLanguage.Json when _jsonWords.Contains(word)
                => SyntaxTokenKind.Keyword,
            SyntaxLanguage.Python when _pythonKeywords.Contains(word)
                => SyntaxTokenKind.Keyword,
            SyntaxLanguage.Shell when _shellKeywords.Contains(word)
                => SyntaxTokenKind.Keyword,
            SyntaxLanguage.Shell when word.StartsWith('$')
                => SyntaxTokenKind.Type,
            _ => SyntaxTokenKind.Plain
        };
    }

    /// <summary>
    /// A line here is a comment, a section header, or a key with an optional value; lines matching
    /// none of these add nothing.
    /// </summary>
    private static void Ini(string line, int start, List<SyntaxToken> tokens)
    {
        var first = FirstNonSpace(line, start);
        if (first < 0)
        {
            return;
        }

        switch (line[first])
        {
            // Comments may start with '#' or ';' and run to the end of the line.
            case '#' or ';':
                tokens.Add(new SyntaxToken(first, line.Length - first, SyntaxTokenKind.Comment));
                return;
            case '[':
            {
                // `[Remote "bench"]` / `[Graft "ut-sim"]`.
                var close = line.IndexOf(']', first);
                // The header runs through the first ']' or, if there is none, to the end of the
                // line; anything after it gets no token.
                var end = close < 0 ? line.Length : close + 1;
                tokens.Add(new SyntaxToken(first, end - first, SyntaxTokenKind.Section));
                return;
            }
        }

        // Whichever of '=' or ':' comes first separates key from value, so "a:b=c" splits at the
        // ':'.
        var equals = line.IndexOfAny(['=', ':'], first);
        if (equals < 0)
        {
            return;
        }

        // A leading `!`, `+`, `-` or `.` is an operator in front of the key.
        var keyStart = line[first] is '!' or '+' or '-' or '.' ? first + 1 : first;
        // Trailing spaces before the separator are left out of the key; in "+Paths = X" the
        // operator token is '+' and the key is "Paths".
        var keyEnd = equals;
        while (keyEnd > keyStart && char.IsWhiteSpace(line[keyEnd - 1]))
        {
            keyEnd--;
        }

        // An empty key, as in "=x", adds neither operator nor key token, but the value is still
        // examined.
        if (keyEnd > keyStart)
        {
            if (keyStart > first)
            {
                tokens.Add(new SyntaxToken(first, 1, SyntaxTokenKind.Keyword));
            }

            tokens.Add(new SyntaxToken(keyStart, keyEnd - keyStart, SyntaxTokenKind.Key));
        }

        // Nothing after the separator means no value token.
        var valueStart = FirstNonSpace(line, equals + 1);
        if (valueStart < 0)
        {
            return;
        }

        // The value is trimmed at the end only, so the number and boolean checks need the whole
        // rest of the line to match: "1.5" becomes Number while "1.5 ; note" gets no token.
        var value = line.AsSpan(valueStart).TrimEnd();
        // A quoted value is ended by StringEnd rather than by the trimmed length, so text after
        // the closing quote stays unmarked.
        if (value.Length > 0 && value[0] is '"' or '\'')
        {
            tokens.Add(new SyntaxToken(
                valueStart, StringEnd(line, valueStart) - valueStart, SyntaxTokenKind.Quoted));
        }
        else if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            tokens.Add(new SyntaxToken(valueStart, value.Length, SyntaxTokenKind.Number));
        }
        else if (value.SequenceEqual("True") || value.SequenceEqual("False")
            || value.SequenceEqual("true") || value.SequenceEqual("false"))
        {
            tokens.Add(new SyntaxToken(valueStart, value.Length, SyntaxTokenKind.Keyword));
        }
    }

    /// <summary>
    /// The tag flag starts cleared on every call, so attributes on a line that continues an open
    /// tag are not marked until a '&lt;' appears. Text between tags gets no token.
    /// </summary>
    private static void Xml(string line, int start, List<SyntaxToken> tokens)
    {
        var i = start;
        var inTag = false;
        while (i < line.Length)
        {
            // A comment runs through "-->" or to the end of the line, and is checked before '<' so
            // "<!--" is not read as a tag.
            if (line.AsSpan(i).StartsWith("<!--"))
            {
                var close = line.IndexOf("-->", i + 4, StringComparison.Ordinal);
                var end = close < 0 ? line.Length : close + 3;
                tokens.Add(new SyntaxToken(i, end - i, SyntaxTokenKind.Comment));
                i = end;
                continue;
            }

            var ch = line[i];
            // A '<' always opens a tag here; the Key token takes the '<' plus name characters and
            // '/', '!', '?', '-', '.', ':', so "</Project", "<?xml" and "<x:Grid.Row" each form
            // one token.
            if (ch == '<')
            {
                var end = i + 1;
                while (end < line.Length && IsWordChar(line[end])
                    || end < line.Length && line[end] is '/' or '!' or '?' or '-' or '.' or ':')
                {
                    end++;
                }

                tokens.Add(new SyntaxToken(i, end - i, SyntaxTokenKind.Key));
                inTag = true;
                i = end;
                continue;
            }

            // Inside a tag, attribute values in either quote are taken whole by StringEnd.
            if (inTag && ch is '"' or '\'')
            {
                var end = StringEnd(line, i);
                tokens.Add(new SyntaxToken(i, end - i, SyntaxTokenKind.Quoted));
                i = end;
                continue;
            }

            // The closing Key token reaches back one character over a '/' or '?', so "/>" and "?>"
            // are marked as a pair; the check i > start keeps it from reaching before the scanned
            // range.
            if (inTag && ch == '>')
            {
                var end = i > start && line[i - 1] is '/' or '?' ? i - 1 : i;
                tokens.Add(new SyntaxToken(end, i + 1 - end, SyntaxTokenKind.Key));
                inTag = false;
                i++;
                continue;
            }

            // Attribute names may contain '-', '.' and ':', as in "xmlns:x" or "data-id".
            if (inTag && IsWordStart(ch))
            {
                var end = i + 1;
                while (end < line.Length && IsWordChar(line[end])
                    || end < line.Length && line[end] is '-' or '.' or ':')
                {
                    end++;
                }

                tokens.Add(new SyntaxToken(i, end - i, SyntaxTokenKind.Attribute));
                i = end;
                continue;
            }

            // Other characters, such as '=' and spaces inside a tag, advance without a token.
            i++;
        }
    }

    /// <summary>
    /// Handles only full-line comments and "key: value" lines, skipping a list item's dash before
    /// the key; e.g. "- name: build" marks "name" as Key. A list item without a colon, like "-
    /// foo", gets nothing.
    /// </summary>
    private static void Yaml(string line, int start, List<SyntaxToken> tokens)
    {
        var first = FirstNonSpace(line, start);
        if (first < 0)
        {
            return;
        }

        if (line[first] == '#')
        {
            tokens.Add(new SyntaxToken(first, line.Length - first, SyntaxTokenKind.Comment));
            return;
        }

        // A line of just "-" gives key -1 and so colon -1, which fails the check below.
        var key = line[first] == '-' ? FirstNonSpace(line, first + 1) : first;
        var colon = key < 0 ? -1 : line.IndexOf(':', key);
        if (colon > key && (colon + 1 == line.Length || line[colon + 1] == ' '))
        {
            tokens.Add(new SyntaxToken(key, colon - key, SyntaxTokenKind.Key));

            // Workflow bodies are shell code: highlight the value part as such.
            var value = new List<SyntaxToken>();
            // The value is scanned by Code as Shell from just after the colon, into a separate
            // list.
            Code(line, colon + 1, SyntaxLanguage.Shell, value);
            // Only keywords, strings and numbers are kept, so '#' comments and '$' variables in
            // the value stay unmarked.
            tokens.AddRange(value.Where(
                t => t.Kind
                    is SyntaxTokenKind.Keyword
                    or SyntaxTokenKind.Quoted
                    or SyntaxTokenKind.Number));
        }
    }

    /// <summary>
    /// A line starting with '#' after spaces is a heading, marked whole as Section; otherwise only
    /// inline code spans are marked.
    /// </summary>
    private static void Markdown(string line, int start, List<SyntaxToken> tokens)
    {
        var first = FirstNonSpace(line, start);
        if (first < 0)
        {
            return;
        }

        if (line[first] == '#')
        {
            tokens.Add(new SyntaxToken(first, line.Length - first, SyntaxTokenKind.Section));
            return;
        }

        // Inline code spans: `like this`.
        var i = first;
        // Each backtick pairs with the next one, and an unmatched backtick marks the rest of the
        // line. E.g. "a `b` c `d" gives a span at 2 of length 3 and one at 8 of length 2.
        while ((i = line.IndexOf('`', i)) >= 0)
        {
            var close = line.IndexOf('`', i + 1);
            var end = close < 0 ? line.Length : close + 1;
            tokens.Add(new SyntaxToken(i, end - i, SyntaxTokenKind.Quoted));
            i = end;
        }
    }

    /// <summary>End (exclusive) of the string literal opening at
    /// <paramref name="open"/>; tolerates an unterminated literal.</summary>
    private static int StringEnd(string line, int open)
    {
        var quote = line[open];
        for (var i = open + 1; i < line.Length; i++)
        {
            // A backslash skips the next character whatever the quote or language; for the line
            // ["a\"b" x] the backslash at index 2 skips the quote at 3 and the literal ends at 6.
            // A backslash as the last character also ends the scan at the line's end.
            if (line[i] == '\\')
            {
                i++;
            }
            else if (line[i] == quote)
            {
                return i + 1;
            }
        }

        return line.Length;
    }

    /// <summary>
    /// Returns -1 when only whitespace remains or from is at or past the end; callers test for -1
    /// before indexing.
    /// </summary>
    private static int FirstNonSpace(string line, int from)
    {
        for (var i = from; i < line.Length; i++)
        {
            if (!char.IsWhiteSpace(line[i]))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The same search under another name, used to look past a closing quote.
    /// </summary>
    private static int NextNonSpace(string line, int from) => FirstNonSpace(line, from);

    /// <summary>
    /// '$' and '@' may begin a word but not continue one; digits may continue a word but not begin
    /// one, since Code takes a leading digit as a number first.
    /// </summary>
    private static bool IsWordStart(char ch) => char.IsLetter(ch) || ch is '_' or '$' or '@';

    private static bool IsWordChar(char ch) => char.IsLetterOrDigit(ch) || ch == '_';

    /// <summary>
    /// Keys include the leading dot as GetExtension returns it, and lookups ignore case, so ".CS"
    /// and ".cs" both match.
    /// </summary>
    private static readonly FrozenDictionary<string, SyntaxLanguage> _byExtension =
        new Dictionary<string, SyntaxLanguage>(StringComparer.OrdinalIgnoreCase)
        {
            [".c"] = SyntaxLanguage.CLike,
            [".h"] = SyntaxLanguage.CLike,
            [".cpp"] = SyntaxLanguage.CLike,
            [".cc"] = SyntaxLanguage.CLike,
            [".cxx"] = SyntaxLanguage.CLike,
            [".hpp"] = SyntaxLanguage.CLike,
            [".hxx"] = SyntaxLanguage.CLike,
            [".inl"] = SyntaxLanguage.CLike,
            [".cs"] = SyntaxLanguage.CLike,
            [".java"] = SyntaxLanguage.CLike,
            [".kt"] = SyntaxLanguage.CLike,
            [".js"] = SyntaxLanguage.CLike,
            [".mjs"] = SyntaxLanguage.CLike,
            [".ts"] = SyntaxLanguage.CLike,
            [".tsx"] = SyntaxLanguage.CLike,
            [".jsx"] = SyntaxLanguage.CLike,
            [".go"] = SyntaxLanguage.CLike,
            [".rs"] = SyntaxLanguage.CLike,
            [".swift"] = SyntaxLanguage.CLike,
            [".hlsl"] = SyntaxLanguage.CLike,
            [".glsl"] = SyntaxLanguage.CLike,
            [".usf"] = SyntaxLanguage.CLike,
            [".ush"] = SyntaxLanguage.CLike,
            [".shader"] = SyntaxLanguage.CLike,
            [".ini"] = SyntaxLanguage.Ini,
            [".cfg"] = SyntaxLanguage.Ini,
            [".toml"] = SyntaxLanguage.Ini,
            [".editorconfig"] = SyntaxLanguage.Ini,
            [".gitconfig"] = SyntaxLanguage.Ini,
            [".properties"] = SyntaxLanguage.Ini,
            [".conf"] = SyntaxLanguage.Ini,
            [".lfsconfig"] = SyntaxLanguage.Ini,
            [".gitmodules"] = SyntaxLanguage.Ini,
            [".json"] = SyntaxLanguage.Json,
            [".uproject"] = SyntaxLanguage.Json,
            [".uplugin"] = SyntaxLanguage.Json,
            [".jsonc"] = SyntaxLanguage.Json,
            [".xml"] = SyntaxLanguage.Xml,
            [".xaml"] = SyntaxLanguage.Xml,
            [".axaml"] = SyntaxLanguage.Xml,
            [".html"] = SyntaxLanguage.Xml,
            [".htm"] = SyntaxLanguage.Xml,
            [".csproj"] = SyntaxLanguage.Xml,
            [".props"] = SyntaxLanguage.Xml,
            [".targets"] = SyntaxLanguage.Xml,
            [".svg"] = SyntaxLanguage.Xml,
            [".resx"] = SyntaxLanguage.Xml,
            [".py"] = SyntaxLanguage.Python,
            [".sh"] = SyntaxLanguage.Shell,
            [".bash"] = SyntaxLanguage.Shell,
            [".ps1"] = SyntaxLanguage.Shell,
            [".bat"] = SyntaxLanguage.Shell,
            [".cmd"] = SyntaxLanguage.Shell,
            [".gitattributes"] = SyntaxLanguage.Shell,
            [".gitignore"] = SyntaxLanguage.Shell,
            [".yml"] = SyntaxLanguage.Yaml,
            [".yaml"] = SyntaxLanguage.Yaml,
            [".md"] = SyntaxLanguage.Markdown
        }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One keyword set serves every CLike file, so words from any of the covered languages, and the
    /// engine macro names at the end, are marked in all of them; matching is case-sensitive.
    /// </summary>
    private static readonly FrozenSet<string> _cKeywords = new[]
    {
        "abstract", "as", "async", "await", "base", "break", "case", "catch",
        "class", "const", "constexpr", "continue", "default", "delegate",
        "delete", "do", "else", "enum", "event", "explicit", "export",
        "extends", "extern", "false", "final", "finally", "fn", "for",
        "foreach", "friend", "func", "function", "get", "goto", "if", "impl",
        "implements", "import", "in", "init", "inline", "interface",
        "internal", "is", "let", "match", "mod", "mut", "namespace", "new",
        "null", "nullptr", "operator", "out", "override", "package",
        "private", "protected", "pub", "public", "readonly", "record", "ref",
        "return", "sealed", "set", "static", "struct", "super", "switch",
        "template", "this", "throw", "true", "try", "typedef", "typename",
        "typeof", "union", "unsafe", "use", "using", "var", "virtual", "void",
        "volatile", "where", "while", "yield", "with", "uniform", "UCLASS",
        "USTRUCT", "UENUM", "UFUNCTION", "UPROPERTY", "GENERATED_BODY",
        "UINTERFACE", "UMETA", "UPARAM"
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Consulted only when a word is not a CLike keyword; matching is case-sensitive, so "String"
    /// and "string" are separate entries.
    /// </summary>
    private static readonly FrozenSet<string> _cTypes = new[]
    {
        "bool", "byte", "char", "decimal", "double", "float", "float2",
        "float3", "float4", "half", "half3", "half4", "int", "int8", "int16",
        "int32", "int64", "long", "object", "sbyte", "short", "string", "uint",
        "uint8", "uint16", "uint32", "uint64", "ulong", "ushort", "auto",
        "size_t", "i32", "i64", "u8", "u32", "u64", "f32", "f64", "usize",
        "str", "String", "number", "boolean", "any", "FString", "FName", "FText",
        "FVector", "FRotator", "FTransform", "TArray", "TMap", "TSet",
        "TObjectPtr", "TSharedPtr", "UObject", "AActor", "UActorComponent"
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Case-sensitive, so "True", "False" and "None" match only in that spelling; "self" is marked
    /// like a keyword.
    /// </summary>
    private static readonly FrozenSet<string> _pythonKeywords = new[]
    {
        "and", "as", "assert", "async", "await", "break", "class",
        "continue", "def", "del", "elif", "else", "except", "False",
        "finally", "for", "from", "global", "if", "import", "in", "is",
        "lambda", "None", "nonlocal", "not", "or", "pass", "raise", "return",
        "True", "try", "while", "with", "yield", "self"
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Matched ignoring case, so "IF" and "Echo" in batch or PowerShell files count as keywords.
    /// </summary>
    private static readonly FrozenSet<string> _shellKeywords = new[]
    {
        "if", "then", "else", "elif", "fi", "for", "in", "do", "done",
        "while", "case", "esac", "function", "return", "local", "export",
        "echo", "set", "call", "goto", "exit", "param", "foreach", "true",
        "false"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Bare JSON literals, matched case-sensitively, so "True" stays unmarked.
    /// </summary>
    private static readonly FrozenSet<string> _jsonWords = new[]
    {
        "true", "false", "null"
    }.ToFrozenSet(StringComparer.Ordinal);
}
