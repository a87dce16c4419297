/*
 * Declares the plain data types shared by the casino code: per-crab motion state, byte-sized
 * action and table codes, snapshot and phase enums, and fixed spin timing constants.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using RoR2;
using UnityEngine;

namespace BazaarCasino
{
    public struct CrabMotion
    {
        public float position;
        public float burrow;
        public double progress;
        public CrabMotionPhase phase;
    }

    public enum CrabMotionPhase
    {
        Run,
        DigIn,
        Buried,
        DigOut,
        Idle
    }

    /// <summary>
    /// Values follow declaration order from zero, so TableSplit is 17; inserting a member earlier
    /// renumbers every later one.
    /// </summary>
    internal enum ActionKind : byte
    {
        State,
        Deal,
        Hit,
        Stand,
        Double,
        Roulette,
        Slots,
        Sell,
        TableJoin,
        TableLeave,
        TableBet,
        TableStart,
        TableHit,
        TableStand,
        TableDouble,
        LoungeEnter,
        LoungeExit,
        TableSplit,
        CaseRedeem,
        RaceBet
    }

    public enum SnapshotKind
    {
        Ignore,
        Table,
        Slot,
        Race
    }

    public enum TableKind : byte
    {
        /// <summary>
        /// Zero makes None the value of any unset TableKind field.
        /// </summary>
        None = 0,
        Blackjack = 1,
        Roulette = 2
    }

    public enum TablePhase
    {
        Betting = 0,
        Playing = 1,
        Results = 2
    }

    internal static class SpinTiming
    {
        internal const float Reels = 3.8f, Celebration = 2.4f, Case = 5.2f;
    }
}
