/*
 * Runs a grid-walking dungeon game. A single Game component is created after scene load if none
 * exists. Awake loads the map file, builds the camera, torch light and flat-colour textures, then
 * loads the starting map. Each frame Update ticks music and ambience and stops early while paused
 * or while the save slots are open; otherwise it runs the panel inputs and the combat tick, then
 * acts on the current state. OnGUI draws the matching screens on a fixed stage scaled to the
 * window, with the slots or pause screen drawn last so they sit on top.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// DrawTitle uses the text before the first newline as the heading and the trimmed rest as
        /// the body, so the heading must stay on the first line.
        /// </summary>
        const string Intro = "Dragon Wars\n\n" +
            "Oceana is a drowning world of ten thousand islands, and the most fabled of them is " +
            "Dilmun, the land where the sun sets. Your pilgrim barge glides into its ancient " +
            "harbor with hopes running high - and the harbor officials arrest everyone aboard. One " +
            "pilgrim in ten is taken to feed the dragons. The rest, your party among them, are " +
            "stripped of everything and turned loose in the slums of Purgatory.\n\n" +
            "Namtar, the Beast from the Pit, rules Dilmun and means to rule all Oceana. No one " +
            "escapes Purgatory alive. Survive the slums, find the way out, and bring Namtar down.";


        /// <summary>
        /// Set in Awake to the latest Game instance, giving static access to it.
        /// </summary>
        public static Game Current;

        MapFile file;
        MapData map;
        GameObject dungeon;
        Camera cam;
        Light torch;

        /// <summary>
        /// TopLevel and MapId test against default(State) rather than naming a value.
        /// </summary>
        State state = State.Title;
        int gx, gy, dir;
        int steps, stepsSinceFight;

        Vector3 targetPos;
        float targetYaw, yaw;
        bool[,] explored;
        Texture2D miniTex;

        GUIStyle title, body, small, bold, button, bar;
        Texture2D shadeTex, redTex, white, panel, hpFill, mpFill, hpBack;
        Vector2 logScroll;

        // ------------------------------------------------------- automatic play ----
        const string AutoFlag = "E:/Unity/DragonWars/autoplay.flag";
        const string AutoDir = "E:/Unity/DragonWars/AutoPlay/";
        bool secretDoors;
        const int MiniScale = 9, MiniPad = 9, MiniWall = 2;
        State lastFolkState;
        float fade;
        int lastStepDir;

        // -------------------------------------------------------- gear arranging ----
        List<ArrangeSnapshot> arrangeUndo;

        string sheetNote; float sheetNoteAt;
        const int PackSize = 12;

        // ------------------------------------------------------------------ chart ---
        bool chartOpen;
        Texture2D chartTex;
        int[] chartDist;
        Vector2Int chartFrom;
        static GUIStyle inkStyle;
        float chartNoteUntil;

        // --------------------------------------------------------------- chests -----
        const char ChestEsc = (char)27;
        volatile bool chestToStore;
        Pending pending;

        // --------------------------------------------------------------- magic -----
        SpellDef spell;
        int spellPower;
        bool spellMenu;
        bool sheetOpen;
        int sheetHero, gold;
        Texture2D stunFill;
        GUIStyle tiny, floatStyle;
        bool busy;
        float shakeT;
        const float FoeDepth = 2.9f;
        float combatPitch;
        bool stageLeft, stageRight;
        const float BaseFov = 72f;
        float combatBack;
        bool autoFight, encounterPending;
        int allyTurns, allyMax, spellPage;
        Item giveItem;
        Item detailItem;
        bool helpOpen;
        Place walkTarget;

        Place hot;
        int hotDist;
        HashSet<int> splashEvents;
        Place resumeTarget; int resumeTries;
        float pruneTimer;
        bool journalOpen;
        bool paused, optionsOpen, confirmQuit;
        float manualNoteUntil;
        string[] defaultNames;
        GUIStyle togStyle;

        DwVm probeVm;
        ProbeHost probe;
        bool placesOpen;

        Dictionary<int, MapData> pristineMaps;
        volatile bool townMap;

        bool slotsOpen, slotsSave;
        static string SaveDirOverride;
        bool? hasSaves;
        DwData dwData;
        DwVm vm;
        ScriptHost sh;
        Thread scriptThread;
        bool scriptFinishing;
        int scriptStepDir, scriptFrame;
        const int MemberSize = 512, GoldOff = 85, ItemOff = 236, ItemSize = 23, ItemSlots = 12, StatusOff = 76;
        Dictionary<int, string> paragraphs;

        const int MaxParty = 7;

        Place scriptPlace;
        int scriptArmedBefore;
        int flashCount;
        int paraOpen;

        float scriptScroll;
        SpellDef detailSpell;
        int sheetSpellPage;
        int lightSteps, cloakSteps;
        float lightBonus;


        Beat beat;
        float beatStart;
        bool beatOpenFlag;
        bool beatReplay;
        GUIStyle beatTitle, beatText;
        const string TourFlag = "E:/Unity/DragonWars/tour.flag";
        const string TourDir = "E:/Unity/DragonWars/Tour/";
        bool tourHideHud;
        string talkOutcome;
        TransferFile travel;
        Transfer pendingTransfer;
        int pendingFacing;

        // ---------------------------------------------------------------- boot ----
        [RuntimeInitializeOnLoadMethod]
        static void Boot() {
            // Skipped when a Game already sits in the scene or the "-mapviewer" argument was
            // passed, so at most one Game is added here.
            if (FindObjectOfType<Game>() == null && Array.IndexOf(Environment.GetCommandLineArgs(), "-mapviewer") < 0) {
                new GameObject("Dragon Wars").AddComponent<Game>();
            }
        }

        /// <summary>
        /// Zero until a game is under way with a party; after that it is never below 1. For
        /// example, levels 3, 5 and 2 give 5; an empty party or all levels at 0 give 1.
        /// </summary>
        public int TopLevel {
            get {
                int top = 0;
                if (state != default(State) && party != null) {
                    top = 1;
                    foreach (Hero h in party) top = Mathf.Max(top, h.level);
                }
                return top;
            }
        }

        public int MapId {
            get {
                // Returns 0 before a game is under way or when no map is loaded.
                if (state == default(State) || map == null) return 0;
                return map.id;
            }
        }

        void Awake() {
            Current = this;
            file = MapFile.Load();
            // With no maps the component disables itself, which stops Update and OnGUI; Current
            // has already been set, but the camera and textures stay unbuilt.
            if (file == null || file.maps == null || file.maps.Length == 0) {
                Debug.LogError("No maps found. Run Tools/export_dragonwars.py to create " +
                               "Assets/Resources/DragonWars/maps.json.");
                enabled = false;
                return;
            }

            cam = Camera.main;
            // The new camera is tagged MainCamera so that later Camera.main lookups find it.
            if (cam == null) { cam = new GameObject("Camera").AddComponent<Camera>(); cam.tag = "MainCamera"; }
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.fieldOfView = BaseFov;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 80f;

            var t = new GameObject("Torch");
            // Parented with worldPositionStays false, so the local offset is measured from the
            // camera and the light moves and turns with the view.
            t.transform.SetParent(cam.transform, false);
            t.transform.localPosition = new Vector3(0f, 0.2f, 0.2f);
            torch = t.AddComponent<Light>();
            torch.type = LightType.Point;
            torch.range = 11f;
            torch.color = new Color(1f, 0.78f, 0.5f);
            // An AudioListener is added only when the camera lacks one.
            if (cam.GetComponent<AudioListener>() == null) cam.gameObject.AddComponent<AudioListener>();
            LoadNames();
            LoadTravel();
            InitScripts();

            // Any MapViewer in the scene is switched off while the game runs.
            var view = FindObjectOfType<MapViewer>();
            if (view != null) view.enabled = false;

            white = ProceduralArt.Solid(Color.white);
            shadeTex = ProceduralArt.Solid(new Color(0f, 0f, 0f, 0.55f));
            redTex = ProceduralArt.Solid(new Color(0.15f, 0f, 0f, 0.8f));
            panel = ProceduralArt.Solid(new Color(0.06f, 0.05f, 0.08f, 0.88f));
            hpFill = ProceduralArt.Solid(new Color(0.8f, 0.2f, 0.2f));
            mpFill = ProceduralArt.Solid(new Color(0.3f, 0.45f, 0.95f));
            hpBack = ProceduralArt.Solid(new Color(0.15f, 0.12f, 0.14f));

            LoadMap(mapIndex, -1, -1);

            // Snaps the camera to the position and yaw that LoadMap set, rather than leaving it
            // where it was created.
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.Euler(0f, yaw, 0f);

            // Automatic runs need the "-selftest" argument plus a flag file; when both flag files
            // exist, the tour is chosen.
            bool auto = Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") >= 0;
            if (auto && File.Exists(TourFlag)) StartCoroutine(Tour());
            else if (auto && File.Exists(AutoFlag)) StartCoroutine(AutoPlay());
        }

        // --------------------------------------------------------------- frame ----
        void Update() {
            // While a full page is open, Escape is not handled here.
            bool page = helpOpen || journalOpen || chartOpen || beatOpen;
            if (!page) HandleEscape();
            QuickKeys();
            Music.Tick(state == State.Title ? "title" : state == State.Combat ? "combat" : "game");
            // Ambience drops to 0.4 while paused or in combat, and its second value halves during
            // a script.
            Ambience.Tick(paused || state == State.Combat ? 0.4f : 1f, state == State.Script ? 0.5f : 1f);
            // Music and ambience keep ticking, but no input, combat or movement advances while
            // paused or while the slots are open.
            if (paused || slotsOpen) return;
            HelpInput();
            JournalInput();
            ChartInput();
            BeatsGuard();
            CombatTick();
            switch (state) {
                case State.Title:
                    // Escape and left clicks do not start the game from the title, so a click can
                    // reach the title buttons instead.
                    if (Input.anyKeyDown && !Input.GetKeyDown(KeyCode.Escape) && !Input.GetMouseButtonDown(0)) state = State.Explore;
                    break;
                case State.Explore:
                    ExploreKeys();
                    // Interaction is checked only while no page is open; beats, omens and the
                    // glide still run.
                    if (!page) InteractTick();
                    BeatsTick();
                    OmenTick();
                    Glide();
                    break;
                case State.Script:
                    ScriptTick();
                    break;
                case State.Combat:
                    // The combat field of view and pitch are written again every frame.
                    cam.fieldOfView = combatFov;
                    cam.transform.rotation = Quaternion.Euler(combatPitch, yaw, 0f);
                    break;
                case State.Defeat:
                    if (Input.GetKeyDown(KeyCode.Return)) Respawn();
                    break;
            }
        }

        // Walking, turning and the panels, while no page or question has the keys.
        void ExploreKeys() {
            // Input is taken in priority order: an open beat, then other pages (which swallow all
            // keys here), then a pending transfer, then the panel toggles and movement.
            if (beatOpen) { BeatInput(); return; }
            if (helpOpen || journalOpen || chartOpen) return;
            // While a transfer offer is pending, only Return does anything; walking and the panel
            // keys are ignored.
            if (pendingTransfer != null) {
                if (Input.GetKeyDown(KeyCode.Return)) AcceptTransfer();
                return;
            }
            if (Input.GetKeyDown(KeyCode.C)) sheetOpen = !sheetOpen;
            else if (sheetOpen && Input.GetKeyDown(KeyCode.Tab)) sheetOpen = false;
            if (Input.GetKeyDown(KeyCode.P)) placesOpen = !placesOpen;
            // No moving while the sheet is open or while queued walk directions remain.
            if (sheetOpen || walkDirs.Count > 0) return;
            // a press counts at once; a key held down repeats once the last move has settled
            bool settled = !Moving();
            // GetKeyDown triggers on the frame of the press; a held key triggers only once the
            // previous move has settled. Q and E pass the same key twice because they have no
            // arrow-key twin.
            Func<KeyCode, KeyCode, bool> pressed = (a, b) => Input.GetKeyDown(a) || Input.GetKeyDown(b) || settled && (Input.GetKey(a) || Input.GetKey(b));
            // Facing wraps with & 3: +2 is behind, +3 is left and +1 is right. For example, facing
            // 3 plus 1 gives 4 & 3 = 0. Q and E sidestep without turning, while A and D turn in
            // place.
            if (pressed(KeyCode.W, KeyCode.UpArrow)) Step(dir);
            else if (pressed(KeyCode.S, KeyCode.DownArrow)) Step((dir + 2) & 3);
            else if (pressed(KeyCode.Q, KeyCode.Q)) Step((dir + 3) & 3);
            else if (pressed(KeyCode.E, KeyCode.E)) Step((dir + 1) & 3);
            else if (pressed(KeyCode.A, KeyCode.LeftArrow)) Turn((dir + 3) & 3);
            else if (pressed(KeyCode.D, KeyCode.RightArrow)) Turn((dir + 1) & 3);
        }

        // The screens are laid out on a 1280x720 stage, scaled to the window.
        void OnGUI() {
            // Every GUI rect below is in stage units: the matrix scales them uniformly by GuiScale
            // and shifts them right by GuiOffsetX.
            GUI.matrix = Matrix4x4.TRS(new Vector3(GuiOffsetX, 0f, 0f), Quaternion.identity, new Vector3(GuiScale, GuiScale, 1f));
            // Styles are built once, inside OnGUI, because GUI.skin can only be read there.
            if (title == null) {
                title = new GUIStyle(GUI.skin.label) { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                title.normal.textColor = new Color(1f, 0.86f, 0.5f);
                body = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true };
                body.normal.textColor = new Color(0.92f, 0.9f, 0.85f);
                small = new GUIStyle(body) { fontSize = 14, wordWrap = false };
                bold = new GUIStyle(body) { fontStyle = FontStyle.Bold, wordWrap = false };
                button = new GUIStyle(GUI.skin.button) { fontSize = 17 };
            }
            // The title screen replaces all other drawing, and tourHideHud hides the in-game
            // screens.
            if (state == State.Title) DrawTitle();
            else if (!tourHideHud) {
                DrawHud();
                if (state == State.Explore && !helpOpen && !journalOpen && !chartOpen && !beatOpen) DrawInteractSpots();
                // The else chain means the combat or defeat screens are drawn only when the script
                // window is not being drawn.
                if (state == State.Script && !ScriptWindowHidden()) DrawScript();
                else if (state == State.Combat) DrawCombat();
                else if (state == State.Defeat) DrawDefeat();
                // The transfer prompt appears only while exploring, matching ExploreKeys, which
                // accepts it with Return.
                if (pendingTransfer != null && state == State.Explore) DrawTransferPrompt();
                if (sheetOpen) DrawSheet();
                DrawFloaters();
            }
            // Drawn last, so the slots or pause screen covers everything above; slots win when
            // both apply.
            if (slotsOpen) DrawSlots();
            else if (paused) DrawPause();
        }

        void DrawTitle() {
            // The backdrop spans far more than the stage so that, after the offset and scaling, it
            // still fills wide or narrow windows.
            GUI.DrawTexture(new Rect(-2000, -10, 5300, 740), panel);
            // Substring(cut) starts at the newline itself, and Trim removes it along with the
            // blank line that follows.
            int cut = Intro.IndexOf('\n');
            GUI.Label(new Rect(140, 50, 1000, 80), Intro.Substring(0, cut), new GUIStyle(title) { fontSize = 56 });
            GUI.Label(new Rect(220, 150, 840, 380), Intro.Substring(cut).Trim(), new GUIStyle(body) { fontSize = 20, alignment = TextAnchor.UpperCenter });
            // The Begin button is hidden while the slots are open, so a click on a slot cannot
            // also start the game.
            if (!slotsOpen && GUI.Button(new Rect(490, 560, 300, 52), "Begin  (any key)", button)) state = State.Explore;
            if (HasSaves && GUI.Button(new Rect(490, 624, 300, 52), "Load game", button)) OpenSlots(false);
        }

        /// <summary>
        /// Waits for the end of the frame so the finished image is in the buffer before ReadPixels
        /// copies the whole screen. The image is then written as a PNG under AutoDir, and the
        /// texture is destroyed so it does not pile up.
        /// </summary>
        IEnumerator Shot(string name) {
            yield return new WaitForEndOfFrame();
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            tex.Apply();
            File.WriteAllBytes(AutoDir + name + ".png", tex.EncodeToPNG());
            Destroy(tex);
        }
    }
}
