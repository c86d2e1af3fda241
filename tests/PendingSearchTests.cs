/*
 * Drives PendingSearch.RunAsync with a scripted series of search answers, one per call, and checks
 * which answer it returns, how many calls it makes, and how it marks the shared request before
 * repeating.
 */
using Emby.Plugin.WelvaLix;

namespace Emby.Plugin.WelvaLix.Tests;

public class PendingSearchTests
{
    private static LansalinHttpResult<LansalinSearchResponse> Result(string kind, string state) =>
        new LansalinHttpResult<LansalinSearchResponse>(kind, new LansalinSearchResponse(true, new LansalinSearchData(state)));

    /// <summary>
    /// Each call takes the next scripted answer, so a run that asks more often than there are
    /// answers ends in IndexOutOfRangeException; the 1 ms delay keeps the repeats quick.
    /// </summary>
    private static async Task<(LansalinHttpResult<LansalinSearchResponse>, LansalinSearchRequest, int)> Run(params LansalinHttpResult<LansalinSearchResponse>[] answers)
    {
        var query = new LansalinSearchRequest();
        int calls = 0;
        var result = await PendingSearch.RunAsync(query, (q, ct) => Task.FromResult(answers[calls++]), default, TimeSpan.FromMilliseconds(1));
        return (result, query, calls);
    }

    [Fact]
    public async Task RepeatsAsAutomatedStatusQueryUntilSettled()
    {
        var done = Result("ok", "done");
        // The capitalised "Pending" must still count as unsettled, so exactly one repeat is
        // expected before "done" is returned.
        var (result, query, calls) = await Run(Result("ok", "Pending"), done);
        Assert.Same(done, result);
        Assert.Equal(2, calls);
        Assert.True(query.StatusOnly && query.Automated);
    }

    [Fact]
    public async Task StopsAtOnceOnAFailure()
    {
        // A kind other than "ok" ends the run even though its state reads pending, and the request
        // stays unmarked because no repeat was made.
        var failed = Result("timeout", "pending");
        var (result, query, calls) = await Run(failed, Result("ok", "done"));
        Assert.Same(failed, result);
        Assert.Equal(1, calls);
        Assert.False(query.StatusOnly);
    }
}
