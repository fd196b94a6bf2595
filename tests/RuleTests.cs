/*
 * Tests the plug-in's rule types (EventTimeline, PendingDeath, ReactionWindow and Settings.Safe)
 * with plain numbers and no engine frames. The assembly attribute turns off parallel runs for
 * every test here. The plug-in tests need that because they share the console redirect, the static
 * clock and keyboard, and the static port counter.
 */
using Silence;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RuleTests {
	[Fact]
	public void TimelineRefusesStaleOrMalformedStates() {
		var timeline = new EventTimeline();
		Assert.True(timeline.Accept(1, true, 10, 20, 30, 12));
		// A repeat of sequence 1 is refused. The malformed states that follow use 2, so only their
		// times can refuse them, and the final acceptance shows none of them used up 2.
		Assert.False(timeline.Accept(1, true, 10, 20, 30, 12));
		Assert.False(timeline.Accept(2, true, double.NaN, 20, 30));
		Assert.False(timeline.Accept(2, true, 10, 5, 30));
		Assert.False(timeline.Accept(2, true, 10, 20, 15));
		Assert.False(timeline.Accept(2, true, 10, 20, 30, 25));
		Assert.False(timeline.Accept(2, true, 10, 10.5, 30));
		Assert.False(timeline.Accept(2, true, 10, 311, 400));
		Assert.True(timeline.Accept(2, false, 10, 10, 10));
	}

	[Fact]
	public void TimelinePhaseFollowsTime() {
		var timeline = new EventTimeline();
		timeline.Accept(1, true, 10, 20, 30, 12);
		Assert.True(timeline.Pending(9));
		Assert.Equal(EventPhase.Idle, timeline.Phase(9));
		Assert.Equal(EventPhase.Warning, timeline.Phase(11));
		Assert.Equal(EventPhase.Active, timeline.Phase(15));
		Assert.True(timeline.BlackedOut(15));
		Assert.Equal(EventPhase.Cooldown, timeline.Phase(25));
		Assert.False(timeline.BlackedOut(25));
		Assert.Equal(EventPhase.Idle, timeline.Phase(30));
	}

	[Fact]
	public void PendingDeathIsDueOnceAfterTheDelay() {
		var death = new PendingDeath();
		Assert.False(death.Schedule(double.NaN));
		Assert.True(death.Schedule(5));
		// A second Schedule while one is pending is refused and does not move the due time. The
		// death scheduled at 5 stays due at 5.3, and it is due only once.
		Assert.False(death.Schedule(5.1));
		Assert.False(death.Consume(5.29));
		Assert.True(death.Consume(5.3));
		Assert.False(death.Consume(6));
		death.Schedule(7);
		death.Cancel();
		Assert.False(death.Consume(8));
	}

	[Fact]
	public void ReactionWindowGivesTheWholeGraceAndEndsWithTheEvent() {
		var window = new ReactionWindow();
		Assert.False(window.Lethal(15, 20));
		// Begun at 10 with the grace ending at 11, the window is lethal from 11 until the event
		// ends at 20. Begun at 13, it still gives a full second, so it is lethal from 14. Begun at
		// 19.5, it never becomes lethal before the end.
		window.Begin(10, 10, 11, 20);
		Assert.False(window.Lethal(10.9, 20));
		Assert.True(window.Lethal(11, 20));
		Assert.False(window.Lethal(20, 20));
		window.Begin(13, 10, 11, 20);
		Assert.False(window.Lethal(13.9, 20));
		Assert.True(window.Lethal(14, 20));
		window.Begin(19.5, 10, 11, 20);
		Assert.False(window.Lethal(19.9, 20));
		window.Reset();
		Assert.False(window.Lethal(15, 20));
	}

	[Fact]
	public void MovementNeedsInputAndDisplacementOrLeavingTheGround() {
		Assert.True(ReactionWindow.Movement(true, 0.05f, false));
		Assert.False(ReactionWindow.Movement(false, 0.05f, false));
		Assert.False(ReactionWindow.Movement(true, 0.001f, false));
		Assert.True(ReactionWindow.Movement(false, 0f, true));
	}

	[Fact]
	public void GraceTakesBoundsInEitherOrderAndFitsTheEvent() {
		// With the bounds given as 1.5 and 1, the fraction 0.5 picks their middle, 1.25. In the
		// second case the result is held to 2 although the upper bound is 5.
		Assert.Equal(1.25, ReactionWindow.ChooseGrace(1.5, 1, 10, 0.5));
		Assert.Equal(2, ReactionWindow.ChooseGrace(1, 5, 2, 1));
	}

	[Fact]
	public void SafeFallsBackOnNonFiniteAndClamps() {
		Assert.Equal(25f, Settings.Safe(float.NaN, 25f, 1f, 3600f));
		Assert.Equal(25f, Settings.Safe(float.PositiveInfinity, 25f, 1f, 3600f));
		Assert.Equal(1f, Settings.Safe(-4f, 25f, 1f, 3600f));
		Assert.Equal(3600f, Settings.Safe(5000f, 25f, 1f, 3600f));
		Assert.Equal(30f, Settings.Safe(30f, 25f, 1f, 3600f));
	}
}
