/*
 * Gathers the data shapes behind the game: private state types and two screenshot tour coroutines
 * on Game, serializable save records, map and transfer data read from JSON resources with Unity's
 * JsonUtility, and ScriptHost, which connects the VM's script thread to the game's UI. ScriptHost
 * and the UI pass questions back and forth through one semaphore. The script thread calls Block,
 * which publishes a request code in Pending and waits. The main thread fills in the matching
 * answer field and then calls Release, or calls Abort to cancel. Printed text is collected under a
 * lock on Text so the UI can snapshot it from its own thread, and the tours drive the game as a
 * player would, waiting in real time and appending results to a log file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Game's top-level mode; both tours set it back to Explore before loading a map.
        /// </summary>
        private enum State { Title, Explore, Combat, Defeat, Script }

        private enum Pending { None, Attack, Mighty, SpellFoe, SpellAlly }

        /// <summary>
        /// One map cell's three new bytes, in the same shape as the arguments
        /// ScriptHost.MapCellChanged passes on to NoteCellChange.
        /// </summary>
        private struct CellChange
        {
            public int map;
            public int x;
            public int y;
            public byte b0;
            public byte b1;
            public byte b2;
        }

        private struct Floater
        {
            public string text;
            public Vector2 pos;
            public float age;
            public Color color;
            public bool still;
        }

        private struct ParaLink
        {
            public Rect rect;
            public int n;
        }

        /// <summary>
        /// Test run: uses an item on map 73, then walks to the dock on map 80 and picks from the ship menu.
        /// </summary>
        private IEnumerator ShipTour(string logPath)
        {
            // FindIndex returns -1 when no map has id 73, and the tour then ends without doing
            // anything.
            int start = Array.FindIndex(file.maps, m => m.id == 73);
            if (start < 0) yield break;
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            LoadMap(start, -1, -1);
            yield return new WaitForSecondsRealtime(1f);

            // Scans rows top to bottom and poses on the first cell whose Byte2 is 2; setting y to
            // map.height before the break also ends the outer loop.
            for (int y = 0; y < map.height; y++)
                for (int x = 0; x < map.width; x++)
                    if (map.Byte2(x, y) == 2)
                    {
                        Pose(x, y, 0);
                        y = map.height;
                        break;
                    }
            yield return new WaitForSecondsRealtime(0.4f);

            // Leaves the first hero holding exactly one random item, so UseItemHere(0, 0) uses
            // that item; the log line records the state just before the use.
            party[0].items.Clear();
            party[0].items.Add(Items.Random(0f));
            File.AppendAllText(logPath, "use-here: can " + CanUseHere + " at " + gx + "," + gy
                + " ev " + map.Byte2(gx, gy) + Environment.NewLine);
            UseItemHere(0, 0);
            yield return new WaitForSecondsRealtime(1f);

            File.AppendAllText(logPath, "use-here: state " + state + " running " + ScriptRunning
                + " last log: " + (log.Count > 0 ? log[log.Count - 1] : "-") + Environment.NewLine);
            // Stops whatever script the item started, so it does not carry over into the dock test
            // on the next map.
            AbortScript();
            state = State.Explore;
            int dock = Array.FindIndex(file.maps, m => m.id == 80);
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            LoadMap(dock, -1, -1);
            yield return new WaitForSecondsRealtime(1f);

            tourHideHud = false;
            Place dockPlace = null;
            // Takes the first place on the loaded map whose ev is 10; without one the tour logs
            // the miss and ends.
            foreach (var p in places)
                if (p.ev == 10)
                {
                    dockPlace = p;
                    break;
                }
            if (dockPlace == null)
            {
                File.AppendAllText(logPath, "no dock event 10 on map 80" + Environment.NewLine);
                yield break;
            }
            Pose(dockPlace.x, dockPlace.y, 0);
            yield return new WaitForSecondsRealtime(0.4f);

            WalkTo(dockPlace, false);
            // Polls every 0.1 s until the game is in Script state with a menu request pending on
            // sh, giving up after 40 polls, about four seconds.
            for (float waited = 0f;
                 waited < 4f && (state != State.Script || sh == null || sh.Pending != ScriptHost.MenuReq);
                 waited += 0.1f)
                yield return new WaitForSecondsRealtime(0.1f);

            string menu = sh != null ? sh.Snapshot() : "";
            File.AppendAllText(logPath, "state " + state + " pending " + (sh != null ? sh.Pending : -9)
                + " R189 " + vm.R[189] + Environment.NewLine + menu + Environment.NewLine);
            yield return ShotTo("E:/Unity/DragonWars/Tour/80_ship_menu.png");

            // Only a menu containing "Sunken" is answered; KeyAnswer is set before Release so the
            // script thread reads the new value when Menu returns.
            bool sunken = menu.Contains("Sunken");
            string choice = "S";
            if (!sunken) yield break;
            sh.KeyAnswer = 211;
            sh.Release();
            yield return new WaitForSecondsRealtime(2.5f);

            File.AppendAllText(logPath, "after choosing " + choice + ": state " + state + " map " + map.id
                + " at " + gx + "," + gy + " text: "
                + (sh != null ? sh.Snapshot().Replace("\n", " | ") : "-") + Environment.NewLine);
            yield return ShotTo("E:/Unity/DragonWars/Tour/80_ship_after.png");
        }

        /// <summary>
        /// Screenshot tour of one map: poses on open street spots on a 5-cell grid, facing the longest clear run, and shoots each.
        /// </summary>
        private IEnumerator StreetTour(string logPath, int id)
        {
            // Returns without doing anything when no map has this id.
            int idx = Array.FindIndex(file.maps, m => m.id == id);
            if (idx < 0) yield break;
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            LoadMap(idx, -1, -1);
            tourHideHud = true;
            yield return new WaitForSecondsRealtime(1.2f);

            var spots = new List<Vector2Int>();
            int shot = 0;
            // Candidate centres sit on a 5-cell grid starting at (3,3) and stop two cells short of
            // the far edges; on a map 20 high, cy takes the values 3, 8 and 13. At most 18 shots
            // are taken per map.
            for (int cy = 3; cy < map.height - 2 && shot < 18; cy += 5)
                for (int cx = 3; cx < map.width - 2 && shot < 18; cx += 5)
                {
                    // Within the 5x5 block around the centre, keeps the inner cell with Byte2 0
                    // that scores best: three points per OpenCount minus the distance from the
                    // centre. OpenCount 3 at offset (1,1) scores 7 and beats OpenCount 2 at the
                    // centre, which scores 6. Ties keep the earlier cell in scan order.
                    int bx = -1, by = -1, best = -1;
                    for (int dy = -2; dy <= 2; dy++)
                        for (int dx = -2; dx <= 2; dx++)
                        {
                            int x = cx + dx, y = cy + dy;
                            if (x >= 1 && y >= 1 && x < map.width - 1 && y < map.height - 1 && map.Byte2(x, y) == 0)
                            {
                                int score = OpenCount(x, y) * 3 - Mathf.Abs(dx) - Mathf.Abs(dy);
                                if (score > best)
                                {
                                    best = score;
                                    bx = x;
                                    by = y;
                                }
                            }
                        }
                    // Skips this block when no cell qualified or the chosen cell has an OpenCount
                    // below 1.
                    if (bx < 0 || OpenCount(bx, by) < 1) continue;

                    // Rejects a spot less than 4 cells from an earlier one, by squared distance.
                    // After (3,3), the candidate (6,5) gives 9 + 4 = 13, which is under 16, so it
                    // is skipped.
                    bool near = false;
                    foreach (var s in spots)
                        if ((s.x - bx) * (s.x - bx) + (s.y - by) * (s.y - by) < 16)
                            near = true;
                    if (near) continue;

                    // Faces the direction with the longest clear run, counting up to 8 steps until
                    // Blocked stops the walk or it leaves the map. On equal runs the lower
                    // direction index wins, and d also indexes the NESW letter written to the log.
                    int face = 0, run = -1;
                    for (int d = 0; d < 4; d++)
                    {
                        int len = 0, x = bx, y = by;
                        while (len < 8 && !Blocked(x, y, d))
                        {
                            x += Dx[d];
                            y += Dy[d];
                            len++;
                            if (x < 0 || y < 0 || x >= map.width || y >= map.height) break;
                        }
                        if (len > run)
                        {
                            run = len;
                            face = d;
                        }
                    }

                    // Recorded before posing, so later blocks measure their distance from this
                    // spot.
                    spots.Add(new Vector2Int(bx, by));
                    Pose(bx, by, face);
                    yield return new WaitForSecondsRealtime(0.3f);
                    yield return ShotTo(TourDir + id + "_street_" + shot.ToString("00") + ".png");
                    File.AppendAllText(logPath, "  street " + shot + " at " + bx + "," + by
                        + " facing " + "NESW"[face] + " (run " + run + ")\n");
                    shot++;
                }
        }
    }

    [Serializable]
    public class SaveChest
    {
        public string key;
        public string[] recs;    // item record lines, in the chest's order
        public int[] qty;
    }

    [Serializable]
    public class SaveHero
    {
        public string name;
        public int str, dex, intel, spr, health, stun, power;
        public int level, xp, charPoints, bandageWait, healthBonus;
        public bool companion;
        public int[] skillIds, skillLevels;
        public string[] spells;
        public Item[] items;
        public int weaponIndex = -1, armorIndex = -1, shieldIndex = -1, helmIndex = -1, cloakIndex = -1;
    }

    [Serializable]
    public class SaveExplored
    {
        public int map;
        public string bits;
    }

    [Serializable]
    public class SaveData
    {
        public string stamp;
        public string build;
        public int map, gx, gy, dir;
        public int steps, gold;
        public SaveHero[] heroes;
        public SaveExplored[] explored;
        public string vm;
        public string[] beats;
        public SaveChest[] chests;

        public int version = 1;
    }

    /// <summary>
    /// The text/input side of the VM: the script thread blocks on a question until the game UI answers it.
    /// </summary>
    internal sealed class ScriptHost : DwNullHost
    {
        /// <summary>When set, a fight is never slipped past.</summary>
        public static bool NoSlip;
        /// <summary>
        /// Request codes held in Pending; None means no question is open, and both Release and
        /// Abort put it back to None.
        /// </summary>
        public const int None = 0, Key = 1, YesNoReq = 2, MenuReq = 3, Line = 4, Fight = 5;

        // shared with the game
        public readonly StringBuilder Text = new();
        /// <summary>
        /// Grows with Text but stops taking appends once it holds 4000 characters, and the last
        /// append may carry it past that. ClearText does not empty it, so it keeps the start of
        /// everything printed since Reset.
        /// </summary>
        public readonly StringBuilder Seen = new(); // capped copy of Text
        public volatile int PictureId = -1;
        public string Title = "";
        public string LastText = "";

        /// <summary>
        /// Set last in Block, so the main thread sees a request only after Spoke and Unseen have
        /// been updated.
        /// </summary>
        public volatile int Pending;
        /// <summary>
        /// Answer returned by WaitKey and Menu; the main thread assigns it before Release, and it
        /// keeps its last value otherwise.
        /// </summary>
        public int KeyAnswer = 141;
        public bool YesAnswer = true;
        public DwMenuSpec MenuSpec;
        public string LineAnswer = "";
        public int MaxLine;
        public volatile bool Finished, Cancel;
        public volatile bool Unseen;
        public volatile bool Plain;
        public volatile bool Spoke;
        public Exception Error;

        /// <summary>Whether the last fight was won.</summary>
        public bool FightWon;

        /// <summary>
        /// Starts at zero, so every Block waits until Release or Abort adds a count.
        /// </summary>
        private readonly SemaphoreSlim sem = new(0);
        private readonly System.Random rng = new();
        private readonly Game game;
        public ScriptHost(Game g) => game = g;

        /// <summary>
        /// Clears text and flags and drains any leftover semaphore count, so a Release that came
        /// with no question open cannot let the next Block return at once.
        /// </summary>
        public void Reset()
        {
            lock (Text)
            {
                Text.Length = 0;
                Seen.Length = 0;
            }
            PictureId = -1;
            Title = "";
            LastText = "";
            Pending = None;
            Finished = false;
            Cancel = false;
            Unseen = false;
            Spoke = false;
            Plain = false;
            Error = null;
            while (sem.CurrentCount > 0) sem.Wait(0);
        }

        /// <summary>Script thread: show the question, block until the UI answers (or is cancelled).</summary>
        private void Block(int req)
        {
            // A Fight request leaves Unseen as it was, so text printed before the fight still
            // counts as unseen.
            Spoke = true;
            if (req != Fight) Unseen = false;
            Pending = req;
            sem.Wait();
            // After Abort wakes the thread, this exception unwinds the script out of whichever
            // WaitKey, YesNo, Menu, ReadLine or fight call it was blocked in.
            if (Cancel) throw new OperationCanceledException();
        }

        /// <summary>Main thread: the question has been answered; let the script run.</summary>
        public void Release() { Pending = None; sem.Release(); }
        /// <summary>Main thread: cancel the script.</summary>
        public void Abort() { Cancel = true; Pending = None; sem.Release(); }

        /// <summary>Snapshot of the text shown so far.</summary>
        public string Snapshot() { lock (Text) return Text.ToString(); }
        /// <summary>
        /// Text and Seen are guarded by the same lock on Text.
        /// </summary>
        public string SeenSoFar() { lock (Text) return Seen.ToString(); }

        public override void ClearText() { lock (Text) Text.Length = 0; }

        /// <summary>
        /// Null or empty text is ignored. Any other text is appended, but only text containing a
        /// letter updates LastText and raises Unseen and Spoke, so a lone newline does not.
        /// </summary>
        public override void Print(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            lock (Text)
            {
                Text.Append(text);
                if (Seen.Length < 4000) Seen.Append(text);
            }
            // only text with a letter in it counts as spoken
            foreach (char c in text)
                if (char.IsLetter(c)) { LastText = text; Unseen = true; Spoke = true; return; }
        }

        /// <summary>
        /// A null title is stored as empty, and only a non-empty title raises Unseen and Spoke.
        /// </summary>
        public override void PrintTitle(string text) { Title = text ?? ""; if (!string.IsNullOrEmpty(text)) { Unseen = true; Spoke = true; } }

        public override int WaitKey()
        {
            Block(Key);
            return KeyAnswer;
        }

        public override bool YesNo()
        {
            Block(YesNoReq);
            return YesAnswer;
        }

        /// <summary>
        /// MenuSpec is stored before the request is published, so the UI can read it as soon as
        /// Pending shows MenuReq.
        /// </summary>
        public override int Menu(DwMenuSpec spec)
        {
            MenuSpec = spec;
            Block(MenuReq);
            return KeyAnswer;
        }

        public override string ReadLine(int maxLen)
        {
            MaxLine = maxLen;
            Block(Line);
            return LineAnswer;
        }

        public override void ShowPicture(int id) => PictureId = id;
        /// <summary>
        /// The upper bound is exclusive, so results run from 0 to 65535.
        /// </summary>
        public override int Random16() => rng.Next(0, 65536);

        public override void MapCellChanged(int mapNo, int x, int y, byte b0, byte b1, byte b2)
            => game.NoteCellChange(mapNo, x, y, b0, b1, b2);

        /// <summary>
        /// Handles two far-call kinds and returns false for any other. Unless NoSlip is set, a
        /// fight may be skipped by chance: 0.6 on a town map and 0.25 elsewhere. Otherwise FightWon
        /// is reset and the thread blocks until the UI settles the fight. Carry ends up set on a
        /// loss and cleared on a win or a slip.
        /// </summary>
        public override bool OnFarCall(DwVm vm, DwFarCall call)
        {
            switch (call.Kind)
            {
                case DwLib.Fight:
                    if (!NoSlip)
                    {
                        double chance = game.TownMap ? 0.6 : 0.25;
                        if (rng.NextDouble() < chance)
                        {
                            Print("\nYou slip past unnoticed.\n");
                            vm.Carry = false;
                            return true;
                        }
                    }
                    FightWon = false;
                    Block(Fight);
                    vm.Carry = !FightWon;
                    return true;
                case DwLib.ReadParagraph:
                    byte[] mem = vm.Mem(call.CallerResource);
                    // Reads a little-endian 16-bit paragraph number from the caller's memory at
                    // ParamStart, so bytes 0x2C, 0x01 give 300. With no memory, or too few bytes,
                    // it uses 0.
                    int p = mem != null && call.ParamStart + 1 < mem.Length
                        ? mem[call.ParamStart] | mem[call.ParamStart + 1] << 8 : 0;
                    string text = game.ParagraphText(p);
                    // When ParagraphText returns null, a placeholder naming the paragraph number
                    // is printed instead.
                    Print("\n" + (text ?? "[Read paragraph " + p + " of the manual.]") + "\n");
                    return true;
                default:
                    return false;
            }
        }
    }

    [Serializable]
    public class MapData
    {
        public int id, width, height, flags;
        /// <summary>
        /// Cell (x, y) starts at index (y * width + x) * 3. With width 10, cell (2, 1) uses indices
        /// 36, 37 and 38 for Byte0, Byte1 and Byte2.
        /// </summary>
        public int[] cells;       // three bytes per cell
        public string[] strings;

        public int Byte0(int x, int y)
        {
            return cells[(y * width + x) * 3];
        }

        public int Byte1(int x, int y)
        {
            return cells[(y * width + x) * 3 + 1];
        }

        public int Byte2(int x, int y)
        {
            return cells[(y * width + x) * 3 + 2];
        }

        /// <summary>
        /// Takes bits 4 and 5 of Byte0, so a Byte0 of 0x2D gives 2.
        /// </summary>
        public int NorthWall(int x, int y)
        {
            return Byte0(x, y) >> 4 & 3;
        }

        // The same, for the West wall in the low bits.
        public int WestWall(int x, int y)
        {
            // With the same Byte0 of 0x2D this gives 1.
            return Byte0(x, y) & 3;
        }
    }

    [Serializable]
    public class MapFile
    {
        public MapData[] maps;

        /// <summary>
        /// Returns null when the resource is missing. JsonUtility fills the public fields of these
        /// Serializable classes by name.
        /// </summary>
        public static MapFile Load()
        {
            var asset = Resources.Load<TextAsset>("DragonWars/maps");
            return asset != null ? JsonUtility.FromJson<MapFile>(asset.text) : null;
        }
    }

    [Serializable]
    public class Transfer
    {
        public int from, ev, to;
        public string kind, prompt;
        public int[] r0, r1;
    }

    [Serializable]
    public class TransferFile
    {
        public Transfer[] transfers;

        public static TransferFile Load()
        {
            var asset = Resources.Load<TextAsset>("DragonWars/transfers");
            return asset != null ? JsonUtility.FromJson<TransferFile>(asset.text) : null;
        }
    }
}
