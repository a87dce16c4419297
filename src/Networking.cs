/*
 * Defines the network messages the casino exchanges: one binary client request and two replies
 * that carry a JSON string, plus the serializable state and bet types packed inside them.
 * CasinoRequest writes and reads its fields in one fixed order. Every request begins with a tag
 * value that Deserialize checks, and it throws when the tag does not match.
 */
using System;
using UnityEngine.Networking;

namespace BazaarCasino {
    /// <summary>Client → host request.</summary>
    internal sealed class CasinoRequest : MessageBase {
        public uint requestId, masterId;
        public ActionKind action;
        public int wager, choice, number;
        public RouletteBet[] bets;
        public byte table;
        public bool allIn;
        public override void Serialize(NetworkWriter w) {
            // The leading tag must equal the value that Deserialize checks, and the field order
            // here must mirror Deserialize exactly, or every later field is misread.
            w.Write((ushort)203); w.Write(requestId); w.Write(masterId); w.Write((byte)action);
            w.Write(wager); w.Write(choice); w.Write(number); w.Write(table); w.Write(allIn);
            // The bet count is written as a single byte, and null bets are sent as a count of
            // zero.
            w.Write((byte)(bets?.Length ?? 0));
            if (bets!=null) foreach (var b in bets) { w.Write(b.choice); w.Write(b.number); w.Write(b.amount); }
        }
        public override void Deserialize(NetworkReader r) {
            if (r.ReadUInt16()!=203)
                throw new InvalidOperationException("Casino version mismatch; use 1.11.0 on the host and every player");
            requestId=r.ReadUInt32(); masterId=r.ReadUInt32(); action=(ActionKind)r.ReadByte();
            wager=r.ReadInt32(); choice=r.ReadInt32(); number=r.ReadInt32();
            table=r.ReadByte(); allIn=r.ReadBoolean();
            // Counts above 49 are refused before allocation, so a reader never builds more than 49
            // bets.
            int count=r.ReadByte(); if (count>49) throw new InvalidOperationException("Too many roulette spots");
            // A zero count gives an empty array, not null.
            bets=new RouletteBet[count];
            for (int i=0;i<count;i++)
                bets[i]=new RouletteBet { choice=r.ReadInt32(), number=r.ReadInt32(), amount=r.ReadInt32() };
        }
    }

    /// <summary>One table, slot or race snapshot, sent as JSON.</summary>
    internal sealed class TableReply : MessageBase {
        public string json;
        public override void Serialize(NetworkWriter w) { w.Write(json); }
        public override void Deserialize(NetworkReader r) { json=r.ReadString(); }
    }

    /// <summary>One host → local player reply.</summary>
    internal sealed class CasinoReply : MessageBase {
        public string json;
        public override void Serialize(NetworkWriter w) { w.Write(json); }
        public override void Deserialize(NetworkReader r) { json=r.ReadString(); }
    }

    [Serializable]
    internal class SaleItem { public int index, count, price; }

    /// <summary>One state update.</summary>
    [Serializable]
    internal class CasinoState {
        public uint requestId;
        public uint gold;
        public int minBet, maxBet, wager, payout;
        public string message;
        public int game;
        public bool tableReply, loungeReply;
        public bool loungeMoved;
        public uint loungeBodyId, loungeSceneId;
        public float loungeX, loungeY, loungeZ, loungeYaw;
        public bool raceReply;
        public RaceSnapshot raceState;
        public TableSnapshot tableState;
        public int spinSeed;
        public int[] reels;
        public bool handActive, canDouble;
        public int handWager, playerTotal, dealerTotal;
        public int[] player, dealer;
        /// <summary>
        /// -1 marks no wheel result, since 0 is a real pocket on the layout.
        /// </summary>
        public int wheelNumber = -1;
        public SaleItem[] items;
        public bool caseEnabled, caseCommand;
        public int casePrice;
        public int[] caseItems, caseWeights, caseRewards;
        /// <summary>
        /// -1 marks that no case item is chosen.
        /// </summary>
        public int caseItem = -1;
        public uint caseToken;
        public int caseSeed;
        public float caseElapsed;
    }

    /// <summary>
    /// choice and number follow RouletteLayout: choice 6 takes numbers 0–36, and every other choice
    /// uses number 0.
    /// </summary>
    [Serializable]
    public class RouletteBet { public int choice, number, amount; }
}
