/*
 * Exercises LocalSubtitleGuard's tickets and sidecar checks, and MediaFingerprint.Evidence,
 * against small files written into a temporary folder that is deleted after each test.
 */
using Emby.Plugin.WelvaLix;

namespace Emby.Plugin.WelvaLix.Tests;

public class SubtitleTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("welvalix").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private string Write(string name, byte[] bytes)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void IssuedTicketResolvesToItsSubtitle()
    {
        var guard = new LocalSubtitleGuard();
        string ticket = guard.Issue("42", "en", "/media/Film.mkv", "00000000000200ab", "131072");
        var resolved = guard.Resolve(ticket);
        // Resolve must give back all five values that were passed to Issue.
        Assert.Equal(("42", "en", "/media/Film.mkv", "00000000000200ab", "131072"), (resolved.Id, resolved.Language, resolved.Path, resolved.Hash, resolved.Size));
    }

    [Fact]
    public void RejectsTamperedMalformedAndForeignTickets()
    {
        var guard = new LocalSubtitleGuard();
        string ticket = guard.Issue("42", "en", "/media/Film.mkv", "h", "1");
        // The third '~'-separated field of a ticket is its MAC, which the checks below reuse with
        // other fields.
        string mac = ticket.Split('~')[2];
        // A changed id, an upper-cased MAC, a ticket with only two fields and a ticket from
        // another guard must all be refused, so each guard checks against its own state.
        Assert.Throws<ArgumentException>(() => guard.Resolve("43~en~" + mac));
        Assert.Throws<ArgumentException>(() => guard.Resolve("42~en~" + mac.ToUpperInvariant()));
        Assert.Throws<ArgumentException>(() => guard.Resolve("42~en"));
        Assert.Throws<ArgumentException>(() => new LocalSubtitleGuard().Resolve(ticket));
    }

    [Fact]
    public void FindsSameLanguageSidecarsOnly()
    {
        // A sidecar without a language, or with another language, does not count.
        string video = Write("Film.mkv", new byte[1]);
        Write("Film.srt", new byte[1]);
        Write("Film.fr.srt", new byte[1]);
        Assert.False(LocalSubtitleGuard.HasSidecar(video, "en"));
        // The ISO alias "eng" of "en" matches regardless of case, even with a further segment
        // before .srt.
        Write("Film.ENG.2.srt", new byte[1]);
        Assert.True(LocalSubtitleGuard.HasSidecar(video, "en"));
        // A bare relative name is looked up from the current directory, where no sidecar exists.
        Assert.False(LocalSubtitleGuard.HasSidecar("Film.mkv", "en"));
    }

    [Fact]
    public void IdenticalNeedsTheSameBytes()
    {
        string video = Write("Film.mkv", new byte[1]);
        Write("Film.en.srt", "1\nHello\n"u8.ToArray());
        Assert.True(LocalSubtitleGuard.Identical(video, "eng", "1\nHello\n"u8.ToArray()));
        Assert.False(LocalSubtitleGuard.Identical(video, "eng", "1\nHallo\n"u8.ToArray()));
        // The bytes must match exactly; one extra trailing newline makes them differ.
        Assert.False(LocalSubtitleGuard.Identical(video, "eng", "1\nHello\n\n"u8.ToArray()));
    }

    [Fact]
    public async Task FingerprintsSizeHeadAndTail()
    {
        var bytes = new byte[131072];
        // An all-zero file of 131072 bytes gives the size in 16 hex digits, 0x20000.
        Assert.Equal(("0000000000020000", "131072"), await MediaFingerprint.Evidence(Write("zero.mkv", bytes), default));
        bytes[0] = 1;
        bytes[^1] = 1;
        // The expected values match the size plus little-endian 64-bit word sums: bytes[0] adds 1
        // and the last byte adds 0x0100000000000000, giving 0x0100000000020001.
        Assert.Equal(("0100000000020001", "131072"), await MediaFingerprint.Evidence(Write("set.mkv", bytes), default));
        // A missing file, and a file one byte short of 131072, give no evidence at all.
        Assert.Equal((null, null), await MediaFingerprint.Evidence("set.mkv", default));
        Assert.Equal((null, null), await MediaFingerprint.Evidence(Write("short.mkv", new byte[131071]), default));
    }
}
