using System.Security.Cryptography;
using System.Text;
using Graft.Application.Hosting;
using Graft.Application.Repositories;
using Graft.Core.Git;
using Microsoft.Extensions.Logging;

namespace Graft.Application.Avatars;

/// <summary>
/// A commit author's avatar: its address asked of the repository's hosting provider, the image
/// downloaded once and kept under the data folder, so later lookups are a file check.
/// </summary>
public sealed partial class AvatarService(RepositoryHosting hosting, HttpClient http, string dataDirectory, ILogger<AvatarService> logger)
{
    private readonly string _folder = Path.Combine(dataDirectory, "avatars");

    /// <summary>The path of the author's avatar image; null when the provider has none or can't be asked.</summary>
    public async Task<string?> FindAsync(RepositorySession session, GitCommitInfo commit, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(commit);
        string file = Path.Combine(_folder, Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(commit.AuthorEmail.Trim().ToLowerInvariant()))));
        if (File.Exists(file))
        {
            return file;
        }

        var connection = await hosting.ConnectAsync(session, cancellationToken).ConfigureAwait(false);
        if (!connection.IsReady)
        {
            return null;
        }

        var address = await connection.Provider!.GetAuthorAvatarUrlAsync(connection.Token!, connection.Remote!, commit.Hash,
            commit.AuthorEmail, cancellationToken).ConfigureAwait(false);
        if (!address.IsSuccess || address.Value is null)
        {
            return null;
        }

        var bytes = await http.GetByteArrayAsync(address.Value, cancellationToken).ConfigureAwait(false);
        Directory.CreateDirectory(_folder);
        await File.WriteAllBytesAsync(file, bytes, cancellationToken).ConfigureAwait(false);
        LogCached(commit.AuthorEmail.Length, bytes.Length);
        return file;
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Avatar cached ({EmailLength}-character e-mail, {Bytes} bytes)")]
    private partial void LogCached(int emailLength, int bytes);
}
