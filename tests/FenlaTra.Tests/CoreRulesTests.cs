/*
 * Two groups of tests. The first checks the process-wide LocalText: language switching, lookups by
 * key and status code, and French-to-English display that leaves paths alone. The second checks
 * core rules: CPU percentages, when a measurement goes stale, the order of checks in the security
 * summary, binary size labels and the ranking of optimizer findings. LocalTextTests joins a
 * collection with parallel runs disabled, and its Dispose puts the language and default cultures
 * back, so no test sees another's settings.
 */
using System.Globalization;
using FenlaTra.Core;

namespace FenlaTra.Tests;

/// <summary>LocalText and the thread cultures are process-wide: every test that changes them shares this collection.</summary>
[CollectionDefinition("LocalText", DisableParallelization = true)]
public sealed class LocalTextCollection;

[Collection("LocalText")]
public sealed class LocalTextTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test records the default cultures it
    /// found and Dispose restores them.
    /// </summary>
    private readonly CultureInfo? culture = CultureInfo.DefaultThreadCurrentCulture, uiCulture = CultureInfo.DefaultThreadCurrentUICulture;

    public void Dispose()
    {
        // Leaves the shared language French after each test, whatever the test switched to.
        LocalText.Configure("fr");
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
    }

    [Fact]
    public void Get_and_status_codes_follow_the_configured_language()
    {
        LocalText.Configure("en");
        Assert.Equal(("en", "Available", "Not started"), (LocalText.Language, LocalText.Get("Status_Available"), LocalText.Display("NotStarted")));
        LocalText.Configure("fr");
        Assert.Equal(("fr", "Disponible", "Non démarré"), (LocalText.Language, LocalText.Get("Status_Available"), LocalText.Display("NotStarted")));
        // An unknown key comes back unchanged instead of throwing or returning empty.
        Assert.Equal("Missing_Key", LocalText.Get("Missing_Key"));
        LocalText.Configure("de");
        // Only IsEnglish is checked for "de": any language other than English reads as not English
        // here.
        Assert.False(LocalText.IsEnglish);
    }

    [Fact]
    public void Display_translates_french_text_in_english_and_leaves_paths_alone()
    {
        LocalText.Configure("fr");
        Assert.Equal("Compte et licence", LocalText.Display("Compte et licence"));
        LocalText.Configure("en");
        Assert.Equal("Account and licence", LocalText.Display("Compte et licence"));
        Assert.Equal("3 Recycle Bin items selected.", LocalText.Display("3 éléments de la corbeille sélectionnés."));
        Assert.Equal("Statut : Available", LocalText.Display("Statut : Disponible"));
        // Only the leading "12 Mio" becomes "12 MiB"; "dans" and the whole path, including
        // "Disponible" and its own "12 Mio", stay untouched.
        Assert.Equal(@"12 MiB dans C:\Disponible\12 Mio", LocalText.Display(@"12 Mio dans C:\Disponible\12 Mio"));
    }
}

public sealed class CoreRulesTests
{
    private static Measurement<T> M<T>(T? value, Availability state, DateTimeOffset at) where T : class => new(value, state, at, "test");

    [Fact]
    public void Cpu_percent_follows_the_documented_example_and_rejects_bad_samples()
    {
        // The result grows with the counter rise and shrinks with the core count: a 500 rise
        // across 4 gives 12.5, and a 2000 rise across 1 would give 200 (rejected below).
        Assert.Equal(12.5, PerformanceMath.CpuPercent(1000, 1500, 1, 4));
        // A counter that goes backwards, a NaN, a zero interval or zero cores each give null, not
        // zero.
        Assert.Null(PerformanceMath.CpuPercent(1500, 1000, 1, 4));
        Assert.Null(PerformanceMath.CpuPercent(double.NaN, 1000, 1, 4));
        Assert.Null(PerformanceMath.CpuPercent(0, 1000, 0, 4));
        Assert.Null(PerformanceMath.CpuPercent(0, 1000, 1, 0));
        // 200 % is out of range: unavailable, not clamped.
        Assert.Null(PerformanceMath.CpuPercent(0, 2000, 1, 1));

        // The first two arguments must both be present and equal (7 and 7); 7 against 8, two nulls
        // or a missing later sample all give null.
        Assert.Equal(12.5, PerformanceMath.ProcessCpu(7, 7, 1000, 1500, 1, 4));
        Assert.Null(PerformanceMath.ProcessCpu(7, 8, 1000, 1500, 1, 4));
        Assert.Null(PerformanceMath.ProcessCpu(null, null, 1000, 1500, 1, 4));
        Assert.Null(PerformanceMath.ProcessCpu(7, 7, 1000, null, 1, 4));
    }

    [Fact]
    public void Only_present_available_or_partial_values_go_stale_past_max_age()
    {
        var now = DateTimeOffset.UtcNow;
        var age = TimeSpan.FromSeconds(60);
        var old = now.AddSeconds(-61);
        Assert.Equal(Availability.Stale, M("v", Availability.Available, old).EffectiveState(now, age));
        Assert.Equal(Availability.Stale, M("v", Availability.Partial, old).EffectiveState(now, age));
        // The boundary is inclusive: exactly 60 s old stays Available, while 61 s old becomes
        // Stale.
        Assert.Equal(Availability.Available, M("v", Availability.Available, now - age).EffectiveState(now, age));
        Assert.Equal(Availability.Unavailable, M("v", Availability.Unavailable, old).EffectiveState(now, age));
        // A null value never goes stale, and an Unavailable one keeps its own state.
        Assert.Equal(Availability.Available, M<string>(null, Availability.Available, old).EffectiveState(now, age));
    }

    [Fact]
    public void Security_summary_checks_arms_in_order()
    {
        var now = DateTimeOffset.UtcNow;
        var fresh = now.AddSeconds(-10);
        IReadOnlyList<AntivirusProvider> one = [new AntivirusProvider("AV", AntivirusState.On, true, null)];
        // Defaults to a fresh sample 10 s old, Good health and an HResult of 0, so each assert
        // changes one input.
        string Summary(IReadOnlyList<AntivirusProvider>? providers, Availability state, SecurityHealth health = SecurityHealth.Good, int? hr = 0, DateTimeOffset? at = null)
            => new SecuritySnapshot(M(providers, state, at ?? fresh), health, hr, now).Summary(now);

        // Staleness beats a failing HResult.
        Assert.Equal("Informations de sécurité périmées", Summary(one, Availability.Available, hr: 5, at: now.AddSeconds(-91)));
        Assert.Equal("État de sécurité non confirmé", Summary(null, Availability.Unavailable));
        // A null HResult counts as unconfirmed, even with a provider present and Available.
        Assert.Equal("État de sécurité non confirmé", Summary(one, Availability.Available, hr: null));
        // An empty list is reported before its Partial state.
        Assert.Equal("Aucun fournisseur détecté", Summary([], Availability.Partial));
        Assert.Equal("État de sécurité partiel", Summary(one, Availability.Partial));
        Assert.Equal("État favorable déclaré par Windows", Summary(one, Availability.Available));
        Assert.Equal("Protection temporairement suspendue", Summary(one, Availability.Available, SecurityHealth.Snoozed));
        // Unknown health is unconfirmed even when the data are fresh and Available.
        Assert.Equal("État de sécurité non confirmé", Summary(one, Availability.Available, SecurityHealth.Unknown));
    }

    [Fact]
    public void Sizes_use_binary_units_up_to_tio()
    {
        // The invariant culture makes the decimal separator a dot, so the expected strings do not
        // depend on the machine.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("1023 o", MetricMath.Size(1023));
        // 1536 = 1.5 × 1024, shown with one decimal; 1023 stays in bytes.
        Assert.Equal("1.5 Kio", MetricMath.Size(1536));
        Assert.Equal("3.0 Gio", MetricMath.Size(3UL << 30));
        // 2^50 bytes is 1024 Tio: no unit above Tio exists, so the number keeps growing.
        Assert.Equal("1024.0 Tio", MetricMath.Size(1UL << 50));
    }

    [Fact]
    public void Optimizer_insights_rank_measured_values_and_flag_full_or_missing_volumes()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var now = DateTimeOffset.UtcNow;
        // C: has 5 of 100 free, giving 95.0 % used; D: is unavailable with zero sizes; 16 Gio and
        // 12 Gio produce 4.0 Gio available.
        var diagnostics = new DiagnosticSnapshot(M(new CpuData(10, 4, 500), Availability.Available, now),
            M(new MemoryData(16UL << 30, 12UL << 30), Availability.Available, now),
            M<IReadOnlyList<VolumeData>>([new VolumeData(@"C:\", "", 100, 5, Availability.Available), new VolumeData(@"D:\", "", 0, 0, Availability.Unavailable),
                new VolumeData(@"E:\", "", 100, 50, Availability.Available)], Availability.Available, now),
            M(new WindowsData("Windows", "1", "x64", null), Availability.Available, now));
        // Process c (50) ranks above a (5) on CPU, and b, with no values at all, gets no line.
        var processes = M<ProcessSnapshot?>(new ProcessSnapshot([new ProcessUsage(1, "a", 1 << 20, 5, Availability.Available, ""),
            new ProcessUsage(2, "b", null, null, Availability.Partial, ""), new ProcessUsage(3, "c", null, 50, Availability.Partial, "")], 3, 1, 1), Availability.Available, now);

        var findings = OptimizerInsights.Describe(diagnostics, processes, M<IReadOnlyList<StartupEntry>?>([], Availability.Available, now));
        Assert.Equal(8, findings.Count);
        Assert.StartsWith("CPU observé · c (PID 3) : 50.0 %", findings[0]);
        Assert.StartsWith("CPU observé · a (PID 1)", findings[1]);
        Assert.StartsWith("RAM résidente · a (PID 1) : 1.0 Mio", findings[2]);
        Assert.StartsWith("RAM physique : 4.0 Gio disponibles", findings[3]);
        Assert.StartsWith(@"C:\ : 95.0 % occupés", findings[4]);
        // An unavailable volume is reported as such, not as an empty or full disk.
        Assert.Equal(@"D:\ : volume indisponible, aucune valeur zéro supposée.", findings[5]);
        Assert.StartsWith("Démarrage : aucune recommandation", findings[6]);

        // Null inputs still give two findings and do not throw.
        Assert.Equal(2, OptimizerInsights.Describe(null!, null!, null!).Count);
    }
}
