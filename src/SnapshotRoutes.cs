namespace BazaarCasino {
    /// <summary>Routes an authoritative snapshot without letting a slot steal a table/race.</summary>
    public static class SnapshotRoutes {
        public static SnapshotKind Classify(int kind, int machine, bool hasRace, int minimum, int maximum) {
            if (kind == 1 || kind == 2) return SnapshotKind.Table;
            // A race snapshot counts only with race data and a positive minimum no greater than
            // the maximum.
            if (kind == 3 && hasRace && minimum > 0 && maximum >= minimum) return SnapshotKind.Race;
            // Machine ids 1–3 are checked after the table and race kinds, so a table or race
            // snapshot is never routed as a slot.
            if (machine > 0 && machine <= 3) return SnapshotKind.Slot;
            return SnapshotKind.Ignore;
        }
    }
}
