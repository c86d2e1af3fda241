/*
 * Issues thirty-minute tickets that bind a chosen subtitle to its video path, hash and size, finds
 * same-language .srt files beside a video and compares their bytes, fingerprints a video from its
 * size and its first and last 64 KiB, and re-runs a pending search on a timer. LocalSubtitleGuard
 * keeps its tickets under one lock, and Resolve succeeds only for a ticket that Issue returned
 * earlier on the same instance. Plugin registers the settings pages and thumbnail and publishes
 * itself through the static Instance.
 */
using MediaBrowser.Common.Plugins;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Drawing;
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Emby.Plugin.WelvaLix;

// HTTPS-only pilot origin.
public static class LansalinApiOrigin
{
    public const string Pilot = "https://subs.pilot.example";
}

/// <summary>
/// Tickets live only in this instance's memory, keyed by a MAC made with a random per-instance
/// salt, so a ticket resolves only in the instance that issued it.
/// </summary>
public sealed class LocalSubtitleGuard
{
    public sealed record Ticket(string Id, string Language, string Path, string Hash, string Size, DateTimeOffset Expires);
    private readonly Dictionary<string, Ticket> tickets = new Dictionary<string, Ticket>(StringComparer.Ordinal);
    private readonly byte[] salt = RandomNumberGenerator.GetBytes(32);
    private readonly object gate = new object();
    public string Issue(string id, string language, string path, string hash, string size)
    {
        // The MAC covers all five fields joined by newlines, so the same inputs give the same key,
        // and issuing them again replaces the entry and renews its expiry.
        string mac = Convert.ToHexString(HMACSHA256.HashData(salt, Encoding.UTF8.GetBytes(string.Join('\n', id, language, path, hash, size)))).ToLowerInvariant();
        lock (gate)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Expired entries are purged only here, and Resolve leaves them in place.
            foreach (string expired in tickets.Where(p => p.Value.Expires <= now).Select(p => p.Key).ToArray()) tickets.Remove(expired);
            // At 4096 entries, a new key evicts the entry nearest expiry; replacing an existing
            // key needs no eviction.
            if (tickets.Count >= 4096 && !tickets.ContainsKey(mac)) tickets.Remove(tickets.MinBy(p => p.Value.Expires).Key);
            tickets[mac] = new Ticket(id, language, path, hash, size, now.AddMinutes(30));
        }
        // Resolve splits on '~', so an id or language containing '~' gives more than three parts
        // and the ticket is rejected.
        return id + "~" + language + "~" + mac;
    }
    public Ticket Resolve(string ticketId)
    {
        string[] parts = ticketId.Split('~');
        // Only the 64 lowercase hex characters that Issue produces pass; uppercase hex fails.
        if (parts.Length != 3 || !Regex.IsMatch(parts[2], "^[0-9a-f]{64}$")) throw new ArgumentException("Invalid subtitle ticket.");
        lock (gate)
        {
            // The id and language in the ticket must match the stored entry, so a MAC cannot be
            // paired with a different id.
            if (!tickets.TryGetValue(parts[2], out var ticket) || ticket.Expires <= DateTimeOffset.UtcNow || ticket.Id != parts[0] || ticket.Language != parts[1]) throw new ArgumentException("Subtitle ticket expired or invalid. Search again.");
            return ticket;
        }
    }
    /// <summary>
    /// Returns at most 32 files named &lt;video&gt;.&lt;alias&gt;.srt or
    /// &lt;video&gt;.&lt;alias&gt;.&lt;digits&gt;.srt, matched case-insensitively; for Film.mkv and
    /// alias x, Film.x.srt and Film.x.3.srt match but Film.srt does not.
    /// </summary>
    private static IEnumerable<string> Sidecars(string path, string iso)
    {
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path) || !File.Exists(path)) return Array.Empty<string>();
        string? folder = Path.GetDirectoryName(path);
        if (folder == null) return Array.Empty<string>();
        string video = Path.GetFileNameWithoutExtension(path);
        string[] aliases = LansalinLanguageMapper.SidecarAliases(iso);
        Regex pattern = new Regex("^" + Regex.Escape(video) + "\\.(?:" + string.Join("|", aliases.Select(Regex.Escape)) + ")(?:\\.\\d+)?\\.srt$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Escaping keeps dots in the video name and aliases literal, and enumeration errors give
        // an empty result instead of failing the caller.
        try { return Directory.EnumerateFiles(folder).Where(p => pattern.IsMatch(Path.GetFileName(p))).Take(32).ToArray(); }
        catch (IOException) { return Array.Empty<string>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
    }
    // Existence-only duplicate signal for the picker.
    public static bool HasSidecar(string path, string iso)
    {
        return Sidecars(path, iso).Any();
    }
    /// <summary>
    /// True only when some sidecar holds exactly the bytes of content; files over 4 MiB, of another
    /// length, or reparse points are skipped, and a read error moves on to the next candidate.
    /// </summary>
    public static bool Identical(string path, string iso, byte[] content)
    {
        const long maxSidecarBytes = 4L * 1024 * 1024;
        foreach (string candidate in Sidecars(path, iso))
        {
            try
            {
                var info = new FileInfo(candidate);
                if (info.Length != content.Length || info.Length > maxSidecarBytes || (info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                using FileStream file = new FileStream(candidate, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Length is checked again after opening because the file can change between
                // FileInfo and the open.
                if (file.Length != content.Length) continue;
                byte[] existing = new byte[content.Length];
                int total = 0;
                while (total < existing.Length)
                {
                    int read = file.Read(existing, total, existing.Length - total);
                    if (read == 0) break;
                    total += read;
                }
                // A short read or an extra trailing byte means the file changed during the read,
                // so it is not counted as identical.
                if (total != existing.Length || file.ReadByte() != -1) continue;
                if (existing.AsSpan().SequenceEqual(content)) return true;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return false;
    }
}

// OpenSubtitles movie-hash: size + first/last 64KiB as little-endian UInt64.
// Requires the video file itself.
public static class MediaFingerprint
{
    /// <summary>
    /// Loops because ReadAsync may return fewer bytes than asked; end of file before the buffer is
    /// full throws.
    /// </summary>
    private static async Task ReadExactly(Stream stream, byte[] bytes, CancellationToken ct)
    {
        int offset = 0;
        while (offset < bytes.Length)
        {
            int read = await stream.ReadAsync(bytes.AsMemory(offset), ct);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
    }
    /// <summary>
    /// Returns a 16-digit lowercase hex hash with the decimal size, or both null for a missing,
    /// relative, short or unreadable file.
    /// </summary>
    public static async Task<(string? Hash, string? Size)> Evidence(string? path, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || !File.Exists(path)) return (null, null);
        try
        {
            await using FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous);
            long length = file.Length; const int window = 65536;
            // Files under 128 KiB have no separate head and tail windows, so they get no
            // fingerprint.
            if (length < window * 2) return (null, null);
            // The sum starts at the size and wraps on overflow under C#'s default unchecked
            // arithmetic.
            ulong sum = (ulong)length;
            byte[] buf = new byte[window];
            // An EndOfStreamException from a truncated file is an IOException, so it ends in the
            // null result below.
            await ReadExactly(file, buf, ct);
            for (int i = 0; i < buf.Length; i += 8) sum += BinaryPrimitives.ReadUInt64LittleEndian(buf.AsSpan(i, 8));
            file.Seek(-window, SeekOrigin.End);
            await ReadExactly(file, buf, ct);
            for (int i = 0; i < buf.Length; i += 8) sum += BinaryPrimitives.ReadUInt64LittleEndian(buf.AsSpan(i, 8));
            // A file whose size changed while hashing yields no evidence.
            if (file.Length != length) return (null, null);
            // x16 pads with zeros, so a sum of 0x1F becomes 000000000000001f.
            return (sum.ToString("x16"), length.ToString(CultureInfo.InvariantCulture));
        }
        catch (IOException) { return (null, null); }
        catch (UnauthorizedAccessException) { return (null, null); }
    }
}

public static class PendingSearch
{
    // Re-runs the search as a status-only, automated query while the pilot
    // reports a pending state, bounded by attempts and a total timeout.
    public static async Task<LansalinHttpResult<LansalinSearchResponse>> RunAsync(
        LansalinSearchRequest query,
        Func<LansalinSearchRequest, CancellationToken, Task<LansalinHttpResult<LansalinSearchResponse>>> search,
        CancellationToken cancellationToken,
        TimeSpan? interval = null,
        TimeSpan? timeout = null)
    {
        using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The 25-second default covers the first search and every retry, and cancelling the
        // caller's token also ends it.
        budget.CancelAfter(timeout ?? TimeSpan.FromSeconds(25));
        var ct = budget.Token;
        // The first search runs even if the budget is already spent.
        var result = await search(query, ct).ConfigureAwait(false);
        int attempt = 0;
        // At most 12 retries follow the first call; the 1.5-second default interval gives 18
        // seconds of waiting, inside the 25-second budget unless the searches are slow.
        while (attempt < 12 && !ct.IsCancellationRequested)
        {
            // A failure, a body that is not ok, or any state other than pending ends polling and
            // is returned unchanged.
            if (result.Kind != "ok" || !(result.Body?.Ok == true) || !string.Equals(result.Body.Data?.State, "pending", StringComparison.OrdinalIgnoreCase))
                return result;
            // These flags are set on the caller's own query object, so the caller sees them set
            // afterwards.
            query.StatusOnly = true;
            query.Automated = true;
            try { await Task.Delay(interval ?? TimeSpan.FromMilliseconds(1500), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return result; }
            result = await search(query, ct).ConfigureAwait(false);
            attempt++;
        }
        // Hitting the attempt or time limit returns the last result, which may still be pending.
        return result;
    }
}

public class Plugin : BasePlugin<Emby.Plugin.WelvaLix.Configuration.PluginConfiguration>, IHasWebPages, IHasThumbImage
{
    public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer) : base(applicationPaths, xmlSerializer)
    {
        // Instance is null until the plugin is constructed and then refers to the most recently
        // constructed plugin.
        Instance = this;
    }

    public static Plugin Instance { get; private set; }
    public override Guid Id => Guid.Parse("b549b12f-8312-4efb-81b0-92f00b83c8eb");
    public override string Name => "WelvaLix";
    public override string Description => "Find and optionally translate WelvaLix for movies and episodes via the dedicated LANSALIN HTTPS service (private pilot).";
    public ImageFormat ThumbImageFormat => ImageFormat.Png;
    /// <summary>
    /// Throws when the embedded PNG is missing instead of returning a null stream.
    /// </summary>
    public Stream GetThumbImage() => GetType().Assembly.GetManifestResourceStream("Emby.Plugin.WelvaLix.Brand.png") ?? throw new InvalidOperationException("Missing brand resource");
    /// <summary>
    /// Resource paths are built from the runtime namespace, so renaming the namespace requires
    /// matching embedded resource names.
    /// </summary>
    public IEnumerable<PluginPageInfo> GetPages() => new[]
    {
        new PluginPageInfo { Name = "WelvaLixSettings", EmbeddedResourcePath = GetType().Namespace + ".Configuration.configPage.html" },
        new PluginPageInfo { Name = "WelvaLixSettingsJs", EmbeddedResourcePath = GetType().Namespace + ".Configuration.configPage.js" }
    };
}
