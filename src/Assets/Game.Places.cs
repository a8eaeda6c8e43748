/*
 * Finds the notable places on the current map by running each cell's event script on a separate
 * probe VM and sorting the text and flags it leaves into doors, shops, people, loot, objects and
 * signs. It also holds the quit dialog, stored hero names, road omens and the JSON save slots.
 * BuildPlaces clears and refills places, placeAt, quietPlaces and trapCells, classifying each
 * event once and asking WouldSpeak, against a copy of the live script state, whether it still does
 * anything. BuildMarkers and DrawPlaces then turn the list into scenery and a clickable panel, and
 * PruneSpentPlaces keeps it in step as cells lose their events. Saving goes through Capture into
 * files named by SavePath, with PackBits and UnpackBits encoding the automap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars {
// Places on the map, found by running each cell's event on a deadened probe VM,
// plus the quit prompt, hero names, omens and the save slots.
public partial class Game {
	// ---------- panels -------------------------------------

	// Leaving the game.
	void DrawQuitConfirm() {
		Rect r = new Rect(400, 220, 480, 240);
		Box(r);
		Box(r);
		GUI.Label(new Rect(r.x, r.y + 18, r.width, 50), "Quit game?", new GUIStyle(title) { fontSize = 36 });
		GUIStyle msg = new GUIStyle(body) { alignment = TextAnchor.UpperCenter, fontSize = 18 };
		GUI.Label(new Rect(r.x + 30, r.y + 80, r.width - 60, 70), "Are you sure you want to quit?\nAnything since you started will be lost.", msg);
		// "Yes" hands off to QuitGame; "No" only clears confirmQuit and changes nothing else.
		if (GUI.Button(new Rect(r.x + 40, r.y + 160, 190, 52), "Yes, quit", button)) {
			QuitGame();
		}
		if (GUI.Button(new Rect(r.x + 250, r.y + 160, 190, 52), "No, go back", button)) {
			confirmQuit = false;
		}
	}

	// ---------- names ---------------------------------------

	// The defaults, kept aside so clearing a name can bring Hero N back.
	void LoadNames() {
		// Defaults are read from the party before any stored name is applied, and CloseOptions
		// indexes this array by the same hero numbers.
		defaultNames = new string[party.Length];
		for (int i = 0; i < party.Length; i++) {
			defaultNames[i] = party[i].name;
			// Keys run "heroName0", "heroName1" and so on; a missing or all-blank entry leaves the
			// default in place, and a stored one is applied trimmed.
			string saved = PlayerPrefs.GetString("heroName" + i, "");
			if (saved.Trim().Length > 0) { party[i].name = saved.Trim(); }
		}
	}

	// Closing Options is the commit: empty names fall back to their defaults.
	void CloseOptions() {
		optionsOpen = false;
		// Clearing keyboard focus matters beyond the field itself, because QuickKeys ignores F6
		// and F9 while keyboardControl is nonzero.
		GUI.FocusControl(null);
		for (int i = 0; i < party.Length; i++) {
			// A null name counts as empty, so "  Rook " is stored as "Rook" while "" or null falls
			// back to defaultNames[i].
			string v = (party[i].name ?? "").Trim();
			if (v.Length == 0) { v = defaultNames[i]; }
			party[i].name = v;
			PlayerPrefs.SetString("heroName" + i, v);
		}
		// Every hero's key is written, changed or not, then flushed once.
		PlayerPrefs.Save();
	}

	// ---------- omens -------------------------------------

	void OmenTick() {
		// Omens only run on map 70; anywhere else the target is reset to -1 so the next visit
		// schedules a fresh first omen.
		if (map == null || map.id != 70) { nextOmenStep = -1; return; }
		// The first call only schedules: Range(int, int) excludes its top, so at steps 100 the
		// first omen lands between steps 125 and 144.
		if (nextOmenStep < 0) { nextOmenStep = steps + UnityEngine.Random.Range(25, 45); return; }
		if (steps < nextOmenStep) { return; }
		// Later omens are spaced 35 to 69 steps apart.
		nextOmenStep = steps + UnityEngine.Random.Range(35, 70);
		// Once the shadow beat has been seen, most omens come from the shadow pool.
		bool shadow = beatsSeen.Contains("shadow") && UnityEngine.Random.value < 0.6f;
		string[] pool = shadow ? OmensShadow : OmensRoad;
		// Shadow draws carry an offset of 100 so lastOmen can tell a shadow line from a road line
		// at the same index; pool[o % 100] strips it again, which holds while each pool has fewer
		// than 100 lines.
		int o, tries = 0;
		// Up to six draws are made to avoid repeating the last omen, after which a repeat is
		// accepted; a one-line pool always repeats.
		do { o = UnityEngine.Random.Range(0, pool.Length) + (shadow ? 100 : 0); }
		while (o == lastOmen && ++tries < 6);
		lastOmen = o;
		Say(pool[o % 100]);
	}

	// ---------- place labels -----------------------------------

	static string Cap(string s) { return s.Length == 0 ? s : char.ToUpper(s[0]) + s.Substring(1); }

	/// <summary>
	/// Pulls the quoted wording out of a sign: the first straight double, curly opening or single
	/// quote is paired with the last matching closer, a curly opening quote pairing with a curly
	/// closing one. With no closer, or one within two characters, everything after the opening
	/// quote is kept, e.g. He reads: "Beware the pit." gives Beware the pit.
	/// </summary>
	static string SignText(string said) {
		string s = said;
		int q = said.IndexOfAny(new[] { '"', '\u201C', '\'' });
		if (q >= 0) {
			char close = said[q] == '\u201C' ? '\u201D' : said[q];
			int r = said.LastIndexOf(close);
			s = r > q + 2 ? said.Substring(q + 1, r - q - 1) : said.Substring(q + 1);
		}
		s = s.Trim().TrimEnd('.', ',', ' ');
		// Over 44 characters the text keeps its first 41 plus "...", and empty text becomes
		// "Sign".
		if (s.Length > 44) { s = s.Substring(0, 41).TrimEnd() + "..."; }
		return s.Length > 0 ? s : "Sign";
	}

	/// <summary>
	/// Turns the word PersonRx matched into a singular, capitalised label: irregular plurals map
	/// directly, fairy and ghostly words all become "Spirit", and otherwise a final "s" is dropped
	/// from words longer than three letters not ending in "ss", so "priests" gives "Priest" while
	/// "boss" stays "Boss".
	/// </summary>
	static string RoleNoun(string found) {
		string k = found.ToLowerInvariant();
		if (k == "men") { return "Man"; }
		if (k == "women") { return "Woman"; }
		if (k == "ladies") { return "Lady"; }
		if (k == "thieves") { return "Thief"; }
		if (k == "dwarves") { return "Dwarf"; }
		if (k == "children") { return "Child"; }
		if (k == "fairy" || k == "fairies" || k.StartsWith("spirit") || k.StartsWith("ghost") ||
			k.StartsWith("wraith") || k.StartsWith("specter") || k.StartsWith("phantom")) { return "Spirit"; }
		if (k.EndsWith("s") && !k.EndsWith("ss") && k.Length > 3) { k = k.Substring(0, k.Length - 1); }
		return Cap(k);
	}

	// -------- shops --------

	// A shop's name, from the words the game itself says there.
	static string ShopName(string said, int sub) {
		// Healer and tavern flags (sub 1 and 2) choose between fixed names only; sub 0 tests
		// keyword groups in order, so text naming both a black market and swords is a Black
		// Market.
		string t = (said ?? "").ToLowerInvariant();
		if (sub == 1) { return t.Contains("temple") ? "Temple Healer" : "Healer"; }
		// An Inn needs "inn" in the text and no "in " anywhere; every other sub 2 text is a
		// Tavern.
		if (sub == 2) { return t.Contains("inn") && !t.Contains("in ") ? "Inn" : t.Contains("bar") || t.Contains("drink") || t.Contains("ale") ? "Tavern" : "Tavern"; }
		if (t.Contains("black market")) { return "Black Market"; }
		if (t.Contains("slave")) { return "Slave Market"; }
		if (t.Contains("weapon") || t.Contains("sword") || t.Contains("blade") || t.Contains("smith")) { return "Weaponsmith"; }
		if (t.Contains("armor") || t.Contains("armour") || t.Contains("mail")) { return "Armorer"; }
		if (t.Contains("scroll") || t.Contains("spell") || t.Contains("magic") || t.Contains("wizard")) { return "Magic Shop"; }
		if (t.Contains("potion") || t.Contains("herb") || t.Contains("remed")) { return "Apothecary"; }
		if (t.Contains("food") || t.Contains("bread") || t.Contains("provision")) { return "Provisions"; }
		if (t.Contains("general")) { return "General Store"; }
		return "Market Stall";
	}

	// ==================== the probe's places =================

	// A copy of the live script state, synced to where the party stands; the live VM
	// is put back exactly as it was.
	byte[] LiveState() {
		// Null when scripts are off or a script is running, which makes WouldSpeak answer true for
		// every event. Otherwise the live VM is snapshotted, SyncToVm writes the party's state
		// into it, that synced image is copied, and the snapshot is loaded back, so the running
		// game keeps its own state.
		if (!ScriptsOn || ScriptRunning) { return null; }
		try {
			byte[] live = vm.SaveState();
			SyncToVm(0, 0, dir);
			byte[] copy = vm.SaveState();
			vm.LoadState(live);
			return copy;
		} catch (Exception e) {
			// A failure logs and returns null, which has the same effect as the guard above.
			Debug.LogWarning("Could not copy the script state: " + e.Message);
			return null;
		}
	}

	// Whether the event says or does anything for someone standing on its cell,
	// tried from each facing on a copy of the live state. A probe that faults counts
	// as speaking.
	bool WouldSpeak(byte[] live, int ev, int x, int y, int onlyFacing = -1) {
		// Each run below starts from Reset then LoadState(live), so no earlier run leaks into the
		// next.
		if (live == null || probeVm == null) { return true; }
		for (int pass = 0; pass < 2; pass++) {
			for (int facing = 0; facing < 4; facing++) {
				// onlyFacing narrows the test to one direction, wrapped into 0..3 by the mask;
				// BuildPlaces leaves it at -1, so all four facings are tried there.
				if (onlyFacing >= 0 && facing != (onlyFacing & 3)) { continue; }
				try {
					// Live is raised only for the run and lowered in finally, even when the run
					// throws.
					probe.Live = true;
					probeVm.Reset();
					probeVm.LoadState(live);
					probe.First.Length = 0;
					probe.Shop = probe.Healer = probe.Tavern = probe.Loot = probe.Fight = probe.Door = probe.Asked = probe.Ship = false;
					probe.LootInfo = "";
					probeVm.MaxSteps = 30000;
					// The VM counts rows from the other edge: on a 16-row map, row y = 0 becomes
					// VM row 15.
					probeVm.R[DwVm.RY] = (byte)(map.height - 1 - y);
					probeVm.R[DwVm.RX] = (byte)x;
					probeVm.R[DwVm.RFacing] = (byte)facing;
					probeVm.R[DwVm.RArmedEvent] = 0;
					probeVm.R[DwVm.RCurEvent] = (byte)ev;
					probeVm.RunSlot(ev + 1);
				} catch (Exception) {
					return true;
				} finally {
					probe.Live = false;
				}
				// Any text, question, or shop, healer, tavern, loot, fight or door flag ends the
				// search with true; the Ship flag alone does not.
				if (probe.First.ToString().Trim().Length > 0 || probe.Asked || probe.Shop || probe.Healer ||
					probe.Tavern || probe.Loot || probe.Fight || probe.Door) {
					return true;
				}
			}
		}
		return false;
	}

	// What an event is, judged from what a fresh probe run of it says and does.
	Place ClassifyEvent(int ev, int x, int y, int mapNo) {
		// kind 0 means not a place. Unlike WouldSpeak this run starts from a reset VM with the map
		// freshly loaded rather than from the live state, and no facing is set.
		Place p = new Place { ev = ev, kind = 0, label = "", said = "" };
		try {
			probeVm.Reset();
			probe.First.Length = 0;
			probe.Shop = probe.Healer = probe.Tavern = probe.Loot = probe.Fight = probe.Door = probe.Asked = probe.Ship = false;
			probeVm.MaxSteps = 30000;
			probeVm.LoadMap(mapNo);
			probeVm.R[DwVm.RMap] = (byte)mapNo;
			probeVm.R[DwVm.RPartySize] = 4;
			probeVm.R[DwVm.RY] = (byte)(map.height - 1 - y);
			probeVm.R[DwVm.RX] = (byte)x;
			for (int m = 0; m < 4; m++) {
				// Each of the four party slots gets "Hero 1" in its first six bytes, with bit 7
				// set on every character.
				for (int i = 0; i < 6; i++) { probeVm.PartyMem[m * MemberSize + i] = (byte)("Hero 1"[i] | 128); }
			}
			probeVm.RunSlot(ev + 1);
		} catch (Exception) {
		}
		// Line breaks become spaces and runs of spaces collapse to one, so the regexes and length
		// checks below see a single line.
		string said = probe.First.ToString().Replace("\r", " ").Replace("\n", " ").Trim();
		while (said.Contains("  ")) { said = said.Replace("  ", " "); }
		// A leading [Read paragraph N] tag counts as nothing.
		said = Regex.Replace(said, @"^(\[?Read paragraph \d+\.?\]?\s*)+", "").Trim();
		p.said = said;
		p.info = probe.LootInfo;
		// A trap is text matching TrapRx that does not mention disarming.
		p.trap = TrapRx.IsMatch(said) && !said.ToLowerInvariant().Contains("disarm");
		// Cleared after copying, since this method never clears LootInfo before its run.
		probe.LootInfo = "";
		Transfer door = FindCell(map.id, ev);
		Match person = PersonRx.Match(said);
		Match thing = ObjectRx.Match(said);
		// An object wins only when it appears at or before the person, so "a chest beside a guard"
		// is an object and "a guard beside a chest" is not.
		bool isObject = thing.Success && (!person.Success || thing.Index <= person.Index);
		// The order of these tests sets priority: door, shop, healer, tavern, loot, fight, object,
		// sign, person. A door's label prefers the transfer record's prompt, then "Ship", then
		// "Passage".
		if (probe.Door || door != null) {
			p.kind = 1;
			p.label = door != null && !string.IsNullOrEmpty(door.prompt) ? door.prompt : probe.Ship ? "Ship" : "Passage";
		} else if (probe.Shop) {
			p.kind = 2; p.sub = 0; p.label = ShopName(said, 0);
		} else if (probe.Healer) {
			p.kind = 2; p.sub = 1; p.label = ShopName(said, 1);
		} else if (probe.Tavern) {
			p.kind = 2; p.sub = 2; p.label = ShopName(said, 2);
		} else if (probe.Loot && !isObject) {
			p.kind = 5;
			p.label = said.ToLowerInvariant().Contains("arena") ? "Arena prize" : "Treasure";
		} else if (probe.Fight) {
			p.kind = 0;
		} else if (isObject) {
			p.kind = 6;
			// The label loses a leading "a" or "the" and every " of", then is capitalised.
			p.label = Cap(Regex.Replace(thing.Value.Trim(), "^(a|the) ", "", RegexOptions.IgnoreCase).Replace(" of", ""));
		} else if (SignRx.IsMatch(said.Length > 60 ? said.Substring(0, 60) : said)) {
			p.kind = 6; p.sub = 1; p.label = SignText(said);
		} else if (said.Length > 0) {
			// Other text becomes a person only if the probe asked something or a person word comes
			// with speech wording; otherwise it stays kind 0.
			if (probe.Asked || (person.Success && SpeechRx.IsMatch(said))) {
				p.kind = 4;
				p.label = person.Success ? RoleNoun(person.Value) : "Stranger";
			}
		}
		// Labels longer than 70 characters keep 67 plus "...".
		if (p.label.Length > 70) { p.label = p.label.Substring(0, 67) + "..."; }
		return p;
	}

	// Untouched maps, read once from the map file, for what a cell held before play.
	MapData PristineMap(int id) {
		// Built on first use and kept afterwards; if the map file yields nothing every lookup
		// returns null, and a repeated id keeps the last map read.
		if (pristineMaps == null) {
			pristineMaps = new Dictionary<int, MapData>();
			MapFile mf = MapFile.Load();
			if (mf != null && mf.maps != null) {
				foreach (MapData m in mf.maps) { pristineMaps[m.id] = m; }
			}
		}
		MapData found;
		return pristineMaps.TryGetValue(id, out found) ? found : null;
	}

	void BuildPlaces() {
		// All four collections are cleared before the scripts check, so with scripts off the map
		// shows no places or traps.
		places.Clear();
		placeAt.Clear();
		quietPlaces.Clear();
		trapCells.Clear();
		if (!ScriptsOn) { return; }
		if (probeVm == null) {
			probe = new ProbeHost();
			probeVm = new DwVm(dwData, probe);
		}
		// byEvent classifies each event number once, using the first cell it is met on, and silent
		// caches WouldSpeak per event the same way.
		Dictionary<int, Place> byEvent = new Dictionary<int, Place>();
		Dictionary<int, bool> silent = new Dictionary<int, bool>();
		byte[] live = LiveState();
		// The probe VM numbers maps from 70, so map 71 is probe map 1.
		int mapNo = map.id - 70;
		MapData pristine = PristineMap(map.id);
		for (int y = 0; y < map.height; y++) {
			for (int x = 0; x < map.width; x++) {
				int ev = map.Byte2(x, y);
				if (ev == 0) {
					// A spent treasure still leaves its chest behind.
					int was = pristine != null ? pristine.Byte2(x, y) : 0;
					// Cells empty in the pristine map too are skipped; only a former Treasure
					// comes back, as a Chest.
					if (was == 0) { continue; }
					Place old;
					if (!byEvent.TryGetValue(was, out old)) {
						old = ClassifyEvent(was, x, y, mapNo);
						byEvent[was] = old;
					}
					if (old.kind == 5 && old.label == "Treasure") {
						Place chest = new Place { x = x, y = y, ev = 0, kind = 5, sub = 9, label = "Chest", said = "" };
						places.Add(chest);
						placeAt[y * map.width + x] = chest;
					}
					continue;
				}
				Place c;
				if (!byEvent.TryGetValue(ev, out c)) {
					c = ClassifyEvent(ev, x, y, mapNo);
					byEvent[ev] = c;
				}
				// Traps are recorded even for events that never become places.
				if (c.trap) { trapCells[y * map.width + x] = ev; }
				if (c.kind == 0) { continue; }
				Place p = new Place { x = x, y = y, ev = ev, kind = c.kind, sub = c.sub, label = c.label, said = c.said, info = c.info };
				bool quiet = false;
				// Only people, loot and objects or signs are probed; doors and shops always count
				// as speaking.
				if (c.kind == 4 || c.kind == 5 || c.kind == 6) {
					if (!silent.TryGetValue(ev, out quiet)) {
						silent[ev] = quiet = !WouldSpeak(live, ev, x, y);
					}
				}
				// A treasure that no longer does anything is listed as a Chest instead of being
				// hidden.
				if (quiet && p.kind == 5 && p.label == "Treasure") {
					p.sub = 9;
					p.label = "Chest";
					quiet = false;
				}
				// Quiet places get no placeAt entry and are left out of the list and rings.
				if (quiet) {
					quietPlaces.Add(p);
				} else {
					places.Add(p);
					placeAt[y * map.width + x] = p;
				}
			}
		}
		// Resetting after the scan leaves no probe state behind.
		probeVm.Reset();
		townMap = places.Exists(pl => pl.kind == 2);
		BuildMarkers();
		ShowTrapMarks();
	}

	internal bool TownMap { get { return townMap; } }

	/// <summary>
	/// Builds the row text, e.g. a door labelled "Enter the keep" is used as is, while "Gate"
	/// becomes "Go through: Gate".
	/// </summary>
	static string VerbFor(Place p) {
		switch (p.kind) {
			case 1:
				if (p.label.StartsWith("Enter") || p.label.StartsWith("Leave") || p.label.StartsWith("Approach")) { return p.label; }
				return "Go through: " + p.label;
			case 2:
				if (p.sub == 1) { return "Visit the " + p.label.ToLowerInvariant(); }
				if (p.sub == 2) { return "Step into the " + p.label.ToLowerInvariant(); }
				return "Browse: " + p.label;
			case 4:
				return "Talk to the " + p.label.ToLowerInvariant();
			case 5:
				if (p.sub == 9) { return "Chest: put in or take out"; }
				return "Open: " + p.label.ToLowerInvariant();
			case 6:
				if (p.sub == 1) { return "Read the sign: " + p.label; }
				return "Look at: " + p.label.ToLowerInvariant();
			default:
				return p.label;
		}
	}

	// Places whose event has since left its cell go; an emptied treasure becomes a chest.
	void PruneSpentPlaces() {
		if (map == null) { return; }
		bool changed = false;
		// Walks backwards so RemoveAt never shifts an entry not yet visited. A place stays while
		// its cell still holds its event.
		for (int i = places.Count - 1; i >= 0; i--) {
			Place p = places[i];
			if (map.Byte2(p.x, p.y) == p.ev) { continue; }
			// An emptied treasure keeps its list slot and scenery but loses its ring; with ev set
			// to 0 it matches the now-empty cell, so later passes leave it alone.
			if (p.kind == 5 && p.label == "Treasure") {
				p.sub = 9;
				p.ev = 0;
				p.label = "Chest";
				if (p.marker != null) { Destroy(p.marker); p.marker = null; }
			} else {
				if (p.root != null) { Destroy(p.root); }
				if (p.marker != null) { Destroy(p.marker); }
				places.RemoveAt(i);
				placeAt.Remove(p.y * map.width + p.x);
			}
			changed = true;
		}
		if (changed) {
			// Any change marks hotDirty and rebuilds the minimap.
			hotDirty = true;
			RebuildMinimap();
		}
	}

	void DrawPlaces() {
		List<Place> shown = new List<Place>();
		HashSet<string> seen = new HashSet<string>();
		List<Place> sorted = new List<Place>(places);
		// Sorted by grid (Manhattan) distance from the party, so when several places share a kind
		// and label only the nearest is shown; at most 11 rows are drawn.
		sorted.Sort((a, b) => (Mathf.Abs(a.x - gx) + Mathf.Abs(a.y - gy)).CompareTo(Mathf.Abs(b.x - gx) + Mathf.Abs(b.y - gy)));
		foreach (Place p in sorted) {
			if (seen.Add(p.kind.ToString() + p.label)) { shown.Add(p); }
		}
		int rows = Mathf.Min(shown.Count, 11);
		Rect r = new Rect(10, 102, 560, 40 + Mathf.Max(1, rows) * 24);
		Box(r);
		GUI.Label(new Rect(r.x + 10, r.y + 4, r.width - 20, 28), "Places here (nearest first) - click one to walk there", small);
		if (rows == 0) {
			GUI.Label(new Rect(r.x + 10, r.y + 34, r.width - 20, 24), "Nothing of note on this map.", small);
		}
		for (int i = 0; i < rows; i++) {
			Place p = shown[i];
			int dx = p.x - gx, dy = p.y - gy;
			// Smaller y reads as north: dx = 2, dy = -3 gives "3 N 2 E", and the party's own cell
			// gives "here".
			string where = dy == 0 && dx == 0 ? "here" :
				((dy < 0 ? (-dy) + " N " : dy > 0 ? dy + " S " : "") + (dx > 0 ? dx + " E" : dx < 0 ? (-dx) + " W" : "")).Trim();
			Rect row = new Rect(r.x + 6, r.y + 34 + i * 24, r.width - 12, 24);
			if (row.Contains(Event.current.mousePosition)) {
				GUI.color = new Color(1f, 1f, 1f, 0.14f);
				GUI.DrawTexture(row, white);
				GUI.color = Color.white;
			}
			// Sealed places are greyed and labelled, and get no click; any other row closes the
			// list and walks there.
			bool sealedOff = sealedPlaces.Contains(p);
			GUI.color = sealedOff ? new Color(0.5f, 0.5f, 0.5f) : KindColor[p.kind];
			GUI.Label(new Rect(r.x + 10, r.y + 34 + i * 24, 14, 22), "\u25CF", small);
			GUI.color = sealedOff ? new Color(0.62f, 0.62f, 0.66f) : Color.white;
			GUI.Label(new Rect(r.x + 28, r.y + 34 + i * 24, r.width - 36, 22), where + "  -  " + VerbFor(p) + (sealedOff ? "   (sealed: no way in from here)" : ""), small);
			GUI.color = Color.white;
			// An invisible button over the whole row makes every part of it clickable.
			if (!sealedOff && GUI.Button(row, GUIContent.none, GUIStyle.none)) {
				placesOpen = false;
				WalkTo(p, false);
			}
		}
	}

	void BuildMarkers() {
		if (dungeon == null) { return; }
		foreach (Place p in places) {
			// The seed depends only on event, position and map, so a place gets the same seed on
			// every build; event 3 at (2, 5) on map 70 gives 23757 + 62 + 85 + 70 = 23974.
			int seed = Mathf.Abs(p.ev * 7919 + p.x * 31 + p.y * 17 + map.id);
			Vector3 c = DungeonBuilder.CellCenter(p.x, p.y);
			Vector3 anchor;
			p.root = Scenery.Piece(dungeon.transform, map, p.x, p.y, p.kind, p.sub, p.label, p.said, seed, out anchor, true);
			p.anchor = anchor;
			p.marker = Scenery.GroundRing(dungeon.transform, c, KindColor[p.kind]);
			if (map.id == 70 && p.kind == 1) {
				Scenery.Landmark(dungeon.transform, c, p.label, seed);
			}
		}
		// Quiet places get scenery but no ring or anchor, and quiet loot gets nothing.
		foreach (Place p in quietPlaces) {
			if (p.kind == 5) { continue; }
			int seed = Mathf.Abs(p.ev * 7919 + p.x * 31 + p.y * 17 + map.id);
			Vector3 anchor;
			p.root = Scenery.Piece(dungeon.transform, map, p.x, p.y, p.kind, p.sub, p.label, p.said, seed, out anchor, false);
		}
		// On town-look maps every shop and person cell is handed to the soundscape.
		if (DungeonBuilder.LookFor(map.id) == DungeonBuilder.Look.Town) {
			List<Vector2Int> voices = new List<Vector2Int>();
			foreach (Place p in places) {
				if (p.kind == 2 || p.kind == 4) { voices.Add(new Vector2Int(p.x, p.y)); }
			}
			Scenery.TownSoundscape(dungeon.transform, map, voices, map.id == 71);
		}
	}

	// ==================== saving ===================

	// Where the slots live: the device's persistent data folder unless overridden.
	static string SaveDir { get { return SaveDirOverride ?? Application.persistentDataPath; } }

	static string SavePath(int slot) {
		// Slot -1, or any negative, is quicksave.json, 0 is autosave.json, and 3 is save3.json.
		return Path.Combine(SaveDir, slot < 0 ? "quicksave.json" : slot == 0 ? "autosave.json" : "save" + slot + ".json");
	}

	// F6 quick save / F9 quick load while exploring; F9 also loads from the title.
	// Nothing happens while a text field has focus or a script is running.
	void QuickKeys() {
		if (file == null || slotsOpen || GUIUtility.keyboardControl != 0) { return; }
		// If both keys go down in the same frame the save branch runs.
		bool save = Input.GetKeyDown(KeyCode.F6), load = Input.GetKeyDown(KeyCode.F9);
		if (!save && !load) { return; }
		// Outside exploring only F9 at the title gets through; other states answer "Not now."
		// while the title stays silent.
		if (state != State.Explore && !(load && state == State.Title)) {
			if (state != State.Title) { Say("Not now."); }
			return;
		}
		if (ScriptRunning) { Say("Finish what you are doing first."); return; }
		if (save) {
			if (state == State.Title) { return; }
			try {
				Directory.CreateDirectory(SaveDir);
				// Each quick save overwrites the last one.
				File.WriteAllText(SavePath(-1), JsonUtility.ToJson(Capture()));
				Say("Quick saved.");
			} catch (Exception e) { Debug.LogWarning("Quick save failed: " + e.Message); Say("Quick save failed."); }
		} else {
			try {
				if (!File.Exists(SavePath(-1))) { Say("No quick save yet (F6)."); return; }
				// ApplySave's result decides whether "Quick loaded." is shown.
				if (ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(-1))))) { Say("Quick loaded."); }
			} catch (Exception e) { Debug.LogWarning("Quick load failed: " + e.Message); Say("Quick load failed."); }
		}
	}

	void RefreshSlots() {
		// Slot 0 here is the autosave; a missing or unreadable file leaves its slot null.
		for (int i = 0; i < slotInfo.Length; i++) {
			slotInfo[i] = null;
			try {
				if (File.Exists(SavePath(i))) {
					slotInfo[i] = JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(i)));
				}
			} catch (Exception e) {
				Debug.LogWarning("Could not read save " + i + ": " + e.Message);
			}
		}
	}

	bool HasSaves {
		get {
			// The scan runs once and the answer is cached until hasSaves is cleared back to null.
			if (!hasSaves.HasValue) {
				RefreshSlots();
				hasSaves = false;
				foreach (SaveData s in slotInfo) {
					if (s != null) { hasSaves = true; }
				}
			}
			return hasSaves.Value;
		}
	}

	void OpenSlots(bool save) {
		slotsOpen = true;
		slotsSave = save;
		slotNote = "";
		// Slots are reread on every opening, so files written since show up.
		RefreshSlots();
	}

	SaveData Capture() {
		// The VM image is stored only when no script is running, so a save made mid-script has no
		// vm field.
		SaveData s = new SaveData {
			version = 2, stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), build = Application.version,
			map = map.id, gx = gx, gy = gy, dir = dir, steps = steps, gold = gold,
		};
		s.heroes = new SaveHero[party.Length];
		for (int i = 0; i < party.Length; i++) {
			Hero h = party[i];
			// Equipment is stored as an index into items; IndexOf gives -1 for anything not in the
			// list.
			SaveHero sh = new SaveHero {
				name = h.name, str = h.str, dex = h.dex, intel = h.intel, spr = h.spr,
				health = h.health, stun = h.stun, power = h.power, level = h.level, xp = h.xp,
				charPoints = h.charPoints, bandageWait = h.bandageWait, items = h.items.ToArray(),
				healthBonus = h.healthBonus, companion = h.companion,
				weaponIndex = h.items.IndexOf(h.weapon), armorIndex = h.items.IndexOf(h.armor),
				shieldIndex = h.items.IndexOf(h.shield), helmIndex = h.items.IndexOf(h.helm),
				cloakIndex = h.items.IndexOf(h.cloak),
			};
			List<int> ids = new List<int>();
			List<int> levels = new List<int>();
			// Skills are split into two parallel arrays in dictionary order.
			foreach (KeyValuePair<Skill, int> kv in h.skills) {
				ids.Add((int)kv.Key);
				levels.Add(kv.Value);
			}
			sh.skillIds = ids.ToArray();
			sh.skillLevels = levels.ToArray();
			sh.spells = h.spells.ConvertAll(sp => sp.name).ToArray();
			s.heroes[i] = sh;
		}
		if (vm != null && !ScriptRunning) {
			s.vm = Convert.ToBase64String(vm.SaveState());
		}
		// The current map's grid is stored first so its latest exploration is included.
		exploredByMap[map.id] = explored;
		List<SaveExplored> maps = new List<SaveExplored>();
		foreach (KeyValuePair<int, bool[,]> kv in exploredByMap) {
			maps.Add(new SaveExplored { map = kv.Key, bits = PackBits(kv.Value) });
		}
		s.explored = maps.ToArray();
		s.beats = new List<string>(beatsSeen).ToArray();
		s.chests = ChestsToSave();
		return s;
	}

	// Skill numbers from saves written before the skill list was renumbered.
	static int OldSkillId(int old) {
		Skill[] order = {
			Skill.Bandage, Skill.Lockpick, Skill.Climb, Skill.Hiding, Skill.Tracker, Skill.Swim,
			Skill.Bureaucracy, Skill.Pickpocket, Skill.CaveLore, Skill.ForestLore, Skill.MountainLore,
			Skill.TownLore, Skill.ArcaneLore, Skill.Fistfighting, Skill.Swords, Skill.Maces, Skill.Bows,
			Skill.LowMagic, Skill.HighMagic, Skill.SunMagic, Skill.DruidMagic,
		};
		// Old numbers index the list above, so old 2 is Skill.Climb; anything out of range gives
		// -1.
		return old < 0 || old >= order.Length ? -1 : (int)order[old];
	}

	// The automap as one bit per cell, row by row, in base 64.
	static string PackBits(bool[,] bits) {
		// Cell (x, y) is bit n = y*w + x, in byte n >> 3 at bit n & 7, so on a 10-wide map (3, 1)
		// is byte 1, bit 5; a 10 by 10 map needs 13 bytes.
		int w = bits.GetLength(0), h = bits.GetLength(1);
		byte[] bytes = new byte[(w * h + 7) / 8];
		for (int y = 0; y < h; y++) {
			for (int x = 0; x < w; x++) {
				if (!bits[x, y]) { continue; }
				int n = y * w + x;
				bytes[n >> 3] |= (byte)(1 << (n & 7));
			}
		}
		return Convert.ToBase64String(bytes);
	}

	/// <summary>
	/// w and h must match the packing size; cells past the end of short data stay false, and bad
	/// base64 throws before the loop, leaving an all-false grid.
	/// </summary>
	static bool[,] UnpackBits(string b64, int w, int h) {
		bool[,] bits = new bool[w, h];
		try {
			byte[] bytes = Convert.FromBase64String(b64);
			for (int y = 0; y < h; y++) {
				for (int x = 0; x < w; x++) {
					int n = y * w + x;
					if ((n >> 3) < bytes.Length && (bytes[n >> 3] & (1 << (n & 7))) != 0) { bits[x, y] = true; }
				}
			}
		} catch (Exception) {
		}
		return bits;
	}
}
}
