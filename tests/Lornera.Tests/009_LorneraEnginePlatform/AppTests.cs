/*
 * Checks platform services that need no real window or device: lifecycle state and focus events,
 * frame pacing, quality recommendation from hardware figures, speech request limits with the
 * speech backend that does nothing, and window and monitor rules. Each test builds its own
 * objects, so no state carries from one test to the next.
 */
using Lornera.Engine.Platform;

namespace Lornera.Tests.Platform;

public class AppTests
{
    [Fact]
    public void LifecycleStartsRunningAndPausesAndResumes()
    {
        var lifecycle = new AppLifecycle();
        var changes = new List<(AppState, AppState)>();
        lifecycle.StateChanged += (from, to) => changes.Add((from, to));
        // A new lifecycle already allows ticking, so no Resume is needed before the first frame.
        Assert.True(lifecycle.ShouldTick);

        lifecycle.Pause();
        Assert.False(lifecycle.ShouldTick);
        lifecycle.Resume();
        lifecycle.Suspend();
        lifecycle.Pause();                                    // a suspended app stays suspended
        Assert.Equal(AppState.Suspended, lifecycle.State);
        // The pause, the resume and the suspend each raise one event; the Pause on a suspended app
        // raises none, which gives 3.
        Assert.Equal(3, changes.Count);

        bool? focus = null;
        lifecycle.FocusChanged += f => focus = f;
        // The app starts focused, so only the later change to false raises FocusChanged.
        lifecycle.SetFocus(true);
        Assert.Null(focus);                                   // no change, no event
        lifecycle.SetFocus(false);
        Assert.False(focus);
    }

    [Fact]
    public void FramePacerSleepsOnlyWhenPresentingDoesNotPace()
    {
        var pacer = new FramePacer { TargetFps = 50 };
        // The default present mode is paced by the swap chain, so the pacer adds no sleep of its
        // own.
        Assert.True(pacer.IsSwapChainPaced);
        Assert.Equal(0, pacer.SleepMillis(5));
        pacer.Mode = PresentMode.Immediate;
        // At 50 fps the frame budget is 20 ms; 5 ms of work leaves 15 ms of sleep, and 25 ms
        // overruns the budget, so there is no sleep at all.
        Assert.Equal(15, pacer.SleepMillis(5), 6);
        Assert.Equal(0, pacer.SleepMillis(25));
    }

    [Fact]
    public void RecommendedQualityFollowsGpuTierCoresAndMemory()
    {
        const long GiB = 1024L * 1024 * 1024;
        // Ultra needs the high GPU tier together with 8 cores and 16 GiB. With the same tier, 4
        // cores and 4 GiB drop to High, and a medium tier with 2 cores and no memory figure falls
        // to Low.
        Assert.Equal(QualityPreset.Ultra, new PlatformCapabilities { GpuTier = GpuTier.High, CpuCores = 8, TotalMemoryBytes = 16 * GiB }.RecommendedQuality());
        Assert.Equal(QualityPreset.High, new PlatformCapabilities { GpuTier = GpuTier.High, CpuCores = 4, TotalMemoryBytes = 4 * GiB }.RecommendedQuality());
        Assert.Equal(QualityPreset.Low, new PlatformCapabilities { GpuTier = GpuTier.Medium, CpuCores = 2 }.RecommendedQuality());
        Assert.Equal(QualityPreset.Low, PlatformCapabilities.Conservative.RecommendedQuality());
    }

    [Fact]
    public async Task SpeechRulesBoundRequestsAndTheNullVoiceDeclines()
    {
        Assert.True(SpeechRules.IsValid(new SpeechRequest("Hello")));
        // Blank text, a rate of 20 and a NaN volume are each rejected, and so is a default request
        // with no text.
        Assert.False(SpeechRules.IsValid(new SpeechRequest("  ")));
        Assert.False(SpeechRules.IsValid(new SpeechRequest("Hello", Rate: 20f)));
        Assert.False(SpeechRules.IsValid(new SpeechRequest("Hello", Volume: float.NaN)));
        Assert.False(SpeechRules.IsValid(default));

        // The null backend reports no support, lists no voices and declines to speak instead of
        // throwing.
        ITextToSpeech speech = new NullTextToSpeech();
        Assert.False(speech.IsSupported);
        Assert.Empty(await speech.GetVoicesAsync());
        Assert.False(await speech.SpeakAsync(new SpeechRequest("Hello")));
    }

    [Fact]
    public void WindowRulesAndDisplaySelection()
    {
        Assert.True(WindowSurfaceRules.IsValidTitle("Hollow Crown"));
        Assert.False(WindowSurfaceRules.IsValidTitle("bad\0title"));
        Assert.False(WindowSurfaceRules.IsValidTitle("\ud800"));         // lone surrogate is not UTF-8
        // -1 in the last two places is accepted, but a third value of 100 below the first value of
        // 320 is rejected.
        Assert.True(WindowSurfaceRules.IsValidSizeLimits(320, 240, -1, -1));
        Assert.False(WindowSurfaceRules.IsValidSizeLimits(320, 240, 100, -1));
        Assert.False(WindowSurfaceRules.IsValidIcon(2, 2, new byte[15]));

        var monitors = new[]
        {
            new DisplayMonitor("a", "A", 0, 0, 1920, 1080, 0, 0, 1920, 1040, 60, 1, 1, false),
            new DisplayMonitor("b", "B", 1920, 0, 1920, 1080, 1920, 0, 1920, 1080, 60, 1, 1, true),
        };
        // The 800-wide window spans x 1000 to 1800, which lies wholly inside monitor A at 0 to
        // 1920.
        Assert.Equal(0, DisplaySelection.ByLargestOverlap(monitors, 1000, 0, 800, 600));   // mostly on A
        // A window at x -5000 to -4200 overlaps neither monitor, so the choice falls back to the
        // monitor whose last flag is true.
        Assert.Equal(1, DisplaySelection.ByLargestOverlap(monitors, -5000, 0, 800, 600)); // nowhere: primary
        // With no monitors there is nothing to pick, so the method returns -1 and does not throw.
        Assert.Equal(-1, DisplaySelection.ByLargestOverlap(Array.Empty<DisplayMonitor>(), 0, 0, 1, 1));
    }
}
