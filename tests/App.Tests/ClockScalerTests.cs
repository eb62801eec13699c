/*
 * Exercises the static ClockScaler's factor changes: the 3% threshold, a reference change counting
 * as a change, ScaledTime staying continuous across a switch, the rate after it, and the snapshot
 * keys.
 */
using App;
using Xunit;

public class ClockScalerTests
{
    [Fact]
    public void FactorChangeBendsTheLineWithoutAJumpAndSmallChangesAreIgnored()
    {
        // Starts from a known state, because ClockScaler is static and shared.
        ClockScaler.SetFactor(1, false, "a");
        // Under 3% of the current factor: ignored, and nothing else changed.
        Assert.False(ClockScaler.SetFactor(1.02, false, "a"));
        Assert.Equal(1, ClockScaler.Factor);
        // The reference changing still reports a change.
        Assert.True(ClockScaler.SetFactor(1.02, false, "b"));

        double before = ClockScaler.ScaledTime();
        Assert.True(ClockScaler.SetFactor(4, true, "b"));
        double after = ClockScaler.ScaledTime();
        Assert.Equal(4, ClockScaler.Factor);
        // The switch from 1.02 to 4 must not jump: the two readings around it differ by 0 to 200.
        Assert.InRange(after - before, 0, 200);
        Thread.Sleep(100);
        // After 100 ms at factor 4, about 400 should pass; the range 300 to 2000 allows for a late
        // wake-up.
        Assert.InRange(ClockScaler.ScaledTime() - after, 300, 2000);

        var snapshot = ClockScaler.Snapshot();
        Assert.Equal(4, (double)snapshot[Resources.Messages.iQ()]!);
        Assert.True((bool)snapshot[Resources.Messages.iq()]!);
        Assert.Equal("b", (string)snapshot[Resources.Messages.iR()]!);
        // Restores factor 1 for other code that reads the static state.
        ClockScaler.SetFactor(1, false, null!);
    }
}
