/*
 * Runs the in-world crab race station: a track, four racer crabs, a scoreboard and a 3D control
 * panel at the betting desk. Create builds the geometry and panel once; the crab models are
 * created lazily in LateUpdate once the native assets report ready, and a setup exception disables
 * them for good. Receive stores host snapshots, and each frame crab positions are sampled from a
 * CrabRun seeded from the snapshot, at a time extrapolated from the snapshot's elapsed value.
 * ControlState and UpdateClock fill the panel texts from the snapshot and the caller's wager data;
 * phase 0 is betting, 1 racing, 2 showing the winner.
 */
using System;
using System.Linq;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace BazaarCasino
{
    internal sealed class WorldCrabRace : MonoBehaviour, IInteractable
    {
        static readonly Color[] Colors = { new Color(1,.45f,.32f), new Color(.35f,.75f,1), new Color(.65f,1,.4f), new Color(.9f,.5f,1) };
        static readonly string[] Names = { "Rusty", "Shelldon", "Digger", "Grumpy" };
        readonly Transform[] crabs = new Transform[4];
        readonly NativeHermitVisual[] visuals = new NativeHermitVisual[4];
        bool modelFailure;
        /// <summary>
        /// Camera mode flags read by View; BettingView takes precedence over Overview.
        /// </summary>
        internal bool BettingView = true;
        internal bool Overview;
        readonly Renderer[] flags = new Renderer[4];
        readonly TextMeshProUGUI[] laneButtons = new TextMeshProUGUI[4];
        MachineCanvas panel;
        TextMeshProUGUI heading, clock, stake, receipt, betButton, potential;
        TextMeshPro scoreboard;
        /// <summary>
        /// replayRound and replaySeed identify the race the current replay was built for;
        /// receivedAt is the unscaled time the snapshot arrived, used to extrapolate its timers.
        /// </summary>
        CrabRun replay; int replayRound=-1; RaceSnapshot snapshot; float receivedAt; int replaySeed;
        /// <summary>
        /// True only when all four crab visuals exist; crab animation, panel input and open betting
        /// all wait for it.
        /// </summary>
        internal bool ModelsReady => visuals.All(v=>v);
        internal bool ModelsUnavailable => modelFailure || NativeHermitAssets.Failed;
        internal Vector3 InteractionPosition => transform.TransformPoint(new Vector3(0,1,LoungeLayout.BettingZ));
        internal RaceSnapshot State => snapshot;
        internal string ClockText => clock ? clock.text : "";
        internal static WorldCrabRace Create(CasinoLounge room)
        {
            var go = new GameObject("HermitDerby"); go.transform.SetParent(room.transform,false); go.transform.localPosition=new Vector3(0,0,LoungeLayout.RaceZ);
            go.layer=LayerIndex.defaultLayer.intVal; var locator=go.AddComponent<EntityLocator>(); locator.entity=go;
            var trigger=go.AddComponent<BoxCollider>(); trigger.isTrigger=true; trigger.center=new Vector3(0,1.2f,LoungeLayout.BettingZ); trigger.size=new Vector3(6,2.4f,1.1f);
            var result=go.AddComponent<WorldCrabRace>(); result.Build(room); return result;
        }
        void Build(CasinoLounge room)
        {
            var dark=new Color(.13f,.18f,.2f); var sand=new Color(.37f,.31f,.21f); var gold=new Color(.94f,.74f,.3f);
            room.Cube("DerbyTrackBase",new Vector3(0,.3f,0),new Vector3(LoungeLayout.TrackWidth,.6f,29),dark,true,transform);
            room.Cube("DerbySand",new Vector3(0,.62f,0),new Vector3(13.7f,.04f,28.6f),sand,false,transform);
            // Lane i is centred at (i-1.5)*LaneWidth, so the four lanes sit symmetrically about
            // x=0; markers stand at the start line z=-14.1.
            for(int i=0;i<4;i++){ float x=(i-1.5f)*LoungeLayout.LaneWidth; room.Cube("LaneMarker",new Vector3(x,.66f,-14.1f),new Vector3(2.8f,.03f,.22f),Colors[i],false,transform);
                room.Label((i+1).ToString(),new Vector3(x,.68f,-14.1f),3f,new Vector2(2,2),Quaternion.Euler(90,0,0),transform).color=Colors[i]; }
            foreach(var x in new[]{-6.4f,-3.2f,0,3.2f,6.4f}) room.Cube("LaneDivider",new Vector3(x,.66f,0),new Vector3(.04f,.035f,28.4f),gold,false,transform);
            // Sixteen 0.8-wide tiles span x -6.4 to 6.4 at the finish line z=14.
            for(int i=0;i<16;i++) room.Cube("FinishChecker",new Vector3(-6.4f+(i+.5f)*.8f,.67f,14),new Vector3(.8f,.03f,.4f),i%2==0?Color.white:Color.black,false,transform);
            foreach(var x in new[]{-7f,7f}) room.Cube("FinishGatePost",new Vector3(x,3,14.8f),new Vector3(.25f,6,.25f),gold,false,transform);
            room.Cube("FinishGate",new Vector3(0,6,14.8f),new Vector3(14.3f,.25f,.3f),gold,false,transform);
            scoreboard=room.Label("HERMIT DERBY",new Vector3(0,7.2f,14.8f),5f,new Vector2(17,2),Quaternion.identity,transform);
            scoreboard.gameObject.AddComponent<CasinoBillboard>();
            var desk=room.Cube("DerbyBettingDesk",new Vector3(0,.65f,LoungeLayout.BettingZ),new Vector3(6,1.3f,.8f),dark,true,transform);
            var highlight=gameObject.AddComponent<Highlight>(); highlight.targetRenderer=desk.GetComponent<Renderer>(); highlight.highlightColor=Highlight.HighlightColor.interactive;
            panel=new MachineCanvas(transform,"DerbyControls3D",new Vector3(0,1.55f,-16.07f),new Vector2(1000,430),.0058f);
            heading=panel.Text("HERMIT DERBY · HIGH STAKES",30,gold,0,.87f,1,1); clock=panel.Text("Waiting for host…",21,Color.white,0,.73f,.78f,.87f);
            // Button ids by label: 0-3 pick a lane, 4 exits, 5 and 6 lower and raise the stake, 7
            // bets, 8 cancels or refunds, 9 is View.
            panel.Button(9,"V · View",18,.79f,.73f,1,.86f); for(int i=0;i<4;i++)laneButtons[i]=panel.Button(i,(i+1)+" · "+Names[i],24,i*.25f,.5f,(i+1)*.25f-.01f,.7f);
            panel.Button(5,"−",24,0,.31f,.12f,.46f); stake=panel.Text("Stake: —",24,gold,.13f,.31f,.47f,.46f); panel.Button(6,"+",24,.48f,.31f,.6f,.46f);
            betButton=panel.Button(7,"BET — GOLD",22,.61f,.31f,.99f,.46f); potential=panel.Text("Win returns 4×, including your stake",18,gold,0,.22f,1,.3f); panel.Button(8,"Cancel / Refund",19,0,.02f,.27f,.22f);
            receipt=panel.Text("Four equal-odds crabs",17,Color.white,.28f,.02f,.79f,.22f); panel.Button(4,"ESC · Exit",19,.8f,.02f,1,.22f);
        }
        void CreateCrabs()
        {
            NativeHermitAssets.Warm();
            // Warm runs every frame; creation is attempted once assets are ready and stops after
            // success or a failure.
            if(ModelsReady || modelFailure || !NativeHermitAssets.Ready) return;
            try {
                for(int i=0;i<4;i++){
                    var pivot=new GameObject("Racer "+Names[i]); pivot.transform.SetParent(transform,false); crabs[i]=pivot.transform;
                    visuals[i]=NativeHermitAssets.Create(pivot.transform,i);
                    // Each pennant sits on its crab's pivot, so it follows the crab; LateUpdate
                    // pulses its scale for the winner.
                    var flagObject=GetComponentInParent<CasinoLounge>().Cube("Lane pennant",new Vector3(0,3.5f,0),new Vector3(.35f,.12f,.35f),Colors[i],false,pivot.transform);
                    flags[i]=flagObject.GetComponent<Renderer>();
                }
            } catch(Exception error) { modelFailure=true; Debug.LogError("[BazaarCasino] Native Hermit Crab setup failed: "+error); }
        }
        internal void View(out Vector3 position,out Vector3 target,out float fov)
        {
            // Precedence: betting view, then overview, then a chase camera once crabs exist, else
            // the betting view again.
            if(BettingView) { position=transform.TransformPoint(new Vector3(0,4.8f,-22.6f)); target=transform.TransformPoint(new Vector3(0,1.5f,LoungeLayout.BettingZ)); fov=62; return; }
            if(Overview) { position=transform.TransformPoint(new Vector3(0,15.2f,0)); target=transform.TransformPoint(new Vector3(0,.6f,.01f)); fov=108; return; }
            // The chase camera aims between the leading and trailing crab: z -2 and 6 give centre
            // 2, camera z -2 (clamped to -18..15) and target z 3.
            if(ModelsReady) { float center=(crabs.Min(c=>c.localPosition.z)+crabs.Max(c=>c.localPosition.z))*.5f; position=transform.TransformPoint(new Vector3(12,8,Mathf.Clamp(center-4,-18,15))); target=transform.TransformPoint(new Vector3(0,1.3f,center+1)); fov=68; return; }
            position=transform.TransformPoint(new Vector3(0,4.8f,-22.6f)); target=transform.TransformPoint(new Vector3(0,1.5f,LoungeLayout.BettingZ)); fov=62;
        }
        internal void Receive(RaceSnapshot state)
        {
            // Snapshots with invalid limits or an older revision are ignored; an equal revision
            // still replaces the stored one.
            if(state==null || state.minimum<=0 || state.maximum<state.minimum || (snapshot!=null && state.revision<snapshot.revision)) return;
            snapshot=state; receivedAt=Time.unscaledTime;
            // A new replay is built only when the round or seed changes, so repeated snapshots of
            // one race keep the same run; phase 0 drops it.
            if(state.phase!=0 && (replayRound!=state.round || replaySeed!=state.seed)) { replay=new CrabRun(state.seed); replaySeed=state.seed; replayRound=state.round; }
            if(state.phase==0) replay=null;
        }
        void LateUpdate()
        {
            // Race time is the host's elapsed value plus unscaled seconds since receipt, so crabs
            // keep moving between snapshots.
            double elapsed=snapshot==null?0:snapshot.elapsed+Time.unscaledTime-receivedAt;
            CreateCrabs();
            if(ModelsReady)
            {
                for(int i=0;i<4;i++)
                {
                    var motion=replay==null?new CrabMotion{phase=CrabMotionPhase.Idle}:replay.Sample(i,elapsed);
                    // motion.position is the distance from the start line at z=-14.
                    crabs[i].localPosition=new Vector3((i-1.5f)*LoungeLayout.LaneWidth,.66f,-14+motion.position);
                    visuals[i].Sample(motion); bool won=snapshot?.phase==2 && snapshot.winner==i;
                    // The winner's pennant pulses between 1.2 and 1.6 times its normal size.
                    flags[i].transform.localScale=new Vector3(.35f,.12f,.35f)*(won?1.4f+Mathf.Sin(Time.unscaledTime*8)*.2f:1f);
                }
            }
            UpdateClock();
        }
        void UpdateClock()
        {
            // Remaining time counts down locally from receipt and never goes below zero; displays
            // round up, so 3.2 shows as 4s.
            double remaining=Math.Max(0,(snapshot?.remaining??0)-(Time.unscaledTime-receivedAt));
            // Status order: asset failure, loading, no snapshot, racing, winner, countdown, then
            // the idle prompt.
            clock.text=NativeHermitAssets.Failed || modelFailure ? "Native Hermit Crab unavailable" : !ModelsReady ? "Loading native Hermit Crabs…" : snapshot==null ? "Waiting for host…" : snapshot.phase==1 ? "RACING · They might dig in any moment!" : snapshot.phase==2 ? "WINNER · "+Names[Mathf.Clamp(snapshot.winner,0,3)]+" · Next bets in "+Math.Ceiling(remaining)+"s" : remaining>0 ? "STARTS IN "+Math.Ceiling(remaining)+"s · Betting open" : "Place a wager to start the 15s countdown";
            scoreboard.text=snapshot?.phase==2?"WINNER · "+Names[Mathf.Clamp(snapshot.winner,0,3)]:snapshot?.phase==1?"HERMIT DERBY · RACING":remaining>0?"HERMIT DERBY · STARTS IN "+Math.Ceiling(remaining)+"s":"HERMIT DERBY";
        }
        /// <summary>
        /// Panel input is enabled only when the caller allows it and the crabs are loaded.
        /// </summary>
        internal int Hover(Ray ray,bool enabled) { return panel.Hover(ray,enabled && ModelsReady,true); }
        internal void ControlState(int lane,int wager,uint gold,uint owner,string message)
        {
            bool betting=snapshot?.phase==0 && ModelsReady;
            heading.text="HERMIT DERBY · GOLD "+gold.ToString("N0"); UpdateClock();
            for(int i=0;i<4;i++){ laneButtons[i].text=(i==lane?"▶ ":"")+(i+1)+" · "+Names[i]; laneButtons[i].color=Colors[i]; }
            stake.text="Stake: "+wager.ToString("N0")+" gold"; betButton.text=betting?"BET "+wager.ToString("N0")+" GOLD":"BETTING CLOSED";
            // long multiplication keeps large stakes from overflowing; a 4× return includes the
            // stake, so profit is 3×.
            potential.text="If win: "+(wager*4L).ToString("N0")+" gold returned (includes "+wager.ToString("N0")+" stake) · Profit +"+(wager*3L).ToString("N0");
            var ticket=snapshot?.tickets?.FirstOrDefault(t=>t.id==owner);
            // A caller message overrides the receipt; otherwise the ticket whose id equals owner
            // picks between balance, payout and paid stake.
            receipt.text=message??(ticket==null?"Gold "+gold.ToString("N0")+" · Min "+(snapshot?.minimum??0).ToString("N0"):snapshot.phase==2?"Returned "+ticket.payout.ToString("N0")+" gold":"Paid "+ticket.wager.ToString("N0")+" gold · "+Names[ticket.lane]);
        }
        public string GetContextString(Interactor actor) { return CasinoText.Get("Bet on Hermit Derby — high stakes"); }
        /// <summary>
        /// Interaction is offered only while CasinoPlugin reports the bazaar.
        /// </summary>
        public Interactability GetInteractability(Interactor actor) { return CasinoPlugin.InBazaar ? Interactability.Available : Interactability.Disabled; }
        /// <summary>
        /// Opening is handed to the plugin instance; with none, nothing happens.
        /// </summary>
        public void OnInteractionBegin(Interactor actor) { CasinoPlugin.Instance?.OpenRace(actor,this); }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor actor) { return false; }
        public bool ShouldShowOnScanner() { return true; }
        public bool ShouldProximityHighlight() { return true; }
    }
}
