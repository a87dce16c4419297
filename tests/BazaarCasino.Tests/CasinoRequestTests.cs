/*
 * Checks that CasinoRequest reads back exactly what Serialize writes, and that Deserialize throws
 * InvalidOperationException on input it refuses. Read wraps raw bytes in a NetworkReader and
 * deserializes them into a fresh request. Header writes by hand every field that comes before the
 * bet list, so each test can vary only the version and the spot count.
 */
using UnityEngine.Networking;

namespace BazaarCasino.Tests;

public class CasinoRequestTests
{
    private static CasinoRequest Read(byte[] bytes)
    {
        var request = new CasinoRequest();
        request.Deserialize(new NetworkReader(bytes));
        return request;
    }

    // Everything up to and including the spot count, as Serialize lays it out.
    private static NetworkWriter Header(ushort version, byte spots)
    {
        var w = new NetworkWriter();
        w.Write(version); w.Write(1u); w.Write(2u); w.Write((byte)0);
        w.Write(0); w.Write(0); w.Write(0); w.Write((byte)0); w.Write(false);
        w.Write(spots);
        return w;
    }

    [Fact]
    public void RequestSurvivesARoundTrip()
    {
        // The values sit at the edges of their types: a request id above int.MaxValue, a negative
        // wager and a bet amount of int.MaxValue, so any narrowing or lost sign in the wire format
        // shows up.
        var sent = new CasinoRequest
        {
            requestId = 4000000000, masterId = 77, action = ActionKind.RaceBet, wager = -5, choice = 12, number = 36,
            table = 2, allIn = true,
            bets = new[] { new RouletteBet { choice = 6, number = 17, amount = 25 }, new RouletteBet { choice = 0, number = 0, amount = int.MaxValue } },
        };
        var w = new NetworkWriter();
        sent.Serialize(w);
        CasinoRequest got = Read(w.ToArray());
        Assert.Equal((sent.requestId, sent.masterId, sent.action, sent.wager, sent.choice, sent.number, sent.table, sent.allIn),
            (got.requestId, got.masterId, got.action, got.wager, got.choice, got.number, got.table, got.allIn));
        Assert.Equal(sent.bets.Select(b => (b.choice, b.number, b.amount)), got.bets.Select(b => (b.choice, b.number, b.amount)));
    }

    [Fact]
    public void OtherVersionIsRefused()
    {
        // Only the version differs from the accepted headers below, which write 203.
        Assert.Throws<InvalidOperationException>(() => Read(Header(202, 0).ToArray()));
    }

    [Theory]
    [InlineData(49, true)]
    [InlineData(50, false)]
    public void MoreThanFortyNineSpotsAreRefused(byte spots, bool read)
    {
        NetworkWriter w = Header(203, spots);
        // Each spot is written as three ints, so 49 spots take 147 values after the header.
        for (int i = 0; i < spots * 3; i++) w.Write(1);
        if (read) Assert.Equal(spots, Read(w.ToArray()).bets.Length);
        else Assert.Throws<InvalidOperationException>(() => Read(w.ToArray()));
    }
}
