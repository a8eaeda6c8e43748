/*
 * Holds the game's fixed tables and small helpers: trap sensing and disarming, travel between
 * maps, story cards, text-matching patterns, script probe hosts and a scripted story tour. Traps
 * live in trapCells, keyed by the flat cell index y * width + x. Sensed traps are kept per map id
 * in sensedTraps, and both feed the floor rings and the minimap. A transfer is looked up by map
 * and event, then either held in pendingTransfer behind a yes/no prompt or made at once by
 * DoTransfer. Story cards are Beat entries whose when predicate is tested against the live Game,
 * and beatsSeen records which have opened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // Grid steps for the four facings: north, east, south, west.
        static readonly int[] Dx = { 0, 1, 0, -1 }, Dy = { -1, 0, 1, 0 };

        // A scripted story tour, for reviewing the story cards without playing through.
        // Walks out to the overworld, enters map 72, starts fights under an open card,
        // logs what each step shows and takes screenshots along the way.
        IEnumerator StoryTour(string logPath)
        {
            // Clearing beatsSeen lets the first overworld card open again even if an earlier run
            // of the tour marked it seen.
            beatsSeen.Clear(); beatOpenFlag = false;
            // Start from a clean explore state, facing south, and walk out through the prompt.
            state = State.Explore; SetPaused(false); sheetOpen = false; placesOpen = false; tourHideHud = false;
            // A facing of 2 is south in Dx/Dy, and 2 * 90 gives the matching yaw of 180. Setting
            // targetYaw and yaw together means the view does not turn on arrival.
            LoadMap(1, 26, 33); dir = 2; targetYaw = yaw = 180f;
            yield return new WaitForSecondsRealtime(0.4f);
            Step(2);
            yield return AnswerPrompt(logPath, "exit prompt", "story_prompt");
            float arrive = 0f;
            // Polls once a frame until map 70 is current or six seconds have passed, so a walk-out
            // that fails still reaches the log instead of hanging the tour.
            while (map.id != 70 && arrive < 6f) { arrive += Time.unscaledDeltaTime; yield return null; }
            File.AppendAllText(logPath, "arrived: map " + map.id + " state " + state + " after " + arrive.ToString("0.0") + "s\n");
            yield return new WaitForSecondsRealtime(1.2f);
            File.AppendAllText(logPath, "beat open after entering map 70: " + beatOpenFlag + " (" + (beat != null ? beat.id : "-") + ")\n");
            yield return new WaitForSecondsRealtime(1.0f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/story_typing.png");
            yield return new WaitForSecondsRealtime(6.5f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/story_done.png");
            // Moving beatStart a thousand seconds into the past makes the open card look long
            // expired, which closes it as if its time had run out.
            beatStart = Time.unscaledTime - 1000f; beatOpenFlag = false; // dismiss the card
            yield return new WaitForSecondsRealtime(0.5f);
            File.AppendAllText(logPath, "beats seen: " + string.Join(",", beatsSeen) + "; reopened: " + beatOpenFlag + "\n");
            // Capture a save and log which cards it holds.
            var saved = Capture();
            File.AppendAllText(logPath, "saved beats: " + (saved.beats == null ? "none" : string.Join(",", saved.beats)) + "\n");
            // Removing "ban" lets that card open again on the next town map, and adding "dilmun"
            // keeps the overworld card from competing with it.
            beatsSeen.Remove("ban"); beatsSeen.Add("dilmun");
            // Enter map 72 and check what runs as the player arrives.
            LoadMap(Array.FindIndex(file.maps, (m) => m.id == 72), -1, -1);
            yield return new WaitForSecondsRealtime(0.5f);
            File.AppendAllText(logPath, "map 72 entry: state " + state + ", script running " + ScriptRunning + "\n");
            // Any entry script is stopped and explore state is restored by hand, so the card check
            // that follows is not masked by a script's prompt.
            AbortScript(); state = State.Explore; SetPaused(false);
            yield return new WaitForSecondsRealtime(2.5f);
            File.AppendAllText(logPath, "ban card open on map 72: " + beatOpenFlag + " (" + (beat != null ? beat.id : "-") + ")\n");
            // A fight while the card is showing.
            StartCombat();
            yield return new WaitForSecondsRealtime(0.6f);
            File.AppendAllText(logPath, "during the fight: card open " + beatOpenFlag + ", state " + state + ", ban seen " + beatsSeen.Contains("ban") + "\n");
            yield return ShotTo("E:/Unity/DragonWars/Tour/story_fight.png");
            // The fight is ended directly by emptying foes and the on-stage actors and returning
            // to explore; no victory handling runs.
            foes.Clear(); ClearActors(); state = State.Explore;
            yield return new WaitForSecondsRealtime(1.0f);
            File.AppendAllText(logPath, "after the fight: card open " + beatOpenFlag + " (" + (beat != null ? beat.id : "-") + "), ban seen " + beatsSeen.Contains("ban") + "\n");
            // A second fight under an open card.
            StartCombat();
            yield return new WaitForSecondsRealtime(0.6f);
            File.AppendAllText(logPath, "fight under an open card: card open " + beatOpenFlag + ", ban seen " + beatsSeen.Contains("ban") + Environment.NewLine);
            foes.Clear(); ClearActors(); state = State.Explore;
            yield return new WaitForSecondsRealtime(1.0f);
            File.AppendAllText(logPath, "and after it: card open " + beatOpenFlag + ", ban seen " + beatsSeen.Contains("ban") + Environment.NewLine);
        }

        // Has the party sensed a trap in this cell?
        bool TrapSensed(int x, int y)
        {
            // Cells are keyed as y * map.width + x. For example, on a map 32 wide, cell (3, 2) is
            // key 67. A map with no entry in sensedTraps has sensed nothing.
            return sensedTraps.TryGetValue(map.id, out var set) && set.Contains(y * map.width + x);
        }

        // Senses every trap within r cells of the party, marks it on the floor and the
        // minimap, and returns how many were newly found.
        int SenseTraps(int r)
        {
            // The sensed set for this map is created on first use, so later calls and TrapSensed
            // find it.
            if (!sensedTraps.TryGetValue(map.id, out var set)) sensedTraps[map.id] = set = new HashSet<int>();
            int found = 0;
            foreach (var kv in trapCells)
            {
                // Recovers the grid position from the flat key. With width 32, key 67 gives x = 67
                // % 32 = 3 and y = 67 / 32 = 2.
                int x = kv.Key % map.width, y = kv.Key / map.width;
                // The test covers a square, not a circle. With r = 1 and the party at (5, 5),
                // cells from x 4..6 and y 4..6 qualify. Because set.Add returns false for a trap
                // already sensed, each trap is counted only once across calls.
                if (Mathf.Abs(x - gx) <= r && Mathf.Abs(y - gy) <= r && set.Add(kv.Key))
                {
                    // A sensed trap cell is also marked explored, so it appears on the minimap
                    // even if the party has never seen it.
                    explored[x, y] = true; found++;
                }
            }
            // The rings and the minimap are rebuilt even when nothing new was found.
            ShowTrapMarks(); RebuildMinimap();
            return found;
        }

        // A red ring under every trap this party has sensed on the current map.
        void ShowTrapMarks()
        {
            // Old rings are destroyed before new ones are made, so repeated calls never stack
            // duplicates. Null entries are skipped.
            foreach (var m in trapMarks) if (m != null) Destroy(m);
            trapMarks.Clear();
            // With no dungeon built there is nothing to parent rings to. A map with no sensed set
            // shows none.
            if (dungeon == null || !sensedTraps.TryGetValue(map.id, out var set)) return;
            foreach (int cell in set)
            {
                // A cell stays in the sensed set after its trap has left trapCells, so a sensed
                // cell is skipped unless its trap still exists.
                if (!trapCells.TryGetValue(cell, out int script)) continue;
                trapMarks.Add(Scenery.GroundRing(dungeon.transform, DungeonBuilder.CellCenter(cell % map.width, cell / map.width),
                    new Color(1.0f, 0.15f, 0.10f)));
            }
        }

        // Shut the trap in the cell you're in, or the one ahead, for real and for
        // the running game both.
        bool DisarmTrapHere()
        {
            int here = gy * map.width + gx;
            // The cell one step ahead along the current facing. For example, facing east (dir 1)
            // from (5, 5) gives (6, 5).
            int ahead = (gy + Dy[dir]) * map.width + gx + Dx[dir];
            // The cell ahead is used only if it lies inside the map and no wall or barrier stands
            // between it and the party. Otherwise its computed index could wrap onto an unrelated
            // cell.
            bool aheadOk = gx + Dx[dir] >= 0 && gx + Dx[dir] < map.width && gy + Dy[dir] >= 0 && gy + Dy[dir] < map.height && !Blocked(gx, gy, dir);
            // A trap under the party takes priority over one ahead. If neither cell holds a trap,
            // -1 means nothing is disarmed.
            int cell = trapCells.ContainsKey(here) ? here : (aheadOk && trapCells.ContainsKey(ahead) ? ahead : -1);
            if (cell < 0) return false;
            int x = cell % map.width, y = cell / map.width;
            // Each cell takes three bytes in map.cells, so the cell's third byte is at (y * width
            // + x) * 3 + 2. Clearing it removes the trap from the loaded map.
            int off = (y * map.width + x) * 3;
            map.cells[off + 2] = 0;
            // The same byte is cleared in the script machine's copy of the map grid, found through
            // its map table at map.id - 70. It is written only when the resource exists and the
            // offset falls inside it.
            if (vm != null) { var mi = vm.Data.GetMap(map.id - 70); var bytes = mi != null ? vm.Mem(mi.Resource) : null; if (bytes != null && mi.GridOffset + off + 2 < bytes.Length) bytes[mi.GridOffset + off + 2] = 0; }
            // The trap is dropped from both trapCells and this map's sensed set, so no ring is
            // drawn for it.
            trapCells.Remove(cell); if (sensedTraps.TryGetValue(map.id, out var set)) set.Remove(cell);
            ShowTrapMarks(); RebuildMinimap();
            return true;
        }

        // ---- Between-map travel ----

        void LoadTravel() { travel = TransferFile.Load(); }

        // A transfer recorded for this map's event, picked at random when there
        // are several. Returns null when the map has no recorded transfer.
        Transfer FindCell(int mapId, int ev)
        {
            if (travel == null || travel.transfers == null) return null;
            var hits = new List<Transfer>();
            foreach (var t in travel.transfers) if (t.from == mapId && t.ev == ev) hits.Add(t);
            if (hits.Count == 0) return null;
            return hits[UnityEngine.Random.Range(0, hits.Count)];
        }

        // A walk-off-the-edge transfer for the map, preferring a named door.
        Transfer FindEdge(int mapId)
        {
            // A negative ev marks a walk-off-the-edge transfer.
            if (travel == null || travel.transfers == null) return null;
            // The first edge transfer found is kept unless a later one is a door and the kept one
            // is not. Among several doors, the first door wins.
            Transfer best = null;
            foreach (var t in travel.transfers)
                if (t.from == mapId && t.ev < 0)
                    if (best == null || (t.kind == "door" && best.kind != "door")) best = t;
            return best;
        }

        // A door, or a walk off the edge, asks first; anything else moves at once.
        void BeginTransfer(Transfer t, int facing)
        {
            // The move waits in pendingTransfer with its facing until the prompt is answered.
            // While it is set, DrawTransferPrompt has a transfer to show.
            if (t.kind == "door" || t.ev < 0) { pendingTransfer = t; pendingFacing = facing; return; }
            DoTransfer(t, facing);
        }

        // The prompt was answered yes: make the pending move.
        void AcceptTransfer()
        {
            // The pending transfer is cleared before the move, so the prompt is gone even when
            // DoTransfer fails with "The way is blocked."
            var q = pendingTransfer; pendingTransfer = null;
            if (q != null) DoTransfer(q, pendingFacing);
        }

        void DoTransfer(Transfer t, int facing)
        {
            // The destination map id is looked up among the loaded maps. A transfer to an id that
            // is not there is refused with a message.
            int mi = Array.FindIndex(file.maps, (m) => m.id == t.to);
            if (mi < 0) { Say("The way is blocked."); return; }
            var dest = file.maps[mi];
            // The facing is clamped to 0..3 so it can index r0 and r1, which hold one value per
            // facing.
            int d = Mathf.Clamp(facing, 0, 3);
            // Both coordinates are clamped into the destination map. For example, on a destination
            // 20 wide and 30 high, with facing 1, r1[1] = 7 and r0[1] = 4, ny is 7 and nx is 30 -
            // 1 - 4 = 25. These two values go to LoadMap as its second and third arguments.
            int ny = Mathf.Clamp(t.r1[d], 0, dest.width - 1);
            int nx = Mathf.Clamp(dest.height - 1 - t.r0[d], 0, dest.height - 1);
            LoadMap(mi, ny, nx);
            // The camera is snapped to the new position and facing (yaw = d * 90, matching Dx/Dy),
            // so it does not slide or turn across from the old map.
            dir = d; targetYaw = yaw = d * 90f; cam.transform.rotation = Quaternion.Euler(0, yaw, 0); cam.transform.position = targetPos;
            Sfx.Play("whoosh", 0.4f, 0.6f);
            // An autosave is written after every successful transfer.
            Autosave();
        }

        // The transfer's question, with a question mark added when it ends without
        // punctuation of its own.
        void DrawTransferPrompt()
        {
            var box = new Rect(390, 230, 500, 230); Box(box);
            Box(box);
            // DrawTransferPrompt reads pendingTransfer directly, so it must be drawn only while a
            // transfer is pending.
            string q = pendingTransfer.prompt.Trim();
            // A question mark is added only if the trimmed prompt ends in none of "?", "." or "!".
            // For example, "Enter the cave" becomes "Enter the cave?".
            if (!q.EndsWith("?") && !q.EndsWith(".") && !q.EndsWith("!")) q += "?";
            GUIStyle big = new GUIStyle(title); big.fontSize = 28; big.wordWrap = true;
            GUI.Label(new Rect(box.x + 24, box.y + 20, box.width - 48, 110), q, big);
            if (GUI.Button(new Rect(box.x + 50, box.y + 150, 190, 52), "Yes  (Enter)", button)) AcceptTransfer();
            // Answering no only drops the pending transfer, and the party stays where it is.
            if (GUI.Button(new Rect(box.x + 260, box.y + 150, 190, 52), "No  (Esc)", button)) pendingTransfer = null;
        }

        /// <summary>
        /// The scroll field holds the item's own name for a scroll and is empty otherwise.
        /// </summary>
        internal static Item MakeItem(string n, bool armor, int ac, bool scroll)
        { return new Item { name = n, isArmor = armor, ac = ac, scroll = scroll ? n : "" }; }

        /// <summary>
        /// Per-game state shared across the partial class, set up in field initialisers.
        /// </summary>
        int mapIndex = 1;
        Hero[] party = Hero.StartingParty();
        readonly List<string> log = new List<string>();
        /// <summary>
        /// Ids of map events already seen.
        /// </summary>
        HashSet<int> seenEvents = new HashSet<int>();
        readonly List<Monster> foes = new List<Monster>();
        /// <summary>
        /// Per map id, a set of secrets already revealed.
        /// </summary>
        readonly Dictionary<int, HashSet<int>> shownSecrets = new Dictionary<int, HashSet<int>>();
        string stepGroup = "step_stone";
        string chartNote = "";
        /// <summary>
        /// Stashed item records with quantities, stored under a string key.
        /// </summary>
        readonly Dictionary<string, List<StashItem>> chestStash = new Dictionary<string, List<StashItem>>();
        /// <summary>
        /// The current turn order. It starts empty, and actor starts at -1 until a turn is taken.
        /// </summary>
        int[] order = new int[0];
        int actor = -1;
        int invest = 1;
        readonly List<FoeActor> actors = new List<FoeActor>();
        /// <summary>
        /// Eight slots, one flash timer per party position.
        /// </summary>
        readonly float[] heroFlash = new float[8];
        readonly List<Floater> floaters = new List<Floater>();
        float foeK = 1f;
        float stageDepth = FoeDepth;
        int stageCapacity = 3;
        float combatFov = BaseFov;
        string allyName = "";
        string allyFx = "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire";
        readonly List<int> walkDirs = new List<int>();
        readonly HashSet<Place> sealedPlaces = new HashSet<Place>();
        /// <summary>
        /// The four hot fields start at -1, and hotDirty starts true. This means nothing is cached
        /// yet, so the first check must recompute.
        /// </summary>
        int hotGx = -1;
        int hotGy = -1;
        int hotDir = -1;
        int hotMap = -1;
        bool hotDirty = true;
        int splashMap = -1;
        string manualNote = "";
        /// <summary>
        /// Both start at -1, so no omen has been scheduled or shown.
        /// </summary>
        int nextOmenStep = -1;
        int lastOmen = -1;
        public readonly List<Place> places = new List<Place>();
        readonly Dictionary<int, Place> placeAt = new Dictionary<int, Place>();
        readonly List<Place> quietPlaces = new List<Place>();
        /// <summary>
        /// Explored cells kept per map id. The number of maps recorded here is what opens the
        /// "shadow" card.
        /// </summary>
        readonly Dictionary<int, bool[,]> exploredByMap = new Dictionary<int, bool[,]>();
        string slotNote = "";
        /// <summary>
        /// One entry for each of the four save slots.
        /// </summary>
        readonly SaveData[] slotInfo = new SaveData[4];
        string typedLine = "";
        readonly Dictionary<string, byte[]> itemTemplates = new Dictionary<string, byte[]>();
        readonly HashSet<Item> carriedBefore = new HashSet<Item>();
        string lastFlash = "";
        float lastFlashAt = -10f;
        float scriptTop = 250f;
        readonly List<ParaLink> paraLinks = new List<ParaLink>();
        readonly Dictionary<string, Speaker> speakers = new Dictionary<string, Speaker>();
        readonly List<CellChange> cellChanges = new List<CellChange>();
        /// <summary>
        /// Ids of story cards that have opened. Capture stores them in the save under beats.
        /// </summary>
        readonly HashSet<string> beatsSeen = new HashSet<string>();
        /// <summary>
        /// Trap cells on the current map, keyed y * width + x. The value is an int stored alongside
        /// each trap.
        /// </summary>
        readonly Dictionary<int, int> trapCells = new Dictionary<int, int>();
        /// <summary>
        /// Sensed traps, as flat cell keys, per map id. Entries stay when the party leaves a map.
        /// </summary>
        readonly Dictionary<int, HashSet<int>> sensedTraps = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// The ring objects under sensed traps, rebuilt by ShowTrapMarks.
        /// </summary>
        readonly List<GameObject> trapMarks = new List<GameObject>();

        // Ink for the chart.
        static readonly Color ChartInk = new Color(0.20f, 0.11f, 0.05f);

        /// <summary>
        /// A shared static offset with no initial displacement.
        /// </summary>
        static Vector3 CrouchOffset = Vector3.zero;

        // The keys listed on the help page.
        static readonly string[][] HelpKeys = {
            new[] { "Arrows / WASD", "Walk, turn" },
            new[] { "Space / F", "Visit the nearest place (or click it)" },
            new[] { "C", "Character sheet: skills, spells, gear" },
            new[] { "P", "Places nearby (click one to walk there)" },
            new[] { "J", "Journal: story cards and the manual's paragraphs" },
            new[] { "T", "Chart of Dilmun (overworld)" },
            new[] { "F6 / F9", "Quick save / quick load" },
            new[] { "M / X", "Mute music / mute effects and ambience" },
            new[] { "Esc", "Pause menu: save, load, options" },
            new[] { "F1", "This page" }
        };

        /// <summary>
        /// Display names for a few map ids. Ids not listed have no entry.
        /// </summary>
        static readonly Dictionary<int, string> LandNames = new Dictionary<int, string> { { 70, "The roads and seas of Dilmun" }, { 71, "Purgatory" }, { 74, "Nisir" }, { 84, "The Necropolis" }, { 93, "The Mystic Woods" }, { 102, "Dragon Valley" } };

        /// <summary>
        /// Flavour lines for the road, chosen by index.
        /// </summary>
        static readonly string[] OmensRoad = {
            "A crow watches you from a milestone, and does not fly when you pass.",
            "Smoke stands on the horizon, far too straight to be a cookfire.",
            "You pass a gibbet. Its tenant wore Namtar's colours, once.",
            "A cart lies on its side in the ditch. Nobody has come for the horse.",
            "The wind carries a sound like a bell, from nowhere that has a bell.",
            "Fresh hoofprints cross the road, and every one of them is iron-shod.",
            "A farmer boards up his windows as you go by, and will not meet your eyes.",
            "Someone has scratched a name on a post, and someone else has scratched it out."
        };

        /// <summary>
        /// Flavour lines used once word of the party has spread.
        /// </summary>
        static readonly string[] OmensShadow = {
            "A patrol rides past at a distance, counting heads. Yours, perhaps.",
            "On a wall, in fresh chalk: a likeness of you, and a price.",
            "The birds fall silent as you pass, and take up their song again behind you.",
            "A pedlar offers you news for a coin: they are asking after a party of four.",
            "Far to the north, the sky is the colour of old iron. Under it, something is waking.",
            "You feel watched, the way a thing is watched by something that is in no hurry."
        };

        // Words for people, and for things worth looking at, in a place's text.
        static readonly string[] PersonWords = {
            "guards?", "soldiers?", "militia\\w*", "officials?", "officers?", "captain", "sailors?", "pirates?", "wizards?", "mages?",
            "sorcer\\w+", "priests?", "monks?", "pilgrims?", "cultists?", "merchants?", "vendors?", "traders?", "shopkeeper", "barkeep\\w*",
            "bartender", "innkeeper", "slaves?", "beggars?", "thieves", "thief", "urchins?", "child", "children", "boy",
            "girl", "woman", "women", "lady", "ladies", "man", "men", "gents?", "fellow", "stranger",
            "figure", "hermit", "witch", "hag", "dwarf", "dwarves", "elf", "king", "queen", "princess",
            "prince", "lord", "noble", "farmer", "peasants?", "gypsy", "drunks?", "mercenar\\w+", "barbarian", "warriors?",
            "knights?", "scholars?", "professor", "students?", "healer", "nun", "fairy", "fairies", "spirits?", "ghosts?",
            "wraiths?", "specters?", "phantoms?", "creature", "villagers?"
        };

        /// <summary>
        /// Patterns for objects worth looking at. Some carry their own article, such as "(a|the)
        /// well", so a bare "well" does not count.
        /// </summary>
        static readonly string[] ObjectWords = {
            "statue", "image of", "idol", "pond", "pool of", "(a|the) well", "fountain", "altar", "slab", "monolith",
            "obelisk", "grave", "tomb", "coffin", "sarcophag\\w+", "corpse", "skeleton", "throne", "mirror", "(a|the) pit",
            "cairn", "totem", "pedestal", "shrine", "(a|an|the) \\w* ?cave"
        };

        /// <summary>
        /// Whole words only, case-insensitive. "guards?" matches "guard" and "guards", but not
        /// "guardian".
        /// </summary>
        static readonly Regex PersonRx = new Regex("\\b(" + string.Join("|", PersonWords) + ")\\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// Only the start of the match is bounded, so "statue" also matches inside "statues" and
        /// "tomb" inside "tombstone".
        /// </summary>
        static readonly Regex ObjectRx = new Regex("\\b(" + string.Join("|", ObjectWords) + ")", RegexOptions.IgnoreCase);
        /// <summary>
        /// A straight or curly opening quote, or any listed verb of speech or gesture, counts as
        /// someone talking.
        /// </summary>
        static readonly Regex SpeechRx = new Regex("[\"“]|\\b(says?|said|asks?|tells?|greets?|growls?|snarls?|mutters?|whispers?|shouts?|cries|calls?|demands?|offers?|warns?|intones?|speaks?|replies|answers?|announces?|exclaims?|sneers?|laughs?|smiles|winks|bars?|blocks?|stops?|approaches|sits|stands?|lounges?|watch(es)?|eyes|looks up|guards? the|bearing|hugs|waves|beckons|bows|nods|grins|frowns|glares|scowls|bless(es)?|barks?|hails?|begs?|pleads?)\\b", RegexOptions.IgnoreCase);
        static readonly Regex SignRx = new Regex("\\b(a|the|this) sign\\b|\\bbureau\\b|\\bplaque\\b|\\binscription\\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// "pit" counts only when followed by "!", while "trap", "snare", "dart" and "needle" match
        /// at any word start. For example, "trapdoor" and "darts" both match.
        /// </summary>
        static readonly Regex TrapRx = new Regex("\\bpit!|\\btrap|\\bsnare|\\bdart|\\bneedle", RegexOptions.IgnoreCase);

        // Marker colours and names by place kind.
        static readonly Color[] KindColor = {
            Color.white, new Color(1f, 0.55f, 0.15f), new Color(0.3f, 0.9f, 1f), new Color(1f, 0.25f, 0.25f),
            new Color(0.95f, 0.9f, 0.4f), new Color(1f, 0.8f, 0.2f), new Color(0.75f, 0.6f, 1f)
        };
        static readonly string[] KindName = { "", "Door", "Shop", "Trouble", "Someone", "Treasure", "Sight" };

        static readonly Color[] CompanionColors = { new Color(0.4f, 0.8f, 0.9f), new Color(0.9f, 0.6f, 0.8f), new Color(0.8f, 0.85f, 0.5f) };

        /// <summary>
        /// Captures the paragraph number. For example, "Read paragraph 42" gives 42.
        /// </summary>
        static readonly Regex ParaRef = new Regex("Read paragraph (\\d+)");
        /// <summary>
        /// Parses a shop line. For example, "A) Long Sword -- $120" gives key A, name "Long Sword"
        /// and price 120. A line ending in "#3 Priceless" fills the fourth group instead of the
        /// price.
        /// </summary>
        static readonly Regex ShopLine = new Regex("^\\s*([A-Za-z0-9])\\)[-\\s]\\s*(.+?)\\s*(?:--|#\\d+)\\s*(?:\\$(\\d+)|(Priceless))\\s*$");
        static readonly Regex GoldLine = new Regex("has (\\d+) gold");
        /// <summary>
        /// With Multiline, ^ matches at each line start. "The guard has 12 gold" gives "The guard".
        /// </summary>
        static readonly Regex WhoHas = new Regex("^\\s*(.+?)\\s+has \\d+ gold", RegexOptions.Multiline);

        // The story cards, each with the condition that opens it.
        static readonly Beat[] Beats = {
            new Beat { id = "dilmun", map = 70, title = "Beyond the Walls",
                text = "The slum is behind you, and for the first time the sky is yours. Dilmun lies open: city states that cannot agree on the time of day, roads watched by Namtar's patrols, and a sea that will carry a ship to wherever a ship may go. You have no coin, no armour and no name worth knowing. That is how every legend starts.",
                when = (g) => g.map.id == 70 },
            new Beat { id = "ban", title = "The Ban on Magic",
                text = "The people here lower their voices when they speak of spells. King Drake of Kingshome, a puppet on Namtar's string, forbade the craft, and the Stosstrupen hunted the great sorcerers down one by one. Only Low Magic still hides in plain sight, taught by hedge wizards and holy men. If the old knowledge survives, it survives in out-of-the-way places.",
                when = (g) => g.map.id != 71 && DungeonBuilder.LookFor(g.map.id) == DungeonBuilder.Look.Town },
            new Beat { id = "nisir", map = 74, title = "The Mountain of Nisir",
                text = "Nisir rises out of the fog like a broken tooth. Climbers who go up it speak of what they saw there in whispers, and the ones who come down are not the ones who went up. Whatever Namtar fears, it may be found where the air grows thin.",
                when = (g) => g.map.id == 74 },
            new Beat { id = "woods", map = 93, title = "The Mystic Woods",
                text = "The trees lean in as if to listen. Druids once kept these glades, and the beast-god Enkidu was worshipped here before Namtar's men burned the shrines. Something old is still awake under the roots.",
                when = (g) => g.map.id == 93 },
            new Beat { id = "necropolis", map = 84, title = "The Necropolis",
                text = "A city of the dead, and no one has told its inhabitants that they ought to be quiet. Namtar's reach goes further than the living, and the grave is no longer a place anyone can count on.",
                when = (g) => g.map.id == 84 },
            new Beat { id = "valley", map = 102, title = "Dragon Valley",
                text = "The ground is warm, and the bones are far too large for any cow. The war has gone on for so long that even the dragons have chosen sides. Choose carefully what you disturb.",
                when = (g) => g.map.id == 102 },
            new Beat { id = "underworld", map = 88, title = "Magan, Beneath the World",
                text = "Stairs go down, and down, and the cold has a smell. This is the road to the Pit, where Namtar keeps what he has taken from Dilmun. Turning back is still possible. It will not stay possible for long.",
                when = (g) => g.map.id == 88 },
            new Beat { id = "shadow", title = "A Shadow Over Your Road",
                text = "Word of you has outrun you. Merchants repeat it, soldiers argue about it, and somewhere far below the earth something that does not sleep has heard your name. You are no longer a prisoner who walked out of Purgatory. You are a problem.",
                when = (g) => g.exploredByMap.Count >= 6 }
        };

        // A host that answers nothing and only records which library calls a script
        // reaches, with the first of its printed text.
        sealed class ProbeHost : DwNullHost
        {
            public bool Shop, Healer, Tavern, Loot, Fight, Door, Asked, Ship;
            public readonly StringBuilder First = new StringBuilder();
            public string LootInfo = "";
            /// <summary>
            /// Text is appended only while under 240 characters, so the last piece appended may
            /// carry it somewhat past that length.
            /// </summary>
            public override void Print(string text) { if (First.Length < 240 && text != null) First.Append(text); }
            public override bool YesNo() { Asked = true; return false; }
            /// <summary>
            /// Any menu is answered with 155, the same value HealHost returns when it declines.
            /// Both YesNo and Menu set Asked.
            /// </summary>
            public override int Menu(DwMenuSpec spec) { Asked = true; return 155; }
            public bool Live;
            /// <summary>
            /// Returning true tells the machine the call was handled. Unlisted calls return false,
            /// so the machine deals with them itself.
            /// </summary>
            public override bool OnFarCall(DwVm v, DwFarCall c)
            {
                switch (c.Kind)
                {
                    case DwLib.Fight: Fight = true; return true;
                    case DwLib.Ship: Ship = true; Door = true; return true;
                    case DwLib.Door: case DwLib.Stairs: Door = true; return true;
                    case DwLib.Shop: Shop = true; return true;
                    case DwLib.Healer: Healer = true; return true;
                    case DwLib.Tavern: Tavern = true; return true;
                    case DwLib.LootList: case DwLib.LootOther:
                        // In Live mode loot calls are left unhandled and nothing is recorded.
                        if (Live) return false;
                        Loot = true;
                        var tb = v.Mem(c.CallerResource);
                        var ls = new StringBuilder(c.Kind + " " + c.Resource + ":" + c.Offset + " inline");
                        // Dumps up to 28 parameter bytes as hex, starting at ParamStart in the
                        // caller's resource. The dump stops early at the end of that resource.
                        for (int k = 0; tb != null && k < 28 && c.ParamStart + k < tb.Length; k++) ls.Append(' ').Append(tb[c.ParamStart + k].ToString("x2"));
                        LootInfo = ls.ToString(); return true;
                }
                return false;
            }
        }

        // The trial host's mode that takes no option at all.
        static class Probe
        {
            /// <summary>
            /// The Mode value that makes HealHost refuse every question and menu.
            /// </summary>
            public const int None = 2;
        }

        // A host for trial runs: Mode 0 takes the first menu option, 1 the second,
        // 2 declines, anything else the last. It records the text and cell changes.
        sealed class HealHost : DwNullHost
        {
            public int Mode; // 0 first, 1 second, 2 decline
            public readonly StringBuilder Text = new StringBuilder();
            public readonly StringBuilder Changes = new StringBuilder();
            /// <summary>
            /// Each change is logged as its coordinates and three bytes in hex. For example, a cell
            /// at 4,9 becoming 01 00 ff is logged as "[cell 4,9 -&gt; 0100ff]".
            /// </summary>
            public override void MapCellChanged(int mapNo, int x, int y, byte b0, byte b1, byte b2) { Changes.Append(" [cell " + x + "," + y + " -> " + b0.ToString("x2") + b1.ToString("x2") + b2.ToString("x2") + "]"); }
            public bool Healer, Shop, Tavern, Fight, Door;
            public override void Print(string t) { if (Text.Length < 500 && t != null) Text.Append(t); }
            /// <summary>
            /// Any mode except Probe.None answers yes.
            /// </summary>
            public override bool YesNo() { return Mode != Probe.None; }
            /// <summary>
            /// Action and Range entries become 128 | Lo, and Party entries become 177. For example,
            /// entries Action(Lo 3) and Party give [131, 177]. Mode 0 then picks 131, while Mode 1
            /// or any mode above 2 picks 177. With a single entry, Mode 1 falls back to it through
            /// Math.Min. No usable entries gives 155.
            /// </summary>
            public override int Menu(DwMenuSpec spec) { if (Mode == Probe.None) return 155; var items = new List<int>(); foreach (var e in spec.Entries) if (e.Kind == DwMenuKind.Action || e.Kind == DwMenuKind.Range) items.Add(128 | e.Lo); else if (e.Kind == DwMenuKind.Party) items.Add(177); return items.Count == 0 ? 155 : items[Mode == 0 ? 0 : (Mode == 1 ? Math.Min(1, items.Count - 1) : items.Count - 1)]; }
            public override bool OnFarCall(DwVm v, DwFarCall c)
            {
                switch (c.Kind)
                {
                    case DwLib.Fight: Fight = true; return true;
                    // Door, Ship and Stairs all count as a door here, while ProbeHost also flags
                    // Ship separately.
                    case DwLib.Door: case DwLib.Ship: case DwLib.Stairs: Door = true; return true;
                    case DwLib.Shop: Shop = true; return true;
                    case DwLib.Healer: Healer = true; return true;
                    case DwLib.Tavern: Tavern = true; return true;
                    // Loot calls are treated as handled without recording anything.
                    case DwLib.LootList: case DwLib.LootOther: return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Holds one hero's carried items and the five worn slots.
        /// </summary>
        class ArrangeSnapshot
        {
            public Hero hero;
            public List<Item> items;
            public Item weapon;
            public Item armor;
            public Item shield;
            public Item helm;
            public Item cloak;
        }

        /// <summary>
        /// A raw item record with its stored count.
        /// </summary>
        sealed class StashItem
        {
            public byte[] rec;
            public int qty;
        }

        /// <summary>
        /// A point of interest on the map at grid x, y, with its event, kind and text.
        /// </summary>
        public class Place
        {
            public int x;
            public int y;
            /// <summary>
            /// The map event the place belongs to.
            /// </summary>
            public int ev;
            /// <summary>
            /// An index into KindColor and KindName.
            /// </summary>
            public int kind;
            public int sub;
            public bool trap;
            public string label;
            public string said;
            /// <summary>
            /// The world position of its marker.
            /// </summary>
            public Vector3 anchor;
            public GameObject marker;
            public GameObject root;
            public string info = "";
        }

        /// <summary>
        /// One row per paragraph, serialisable so the list can be read from JSON by Unity.
        /// </summary>
        [Serializable]
        class ParaRow
        {
            public int n;
            public string text;
        }

        [Serializable]
        class ParaFile
        {
            public ParaRow[] paragraphs;
        }

        /// <summary>
        /// Name, monster look and portrait texture kept under a speaker key.
        /// </summary>
        sealed class Speaker
        {
            public string name;
            public MonsterType look;
            public Texture2D art;
        }

        /// <summary>
        /// A story card. Its when predicate is evaluated against the game, and map records the map
        /// it belongs to, where one is given.
        /// </summary>
        class Beat
        {
            public string id;
            public string title;
            public string text;
            public Func<Game, bool> when;
            public int map;
        }

        // Use an item from the character sheet on the current cell: the hero and the
        // slot go into the script registers and the cell's triggers run.
        bool CanUseHere { get { return ScriptsOn && !ScriptRunning && state == State.Explore && map != null && map.Byte2(gx, gy) != 0; } }
        void UseItemHere(int heroIndex, int slot)
        {
            // A refused use leaves the character sheet open and only shows a message.
            if (!CanUseHere) { Say("There is nothing here to use it on."); return; }
            sheetOpen = false;
            // The machine is given the party's current cell and facing before the triggers read
            // them.
            SyncToVm(gx, gy, dir);
            // The hero and slot go into the member and item registers, the action register is
            // cleared, and its flag is set to 0xFF.
            vm.R[DwVm.RMember] = (byte)heroIndex; vm.R[DwVm.RItem] = (byte)slot; vm.R[DwVm.RAction] = 0; vm.R[DwVm.RActionFlag] = 0xFF;
            // The step facing and the armed event in place before the run are remembered, and no
            // place is attached to this run.
            scriptStepDir = dir; scriptPlace = null; scriptArmedBefore = vm.R[DwVm.RArmedEvent];
            StartScript(() => vm.RunTriggers());
            // If the game is still exploring with no script running right after the start, nothing
            // reacted, so the player is told.
            if (state == State.Explore && !ScriptRunning) Say("Nothing happens.");
        }
    }
}
