/*
 * Finds a spot for a shared casino table in the Bazaar, then builds and animates it. TryLocation
 * scans candidate floor points around the shopkeeper and the Seer pedestals, and Create spawns a
 * GameObject at the chosen pose. Build then assembles the deck, chairs, lamps and either the
 * blackjack or the roulette props from primitives. At runtime Receive applies each TableSnapshot
 * by laying out cards and chips, starting win animations and seeding a RouletteSpin replay. Update
 * drives the title and the roulette ball from that snapshot plus the time since it arrived.
 * Materials and meshes made here are listed so OnDestroy can free them, and the IInteractable
 * members hand interaction to CasinoPlugin.OpenTable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using TMPro;
using UnityEngine;

namespace BazaarCasino
{
    internal sealed class WorldTable : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Explains the last TryLocation outcome. It is overwritten by every early exit, by success
        /// and by running out of candidates. Because it is static, all tables share it.
        /// </summary>
        internal static string PlacementDiagnostic = "Waiting for Bazaar scene setup.";

        /// <summary>
        /// Tests candidates in order and returns the first one that passes every check. occupied
        /// holds tables already placed, which must stay at least 10 units away. Returns false when
        /// the shopkeeper or the Seers are missing or when every candidate is rejected.
        /// </summary>
        internal static bool TryLocation(TableKind kind, Vector3[] occupied, out Vector3 position, out Quaternion rotation)
        {
            // Out parameters must be assigned on every return path, so failures return zero
            // position and identity rotation.
            position = Vector3.zero; rotation = Quaternion.identity;
            // The shopkeeper is recognised only by its object name prefix; without it there is no
            // reference frame and placement stops.
            CharacterBody keeper = FindObjectsOfType<CharacterBody>().FirstOrDefault(b => b && b.name.StartsWith("ShopkeeperBody"));
            if (!keeper) { PlacementDiagnostic = "Shopkeeper body has not spawned."; return false; }
            PurchaseInteraction[] shopItems = FindObjectsOfType<PurchaseInteraction>();
            DealerNPC[] dealers = FindObjectsOfType<DealerNPC>();
            SeerStationController[] seers = FindObjectsOfType<SeerStationController>();
            if (seers.Length == 0) { PlacementDiagnostic = "No active Seer pedestals yet."; return false; }
            // Average of all Seer positions; for example, pedestals at x=0 and x=4 give a centre
            // at x=2. The length check above guarantees the divisor is at least 1.
            Vector3 seerCenter = seers.Aggregate(Vector3.zero, (sum, seer) => sum + seer.transform.position) / seers.Length;
            // Uses the character direction component's forward when there is one, otherwise the
            // transform's forward.
            Vector3 keeperForward = keeper.characterDirection ? keeper.characterDirection.forward : keeper.transform.forward;
            // The placement geometry works only in the horizontal plane, so y is dropped here and
            // later taken from raycasts.
            SeatPoint feet = new SeatPoint(keeper.footPosition.x, keeper.footPosition.z);
            SeatPoint center = new SeatPoint(seerCenter.x, seerCenter.z);
            SeatPoint forward = new SeatPoint(keeperForward.x, keeperForward.z);
            SeatPoint rawSide = PlacementGeometry.RoomSide(feet, center, forward);
            // The table faces back against the room side computed from the shopkeeper and the Seer pedestals.
            Vector3 roomSide = new Vector3(rawSide.x, 0f, rawSide.z);
            Quaternion facing = Quaternion.LookRotation(-roomSide);

            // Deck footprint. These are the same sizes Build passes to BuildPlatform, so the
            // clearance and support checks test the area that will actually be built.
            float width = kind == TableKind.Blackjack ? 7.8f : 9.6f, depth = 7.8f;
            SeatPoint[] candidates = PlacementGeometry.Candidates(kind, feet, center, forward).ToArray();
            // Counts rejections per reason, so the failure diagnostic can report something like
            // "floor ray/slope=3".
            Dictionary<string, int> rejected = new Dictionary<string, int>();
            void reject(string reason) { rejected[reason] = rejected.TryGetValue(reason, out int count) ? count + 1 : 1; }
            foreach (SeatPoint candidate in candidates)
            {
                // Casts from 8 above the Seer height down 18, so the floor must lie between 8
                // above and 10 below that height. A normal with y under 0.75 (steeper than about
                // 41 degrees) counts as a slope.
                if (!Physics.Raycast(new Vector3(candidate.x, seerCenter.y, candidate.z) + Vector3.up * 8f,
                    Vector3.down, out RaycastHit floor, 18f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    || floor.normal.y < 0.75f) { reject("floor ray/slope"); continue; }
                // Keeps the table centre at least 7 units from the shopkeeper's feet.
                if (Vector3.Distance(floor.point, keeper.footPosition) < 7f) { reject("Newt/stairs clearance"); continue; }
                if (occupied.Any(p => Vector3.Distance(p, floor.point) < 10f)) { reject("other table clearance"); continue; }
                // The inverse facing turns world offsets into the table's local frame, so the
                // footprint test below is axis-aligned.
                Quaternion inverse = Quaternion.Inverse(facing);
                // True for a point within 4 vertically and inside the footprint grown by 1 at the
                // sides and back (positive z). At the front (negative z), where BuildPlatform puts
                // the access steps, the margin is 2.1.
                bool overlapsInteractive(Vector3 p)
                {
                    Vector3 local = inverse * (p - floor.point);
                    return Mathf.Abs(local.y) < 4f && Mathf.Abs(local.x) < width / 2f + 1f
                        && local.z > -depth / 2f - 2.1f && local.z < depth / 2f + 1f;
                }
                // A shop purchase point, dealer or Seer inside that zone rejects the candidate.
                if (shopItems.Any(p => p && overlapsInteractive(p.transform.position))
                    || dealers.Any(p => p && overlapsInteractive(p.transform.position))
                    || seers.Any(p => overlapsInteractive(p.transform.position)))
                { reject("shop/pedestal/dealer clearance"); continue; }

                // Full footprint support, including the chairs. Reject stairs, cliffs and sag.
                List<Vector3> samples = new List<Vector3> { Vector3.zero };
                // A 3x3 grid over the deck footprint. Together with the centre entry and eight
                // chairs this makes 18 support rays; for roulette, x is one of -4.8, 0, 4.8 and z
                // one of -3.9, 0, 3.9.
                float[] offsetsX = { -width / 2f, 0f, width / 2f };
                float[] offsetsZ = { -depth / 2f, 0f, depth / 2f };
                foreach (float x in offsetsX) foreach (float z in offsetsZ) samples.Add(new Vector3(x, 0f, z));
                // Chair points come from the same SeatLayout that Build uses, so the chairs must
                // also stand on supported floor.
                for (int i = 0; i < 8; i++) { SeatPoint seat = SeatLayout.Chair(kind, i); samples.Add(new Vector3(seat.x, 0f, seat.z)); }
                List<float> heights = new List<float>();
                bool supported = true;
                foreach (Vector3 sample in samples)
                {
                    // Each offset is rotated by the facing and cast from 5 above the first floor
                    // hit, down 9. Support must therefore lie between 5 above and 4 below. The
                    // first missing hit, or a normal under 0.7, fails the whole candidate.
                    if (!Physics.Raycast(floor.point + facing * sample + Vector3.up * 5f,
                        Vector3.down, out RaycastHit support, 9f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        || support.normal.y < 0.7f) { supported = false; break; }
                    heights.Add(support.point.y);
                }
                // PlacementGeometry.TryPlatformHeight turns all sampled heights into one deck
                // height or rejects them.
                if (!supported || !PlacementGeometry.TryPlatformHeight(heights.ToArray(), out float platformHeight)) { reject("platform support/cliff"); continue; }
                Vector3 tableCenter = new Vector3(floor.point.x, platformHeight, floor.point.z);
                // The test box sits 1.3 above the deck, is 2 tall (spanning 0.3 to 2.3) and covers
                // the full footprint at the table's rotation. Any world geometry inside it blocks
                // placement.
                if (Physics.CheckBox(tableCenter + Vector3.up * 1.3f, new Vector3(width / 2f, 1f, depth / 2f), facing, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                { reject("world obstacle"); continue; }
                // Reports the spread between the highest and lowest support; samples from 10.1 to
                // 10.5, for example, give 0.40.
                PlacementDiagnostic = kind + "; supported main-room platform at " + tableCenter + "; sampled height spread=" +
                    (heights.Max() - heights.Min()).ToString("F2");
                // The first passing candidate wins, so the order from Candidates sets the
                // preference.
                position = tableCenter; rotation = facing; return true;
            }
            // Reached only after every candidate failed; lists the reference points and the
            // rejection count for each reason.
            PlacementDiagnostic = kind + "; Newt=" + keeper.footPosition + "; Seers=" + seerCenter + "; roomSide=" + roomSide +
                "; candidates=" + candidates.Length + "; rejected: " + string.Join(", ", rejected.Select(p => p.Key + "=" + p.Value));
            return false;
        }

        /// <summary>
        /// Spawns a table at a pose from TryLocation. If adding the component or building throws,
        /// the half-built object is destroyed and the exception is rethrown to the caller.
        /// </summary>
        internal static WorldTable Create(TableKind kind, Vector3 position, Quaternion rotation)
        {
            GameObject go = new GameObject("SharedCasino" + kind);
            go.transform.SetPositionAndRotation(position, rotation);
            go.layer = LayerIndex.defaultLayer.intVal;
            go.AddComponent<EntityLocator>().entity = go;
            // Kind must be set before Build, because Build and everything it creates branch on it.
            try { WorldTable table = go.AddComponent<WorldTable>(); table.Kind = kind; table.Build(); return table; }
            catch { UnityEngine.Object.Destroy(go); throw; }
        }

        /// <summary>
        /// Selects the blackjack or roulette layout and behaviour; Create assigns it before Build.
        /// </summary>
        internal TableKind Kind;
        /// <summary>
        /// Provides the card, chip and deck sprites; disposed in OnDestroy.
        /// </summary>
        private readonly CasinoArt art = new CasinoArt();
        /// <summary>
        /// Every material this table instantiates, destroyed in OnDestroy. Element 0 belongs to the
        /// first Part built, the deck in BuildPlatform, and is the template for the pocket and
        /// hover materials.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Card sprites keyed like "Dealer0" or "Player3Card1". They persist across snapshots, so
        /// an existing card moves or flips instead of being recreated.
        /// </summary>
        private readonly Dictionary<string, SpriteRenderer> cards = new Dictionary<string, SpriteRenderer>();
        /// <summary>
        /// Last value shown for each card key; a negative value means face down.
        /// </summary>
        private readonly Dictionary<string, int> cardValues = new Dictionary<string, int>();
        /// <summary>
        /// Blackjack seat labels for slots 0 to 7; stays empty on roulette tables.
        /// </summary>
        private readonly Dictionary<int, TextMeshPro> names = new Dictionary<int, TextMeshPro>();
        private static readonly Color Gold = new Color(0.92f, 0.73f, 0.3f);
        private static readonly Color Felt = new Color(0.035f, 0.24f, 0.16f);
        /// <summary>
        /// One colour per slot 0 to 7, used for chairs, labels, chips and win coins.
        /// </summary>
        private static readonly Color[] SeatColors = {
            new Color(1f,.73f,.23f), new Color(.29f,.76f,1f), new Color(.95f,.42f,.65f), new Color(.5f,1f,.55f),
            new Color(.8f,.55f,1f), new Color(1f,.55f,.25f), new Color(.5f,1f,1f), new Color(1f,.95f,.5f)
        };
        private Transform rotor, ball, chipRoot, hoverRoot;
        private Material betHoverMaterial;
        /// <summary>
        /// -1 means nothing is highlighted. HoverSpot compares against these so the same outline is
        /// not rebuilt.
        /// </summary>
        private int hoveredChoice = -1, hoveredNumber = -1;
        /// <summary>
        /// The local player's pending roulette bets, shown instead of their synced bets while
        /// betting is open.
        /// </summary>
        private uint previewOwner; private RouletteBet[] previewBets; private TextMeshPro title;
        private TMP_FontAsset tableFont;
        /// <summary>
        /// Latest snapshot. It stays null until the first Receive, and Update does nothing until
        /// then.
        /// </summary>
        private TableSnapshot state;
        /// <summary>
        /// replay is the ball path for replayRound. celebratedRound stops win coins from repeating
        /// within a round. receivedAt is the unscaled time of the last snapshot, and replayElapsed
        /// is the spin time at that moment.
        /// </summary>
        private RouletteSpin replay;
        private int replayRound = -1;
        private int celebratedRound = -1;
        private float receivedAt, replayElapsed;

        /// <summary>
        /// Assembles the table in local space, with the origin on the deck top: platform and steps,
        /// colliders, layered top, legs, highlight, title, lights, eight chairs, then the
        /// game-specific props. Blackjack uses squashed cylinders to get an oval top; roulette uses
        /// cubes.
        /// </summary>
        private void Build()
        {
            // Borrows the first font found on any loaded UI text. If none is found this stays null
            // and the labels keep TextMeshPro's default font.
            tableFont = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>()
                .FirstOrDefault(t => t && t.font)?.font;
            bool blackjack = Kind == TableKind.Blackjack;
            float width = blackjack ? 5.6f : 8f;
            float depth = blackjack ? 3.4f : 4f;
            BuildPlatform(blackjack ? 7.8f : 9.6f, 7.8f);
            // The trigger box spans heights 1.075 to 1.525 for interaction. The separate solid box
            // just below it, spanning 1.03 to 1.33, blocks movement.
            BoxCollider interact = gameObject.AddComponent<BoxCollider>();
            interact.center = new Vector3(0f, 1.3f, 0f); interact.size = new Vector3(width, 0.45f, depth); interact.isTrigger = true;
            BoxCollider solid = gameObject.AddComponent<BoxCollider>();
            solid.center = new Vector3(0f, 1.18f, 0f); solid.size = new Vector3(width, 0.30f, depth);
            GameObject top = Part("WalnutTable", blackjack ? PrimitiveType.Cylinder : PrimitiveType.Cube,
                new Vector3(0f, 1.22f, 0f), blackjack ? new Vector3(width, .14f, depth) : new Vector3(width,.3f,depth), new Color(.19f,.1f,.07f));
            Part("BrassRim", blackjack ? PrimitiveType.Cylinder : PrimitiveType.Cube, new Vector3(0f, 1.38f, 0f),
                blackjack ? new Vector3(width-.08f,.025f,depth-.08f) : new Vector3(width-.08f,.05f,depth-.08f), Gold);
            Part("GreenFelt", blackjack ? PrimitiveType.Cylinder : PrimitiveType.Cube, new Vector3(0f, 1.42f, 0f),
                blackjack ? new Vector3(width-.24f,.025f,depth-.24f) : new Vector3(width-.24f,.05f,depth-.24f), Felt);
            // Legs sit at 35% of the width and 32% of the depth from the centre; for blackjack
            // that is x = ±1.96 and z = ±1.09.
            for (int x = 0; x < 2; x++) for (int z = 0; z < 2; z++)
                Part("TableLeg", PrimitiveType.Cylinder, new Vector3((x==0?-.35f:.35f)*width,.58f,(z==0?-.32f:.32f)*depth),
                    new Vector3(.22f,.58f,.22f), new Color(.11f,.09f,.08f));

            // Only the table top's renderer is outlined when highlighted.
            Highlight hover = gameObject.AddComponent<Highlight>();
            hover.targetRenderer = top.GetComponent<Renderer>();
            hover.highlightColor = Highlight.HighlightColor.interactive;
            title = Text("TableTitle", blackjack ? "BLACKJACK • SHARED TABLE" : "ROULETTE • SHARED TABLE",
                new Vector3(0f, 2.8f, 0f), 3.2f, Gold, new Vector2(9f, 1.4f));

            // All chips and chip labels hang under this child, so DrawChips can clear them in one
            // pass.
            chipRoot = new GameObject("TableChips").transform; chipRoot.SetParent(transform, false);
            BuildLighting(width, depth);

            for (int i = 0; i < 8; i++)
            {
                Vector3 p = ChairLocal(i);
                Part("Seat" + i, PrimitiveType.Cylinder, p + Vector3.up * .65f, new Vector3(.72f,.09f,.72f), SeatColors[i]*.7f);
                Part("SeatPedestal", PrimitiveType.Cylinder, p + Vector3.up * .3f, new Vector3(.18f,.3f,.18f), new Color(.16f,.15f,.14f));
                // The back sits 0.31 further out along the chair's direction from the centre and
                // is turned to face the table.
                Part("SeatBack", PrimitiveType.Cube, p + Vector3.up*1.15f + p.normalized*.31f, new Vector3(.65f,.65f,.1f), SeatColors[i]*.55f)
                    .transform.localRotation = Quaternion.LookRotation(-p.normalized);
            }
            if (blackjack)
            {
                // Each label floats over its seat's card spot, the point SeatPosition gives by
                // pulling the chair in toward the centre.
                for (int i = 0; i < 8; i++)
                { Vector3 p = SeatPosition(i); names[i] = Text("SeatName", "", new Vector3(p.x,1.95f,p.z), 1.8f, SeatColors[i], new Vector2(2.5f,.7f)); }
                // The deck lies flat, turned -8 degrees. New cards in SetCard start just above it
                // before flying out.
                Sprite("Deck", "back", new Vector3(0f,1.51f,.5f), .43f, .61f).transform.localEulerAngles = new Vector3(90,0,-8);
                Text("Rules", "BLACKJACK PAYS 3:2\nDEALER STANDS ON 17", new Vector3(0f,1.465f,-.22f), 1.5f, Gold, new Vector2(2f,.55f))
                    .transform.localEulerAngles = new Vector3(90,0,0);
            }
            else BuildRoulette();
        }

        /// <summary>
        /// Builds a deck whose top is at the table origin, its collider, four descending steps at
        /// the front, and columns down to the ground.
        /// </summary>
        private void BuildPlatform(float width, float depth)
        {
            Part("LevelCasinoDeck", PrimitiveType.Cube, new Vector3(0f,-.1f,0f), new Vector3(width,.2f,depth), new Color(.12f,.16f,.19f));
            BoxCollider platformCollider = gameObject.AddComponent<BoxCollider>();
            platformCollider.center = new Vector3(0f,-.1f,0f); platformCollider.size = new Vector3(width,.2f,depth);
            // Solid access steps leading down from the front edge of the deck.
            for (int i = 0; i < 4; i++)
            {
                // Each step drops 0.25 and moves 0.45 further forward; step 3's centre is at y
                // -0.85 and z -depth/2 - 1.6.
                Vector3 stepPos = new Vector3(0f,-.1f-.25f*i,-depth/2f-.25f-.45f*i);
                Vector3 stepSize = new Vector3(2.1f,.2f,.65f);
                Part("AccessStep", PrimitiveType.Cube, stepPos, stepSize, new Color(.2f,.24f,.27f));
                BoxCollider stepCollider = gameObject.AddComponent<BoxCollider>();
                stepCollider.center = stepPos; stepCollider.size = stepSize;
            }
            // Visible support columns carry the deck down to the floor points that were actually found.
            foreach (float x in new[] { -.42f, .42f }) foreach (float z in new[] { -.42f, .42f })
            {
                Vector3 p = new Vector3(x * width, 0f, z * depth);
                // Casts from 0.1 above each deck corner point down 3. If nothing is hit in that
                // range, that column is left out.
                if (!Physics.Raycast(transform.TransformPoint(p) + Vector3.up * .1f, Vector3.down,
                    out RaycastHit hit, 3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // A column spans from the deck origin down to the hit and is at least 0.05 tall. A
                // Unity cylinder's Y scale is half its height, hence height*.5 for the scale and a
                // centre halfway down.
                float height = Mathf.Max(.05f, transform.position.y - hit.point.y);
                Part("DeckSupport", PrimitiveType.Cylinder, p - Vector3.up * (height * .5f), new Vector3(.2f,height*.5f,.2f), Gold);
            }
        }

        /// <summary>
        /// Chair position for a slot in table-local space, at deck floor level (y 0).
        /// </summary>
        internal Vector3 ChairLocal(int slot)
        {
            SeatPoint p = SeatLayout.Chair(Kind, slot);
            return new Vector3(p.x, 0f, p.z);
        }

        /// <summary>
        /// World-space floor point of a chair.
        /// </summary>
        internal Vector3 ChairFoot(int slot) => transform.TransformPoint(ChairLocal(slot));
        /// <summary>
        /// World rotation looking from the chair toward the table centre.
        /// </summary>
        internal Quaternion ChairFacing(int slot) => transform.rotation * Quaternion.LookRotation(-ChairLocal(slot).normalized);
        /// <summary>
        /// Camera pose for a table view. top looks straight down from 9.2 above; otherwise the
        /// camera sits 5.7 up and 5 toward the front. Both aim at the felt centre 1.5 up.
        /// </summary>
        internal void TableCamera(bool top, out Vector3 position, out Vector3 target)
        {
            position = transform.TransformPoint(top ? new Vector3(0f,9.2f,0f) : new Vector3(0f,5.7f,-5f));
            target = transform.TransformPoint(new Vector3(0f,1.5f,0f));
        }

        /// <summary>
        /// Maps a view ray to a roulette spot by hitting the felt plane 1.5 above the origin,
        /// converting the hit to local space and asking RouletteLayout. Returns false on blackjack
        /// tables and when the ray is parallel to the plane or points away from it.
        /// </summary>
        internal bool TryBetRay(Ray ray, out int choice, out int number)
        {
            choice = number = -1; if (Kind != TableKind.Roulette) return false;
            Plane plane = new Plane(transform.up, transform.TransformPoint(new Vector3(0,1.5f,0)));
            if (!plane.Raycast(ray, out float distance) || distance < 0) return false;
            Vector3 local = transform.InverseTransformPoint(ray.GetPoint(distance));
            return RouletteLayout.Hit(local.x, local.z, out choice, out number);
        }

        // Blackjack wager spot just in front of each player's cards.
        private static Vector3 BlackjackBetPosition(int slot)
        {
            Vector3 seat = SeatPosition(slot);
            return seat + new Vector3(0f,.035f,-.28f);
        }

        /// <summary>
        /// True when the ray meets the plane at 1.54 inside a 0.9 by 0.56 box around that slot's
        /// wager spot, the same size HoverSpot outlines. Slots outside 0 to 7 are refused.
        /// </summary>
        internal bool TryBlackjackBetRay(Ray ray, int slot)
        {
            if (Kind != TableKind.Blackjack || slot < 0 || slot >= 8) return false;
            Plane plane = new Plane(transform.up, transform.TransformPoint(new Vector3(0,1.54f,0)));
            if (!plane.Raycast(ray, out float distance) || distance < 0) return false;
            Vector3 local = transform.InverseTransformPoint(ray.GetPoint(distance));
            Vector3 target = BlackjackBetPosition(slot);
            return Math.Abs(local.x-target.x) < .45f && Math.Abs(local.z-target.z) < .28f;
        }

        /// <summary>
        /// Stores the local player's unconfirmed bets and redraws the chips at once from the last
        /// snapshot. Passing null bets brings back the synced bets.
        /// </summary>
        internal void PreviewChips(uint owner, RouletteBet[] bets)
        {
            previewOwner = owner;
            previewBets = bets;
            if (state != null) DrawChips(state);
        }

        // Glowing white outline around the bet spot under the aim.
        internal void HoverSpot(int choice = -1, int number = -1)
        {
            // Same spot as before, so the existing outline is kept.
            if (choice == hoveredChoice && number == hoveredNumber) return;
            hoveredChoice = choice; hoveredNumber = number;
            // Deactivating first hides the old outline this frame, because Destroy only takes
            // effect later.
            if (hoverRoot) { hoverRoot.gameObject.SetActive(false); UnityEngine.Object.Destroy(hoverRoot.gameObject); hoverRoot = null; }
            if (choice < 0) return;
            // Blackjack choices are encoded as 100 plus slot for slots 0 to 7. Any other choice on
            // a blackjack table draws nothing.
            bool blackjack = Kind == TableKind.Blackjack && choice >= 100 && choice < 108;
            if (!blackjack && Kind != TableKind.Roulette) return;
            Vector3 center = blackjack ? BlackjackBetPosition(choice - 100) : BetPosition(choice, number);
            Vector3 size = blackjack ? new Vector3(.9f,0,.56f) : new Vector3(RouletteLayout.Size(choice, number).x,0,RouletteLayout.Size(choice, number).z);
            // The hover material is made once, on first use, from the deck material and added to
            // materials for cleanup.
            if (!betHoverMaterial)
            {
                betHoverMaterial = new Material(materials[0]);
                betHoverMaterial.color = Color.white;
                materials.Add(betHoverMaterial);
                if (betHoverMaterial.HasProperty("_EmissionColor"))
                {
                    betHoverMaterial.EnableKeyword("_EMISSION");
                    betHoverMaterial.SetColor("_EmissionColor", Color.white * .7f);
                }
            }
            hoverRoot = new GameObject("BetHoverOutline").transform; hoverRoot.SetParent(transform, false);
            hoverRoot.localPosition = center + Vector3.up * .018f;
            void Edge(Vector3 offset, Vector3 scale)
            {
                GameObject strip = GameObject.CreatePrimitive(PrimitiveType.Cube);
                strip.transform.SetParent(hoverRoot, false); strip.transform.localPosition = offset; strip.transform.localScale = scale;
                Collider c = strip.GetComponent<Collider>(); c.enabled = false; UnityEngine.Object.Destroy(c);
                strip.GetComponent<Renderer>().sharedMaterial = betHoverMaterial;
            }
            // Four thin strips make the rectangle: at -1 and 1, one strip per side edge and one
            // per end edge. A 0.9 by 0.56 blackjack spot gets side strips at x = ±0.45.
            foreach (float x in new[] { -1f, 1f })
            {
                Edge(new Vector3(x * size.x * .5f, 0, 0), new Vector3(.012f, .008f, size.z));
                Edge(new Vector3(0, 0, x * size.z * .5f), new Vector3(size.x, .008f, .012f));
            }
        }

        private void BuildLighting(float width, float depth)
        {
            // Two warm lamps create the casino atmosphere around the table.
            for (int side = 0; side < 2; side++)
            {
                // Lamps stand at ±43% of the width, toward the back; for blackjack that is x =
                // ±2.41 and z = 1.29.
                Vector3 p = new Vector3((side == 0 ? -1 : 1) * width * .43f, 3.8f, depth * .38f);
                Part("LampPost", PrimitiveType.Cylinder, new Vector3(p.x,1.9f,p.z), new Vector3(.1f,1.9f,.1f), Gold);
                Part("LampShade", PrimitiveType.Cylinder, p, new Vector3(.8f,.1f,.8f), Gold);
                // Each Part has its own material instance, so turning on emission here affects
                // only this bulb.
                Material bulb = Part("LampGlow", PrimitiveType.Sphere, p - Vector3.up * .18f, Vector3.one * .25f,
                    new Color(1f,.85f,.57f)).GetComponent<Renderer>().sharedMaterial;
                if (bulb.HasProperty("_EmissionColor"))
                {
                    bulb.EnableKeyword("_EMISSION");
                    bulb.SetColor("_EmissionColor", new Color(1f,.78f,.42f) * 2f);
                }
                GameObject source = new GameObject("CasinoWarmLight");
                source.transform.SetParent(transform, false); source.transform.localPosition = p - Vector3.up * .35f;
                Light light = source.AddComponent<Light>();
                light.type = LightType.Point; light.color = new Color(1f,.88f,.68f); light.range = 13f;
                // ForcePixel makes these lamps light per pixel; shadows stay off.
                light.intensity = 2.4f; light.shadows = LightShadows.None; light.renderMode = LightRenderMode.ForcePixel;
            }
            // Subtle blue fill keeps cards/chips/text readable on the shadowed green felt.
            GameObject fill = new GameObject("CasinoCoolFill");
            fill.transform.SetParent(transform, false); fill.transform.localPosition = Vector3.up * 3f;
            Light cool = fill.AddComponent<Light>();
            cool.type = LightType.Point; cool.color = new Color(.4f,.74f,1f); cool.range = 10f;
            cool.intensity = .8f; cool.shadows = LightShadows.None;
        }

        /// <summary>
        /// Creates a primitive under the table (or the given parent) with the given local position
        /// and scale. Its default collider is removed so only the colliders added explicitly take
        /// part. It gets a fresh tinted material that is recorded for cleanup.
        /// </summary>
        private GameObject Part(string name, PrimitiveType primitive, Vector3 position, Vector3 size, Color color, Transform parent = null)
        {
            GameObject go = GameObject.CreatePrimitive(primitive); go.name = name;
            go.transform.SetParent(parent ? parent : transform, false);
            go.transform.localPosition = position; go.transform.localScale = size;
            // Disabling first stops the collider acting for the rest of this frame, before the
            // deferred Destroy runs.
            Collider collider = go.GetComponent<Collider>(); if (collider) { collider.enabled = false; UnityEngine.Object.Destroy(collider); }
            Renderer renderer = go.GetComponent<Renderer>(); Material material = new Material(renderer.sharedMaterial);
            material.color = color; renderer.sharedMaterial = material; materials.Add(material);
            return go;
        }
        /// <summary>
        /// Creates a centred TextMeshPro label with the borrowed table font when one exists.
        /// CasinoText.Bind runs before the text and style are set.
        /// </summary>
        private TextMeshPro Text(string name, string text, Vector3 position, float size, Color color, Vector2 bounds, Transform parent = null)
        {
            GameObject go = new GameObject(name); go.transform.SetParent(parent ? parent : transform, false); go.transform.localPosition = position;
            TextMeshPro t = go.AddComponent<TextMeshPro>();
            if (tableFont) t.font = tableFont;
            CasinoText.Bind(t);
            t.text = text; t.fontSize = size; t.color = color; t.alignment = TextAlignmentOptions.Center; t.rectTransform.sizeDelta = bounds;
            return t;
        }
        /// <summary>
        /// The sprite lies flat and is scaled so its size is exactly width by height whatever its
        /// native bounds. A sprite 0.5 wide drawn at 0.29 gets an x scale of 0.58.
        /// </summary>
        private SpriteRenderer Sprite(string name, string asset, Vector3 position, float width, float height, Transform parent = null)
        {
            GameObject go = new GameObject(name); go.transform.SetParent(parent ? parent : transform, false);
            go.transform.localPosition = position; go.transform.localEulerAngles = new Vector3(90,0,0);
            SpriteRenderer sprite = go.AddComponent<SpriteRenderer>(); sprite.sprite = art.Get(asset);
            go.transform.localScale = new Vector3(width / sprite.sprite.bounds.size.x, height / sprite.sprite.bounds.size.y, 1);
            return sprite;
        }
        /// <summary>
        /// Pocket meshes built for the roulette rotor; destroyed in OnDestroy.
        /// </summary>
        private readonly List<Mesh> meshes = new List<Mesh>();

        /// <summary>
        /// Builds the wheel at local x -2.4: a rotor with 37 pockets in Games.Wheel order,
        /// deflectors and a hidden ball. Then builds the betting layout, with 36 number spots, zero
        /// and 12 outside bets positioned by RouletteLayout.
        /// </summary>
        private void BuildRoulette()
        {
            Vector3 wheel = new Vector3(-2.4f,1.5f,0), rimBase=wheel+Vector3.up*.17f;
            Part("WheelBowl", PrimitiveType.Cylinder, wheel, new Vector3(2.85f,.12f,2.85f), Gold);
            Part("OuterTrack", PrimitiveType.Cylinder, wheel+Vector3.up*.13f, new Vector3(2.68f,.025f,2.68f), new Color(.055f,.08f,.12f));
            rotor = new GameObject("RouletteRotor").transform; rotor.SetParent(transform,false);
            rotor.localPosition = rimBase;
            for (int i=0;i<37;i++)
            {
                // Pocket i covers one 37th of a turn centred on start; pocket 1 is centred near
                // 9.73 degrees, with a half width of about 4.86.
                float start=i*Mathf.PI*2f/37f; int n=Games.Wheel[i];
                GameObject pocket=new GameObject("Pocket"+n,typeof(MeshFilter),typeof(MeshRenderer));
                pocket.transform.SetParent(rotor,false);
                Mesh mesh=new Mesh();
                float half=Mathf.PI/37f;
                // The four corners form a ring segment from radius 0.69 to 1.2. Sine gives x and
                // cosine gives z, so angle 0 points along +z.
                mesh.vertices=new[]{new Vector3(Mathf.Sin(start-half)*.69f,0,Mathf.Cos(start-half)*.69f),
                    new Vector3(Mathf.Sin(start+half)*.69f,0,Mathf.Cos(start+half)*.69f),
                    new Vector3(Mathf.Sin(start-half)*1.2f,0,Mathf.Cos(start-half)*1.2f),
                    new Vector3(Mathf.Sin(start+half)*1.2f,0,Mathf.Cos(start+half)*1.2f)};
                // Two triangles cover the segment's quad.
                mesh.triangles=new[]{0,2,1,1,2,3}; mesh.RecalculateNormals();
                pocket.GetComponent<MeshFilter>().mesh=mesh; meshes.Add(mesh);
                Material pocketMaterial=new Material(materials[0]);
                pocketMaterial.color=n==0?new Color(.04f,.42f,.23f):Games.IsRed(n)?new Color(.72f,.06f,.12f):new Color(.025f,.03f,.05f);
                pocket.GetComponent<MeshRenderer>().sharedMaterial=pocketMaterial; materials.Add(pocketMaterial);
                // The number sits mid-pocket at radius 1.06 and is rotated by the pocket's angle.
                Text("Number",n.ToString(),new Vector3(Mathf.Sin(start)*1.06f,.012f,Mathf.Cos(start)*1.06f),1.2f,Color.white,new Vector2(.22f,.22f),rotor).transform.localEulerAngles=new Vector3(90,start*Mathf.Rad2Deg,0);
                // The divider sits on the pocket's leading edge and is turned to lie along that
                // radius.
                Part("PocketDivider",PrimitiveType.Cube,new Vector3(Mathf.Sin(start-half)*.86f,.02f,Mathf.Cos(start-half)*.86f),new Vector3(.015f,.045f,.33f),Gold,rotor)
                    .transform.localEulerAngles=new Vector3(0,(start-half)*Mathf.Rad2Deg,0);
            }
            Part("RotorHub",PrimitiveType.Cylinder,new Vector3(0,.04f,0),new Vector3(1.35f,.06f,1.35f),new Color(.12f,.07f,.04f),rotor);
            Part("Spindle",PrimitiveType.Cylinder,new Vector3(0,.16f,0),new Vector3(.13f,.16f,.13f),Gold,rotor);
            for (int i=0;i<8;i++)
            {
                float angle=i*Mathf.PI/4f;
                Part("TrackDeflector",PrimitiveType.Sphere,wheel+new Vector3(Mathf.Sin(angle)*1.24f,.16f,Mathf.Cos(angle)*1.24f),new Vector3(.065f,.05f,.065f),Gold);
            }
            // The ball starts hidden; Update shows it only outside the betting phase.
            ball=Part("RouletteBall",PrimitiveType.Sphere,wheel+new Vector3(0,.24f,1.2f),Vector3.one*.08f,Color.white).transform; ball.gameObject.SetActive(false);
            // Columns c 0 to 11 and rows 0 to 2 give n = 3c + 3 - row, so c 0 yields 3, 2, 1 and c
            // 11 yields 36, 35, 34. Choice 6 with a number gives that number's spot.
            for (int c=0;c<12;c++) for (int row=0;row<3;row++)
            {
                // Red numbers by Games.IsRed get red felt and the rest black; zero is drawn
                // separately.
                int n=c*3+3-row; Vector3 center=BetPosition(6,n); Color felt=Games.IsRed(n)?new Color(.65f,.06f,.1f):new Color(.025f,.04f,.05f);
                Part("NumberSpot"+n,PrimitiveType.Cube,center,new Vector3(.31f,.014f,.53f),felt);
                Text("BetNumber",n.ToString(),center+Vector3.up*.012f,1.2f,Color.white,new Vector2(.31f,.48f)).transform.localEulerAngles=new Vector3(90,0,0);
            }
            Part("ZeroSpot",PrimitiveType.Cube,BetPosition(6,0),new Vector3(.3f,.014f,1.66f),Felt*1.4f);
            Text("Zero","0",BetPosition(6,0)+Vector3.up*.012f,2.8f,Color.white,new Vector2(.3f,1.5f)).transform.localEulerAngles=new Vector3(90,0,0);
            // Labels are indexed by choice. Index 6 is the straight-number choice drawn above, so
            // it is blank and skipped. Choices below 6 get narrow spots; 7 to 12 get double-width
            // spots.
            string[] labels={"RED","BLACK","EVEN","ODD","1–18","19–36","", "1st 12","2nd 12","3rd 12","1st col","2nd col","3rd col"};
            for (int choice=0;choice<=12;choice++) if (choice!=6)
            {
                Vector3 center=BetPosition(choice,0);
                Part("OutsideSpot",PrimitiveType.Cube,center,new Vector3(choice<6?.61f:1.21f,.014f,.24f),Felt*1.4f);
                Text("OutsideBet",labels[choice],center+Vector3.up*.012f,1.05f,Color.white,new Vector2(choice<6?.62f:1.22f,.24f)).transform.localEulerAngles=new Vector3(90,0,0);
            }
        }

        /// <summary>
        /// Blackjack card spot for a slot: the chair point scaled to 63% in x and 45% in z, on the
        /// felt at 1.51. It always uses the blackjack layout.
        /// </summary>
        private static Vector3 SeatPosition(int slot)
        {
            SeatPoint p=SeatLayout.Chair(TableKind.Blackjack,slot); return new Vector3(p.x*.63f,1.51f,p.z*.45f);
        }
        /// <summary>
        /// Roulette spot centre from RouletteLayout, at felt height 1.48.
        /// </summary>
        private static Vector3 BetPosition(int choice,int number)
        {
            SeatPoint p=RouletteLayout.Centre(choice,number); return new Vector3(p.x,1.48f,p.z);
        }


        /// <summary>
        /// Applies a snapshot. changed is true for the first snapshot or for a new revision or
        /// round. continuing is true for the same round and phase; then the replay clock keeps
        /// counting locally but never falls behind the snapshot's elapsed time.
        /// </summary>
        internal void Receive(TableSnapshot snapshot)
        {
            bool changed=state==null || state.revision!=snapshot.revision || state.round!=snapshot.round;
            bool continuing=state!=null && state.round==snapshot.round && state.phase==snapshot.phase;
            // If replayElapsed was 2.0, 0.5 s have passed and the snapshot says 2.3, the clock
            // keeps 2.5, so a late snapshot cannot pull the ball backward.
            replayElapsed=continuing ? Mathf.Max(snapshot.elapsed,replayElapsed+Time.unscaledTime-receivedAt) : snapshot.elapsed;
            receivedAt=Time.unscaledTime;
            // A new round drops every card sprite before any new card is laid out.
            if (state!=null && state.round!=snapshot.round) ClearCards();
            state=snapshot;
            // The replay is built once per round from the snapshot's seed, at the first
            // non-betting phase that arrives.
            if (Kind==TableKind.Roulette && snapshot.phase!=TablePhase.Betting && replayRound!=snapshot.round)
            { replay=new RouletteSpin(snapshot.spinSeed); replayRound=snapshot.round; }
            // With the same revision and round only the timing is refreshed; cards, labels and
            // chips are left alone.
            if (!changed)
                return;
            if (Kind==TableKind.Blackjack)
            {
                // Dealer cards are centred in a row 0.35 apart at z 0.93; three cards sit at x
                // -0.35, 0 and 0.35.
                for (int i=0;i<snapshot.dealer.Length;i++)
                    SetCard("Dealer"+i,snapshot.dealer[i],new Vector3((i-(snapshot.dealer.Length-1)*.5f)*.35f,1.52f,.93f),0f);
                // Labels are blanked first so slots with no seat entry show nothing.
                for (int i=0;i<8;i++) names[i].text="";
                foreach (TableSeatState seat in snapshot.seats)
                {
                    if (seat.slot<0 || seat.slot>=8) continue;
                    // In the results phase the label shows the result and payout. Otherwise it
                    // shows the hand total and wager, or Waiting when there is no wager.
                    names[seat.slot].text=seat.name+"\n"+(snapshot.phase==TablePhase.Results?seat.result+" · "+seat.payout:
                        seat.wager>0?seat.total+" · "+seat.wager+" gold":"Waiting");
                    // The seat whose id matches the turn gets an arrow and white rich-text colour.
                    if (snapshot.turn==seat.id) names[seat.slot].text="<color=#FFFFFF>▶ "+names[seat.slot].text+"</color>";
                    Vector3 seatPosition=SeatPosition(seat.slot);
                    // The yaw turns cards to face their seat as atan2(x, -z); a seat straight in
                    // front at negative z gives 0.
                    float yaw=Mathf.Atan2(seatPosition.x,-seatPosition.z)*Mathf.Rad2Deg;
                    // With a split, the first hand moves 0.17 toward the seat and the second sits
                    // 0.25 away, slightly raised.
                    bool split=seat.secondCards!=null && seat.secondCards.Length!=0;
                    // Cards are centred 0.22 apart; two cards sit at x offsets -0.11 and 0.11.
                    for (int i=0;i<seat.cards.Length;i++)
                        SetCard("Player"+seat.slot+"Card"+i,seat.cards[i],seatPosition+new Vector3((i-(seat.cards.Length-1)*.5f)*.22f,0f,split?-.17f:0f),yaw);
                    if (split) for (int i=0;i<seat.secondCards.Length;i++)
                        SetCard("Player"+seat.slot+"Second"+i,seat.secondCards[i],seatPosition+new Vector3((i-(seat.secondCards.Length-1)*.5f)*.22f,.007f,.25f),yaw);
                }
                // During betting the cards just set are removed again, leaving the felt empty.
                if (snapshot.phase==TablePhase.Betting) ClearCards();
            }
            DrawChips(snapshot);
            // Win coins play once per round, for each seat whose payout exceeds its wager.
            if (snapshot.phase==TablePhase.Results && snapshot.round!=celebratedRound)
            {
                celebratedRound=snapshot.round;
                foreach (var seat in snapshot.seats.Where(s=>s.payout>s.wager)) StartCoroutine(WinCoins(seat));
            }
        }

        /// <summary>
        /// Bursts 12 chip sprites in the seat colour from the seat (blackjack) or a fixed spot
        /// right of the layout (roulette). After 1.6 s of unscaled time they are destroyed together
        /// through their shared parent.
        /// </summary>
        private IEnumerator WinCoins(TableSeatState seat)
        {
            GameObject owner=new GameObject("SharedTableWinCoins");
            owner.transform.SetParent(transform,false);
            Vector3 origin=Kind==TableKind.Blackjack ? SeatPosition(seat.slot) : new Vector3(1.3f,1.53f,0);
            List<Transform> coins=new List<Transform>();
            for (int i=0;i<12;i++)
            {
                SpriteRenderer coin=Sprite("WinCoin","chip",origin,.13f,.13f,owner.transform);
                coin.color=SeatColors[seat.slot%8]; coins.Add(coin.transform);
            }
            for (float t=0;t<1.6f;t+=Time.unscaledDeltaTime)
            {
                for (int c=0;c<coins.Count;c++)
                {
                    float angle=c*Mathf.PI/6f;
                    // Coins fan out every 30 degrees. The height t*1.8 - t*t peaks at 0.81 at t =
                    // 0.9 and is still 0.32 at t = 1.6. Spread grows 0.45 per second in x and 0.35
                    // in z.
                    coins[c].localPosition=origin+new Vector3(Mathf.Sin(angle)*t*.45f,Mathf.Max(0,t*1.8f-t*t),Mathf.Cos(angle)*t*.35f);
                    coins[c].localEulerAngles=new Vector3(90+t*240,0,c*30+t*100);
                }
                yield return null;
            }
            UnityEngine.Object.Destroy(owner);
        }

        /// <summary>
        /// A new key creates a card near the deck and flies it to its place. An existing key snaps
        /// to the new position and flips only if its value changed.
        /// </summary>
        private void SetCard(string key,int value,Vector3 position,float rotation)
        {
            if (!cards.TryGetValue(key, out SpriteRenderer card))
            {
                // A negative value uses the back sprite; otherwise the sprite is "card" plus the
                // value.
                card=Sprite(key,value<0?"back":"card"+value,new Vector3(0,1.65f,.5f),.29f,.41f);
                cards[key]=card; cardValues[key]=value;
                StartCoroutine(FlyCard(card.transform,position,rotation)); return;
            }
            card.transform.localPosition=position;
            if (cardValues[key]!=value)
            {
                cardValues[key]=value;
                StartCoroutine(FlipCard(card,value));
            }
        }
        /// <summary>
        /// Moves over 0.4 s with a cubic ease-out and a 0.3-high arc; halfway through, eased is 1 -
        /// 0.5^3 = 0.875. Stops if the card is destroyed, otherwise snaps exactly onto the target.
        /// </summary>
        private IEnumerator FlyCard(Transform card,Vector3 target,float yaw)
        {
            Vector3 start=card.localPosition;
            for (float t=0;t<.4f;t+=Time.unscaledDeltaTime)
            {
                if (!card) yield break;
                float eased=1-Mathf.Pow(1-t/.4f,3); card.localPosition=Vector3.Lerp(start,target,eased)+Vector3.up*Mathf.Sin(eased*Mathf.PI)*.3f;
                card.localEulerAngles=new Vector3(90,yaw,-15*(1-eased));
                yield return null;
            }
            if (card) { card.localPosition=target; card.localEulerAngles=new Vector3(90,yaw,0); }
        }
        /// <summary>
        /// Squashes the x scale to 0 at the midpoint and back out. The sprite swaps once p reaches
        /// 0.5, so the change happens at the thinnest point.
        /// </summary>
        private IEnumerator FlipCard(SpriteRenderer card,int value)
        {
            Vector3 original=card.transform.localScale;
            for (float t=0;t<.4f;t+=Time.unscaledDeltaTime)
            {
                if (!card) yield break;
                float p=t/.4f; card.transform.localScale=new Vector3(original.x*Mathf.Abs(1-2*p),original.y,1);
                if (p>=.5f) card.sprite=art.Get(value<0?"back":"card"+value);
                yield return null;
            }
            if (card) card.transform.localScale=original;
        }
        /// <summary>
        /// Destroys all card sprites and forgets their keys, so the next SetCard for any key
        /// creates and flies a new card.
        /// </summary>
        private void ClearCards()
        {
            foreach (SpriteRenderer card in cards.Values) if (card) UnityEngine.Object.Destroy(card.gameObject);
            cards.Clear(); cardValues.Clear();
        }

        // Redraws every seat's chips; the local player's preview bets replace their own while bets are open.
        private void DrawChips(TableSnapshot snapshot)
        {
            // Everything under chipRoot is rebuilt each call; deactivating hides the old chips at
            // once.
            foreach (Transform child in chipRoot) { child.gameObject.SetActive(false); UnityEngine.Object.Destroy(child.gameObject); }
            // Blackjack draws a chip for every seated player, even without a wager. Roulette shows
            // seats that wagered, plus the previewing owner.
            foreach (var seat in snapshot.seats.Where(s=>(Kind==TableKind.Blackjack && s.seated) || s.wager>0 || (previewBets!=null && s.id==previewOwner)))
            {
                if (Kind==TableKind.Blackjack)
                {
                    Vector3 wagerPosition=BlackjackBetPosition(seat.slot);
                    // A zero wager shows a faint grey placeholder chip instead of the seat colour.
                    Sprite("PlayerChips","chip",wagerPosition,.27f,.27f,chipRoot).color=seat.wager>0?SeatColors[seat.slot%8]:new Color(.6f,.7f,.75f,.3f);
                    TextMeshPro amount=Text("BlackjackWager",seat.wager.ToString("N0"),wagerPosition+Vector3.up*.025f,.95f,Color.black,new Vector2(.24f,.2f),chipRoot);
                    // Large wagers need more than a tiny three-digit chip label.
                    amount.enableAutoSizing=true; amount.fontSizeMin=.15f; amount.fontSizeMax=.95f;
                    amount.enableWordWrapping=false; amount.overflowMode=TextOverflowModes.Truncate;
                    amount.transform.localEulerAngles=new Vector3(90,Mathf.Atan2(wagerPosition.x,-wagerPosition.z)*Mathf.Rad2Deg,0);
                }
                else
                {
                    // Preview bets replace the owner's synced bets only during betting; a null
                    // list draws nothing.
                    RouletteBet[] bets=previewBets!=null && seat.id==previewOwner && snapshot.phase==TablePhase.Betting ? previewBets : seat.bets;
                    foreach (RouletteBet bet in bets ?? Array.Empty<RouletteBet>())
                    {
                        // Offsets keep chips from different slots at one spot visible: x by
                        // (slot%3-1)*0.058, z by (slot%2)*0.055, and 0.02 higher per group of
                        // three. Slot 4 gets x 0, y 0.055 and z 0.
                        Vector3 chip=BetPosition(bet.choice,bet.number)+new Vector3((seat.slot%3-1)*.058f,.035f+seat.slot/3*.02f,(seat.slot%2)*.055f);
                        Sprite("PlayerChips","chip",chip,.17f,.17f,chipRoot).color=SeatColors[seat.slot%8];
                        TextMeshPro amount=Text("ChipAmount",bet.amount.ToString(),chip+Vector3.up*.015f,.7f,Color.black,new Vector2(.24f,.2f),chipRoot);
                        amount.transform.localEulerAngles=new Vector3(90,0,0);
                        amount.enableAutoSizing=true; amount.fontSizeMin=.15f; amount.fontSizeMax=.7f;
                        amount.enableWordWrapping=false; amount.overflowMode=TextOverflowModes.Truncate;
                    }
                }
            }
        }

        /// <summary>
        /// Counts the phase time down locally from the last snapshot and writes the title. On
        /// roulette outside betting it also samples the replay and blends neighbouring frames to
        /// turn the rotor and place the ball.
        /// </summary>
        private void Update()
        {
            if (state==null) return;
            // Time left in the snapshot minus the time since it arrived, never below 0.
            float remaining=Mathf.Max(0,state.remaining-(Time.unscaledTime-receivedAt));
            // Betting with time left shows a countdown; once it reaches zero the join prompt shows
            // instead.
            string status=state.phase==TablePhase.Betting ? (remaining>0 ? "Bets close in "+Mathf.CeilToInt(remaining)+"s" : "E to join • Gold wagers") :
                state.phase==TablePhase.Playing ? (Kind==TableKind.Roulette ? "Ball spinning…" : "Turn: "+state.seats.FirstOrDefault(s=>s.id==state.turn)?.name+" · "+Mathf.CeilToInt(remaining)+"s") :
                (Kind==TableKind.Roulette ? "RESULT: "+state.number+" • Next round soon" : "Round complete • Next round soon");
            title.text=(Kind==TableKind.Blackjack?"BLACKJACK":"ROULETTE")+"\n"+status;
            if (Kind!=TableKind.Roulette || replay==null || state.phase==TablePhase.Betting) { if (ball) ball.gameObject.SetActive(false); return; }
            ball.gameObject.SetActive(true);
            // Results show the last frame, at the full duration. Otherwise spin time is
            // replayElapsed plus the time since receipt.
            float t=state.phase==TablePhase.Results ? replay.duration : replayElapsed+Time.unscaledTime-receivedAt;
            // Picks the frame at 30 per second (t = 2.5 gives 75), clamped to the list. The blend
            // below then uses the frames' own times.
            int index=Mathf.Clamp(Mathf.FloorToInt(t*30),0,replay.frames.Count-1);
            BallFrame frame=replay.frames[index];
            if (index+1<replay.frames.Count)
            {
                BallFrame next=replay.frames[index+1];
                // The blend factor is clamped to 0 to 1, and the frame gap has a 0.001 floor so it
                // is never zero.
                float p=Mathf.Clamp01((t-frame.time)/Mathf.Max(.001f,next.time-frame.time));
                frame=new BallFrame(t,Mathf.Lerp(frame.angle,next.angle,p),Mathf.Lerp(frame.radius,next.radius,p),Mathf.Lerp(frame.wheel,next.wheel,p));
            }
            rotor.localEulerAngles=new Vector3(0,frame.wheel*Mathf.Rad2Deg,0);
            // The ball circles the wheel centre at x -2.4 with its radius scaled by 1.35. It rises
            // 0.4 per unit of radius beyond 0.8, so radius 1.0 puts it at height 1.80.
            ball.localPosition=new Vector3(-2.4f+Mathf.Sin(frame.angle)*frame.radius*1.35f,1.72f+Mathf.Max(0,frame.radius-.8f)*.4f,Mathf.Cos(frame.angle)*frame.radius*1.35f);
        }

        private void LateUpdate()
        {
            // Hide the table title and seat labels while the local player is seated at this kind of table.
            CharacterBody body = CasinoPlugin.LocalMaster ? CasinoPlugin.LocalMaster.GetBody() : null;
            // Seating comes from the CasinoSeat on the local body. Labels hide for any table of
            // the same kind, not only this one.
            CasinoSeat seat = body ? body.GetComponent<CasinoSeat>() : null;
            bool seated = seat && seat.IsSeated && seat.Kind == Kind;
            title.gameObject.SetActive(!seated);
            foreach (var label in names.Values) label.gameObject.SetActive(!seated);
            Camera lookup = CasinoBillboard.ViewCamera;
            // Without a view camera the labels keep their last rotation.
            if (!lookup) return;
            // Billboard the labels by copying the view camera's rotation.
            title.transform.rotation=lookup.transform.rotation;
            foreach (var label in names.Values) label.transform.rotation=lookup.transform.rotation;
        }

        /// <summary>
        /// The prompt, such as "Join Roulette table — play together", passes through
        /// CasinoText.Get.
        /// </summary>
        public string GetContextString(Interactor actor) { return CasinoText.Get("Join " + Kind + " table — play together"); }
        public Interactability GetInteractability(Interactor actor)
        { return CasinoPlugin.InBazaar ? Interactability.Available : Interactability.Disabled; }
        /// <summary>
        /// Opening is handed to the plugin instance; nothing happens when there is none.
        /// </summary>
        public void OnInteractionBegin(Interactor actor) { CasinoPlugin.Instance?.OpenTable(actor, this); }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor actor) { return false; }
        public bool ShouldShowOnScanner() { return true; }
        public bool ShouldProximityHighlight() { return true; }
        /// <summary>
        /// Releases the sprite source and every material and pocket mesh made here, since Unity
        /// does not free runtime-created assets along with the GameObject.
        /// </summary>
        private void OnDestroy()
        {
            art.Dispose();
            foreach (Material material in materials) if (material) UnityEngine.Object.Destroy(material);
            foreach (Mesh mesh in meshes) if (mesh) UnityEngine.Object.Destroy(mesh);
        }
    }
}
