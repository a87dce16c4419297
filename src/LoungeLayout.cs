/*
 * Fixed lounge dimensions plus a one-at-a-time travel gate: Begin records the request, body and
 * scene ids, and Complete accepts a reply only when it matches that request and every id and
 * coordinate checks out.
 */
using System;
namespace BazaarCasino {
    /// <summary>Authored lounge geometry.</summary>
    public static class LoungeLayout {
        public const float Width = 60, Depth = 60, Height = 16, DoorZ = -28, ArrivalZ = -25.5f, RaceZ = 10, LaneWidth = 3.2f;
        public const float TrackWidth = 14, TrackLength = 28, BettingZ = -15.6f;
        /// <summary>
        /// Blackjack sits at x = -15 and every other kind at x = 15, both at z = -12.
        /// </summary>
        public static SeatPoint Table(TableKind kind) => new SeatPoint(kind==TableKind.Blackjack ? -15 : 15, -12);
        /// <summary>
        /// The room is centred on the origin, so |x| and |z| must stay under 30, with half a unit
        /// of slack below the floor and above the ceiling.
        /// </summary>
        public static bool Contains(float x, float y, float z)
            => Math.Abs(x) < Width*.5f && Math.Abs(z) < Depth*.5f && y > -.5f && y < Height+.5f;
    }

    /// <summary>One arrival per client avoids concurrent vanilla body-controller moves.</summary>
    public sealed class LoungeTravelGate {
        uint request, body, scene;
        public bool Pending { get; private set; }
        public void Begin(uint requestId, uint bodyId, uint sceneId) { request=requestId; body=bodyId; scene=sceneId; Pending=true; }
        public bool Matches(uint requestId) => Pending && request==requestId;
        public void Cancel() { Pending=false; }
        public bool Complete(uint requestId, uint replyBody, uint replyScene, uint currentBody, uint currentScene,
            bool approved, double x, double y, double z, double yaw) {
            if (!Matches(requestId)) return false;
            // Pending clears on any matching reply, even a rejected one, so a refused arrival
            // still frees the gate.
            Pending=false;
            return approved && body!=0 && scene!=0 && replyBody==body && currentBody==body
                   && replyScene==scene && currentScene==scene
                   && Finite(x) && Finite(y) && Finite(z) && Finite(yaw);
        }
        static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
