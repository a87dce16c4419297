/*
 * Supplies the pieces of a casino lounge. A looping track is decoded from an embedded WAV and
 * replaces the game's music while the player is inside the lounge. A JSON translation layer
 * rewrites bound text labels, and a broker figure built from primitives hands interactions to the
 * plugin. The rest is rule code for case draws, roulette, slots, blackjack and a seeded crab race,
 * which takes its randomness only from a passed roll, System.Random or seed. The Unity parts share
 * state through CasinoPlugin.Instance, and labels re-translate whenever CasinoText.Revision
 * changes.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BazaarCasino {
internal sealed class CasinoSoundtrack : MonoBehaviour {
  ConfigEntry<bool> enabledMusic;
  ConfigEntry<float> volume;
  AudioSource source;
  AudioClip clip;
  AudioListener ownedListener;
  /// <summary>
  /// paused records a pause made by this component when game time stopped, so only that pause is
  /// undone later; focusedAudioOnly mirrors the audio_focused_only console variable.
  /// </summary>
  bool paused, focusedAudioOnly=true;
  /// <summary>
  /// nextVolumeRead and nextListenerCheck are unscaled-time throttles; cachedVolume holds the last
  /// parsed music volume between reads.
  /// </summary>
  float nextVolumeRead,cachedVolume=1f,nextListenerCheck;

  /// <summary>
  /// Subscribes to the game's track picker; OnDestroy removes the handler, and calling this twice
  /// would add it twice.
  /// </summary>
  internal void Configure(ConfigEntry<bool> enabledMusic, ConfigEntry<float> volume) {
    this.enabledMusic=enabledMusic; this.volume=volume;
    MusicController.pickTrackHook+=PickTrack;
  }

  internal void Warm() {
    // Warm can be called every frame: once a clip exists, or music is off, or the game runs
    // headless, it returns at once.
    if (clip||!enabledMusic.Value||Application.isBatchMode) return;
    try {
      var assembly=typeof(CasinoSoundtrack).Assembly;
      // First throws when no resource name matches; like every failure below, it lands in the
      // catch and only logs, leaving source null.
      string resource=assembly.GetManifestResourceNames().First(n=>n.EndsWith("casino-lounge.wav",StringComparison.Ordinal));
      using var stream=assembly.GetManifestResourceStream(resource);
      using var reader=new BinaryReader(stream);
      if(new string(reader.ReadChars(4))!="RIFF") throw new InvalidDataException("Expected RIFF audio");
      reader.ReadInt32();
      if(new string(reader.ReadChars(4))!="WAVE") throw new InvalidDataException("Expected WAVE audio");
      int channels=0,rate=0,bits=0; byte[] pcm=null;
      while(stream.Position+8<=stream.Length){string id=new string(reader.ReadChars(4));int size=reader.ReadInt32();long next=stream.Position+size+(size&1);
        // Only uncompressed PCM (format 1) is accepted; the byte rate and block align fields are
        // read and discarded.
        if(id=="fmt "){short format=reader.ReadInt16();channels=reader.ReadInt16();rate=reader.ReadInt32();reader.ReadInt32();reader.ReadInt16();bits=reader.ReadInt16();if(format!=1)throw new InvalidDataException("Expected PCM audio");}
        // The seek to next is unconditional, so unknown chunks and unread fmt extensions are
        // skipped.
        if(id=="data") pcm=reader.ReadBytes(size);stream.Position=next;
      }
      // Only 16-bit data at 8000 Hz or higher with at least one channel gets past this check.
      if(pcm==null || bits!=16 || channels<1 || rate<8000) throw new InvalidDataException("Unsupported casino audio");
      var samples=new float[pcm.Length/2];
      // Joins little-endian byte pairs into signed samples scaled to [-1,1): bytes 00 80 give
      // -32768, which becomes -1.
      for(int i=0;i<samples.Length;i++) samples[i]=(short)(pcm[i*2]|pcm[i*2+1]<<8)/32768f;
      // Samples are interleaved, so the clip length in frames is the sample count divided by
      // channels.
      clip=AudioClip.Create("Bazaar After Hours",samples.Length/channels,channels,rate,false);clip.SetData(samples,0);
      // The source starts silent and is faded in by Update.
      source=gameObject.AddComponent<AudioSource>();source.playOnAwake=false;source.loop=true;source.spatialBlend=0;source.volume=0;source.clip=clip;
      Debug.Log("[BazaarCasino] Casino BGM preloaded: original 40-second lounge loop.");
    }catch(Exception e){Debug.LogError("[BazaarCasino] Casino BGM unavailable: "+e.Message);}
  }

  /// <summary>
  /// False when no plugin instance exists.
  /// </summary>
  bool Inside=>CasinoPlugin.Instance&&CasinoPlugin.Instance.InLounge;

  void PickTrack(MusicController controller, ref MusicTrackDef track){
    // Clearing the track silences the game's own music only while the lounge track can actually be
    // heard; at volume 0 the game's music keeps playing.
    if(Inside&&clip&&enabledMusic.Value&&volume.Value>0)track=null;
  }

  float GameMusicVolume() {
    // Console variables are read at most every 0.25 seconds of unscaled time.
    if(Time.unscaledTime<nextVolumeRead)return cachedVolume;
    nextVolumeRead=Time.unscaledTime+.25f;
    string value=RoR2.Console.instance?.FindConVar("volume_music")?.GetString();
    // A missing console or variable compares null with "0" and counts as focused-only.
    focusedAudioOnly=RoR2.Console.instance?.FindConVar("audio_focused_only")?.GetString()!="0";
    // The console value is a percent: "50" gives 0.5; unparsable or missing values give full
    // volume.
    return cachedVolume=float.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out float percent)?Mathf.Clamp01(percent/100):1f;
  }

  void Update() {
    // Without a source, nothing plays; entering the lounge retries the load.
    if(!source){if(Inside)Warm();return;}
    float target=Inside&&enabledMusic.Value?volume.Value*GameMusicVolume():0;
    // A configured volume of 1 with game music at 50% targets 0.5, and losing focus under
    // focused-only audio targets 0.
    if(!Application.isFocused&&focusedAudioOnly)target=0;
    // Fades at 0.35 per unscaled second, so 0 to 1 takes about 2.9 seconds even while game time is
    // paused.
    source.volume=Mathf.MoveTowards(source.volume,target,Time.unscaledDeltaTime*.35f);
    // While audible, it adds a listener to the billboard camera when no enabled listener exists,
    // checking at most once a second. It also follows Time.timeScale with pause and unpause. Once
    // the fade-out falls below the threshold with a zero target, it stops and removes only the
    // listener it added.
    if(source.volume>.001f){if(!ownedListener&&Time.unscaledTime>=nextListenerCheck){nextListenerCheck=Time.unscaledTime+1;if(!FindObjectsOfType<AudioListener>().Any(l=>l&&l.enabled))if(CasinoBillboard.ViewCamera)ownedListener=CasinoBillboard.ViewCamera.gameObject.AddComponent<AudioListener>();}if(target>0&&!source.isPlaying&&!paused)source.Play();if(Time.timeScale==0&&!paused){source.Pause();paused=true;}if(Time.timeScale>0&&paused){source.UnPause();paused=false;}}else if(target==0){source.Stop();paused=false;if(ownedListener){Destroy(ownedListener);ownedListener=null;}}
  }

  /// <summary>
  /// Unhooks the picker and frees the runtime clip and any owned listener.
  /// </summary>
  void OnDestroy() {
    MusicController.pickTrackHook-=PickTrack;
    if(source)source.Stop();
    if(ownedListener)Destroy(ownedListener);
    if(clip)Destroy(clip);
  }
}

/// <summary>
/// Static translation state; the selected language file is chosen at most once per frame and cached
/// until the choice changes.
/// </summary>
internal static class CasinoText {
  [Serializable] private sealed class Pack { public Entry[] entries; }
  [Serializable] private sealed class Entry { public string key, text; }
  static ConfigEntry<string> selection;
  static string folder,loaded;
  static int checkedFrame=-1;
  static TranslationCatalog catalog=new TranslationCatalog();
  static ManualLogSource log;
  /// <summary>
  /// Incremented on each language change so bound labels know to re-translate.
  /// </summary>
  internal static int Revision { get; private set; }

  internal static void Initialize(ConfigFile config,string location,ManualLogSource logger) {
    // Language files are looked up in a language folder beside the given assembly location.
    folder=Path.Combine(Path.GetDirectoryName(location),"language");log=logger;
    selection=config.Bind("Localization","Language","auto","Local UI language: auto follows the game; or enter a language file name such as en, id or es. Place UTF-8 JSON translations beside the DLL in language/. Missing/invalid entries fall back to English. Restart after editing files.");
    // Resetting loaded forces the next Refresh to rebuild the catalog.
    loaded=null;checkedFrame=-1;
  }

  internal static void Refresh() {
    if(checkedFrame==Time.frameCount)return;
    checkedFrame=Time.frameCount;
    string wanted=selection?.Value??"auto";
    // "auto" follows the game's current language name, or "en" when none is set.
    if(string.Equals(wanted,"auto",StringComparison.OrdinalIgnoreCase))wanted=RoR2.Language.currentLanguage?.name??"en";
    // Names outside 1–32 letters, digits, underscores or dashes fall back to "en", so no path
    // separators reach Path.Combine.
    if(!Regex.IsMatch(wanted,@"\A[A-Za-z0-9_-]{1,32}\z"))wanted="en";
    wanted=wanted.ToLowerInvariant();
    if(loaded==wanted)return;
    // A new empty catalog and revision are set before any file loads, even when no folder is
    // known.
    loaded=wanted;catalog=new TranslationCatalog();Revision++;
    if(folder==null)return;
    // A regional code loads its base file first: "pt-br" loads pt.json, then pt-br.json into the
    // same catalog.
    int dash=wanted.IndexOfAny(new[]{'-','_'});
    if(dash>0)Load(wanted.Substring(0,dash));
    Load(wanted);
  }

  static void Load(string code) {
    string file=Path.Combine(folder,code+".json");
    // A missing file is silently skipped.
    if(!File.Exists(file))return;
    try{
      // Files over 1 MiB or with more than 4096 entries are rejected whole, with a warning.
      var info=new FileInfo(file);if(info.Length>1048576)throw new InvalidDataException("Language file exceeds 1 MB.");
      var pack=JsonUtility.FromJson<Pack>(File.ReadAllText(file,Encoding.UTF8));
      if(pack?.entries==null||pack.entries.Length>4096)throw new InvalidDataException("Invalid language entries.");
      // Null entries and those the catalog refuses are counted and reported together.
      int skipped=0;foreach(var entry in pack.entries){if(entry==null||!catalog.Add(entry.key,entry.text))skipped++;}
      if(skipped>0)log?.LogWarning("Skipped "+skipped+" invalid translation entries in "+file);
    }catch(Exception e){log?.LogWarning("Cannot load casino language "+file+": "+e.Message);}
  }

  internal static string Get(string source){Refresh();return catalog.Translate(source);}

  internal static void Bind(TMPro.TMP_Text label){
    // At most one localizing component is attached per label; a destroyed or null label is
    // ignored.
    if(label&&!label.GetComponent<CasinoLocalizedLabel>())label.gameObject.AddComponent<CasinoLocalizedLabel>();
  }
}

internal sealed class CasinoLocalizedLabel : MonoBehaviour {
  TMPro.TMP_Text label;
  string raw,shown;
  int revision=-1;

  void Awake(){label=GetComponent<TMPro.TMP_Text>();}

  void LateUpdate() {
    if(!label)return;
    CasinoText.Refresh();
    // Capture ordinary UI text assignments; our own translated assignments must not
    // become the source for the next language/frame.
    if(label.text!=shown)raw=label.text;
    if(raw==null)return;
    // Re-translates when the text changed from outside or the revision moved. If "Spin" is set,
    // shown becomes its translation; later frames match shown, so raw stays "Spin" until a
    // language change translates it again.
    if(label.text!=shown||revision!=CasinoText.Revision){shown=CasinoText.Get(raw);revision=CasinoText.Revision;label.text=shown;}
  }
}

internal sealed class CasinoRightClick : MonoBehaviour, IPointerClickHandler {
  internal Action clicked;
  /// <summary>
  /// Only right-button clicks invoke the callback.
  /// </summary>
  public void OnPointerClick(PointerEventData e){if(e.button==PointerEventData.InputButton.Right)clicked?.Invoke();}
}

internal sealed class DealerNPC : MonoBehaviour, IInteractable {
  readonly List<Material> materials=new List<Material>();

  /// <summary>
  /// Builds the broker under the room at a fixed local position; the trigger capsule is its only
  /// collider and forms the interaction volume.
  /// </summary>
  internal static GameObject Spawn(CasinoLounge room) {
    if(!room)return null;
    var npc=new GameObject("CasinoLoungeItemBroker");
    npc.transform.SetParent(room.transform,false);npc.transform.localPosition=new Vector3(-21,.08f,-27.2f);npc.transform.localRotation=Quaternion.identity;
    npc.layer=LayerIndex.defaultLayer.intVal;
    // The locator points at the broker's own object.
    var locator=npc.AddComponent<EntityLocator>();locator.entity=npc;
    var collider=npc.AddComponent<CapsuleCollider>();collider.center=Vector3.up*1.45f;collider.height=3.2f;collider.radius=.8f;collider.isTrigger=true;
    npc.AddComponent<DealerNPC>().BuildModel();
    Debug.Log("[BazaarCasino] Item broker spawned inside Casino Lounge at "+npc.transform.position);
    return npc;
  }

  void BuildModel(){
    Color cloth=new Color(.13f,.47f,.62f),brass=new Color(.88f,.66f,.22f),dark=new Color(.07f,.12f,.19f);
    Part("Pedestal",PrimitiveType.Cylinder,new Vector3(0,.16f,0),new Vector3(1.4f,.16f,1.4f),dark);
    Part("Robe",PrimitiveType.Capsule,new Vector3(0,1.18f,0),new Vector3(1.12f,.82f,.9f),cloth);
    Part("Collar",PrimitiveType.Cylinder,new Vector3(0,2.02f,0),new Vector3(1.05f,.09f,1.05f),brass);
    var face=Part("Mask",PrimitiveType.Sphere,new Vector3(0,2.42f,0),new Vector3(.88f,.9f,.77f),dark);
    Part("LeftEye",PrimitiveType.Sphere,new Vector3(-.18f,2.47f,.36f),new Vector3(.14f,.12f,.06f),brass);
    Part("RightEye",PrimitiveType.Sphere,new Vector3(.18f,2.47f,.36f),new Vector3(.14f,.12f,.06f),brass);
    Part("HatBrim",PrimitiveType.Cylinder,new Vector3(0,2.84f,0),new Vector3(1.22f,.05f,1.22f),brass);
    Part("Hat",PrimitiveType.Cylinder,new Vector3(0,3.01f,0),new Vector3(.72f,.16f,.72f),cloth);
    Part("LeftHand",PrimitiveType.Sphere,new Vector3(-.62f,1.6f,.17f),new Vector3(.34f,.36f,.34f),brass);
    Part("RightHand",PrimitiveType.Sphere,new Vector3(.62f,1.6f,.17f),new Vector3(.34f,.36f,.34f),brass);
    // Only the mask renderer is outlined by the highlight.
    var highlight=gameObject.AddComponent<Highlight>();highlight.targetRenderer=face.GetComponent<Renderer>();highlight.highlightColor=Highlight.HighlightColor.interactive;
    // The nameplate is turned 180 degrees and carries a billboard component.
    var sign=new GameObject("DealerNameplate");sign.transform.SetParent(transform,false);sign.transform.localPosition=Vector3.up*3.65f;sign.transform.localRotation=Quaternion.Euler(0,180,0);
    sign.AddComponent<CasinoBillboard>();var label=sign.AddComponent<TMPro.TextMeshPro>();
    // The font is borrowed from any loaded UGUI text that has one; the label is bound before its
    // text is set so the first frame is translated.
    var font=Resources.FindObjectsOfTypeAll<TMPro.TextMeshProUGUI>().FirstOrDefault(t=>t&&t.font);if(font)label.font=font.font;CasinoText.Bind(label);label.text="LUNAR BROKER\n<color=#E8BC54>E · Sell items for gold</color>";label.fontSize=3;label.alignment=TMPro.TextAlignmentOptions.Center;label.rectTransform.sizeDelta=new Vector2(5,1.2f);
  }

  GameObject Part(string name,PrimitiveType type,Vector3 position,Vector3 size,Color color){
    // Primitive colliders are removed so only the capsule trigger catches interaction rays.
    var part=GameObject.CreatePrimitive(type);part.name=name;part.transform.SetParent(transform,false);part.transform.localPosition=position;part.transform.localScale=size;Collider c=part.GetComponent<Collider>();c.enabled=false;UnityEngine.Object.Destroy(c);
    // Each part gets its own material copy, tracked so OnDestroy can free it.
    var renderer=part.GetComponent<Renderer>();var material=new Material(renderer.sharedMaterial);material.color=color;renderer.sharedMaterial=material;materials.Add(material);return part;
  }

  public string GetContextString(Interactor activator)=>CasinoText.Get("Sell Items — Lunar Broker");
  /// <summary>
  /// The broker is disabled outside the bazaar.
  /// </summary>
  public Interactability GetInteractability(Interactor activator)=>CasinoPlugin.InBazaar?Interactability.Available:Interactability.Disabled;
  public void OnInteractionBegin(Interactor activator){CasinoPlugin.Instance?.OpenDealer(activator,gameObject);}
  public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator)=>false;
  public bool ShouldShowOnScanner()=>true;
  public bool ShouldProximityHighlight()=>true;
  void OnDestroy(){foreach(var material in materials)if(material)UnityEngine.Object.Destroy(material);}
}

internal static class GachaRules {
  internal static bool NormalReward(string name,bool worldUnique,bool excludedFromDrops,bool scrap,bool excludedFromCommand) {
    // Any excluding flag rules an item out; five named items are also refused.
    if(worldUnique||excludedFromDrops||scrap||excludedFromCommand)return false;
    if(name=="BelmontMorningStar"||name=="BelmontCrissaegrim"||name=="BelmontHolyCross"||name=="BelmontWingedBoots"||name=="BelmontBrotherSoul")return false;
    return true;
  }

  /// <summary>
  /// Weighted pick over three tiers in which negative weights count as 0 and unavailable tiers add
  /// nothing. With weights 70,25,5 and tier 1 unavailable the total is 75; roll .95 gives 71.25,
  /// minus 70 leaves 1.25, tier 1 is skipped, and tier 2 is returned. The result is -1 when nothing
  /// is available.
  /// </summary>
  internal static int ChooseTier(double roll,int[] weights,bool[] available) {
    if(roll<0||roll>=1||weights==null||available==null||weights.Length!=3||available.Length!=3)throw new ArgumentException("Invalid case draw.");
    int total=0;
    for(int i=0;i<3;i++)if(available[i])total+=Math.Max(0,weights[i]);
    if(total==0)return -1;
    double chosen=roll*total;
    for(int i=0;i<3;i++) {
      int value=available[i]?Math.Max(0,weights[i]):0;
      if(chosen<value)return i;
      chosen-=value;
    }
    return -1;
  }

  internal static float RevealProgress(float elapsed) {
    // Start quickly, then glide instead of snapping.
    float normalized=Math.Max(0,Math.Min(1,elapsed/SpinTiming.Case));
    // An ease-out quartic: halfway through the spin, progress is 1-0.5^4 = 0.9375.
    float inverse=1-normalized;
    return 1-(float)Math.Pow(inverse,4);
  }

  // Fills every card gradually, with a light dealing-order delay.
  internal static float ReelElapsed(float elapsed,int row,int count) {
    if(!CaseBatchRules.ValidCount(count)||row<0||row>=count)throw new ArgumentOutOfRangeException();
    const float fullDuration=SpinTiming.Case;
    if(elapsed>=fullDuration)return fullDuration;
    float stagger=.06f;
    float rowDuration=fullDuration-(count-1)*stagger;
    // Each row starts 0.06 s after the previous one but runs faster, so the last row ends exactly
    // at the full duration; with five cards, each row's run takes full duration minus 0.24 s.
    return Math.Max(0,Math.Min(fullDuration,(elapsed-row*stagger)*fullDuration/rowDuration));
  }

  internal static int ScalePrice(int greenPrice,float multiplier) {
    if(float.IsNaN(multiplier)||float.IsInfinity(multiplier)||multiplier<=0)multiplier=1;
    // Invalid or non-positive multipliers count as 1; 25 at 1.5 floors 37.5 to 37, clamped to
    // 1..100,000,000, computed in double so the product cannot overflow int.
    return (int)Math.Max(1,Math.Min(100000000,Math.Floor(greenPrice*(double)multiplier)));
  }

  internal static float CardOffset(float viewportWidth,int card,float jitter,float elapsed,float stride=180) {
    float start=viewportWidth*.5f-3.5f*stride;                 // Card index 3 begins at viewport center.
    float requested=viewportWidth*.5f-((card+.5f)*stride)+jitter;
    // Slides from card 3's resting offset toward the requested one: width 1000 and stride 180
    // start at -130, and card 10 heads for -1390 plus jitter.
    return start+(requested-start)*RevealProgress(elapsed);
  }
}

public static class Games {
  /// <summary>
  /// The 37 pockets of a single-zero wheel in wheel order.
  /// </summary>
  public static readonly int[] Wheel={0,32,15,19,4,21,2,25,17,34,6,27,13,36,11,30,8,23,10,5,24,16,33,1,20,14,31,9,22,18,29,7,28,12,35,3,26};
  public static readonly string[] Symbols={"CHERRY","LEMON","BELL","STAR","SEVEN","MOON"};
  static readonly int[] SlotWeights={35,25,18,12,7,3};
  static readonly int[] SlotMultipliers={3,5,8,12,25,60};

  /// <summary>
  /// Odd numbers are red in 1–10 and 19–28, even ones elsewhere: 19 and 12 are red, 11 black; 0 is
  /// neither.
  /// </summary>
  public static bool IsRed(int n) => n>0 && ((n<=10 || (n>=19 && n<=28)) ? n%2==1 : n%2==0);

  /// <summary>
  /// Choices: 0 red, 1 black, 2 even, 3 odd, 4 for 1–18, 5 for 19–36, 6 straight at 36x, 7–9
  /// dozens, 10–12 columns. Zero loses all except a straight on 0; 14 wins dozen choice 8 and
  /// column choice 11.
  /// </summary>
  public static int RouletteMultiplier(int number,int choice,int straight) {
    if(number<0||number>36||choice<0||choice>12)return 0;
    if(choice==6)return number==straight?36:0;
    if(number==0)return 0;
    if(choice>=7&&choice<=9)return (number-1)/12==choice-7?3:0;
    if(choice>=10)return (number-1)%3==choice-10?3:0;
    bool ok=choice==0?IsRed(number):choice==1?!IsRed(number):choice==2?number%2==0:choice==3?number%2==1:choice==4?number<=18:number>=19;
    return ok?2:0;
  }

  public static int SlotSymbol(System.Random rng) {
    int roll=rng.Next(100);
    // The weights sum to 100, so CHERRY comes up 35% of the time and MOON 3%.
    for(int i=0;i<SlotWeights.Length;i++){roll-=SlotWeights[i];if(roll<0)return i;}
    return 0;
  }

  public static int SlotMultiplier(int a,int b,int c) {
    if(a<0||b<0||c<0||a>=6||b>=6||c>=6)return 0;
    if(a==b&&b==c)return SlotMultipliers[a];
    // Three of a kind pays the symbol's table value, from 3 for CHERRY to 60 for MOON; any pair
    // pays 1.
    return a==b||b==c||a==c ? 1 : 0;
  }

  public static int Value(IEnumerable<int> cards) {
    int total=0,aces=0;
    // Rank 0 is an ace counted as 11, and face ranks count 10; aces then drop to 1 one at a time
    // while over 21, so A, A, 9 goes from 31 to 21.
    foreach(int card in cards){int rank=card%13;total+=rank==0?11:Math.Min(rank+1,10);if(rank==0)aces++;}
    while(total>21&&aces-->0)total-=10;
    return total;
  }

  public static bool Natural(List<int> cards) => cards.Count==2 && Value(cards)==21;

  public static string CardText(int card) {
    string[] ranks={"A","2","3","4","5","6","7","8","9","10","J","Q","K"};
    string[] suits={"S","H","D","C"};
    // Suit wraps every 52, so shoe values map onto one deck.
    return ranks[card%13]+suits[(card/13)%4];
  }
}

public sealed class BlackjackRound {
  public readonly List<int> player=new List<int>(),dealer=new List<int>(),deck=new List<int>();
  public int wager;
  public bool active;
  public int payout;
  public string result;

  public BlackjackRound(System.Random rng,int bet) {
    wager=bet;
    // Six 52-card decks shuffled with Fisher-Yates; Draw takes from the end of the list.
    for(int i=0;i<312;i++)deck.Add(i%52);
    for(int i=deck.Count-1;i>0;i--){int j=rng.Next(i+1);int t=deck[i];deck[i]=deck[j];deck[j]=t;}
    player.Add(Draw());dealer.Add(Draw());player.Add(Draw());dealer.Add(Draw());
    active=true;
    // Either natural ends the round at once.
    if(Games.Natural(player)||Games.Natural(dealer))Settle();
  }

  public int Draw(){int last=deck.Count-1;int card=deck[last];deck.RemoveAt(last);return card;}

  public void Hit() {
    if(!active)return;
    player.Add(Draw());
    // Reaching 21 or more stands automatically.
    if(Games.Value(player)>=21)Stand();
  }

  public void Stand() {
    if(!active)return;
    // The dealer draws only if the player hasn't bust, stopping at 17, soft totals included, since
    // Value counts an ace high whenever it can.
    if(Games.Value(player)<=21)while(Games.Value(dealer)<17)dealer.Add(Draw());
    Settle();
  }

  public void Double() {
    // Doubling is allowed only on the first two cards and always takes exactly one more card.
    if(!active||player.Count!=2)return;
    wager*=2;player.Add(Draw());Stand();
  }

  /// <summary>
  /// Payout is the total returned: 2x on a win, the wager on a push, and wager plus 3/2 on
  /// blackjack with integer division (5 returns 12).
  /// </summary>
  void Settle() {
    active=false;
    int p=Games.Value(player),d=Games.Value(dealer);
    if(p>21){payout=0;result="Bust";return;}
    // The dealer's natural is checked first, so two naturals push.
    if(Games.Natural(dealer)){payout=Games.Natural(player)?wager:0;result=payout>0?"Push":"Dealer blackjack";return;}
    if(Games.Natural(player)){payout=wager+wager*3/2;result="Blackjack!";return;}
    if(d>21||p>d){payout=wager*2;result=d>21?"Dealer bust — you win":"You win";return;}
    if(p==d){payout=wager;result="Push";return;}
    payout=0;result="Dealer wins";
  }
}

/// <summary>The scripted crab race. The same seed reproduces the same pauses and winner.</summary>
public sealed class CrabRun {
  public const int Count=4;
  /// <summary>
  /// Per lane and segment run and rest times; seven segments of 4 metres each.
  /// </summary>
  readonly double[,] runs=new double[Count,Legs],rests=new double[Count,Legs];
  public readonly double[] finish=new double[Count];
  public const int Legs=7;
  public const float Length=28;
  public int Winner{get;}
  public double Duration=>finish[Winner];

  public CrabRun(int seed) {
    var rng=new System.Random(seed);
    for(int lane=0;lane<Count;lane++) {
      for(int segment=0;segment<Legs;segment++) {
        runs[lane,segment]=1.1+rng.NextDouble()*1.5;
        // The last segment never rests; the others rest 0.7–2.5 s half the time. Changing the
        // order of random draws would change every race for a seed.
        rests[lane,segment]=segment<Legs-1&&rng.NextDouble()<.5?.7+rng.NextDouble()*1.8:0;
        finish[lane]+=runs[lane,segment]+rests[lane,segment];
      }
    }
    // Lowest total time wins, with ties going to the lower lane.
    Winner=Enumerable.Range(0,Count).OrderBy(i=>finish[i]).ThenBy(i=>i).First();
  }

  /// <summary>Exact metre-gauge position for the replayed, pause-scripted race.</summary>
  public float Position(int lane,double elapsed,out float burrow) {
    var motion=Sample(lane,elapsed);
    burrow=motion.burrow;return motion.position;
  }

  public CrabMotion Sample(int lane,double elapsed) {
    if(lane<0||lane>=Count)throw new ArgumentOutOfRangeException(nameof(lane));
    double t=Math.Max(0,elapsed);
    for(int segment=0;segment<Legs;segment++) {
      // Running moves linearly through the segment, and progress runs from 0 to 2 over one run.
      if(t<runs[lane,segment])return new CrabMotion{position=(float)((segment+t/runs[lane,segment])*Length/Legs),phase=CrabMotionPhase.Run,progress=t*(4/runs[lane,segment])/2};
      t-=runs[lane,segment];
      double duration=rests[lane,segment];
      if(t<duration) {
        // A 1.2 s rest gives dig .25: at .1 s it's DigIn with burrow .4, at .6 s Buried, and with
        // .1 s left DigOut with progress .6.
        double dig=Math.Min(.25,duration/3),remaining=duration-t;
        var phase=t<dig?CrabMotionPhase.DigIn:remaining<dig?CrabMotionPhase.DigOut:CrabMotionPhase.Buried;
        // Burrow rises to 1 during dig-in, holds at 1, then falls back to 0 during dig-out.
        return new CrabMotion{position=(segment+1)*Length/Legs,phase=phase,progress=phase==CrabMotionPhase.DigOut?1-remaining/dig:phase==CrabMotionPhase.DigIn?t/dig:0,burrow=(float)Math.Min(1,Math.Min(t/dig,remaining/dig))};
      }
      t-=duration;
    }
    // After the last segment a crab idles at the finish line.
    return new CrabMotion{position=Length,phase=CrabMotionPhase.Idle};
  }
}

[Serializable]
public sealed class RaceTicket {
  public uint id;
  public string name;
  public int lane,wager,payout;
  public bool paid;
}

/// <summary>One round's race state.</summary>
[Serializable]
public sealed class RaceSnapshot {
  public int round,phase,seed,minimum,maximum,revision;
  public float elapsed,remaining;
  /// <summary>
  /// A fresh snapshot has no winner (-1) and an empty ticket array, never null.
  /// </summary>
  public int winner=-1;
  public RaceTicket[] tickets=Array.Empty<RaceTicket>();
}
}
