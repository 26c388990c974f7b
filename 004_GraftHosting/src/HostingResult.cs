using System.Diagnostics.CodeAnalysis;

namespace Graft.Hosting;

/// <summary>
/// Why a hosting call did not succeed: the category, a message fit to show, and, for answers of
/// the remote service, the HTTP status and how long to wait before asking again.
/// </summary>
public sealed record HostingFailure(HostingFailureKind Kind, string Message, int? StatusCode = null, TimeSpan? RetryAfter = null);

/// <summary>
/// The outcome of one hosting call: a value, or a <see cref="HostingFailure"/>. Failure is an
/// expected part of the work, not an exception.
/// </summary>
public sealed class HostingResult<T>
{
    internal HostingResult(T? value, HostingFailure? failure)
    {
        Value = value;
        Failure = failure;
    }

    /// <summary>The value of a successful call; may itself be null (e.g. no avatar).</summary>
    public T? Value { get; }

    /// <summary>Null on success.</summary>
    public HostingFailure? Failure { get; }

    [MemberNotNullWhen(false, nameof(Failure))]
    public bool IsSuccess => Failure is null;
}

/// <summary>Builds <see cref="HostingResult{T}"/> values.</summary>
public static class HostingResult
{
    public static HostingResult<T> Ok<T>(T value) => new(value, null);

    public static HostingResult<T> Fail<T>(HostingFailure failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        return new HostingResult<T>(default, failure);
    }

    public static HostingResult<T> Fail<T>(HostingFailureKind kind, string message) =>
        Fail<T>(new HostingFailure(kind, message));
}
