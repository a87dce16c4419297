namespace BazaarCasino {
    /// <summary>Stops a table press from immediately "clicking" an opening granted UI.</summary>
    public sealed class InteractionReleaseGate {
        double until;
        bool waitingForRelease;

        /// <summary>
        /// Blocks for at least 0.2 s and until the press is seen released, whichever lasts longer.
        /// </summary>
        public void Close(double now) {
            until = now + 0.2;
            waitingForRelease = true;
        }
        public void Observe(bool pressed) {
            if (!pressed) waitingForRelease = false;
        }
        public bool Blocked(double now) => waitingForRelease || now < until;
    }
}
