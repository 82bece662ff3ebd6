/*
 * Checks LicenseService's trial and key handling, each test in a fresh TestProfile. Trial state is
 * written through TrialStateStore and read back by InitializeAsync. Key checks go through an
 * HttpClient handler, which is LicenseServerStandIn unless a test supplies its own. A key that
 * fails must leave the state, events, LicenseInfo and LicenseVault unchanged.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Talvotia.Core.Licensing;
using Talvotia.Stubs;

namespace Talvotia.Core.Tests;

public sealed class LicenseServiceTests
{
    /// <summary>
    /// Each call builds a new client and service, so a second service sees only what was persisted.
    /// </summary>
    private static LicenseService NewService(HttpMessageHandler? server = null)
        => new(new HttpClient(server ?? new LicenseServerStandIn()) { BaseAddress = new Uri("http://localhost/") },
            NullLogger<LicenseService>.Instance);

    [Fact]
    public async Task A_trial_starts_with_its_full_days_and_is_read_back_by_a_new_service()
    {
        using var profile = new TestProfile();
        var service = NewService();
        await service.InitializeAsync();
        Assert.Equal(LicenseState.Unlicensed, service.CurrentState);
        // With no trial started, the remaining days are null rather than 0.
        Assert.Null(service.GetTrialDaysRemaining());

        await service.StartTrialAsync();
        var fullDays = service.GetTrialDaysRemaining();
        Assert.True(service.IsTrialActive());

        var reloaded = NewService();
        await reloaded.InitializeAsync();
        Assert.Equal(LicenseState.Trial, reloaded.CurrentState);
        Assert.Equal(fullDays, reloaded.GetTrialDaysRemaining());
        // Needing more than one day stops the equality above from passing on an expired or nearly
        // ended trial.
        Assert.True(fullDays > 1);
    }

    [Fact]
    public async Task Trial_days_count_to_the_stored_last_seen_time()
    {
        using var profile = new TestProfile();
        var now = DateTime.UtcNow;
        var store = new TrialStateStore();
        // A trial started three days ago and last seen now, so adding 3 to the remaining days
        // recovers the trial length, for example 11 + 3 = 14.
        store.SaveTrustedTrial(now.AddDays(-3), now);
        var service = NewService();
        await service.InitializeAsync();
        var fullDays = service.GetTrialDaysRemaining() + 3;

        // A last-seen time ahead of the clock, as after the clock was set back: the days are
        // counted to it, not to now.
        store.SaveTrustedTrial(now.AddDays(-3), now.AddDays(2));
        // Calling InitializeAsync again makes the same service read the store afresh.
        await service.InitializeAsync();
        // From the start to two days ahead is 5 days, so with a 14-day trial the result is 9.
        Assert.Equal(fullDays - 5, service.GetTrialDaysRemaining());

        // Starting one day more than the full trial ago puts the trial past its end, and the
        // remaining days clamp to 0 instead of going negative.
        store.SaveTrustedTrial(now.AddDays(-fullDays!.Value - 1), now);
        await service.InitializeAsync();
        Assert.Equal(LicenseState.TrialExpired, service.CurrentState);
        Assert.Equal(0, service.GetTrialDaysRemaining());
    }

    [Fact]
    public async Task An_empty_key_is_refused_without_asking_the_server()
    {
        using var profile = new TestProfile();
        var server = new CountingServer();
        var service = NewService(server);

        // A key made only of whitespace counts as empty.
        var result = await service.ValidateLicenseKeyAsync("  ");

        Assert.False(result.IsValid);
        Assert.NotNull(result.ErrorMessage);
        // No requests reached the handler, so the refusal happened before any HTTP call.
        Assert.Equal(0, server.Requests);
    }

    [Fact]
    public async Task A_key_the_server_refuses_leaves_the_state_and_saves_nothing()
    {
        using var profile = new TestProfile();
        var service = NewService();
        await service.StartTrialAsync();
        var states = new List<LicenseState>();
        // The handler is added after the trial has started, so it only records changes caused by
        // the validation.
        service.StateChanged += (_, state) => states.Add(state);

        var result = await service.ValidateLicenseKeyAsync("TALV-1234-5678");

        Assert.False(result.IsValid);
        Assert.Contains("refuses", result.ErrorMessage);
        Assert.Equal(LicenseState.Trial, service.CurrentState);
        Assert.Empty(states);
        Assert.Null(service.LicenseInfo);
        Assert.Null(new LicenseVault().TryLoad());
        // A fresh service finds no stored key to restore either.
        Assert.False((await NewService().RestoreLicenseAsync()).IsValid);
    }

    /// <summary>
    /// Answers every request with 200 OK and counts them.
    /// </summary>
    private sealed class CountingServer : HttpMessageHandler
    {
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK));
        }
    }
}
