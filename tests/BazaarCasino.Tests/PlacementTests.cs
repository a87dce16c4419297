/*
 * Tests the small rules behind travel, seating and snapshot routing as plain calls, with no game
 * running. LoungeTravelGate must accept only the matching reply to its one pending request, and
 * any matching reply, approved or not, clears that request. SeatAnchor and SeatPlacement refuse
 * bad bodies, slots and coordinates. SnapshotRoutes sorts incoming snapshots by kind.
 */
namespace BazaarCasino.Tests;

public class LoungeTravelGateTests
{
    private static LoungeTravelGate Gate()
    {
        var gate = new LoungeTravelGate();
        // Request 7 for body 11 in scene 22 is pending.
        gate.Begin(7, 11, 22);
        return gate;
    }

    [Fact]
    public void MatchingReplyIsAcceptedOnce()
    {
        var gate = Gate();
        // A reply with the wrong request id is ignored and leaves the request pending.
        Assert.False(gate.Complete(8, 11, 22, 11, 22, true, 0, 0, 0, 0));
        Assert.True(gate.Pending);
        Assert.True(gate.Complete(7, 11, 22, 11, 22, true, 1, 2, 3, 90));
        // A reply is accepted once. The same reply again finds nothing pending.
        Assert.False(gate.Complete(7, 11, 22, 11, 22, true, 1, 2, 3, 90));
        gate = Gate();
        // Cancel drops the pending request, so its id no longer matches.
        gate.Cancel();
        Assert.False(gate.Matches(7));
    }

    [Theory]
    [InlineData(11u, 22u, 11u, 22u, false, 0.0)]
    [InlineData(12u, 22u, 11u, 22u, true, 0.0)]
    [InlineData(11u, 22u, 12u, 22u, true, 0.0)]
    [InlineData(11u, 23u, 11u, 22u, true, 0.0)]
    [InlineData(11u, 22u, 11u, 23u, true, 0.0)]
    [InlineData(11u, 22u, 11u, 22u, true, double.NaN)]
    public void RefusedReplyIsStillConsumed(uint replyBody, uint replyScene, uint body, uint scene, bool approved, double x)
    {
        var gate = Gate();
        // A mismatched body or scene, a refusal or a non-finite position is rejected, yet it still
        // ends the pending request.
        Assert.False(gate.Complete(7, replyBody, replyScene, body, scene, approved, x, 0, 0, 0));
        Assert.False(gate.Pending);
    }

    [Fact]
    public void ZeroBodyIsNeverAccepted()
    {
        var gate = new LoungeTravelGate();
        gate.Begin(1, 0, 5);
        // Body 0 is refused even when every other field matches.
        Assert.False(gate.Complete(1, 0, 5, 0, 5, true, 0, 0, 0, 0));
    }
}

public class SeatTests
{
    [Theory]
    [InlineData(0u, 0, 0f)]
    [InlineData(1u, -1, 0f)]
    [InlineData(1u, 8, 0f)]
    [InlineData(1u, 0, float.NaN)]
    public void AnchorRefusesBadBodySlotOrCoordinates(uint body, int slot, float y)
    {
        // Body 0, slots −1 and 8, and a NaN coordinate each throw.
        Assert.Throws<ArgumentException>(() => new SeatAnchor(body, slot, 0, y, 0, 0));
    }

    [Theory]
    [InlineData(5u, 5u, 0, true, 0.0, true)]
    [InlineData(0u, 0u, 0, true, 0.0, false)]
    [InlineData(5u, 6u, 0, true, 0.0, false)]
    [InlineData(5u, 5u, 8, true, 0.0, false)]
    [InlineData(5u, 5u, 0, false, 0.0, false)]
    [InlineData(5u, 5u, 0, true, double.NaN, false)]
    public void AcceptNeedsTheCurrentBodyAndAFiniteReturn(uint body, uint current, int slot, bool root, double z, bool accepted)
    {
        // Accepted only when the body is nonzero and equals the current one, the slot is in range,
        // the root flag is set and the return position is finite.
        Assert.Equal(accepted, SeatPlacement.Accept(body, current, slot, root, 0, 0, z));
    }

    [Theory]
    [InlineData(2f, 9f, 1.12f)]
    [InlineData(0f, 0.5f, 0.62f)]
    [InlineData(float.NaN, 1f, 1.12f)]
    [InlineData(30f, 0f, 12.12f)]
    [InlineData(0f, -3f, 0.12f)]
    public void RootHeightIsHalfTheCapsulePlusClearance(float capsule, float bottom, float height)
    {
        // From the rows: capsule 2 gives 1.12 even with bottom 9, capsule 0 with bottom 0.5 gives
        // 0.62, NaN capsule gives 1.12, capsule 30 gives 12.12, and bottom −3 adds nothing.
        Assert.Equal(height, SeatPlacement.RootHeight(capsule, bottom), 4);
    }
}

public class SnapshotRoutesTests
{
    [Theory]
    [InlineData(0, 1, false, 0, 0, SnapshotKind.Slot)]
    [InlineData(1, 1, false, 0, 0, SnapshotKind.Table)]
    [InlineData(3, 3, true, 1, 1, SnapshotKind.Race)]
    [InlineData(1, 0, false, 0, 0, SnapshotKind.Table)]
    [InlineData(2, 4, false, 0, 0, SnapshotKind.Table)]
    [InlineData(3, 0, true, 1, 1, SnapshotKind.Race)]
    [InlineData(3, 0, false, 1, 1, SnapshotKind.Ignore)]
    [InlineData(3, 0, true, 0, 1, SnapshotKind.Ignore)]
    [InlineData(3, 0, true, 2, 1, SnapshotKind.Ignore)]
    public void ClassifyPutsTablesAndRacesBeforeMachines(int kind, int machine, bool race, int minimum, int maximum, SnapshotKind route)
    {
        // Kind 0 is a slot, and kinds 1 and 2 are tables whatever the machine value. Kind 3 is a
        // race only with the race flag set and minimum and maximum both 1; otherwise it is
        // ignored.
        Assert.Equal(route, SnapshotRoutes.Classify(kind, machine, race, minimum, maximum));
    }
}
