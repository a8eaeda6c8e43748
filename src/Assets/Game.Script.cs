/*
 * Saves and restores the game in four JSON slots, draws the slot menu, and links the party to the
 * script VM. Before a script runs, SyncToVm writes every hero into the VM's party memory.
 * StartScript then runs the work on a background thread, and ScriptTick polls it each frame for
 * fight requests and key waits. FinishScript joins the thread and reads the party back through
 * SyncFromVm and ReadMember. It also takes up any map or position change the script made. The VM,
 * the ScriptHost, the script thread, carriedBefore and scriptPlace are shared across these calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars {
public partial class Game {
		// =================================================================
		// Save slots
		// =================================================================
		bool ApplySave(SaveData s) {
			// Both checks run before anything is changed, so a save naming an unknown map or
			// holding no heroes leaves the current game as it was.
			int mi = Array.FindIndex(file.maps, m => m.id == s.map);
			if (mi < 0 || s.heroes == null) {
				slotNote = "That save can't be read.";
				return false;
			}
			ChestsFromSave(s.chests);
			// Heroes at indexes the current party already has are kept and overwritten below.
			// Extra slots get new heroes colored by i-4, clamped at 0, so slots 0 to 4 share the
			// first companion color.
			if (s.heroes.Length != party.Length) {
				var resized = new Hero[s.heroes.Length];
				for (int i = 0; i < resized.Length; i++)
					resized[i] = i < party.Length ? party[i]
						: new Hero { color = CompanionColors[Mathf.Max(0, i - 4) % CompanionColors.Length] };
				party = resized;
			}
			for (int i = 0; i < party.Length && i < s.heroes.Length; i++) {
				var h = party[i]; var sv = s.heroes[i];
				h.name = sv.name;
				h.str = sv.str; h.dex = sv.dex; h.intel = sv.intel; h.spr = sv.spr;
				h.level = sv.level; h.xp = sv.xp;
				h.charPoints = sv.charPoints;
				h.bandageWait = sv.bandageWait;
				h.healthBonus = sv.healthBonus;
				h.companion = sv.companion;
				h.skills.Clear();
				for (int k = 0; sv.skillIds != null && k < sv.skillIds.Length; k++) {
					int id = sv.skillIds[k];
					// Skill ids from saves before version 2 are renumbered first. Only ids 32 to
					// 58 are kept, the same range WriteMember uses as skill byte offsets.
					if (s.version < 2) id = OldSkillId(id);
					if (id >= 32 && id <= 58) h.skills[(Skill)id] = sv.skillLevels[k];
				}
				h.spells.Clear();
				// Spell names that Spells.ByName does not know are dropped without notice.
				foreach (var sn in sv.spells ?? new string[0]) {
					var sp = Spells.ByName(sn);
					if (sp != null) h.spells.Add(sp);
				}
				h.items.Clear();
				if (sv.items != null) h.items.AddRange(sv.items);
				// Worn gear is saved as indexes into the item list, and an index outside the list
				// leaves that slot empty.
				h.weapon = sv.weaponIndex >= 0 && sv.weaponIndex < h.items.Count ? h.items[sv.weaponIndex] : null;
				h.armor = sv.armorIndex >= 0 && sv.armorIndex < h.items.Count ? h.items[sv.armorIndex] : null;
				h.shield = sv.shieldIndex >= 0 && sv.shieldIndex < h.items.Count ? h.items[sv.shieldIndex] : null;
				h.helm = sv.helmIndex >= 0 && sv.helmIndex < h.items.Count ? h.items[sv.helmIndex] : null;
				h.cloak = sv.cloakIndex >= 0 && sv.cloakIndex < h.items.Count ? h.items[sv.cloakIndex] : null;
				h.Recompute(true);
				// These saved values are assigned after Recompute, so they replace anything
				// Recompute set for them.
				h.health = sv.health; h.stun = sv.stun; h.power = sv.power;
				// Buffs and the defending flag are not in the save, so they are reset to zero and
				// false.
				h.buffAv = h.buffDv = h.buffAc = h.buffStr = h.buffDex = 0;
				h.defending = false;
			}
			gold = s.gold;
			// The running script is aborted before its VM state is replaced underneath it.
			AbortScript();
			if (vm != null && !string.IsNullOrEmpty(s.vm)) {
				try {
					// The VM state is stored as base64 text. If restoring it fails, a warning is
					// logged and loading goes on.
					vm.LoadState(Convert.FromBase64String(s.vm));
					SyncMapsFromVm();
				} catch (Exception e) {
					Debug.LogWarning("Could not restore script state: " + e.Message);
				}
			}
			exploredByMap.Clear();
			foreach (var ex in s.explored ?? new SaveExplored[0]) {
				var md = Array.Find(file.maps, mm => mm.id == ex.map);
				// Explored bits are unpacked using the saved map's size, and entries for unknown
				// maps are skipped.
				if (md != null) exploredByMap[ex.map] = UnpackBits(ex.bits, md.width, md.height);
			}
			beatsSeen.Clear();
			beatOpenFlag = false;
			// Saves without a beats list go through MigrateBeats instead.
			if (s.beats != null) foreach (var bt in s.beats) beatsSeen.Add(bt);
			else MigrateBeats();
			foes.Clear();
			ClearActors();
			busy = false;
			pending = Pending.None;
			spellMenu = false;
			sheetOpen = false;
			pendingTransfer = null;
			encounterPending = false;
			floaters.Clear();
			// The saved position is clamped into the map bounds.
			LoadMap(mi, Mathf.Clamp(s.gx, 0, file.maps[mi].width - 1), Mathf.Clamp(s.gy, 0, file.maps[mi].height - 1));
			// This folds any facing into 0 to 3, negatives included. For example, -1 gives (-1 +
			// 4) % 4 = 3, which is a yaw of 270 degrees.
			dir = (s.dir % 4 + 4) % 4;
			targetYaw = yaw = dir * 90f;
			cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
			cam.transform.position = targetPos;
			steps = s.steps;
			Reveal();
			state = State.Explore;
			SetPaused(false);
			slotsOpen = false;
			Say("Game loaded.");
			return true;
		}

		bool WriteSave(int slot) {
			try {
				Directory.CreateDirectory(SaveDir);
				File.WriteAllText(SavePath(slot), JsonUtility.ToJson(Capture()));
				// Setting hasSaves to null drops its cached value after a write.
				hasSaves = null;
				return true;
			} catch (Exception e) {
				Debug.LogWarning("Save failed: " + e.Message);
				return false;
			}
		}

		void Autosave() {
			// The autosave goes to slot 0 and is skipped during fights or while a script thread is
			// alive.
			if (state == State.Explore && file != null && !ScriptRunning) WriteSave(0);
		}

		bool LoadSlot(int slot) {
			// slotInfo is refreshed from disk first, so an empty slot is reported as it is now.
			RefreshSlots();
			var s = slotInfo[slot];
			if (s == null) {
				slotNote = "That slot is empty.";
				return false;
			}
			return ApplySave(s);
		}

		string SlotLabel(int slot) {
			var s = slotInfo[slot];
			string head = slot == 0 ? "Autosave" : "Slot " + slot;
			if (s == null) return head + "\nempty";
			int top = 0;
			// top stays 0 when the save has no heroes.
			if (s.heroes != null) foreach (var sv in s.heroes) top = Mathf.Max(top, sv.level);
			return head + "\nMap " + s.map + "   top level " + top + "   " + s.gold + " gold   " + s.stamp;
		}

		void DrawSlots() {
			GUI.DrawTexture(new Rect(-2000, -10, 5300, 740), shadeTex);
			var r = new Rect(380, 70, 520, 560);
			Box(r);
			Box(r);
			GUI.Label(new Rect(r.x, r.y + 14, r.width, 50), slotsSave ? "Save game" : "Load game", new GUIStyle(title) { fontSize = 36 });
			bool canSave = slotsSave && state == State.Explore;
			// Save mode lists slots 1 to 3, because slot 0 belongs to the autosave. Load mode
			// lists 0 to 3. row keeps the first button at the top either way.
			for (int s = slotsSave ? 1 : 0; s < 4; s++) {
				int row = slotsSave ? s - 1 : s;
				// In save mode every button depends on canSave. In load mode only filled slots can
				// be clicked.
				GUI.enabled = slotsSave ? canSave : slotInfo[s] != null;
				if (GUI.Button(new Rect(r.x + 40, r.y + 80 + row * 88, r.width - 80, 76), SlotLabel(s), button)) {
					if (slotsSave) {
						slotNote = WriteSave(s) ? "Saved to slot " + s + "." : "Could not save.";
						RefreshSlots();
					} else LoadSlot(s);
				}
				GUI.enabled = true;
			}
			var note = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
			// A pending slotNote takes precedence over the hint about saving during fights.
			string text = slotNote.Length > 0 ? slotNote
				: slotsSave && !canSave ? "You can save when you are exploring, not in a fight." : "";
			GUI.Label(new Rect(r.x, r.y + 80 + 352, r.width, 28), text, note);
			if (GUI.Button(new Rect(r.x + 160, r.yMax - 70, r.width - 320, 48), "Close", button)) slotsOpen = false;
		}

		internal string ParagraphText(int n) {
			// The table is built only once. If loading fails it stays empty, and no later call
			// tries again.
			if (paragraphs == null) {
				paragraphs = new Dictionary<int, string>();
				try {
					var asset = Resources.Load<TextAsset>("DragonWars/paragraphs");
					if (asset != null) {
						foreach (var row in JsonUtility.FromJson<ParaFile>(asset.text).paragraphs)
							paragraphs[row.n] = row.text;
					}
				} catch (Exception e) {
					Debug.LogWarning("Paragraphs unavailable: " + e.Message);
				}
			}
			string s;
			// Missing numbers and empty texts both return null.
			return paragraphs.TryGetValue(n, out s) && s.Length > 0 ? s : null;
		}

		// =================================================================
		// Script engine bridge
		// =================================================================
		void InitScripts() {
			// Calling this forces the paragraph table to load up front.
			ParagraphText(0);
			try {
				var asset = Resources.Load<TextAsset>("DragonWars/scripts");
				if (asset == null)
					return;	// no scripts; maps still render
				dwData = DwData.Load(asset.bytes);
				sh = new ScriptHost(this);
				vm = new DwVm(dwData, sh);
				BuildItemTemplates();
				Debug.Log("Scripts: loaded, " + itemTemplates.Count + " item templates");
				if (Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") >= 0) {
					var names = new List<string>();
					// The self-test lists templates whose effects byte, offset 6, is 0x83.
					// ItemFromRecord treats the same byte as the scroll marker.
					foreach (var kv in itemTemplates) if (kv.Value[6] == 0x83) names.Add(kv.Key);
					names.Sort();
					Debug.Log("[Scrolls] " + names.Count + ": " + string.Join(" | ", names));
				}
			} catch (Exception e) {
				Debug.LogWarning("Scripts unavailable: " + e.Message);
				// Setting vm to null after any failure turns every script path off through
				// ScriptsOn.
				vm = null;
			}
		}

		bool ScriptsOn { get { return vm != null; } }
		bool ScriptRunning { get { return scriptThread != null && scriptThread.IsAlive; } }

		/// <summary>
		/// Names start at byte 11 and are stored with bit 7 set, so the reader masks it off; 0xC1,
		/// for instance, reads back as 'A'. Reading stops at a zero or non-printable byte, or at
		/// ItemSize.
		/// </summary>
		static string RecordName(byte[] rec, int off) {
			var sb = new StringBuilder();
			for (int i = 11; i < ItemSize && off + i < rec.Length; i++) {
				int c = rec[off + i] & 0x7F;
				if (rec[off + i] == 0 || c < 32 || c > 126) break;
				sb.Append((char)c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Item templates copied from the data segment's item lists, so rebuilt
		/// records keep the game's own names and numbers.
		/// </summary>
		void BuildItemTemplates() {
			// The lists live in data words 30-69, each a table of word offsets
			// to item records.
			for (int w = 30; w < 30 + 40; w++) {
				var list = vm.Mem(w);
				if (list == null || list.Length < 10) continue;
				// Bytes 6 and 7 hold a little-endian offset to a table of up to 80 little-endian
				// record pointers.
				int tbl = list[6] | (list[7] << 8);
				if (tbl < 8 || tbl >= list.Length) continue;
				for (int i = 0; i < 80; i++) {
					if (tbl + i * 2 + 1 >= list.Length) break;
					int p = list[tbl + i * 2] | (list[tbl + i * 2 + 1] << 8);
					// The table ends at the first pointer that lands inside the table header or
					// too close to the block's end to hold a record.
					if (p < tbl + 2 || p + 12 >= list.Length) break;
					var rec = new byte[ItemSize];
					// A record cut short by the block's end is padded with zeros.
					Array.Copy(list, p, rec, 0, Mathf.Min(ItemSize, list.Length - p));
					string name = RecordName(rec, 0);
					// The first record seen with a name wins, and names shorter than 3 characters
					// are ignored.
					if (name.Length >= 3 && !itemTemplates.ContainsKey(name))
						itemTemplates[name] = rec;
				}
			}
		}

		static Skill WeaponSkillFor(string n) {
			// The order of these checks matters, and matching ignores case. "Crossbow" contains
			// "bow", so it is tested first. "Throwing Axe" counts as Thrown before the Axes test
			// is reached. Any name that matches nothing counts as a sword.
			if (Has(n, "Crossbow")) return Skill.Crossbows;
			if (Has(n, "Bow")) return Skill.Bows;
			if (Has(n, "Javelin", "Sling", "Dart", "Spear", "Throwing", "Knife of")) return Skill.Thrown;
			if (Has(n, "Greatsword", "Two-hand", "Halberd", "Pike", "Claymore")) return Skill.TwoHanders;
			if (Has(n, "Axe", "Pick", "Hatchet")) return Skill.Axes;
			if (Has(n, "Flail")) return Skill.Flails;
			if (Has(n, "Mace", "Club", "Hammer", "Staff", "Cudgel", "Stick", "Maul")) return Skill.Maces;
			return Skill.Swords;
		}
		static bool Has(string s, params string[] words) {
			foreach (var w in words) if (s.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
			return false;
		}

		/// <summary>
		/// Records are classed in this order: scroll by the effects byte, armor by name, ammo by
		/// name, weapon by type and weight, and otherwise a plain item. Byte 1 is the type, byte 2
		/// the weight and byte 3 val3.
		/// </summary>
		Item ItemFromRecord(byte[] rec, int off) {
			string name = RecordName(rec, off);
			if (name.Length == 0) return null;
			int type = rec[off + 1], weight = rec[off + 2], val3 = rec[off + 3];
			byte effects = rec[off + 6];
			if (effects == 0x83) {
				// effects 0x83 marks a readable scroll
				return new Item { name = name, scroll = name };
			}
			if (Has(name, "Armor", "Arm.", "Brigandine", "Mail", "Plate", "Shield", "Helm", "Cloak", "Robe", "Jerkin", "Hauberk")) {
				// AC is the low nibble of the fourth byte.
				return new Item { name = name, isArmor = true, ac = Mathf.Max(1, val3 & 0x0F) };
			}
			if (Has(name, "Arrow", "Bolt")) return new Item { name = name };	// ammo by name
			// Weapon stats come from the weight. Weight 12 gives dmax 12, dmin 3 and strReq 12,
			// while weight 1 gives dmax 2, dmin 1 and strReq 8.
			if ((type == 1 || type == 3 || type == 65) && weight > 0) {
				return new Item { name = name, isWeapon = true,
					dmax = Mathf.Max(2, weight), dmin = Mathf.Max(1, weight / 4),
					strReq = 8 + weight / 3, skill = WeaponSkillFor(name) };
			}
			return new Item { name = name };
		}

		byte[] RecordFromItem(Item it) {
			var rec = new byte[ItemSize];
			byte[] tpl;
			// Known names reuse the template bytes exactly. Any other item gets only its name at
			// bytes 11 to 21, with bit 7 set so RecordName can read it back, and zeros elsewhere.
			if (it.name != null && itemTemplates.TryGetValue(it.name, out tpl))
				Array.Copy(tpl, rec, ItemSize);
			else {
				string n = it.name ?? "?";
				for (int i = 0; i < n.Length && 11 + i < 22; i++) rec[11 + i] = (byte)(n[i] | 0x80);
			}
			return rec;
		}

		/// <summary>
		/// These helpers read and write little-endian words. The Put versions keep only the low 16
		/// or 32 bits. GetU32 returns a long so values above int.MaxValue do not turn negative.
		/// </summary>
		static void PutU16(byte[] m, int o, int v) {
			m[o] = (byte)v;
			m[o + 1] = (byte)(v >> 8);
		}
		static int GetU16(byte[] m, int o) {
			return m[o] | (m[o + 1] << 8);
		}
		static void PutU32(byte[] m, int o, long v) {
			for (int k = 0; k < 4; k++) m[o + k] = (byte)(v >> (8 * k));
		}
		static long GetU32(byte[] m, int o) {
			long v = 0;
			for (int k = 0; k < 4; k++) v |= (long)m[o + k] << (8 * k);
			return v;
		}

		void WriteMember(int i, Hero h) {
			var m = vm.PartyMem; int b = i * MemberSize;
			// Register 10+i is set to i*2 for each member slot.
			vm.R[10 + i] = (byte)(i * 2);
			for (int k = 0; k < 16; k++) m[b + k] = 0;
			// Names longer than 12 characters are cut, which is why SyncFromVm also matches on the
			// first 12.
			for (int k = 0; k < h.name.Length && k < 12; k++) m[b + k] = (byte)(h.name[k] | 0x80);
			// Two copies of each attribute; write both.
			int[] attrs = { h.str, h.dex, h.intel, h.spr };
			// ReadMember reads only the second copy of each attribute, at the odd offsets. Both
			// are written as bytes, so values over 255 wrap.
			for (int k = 0; k < 4; k++) { m[b + 12 + k * 2] = (byte)attrs[k]; m[b + 13 + k * 2] = (byte)attrs[k]; }
			// Health, stun and power, current and maximum, as 16-bit words.
			PutU16(m, b + 20, h.health); PutU16(m, b + 22, h.maxHealth);
			PutU16(m, b + 24, h.stun); PutU16(m, b + 26, h.maxStun);
			PutU16(m, b + 28, h.power); PutU16(m, b + 30, h.maxPower);
			for (int k = 32; k <= 58; k++) m[b + k] = 0;
			// Skill levels sit at the offset equal to the Skill value, 32 to 58, and are capped at
			// 255.
			foreach (var kv in h.skills) m[b + (int)kv.Key] = (byte)Mathf.Min(255, kv.Value);
			m[b + 59] = (byte)Mathf.Min(255, h.charPoints);
			// Only bits 0x80 and 0x01 are replaced. A dead hero gets 0x80, a living hero with no
			// stun gets 0x01, and a living hero with stun gets neither. All other status bits are
			// kept.
			m[b + StatusOff] = (byte)((m[b + StatusOff] & ~0x81) | (h.Alive ? (h.stun > 0 ? 0 : 0x01) : 0x80));
			PutU16(m, b + 79, h.level);
			PutU32(m, b + 81, (uint)h.xp);
			// All the party's gold is stored on member 0. SyncFromVm adds the gold fields of every
			// member back up.
			PutU32(m, b + GoldOff, i == 0 ? (uint)gold : 0);
			m[b + 89] = (byte)h.BaseAv;
			m[b + 90] = (byte)h.BaseAv;
			m[b + 91] = (byte)h.Ac;
			// Unused slots are zeroed. Items past ItemSlots are not written, so reading the member
			// back drops them.
			for (int k = 0; k < ItemSlots; k++) {
				int o = b + ItemOff + k * ItemSize;
				Array.Copy(k < h.items.Count ? RecordFromItem(h.items[k]) : new byte[ItemSize], 0, m, o, ItemSize);
			}
		}

		static string MemberName(byte[] m, int b) {
			var sb = new StringBuilder();
			// Unlike RecordName, this has no upper bound of 126 and trims the result.
			for (int k = 0; k < 12; k++) { int c = m[b + k] & 0x7F; if (m[b + k] == 0 || c < 32) break; sb.Append((char)c); }
			return sb.ToString().Trim();
		}

		/// <summary>
		/// Read a member back after a script ran; true when the hero reached a
		/// new level.
		/// </summary>
		bool ReadMember(int i, Hero h, bool fresh) {
			var m = vm.PartyMem; int b = i * MemberSize;
			int str = m[b + 13], dex = m[b + 15], intel = m[b + 17], spr = m[b + 19];
			// A zero attribute byte leaves the hero's current value alone.
			if (str > 0) h.str = str;
			if (dex > 0) h.dex = dex;
			if (intel > 0) h.intel = intel;
			if (spr > 0) h.spr = spr;
			h.skills.Clear();
			for (int s = 32; s <= 58; s++) if (m[b + s] > 0) h.skills[(Skill)s] = m[b + s];
			h.charPoints = m[b + 59];
			h.level = Mathf.Max(1, GetU16(m, b + 79));
			h.xp = (int)Mathf.Min(int.MaxValue, GetU32(m, b + 81));
			// A new member's health bonus comes from its stored maximum. For example, a maximum of
			// 30 with str 10 and spr 8 gives 30 - 28 = 2.
			if (fresh) h.healthBonus = GetU16(m, b + 22) - (h.str + h.spr + 10);
			h.UpdateMaxima();
			if (fresh) {
				h.health = h.maxHealth;
				h.stun = h.maxStun;
				h.power = h.maxPower;
			}
			// Current values from memory are clamped into the maxima that UpdateMaxima just worked
			// out.
			h.health = Mathf.Clamp(GetU16(m, b + 20), 0, h.maxHealth);
			h.stun = Mathf.Clamp(GetU16(m, b + 24), 0, h.maxStun);
			h.power = Mathf.Clamp(GetU16(m, b + 28), 0, h.maxPower);
			// Bit 0x80 kills the hero, and bit 0x01 on a living hero clears stun.
			if ((m[b + StatusOff] & 0x80) != 0) h.health = 0;
			else if ((m[b + StatusOff] & 0x01) != 0 && h.stun > 0) h.stun = 0;
			// Inventory: match records back to our items by name; new records
			// become new items.
			var before = new List<Item>(h.items);
			var after = new List<Item>();
			for (int k = 0; k < ItemSlots; k++) {
				int o = b + ItemOff + k * ItemSize;
				if (m[o + 11] == 0) continue;
				string nm = RecordName(m, o);
				var have = before.Find(x => RecordName(RecordFromItem(x), 0) == nm);
				if (have != null) { before.Remove(have); after.Add(have); }
				else {
					var it = ItemFromRecord(m, o);
					// New items are announced only for heroes already in the party.
					if (it != null) { after.Add(it); if (!fresh) { Say(h.name + " gets " + it.name + "."); Sfx.Play("found", 0.6f, 1f); } }
				}
			}
			h.items.Clear(); h.items.AddRange(after);
			// Re-wear: prefer the new member item that beats the old one.
			if (fresh) {
				foreach (var it in after) {
					if (it.isWeapon && WeaponScore(it, h) > WeaponScore(h.Weapon, h)) h.weapon = it;
					else if (it.isArmor && (h.WornIn(it.ArmorSlot) == null || it.ac > h.WornIn(it.ArmorSlot).ac)) h.Wear(it);
				}
			} else {
				// only items that weren't carried before the script ran
				foreach (var it in after) {
					// carriedBefore is the snapshot SyncToVm took, so only items the script just
					// handed over can be put on. Weapons must also win by more than 0.01.
					if (carriedBefore.Contains(it)) continue;
					if (it.isWeapon && WeaponScore(it, h) > WeaponScore(h.Weapon, h) + 0.01f) h.weapon = it;
					else if (it.isArmor && (h.WornIn(it.ArmorSlot) == null || it.ac > h.WornIn(it.ArmorSlot).ac)) h.Wear(it);
				}
			}
			// A weapon that is no longer carried is unequipped.
			if (h.weapon != null && !h.items.Contains(h.weapon)) h.weapon = null;
			h.PruneWorn();
			return h.CheckLevel();
		}

		static void GiveSkillSpells(Hero h) {
			// Low magic grants two spells and each other school grants one. This runs only for
			// newly joined heroes.
			if (h.SkillLv(Skill.LowMagic) > 0) { h.spells.Add(Spells.MageFire); h.spells.Add(Spells.LesserHeal); }
			if (h.SkillLv(Skill.SunMagic) > 0) h.spells.Add(Spells.SunLight);
			if (h.SkillLv(Skill.HighMagic) > 0) h.spells.Add(Spells.ElvarsFire);
			if (h.SkillLv(Skill.DruidMagic) > 0) h.spells.Add(Spells.GreaterHealing);
		}

		void SyncToVm(int x, int y, int facing) {
			// The VM counts rows from the other edge. With a height of 16, for example, y 3
			// becomes 12.
			vm.R[DwVm.RY] = (byte)(map.height - 1 - y);
			vm.R[DwVm.RX] = (byte)x;
			vm.R[DwVm.RFacing] = (byte)(facing & 3);
			vm.R[DwVm.RPartySize] = (byte)party.Length;
			// VM map numbers are the map id minus 70, and the VM reloads the map only when its
			// loaded map differs.
			int mapNo = map.id - 70;
			if (vm.R[DwVm.RLoadedMap] != mapNo) vm.LoadMap(mapNo);
			vm.R[DwVm.RMap] = (byte)mapNo;
			// This snapshot is what ReadMember uses to tell items the script gave from items
			// already carried.
			carriedBefore.Clear();
			for (int i = 0; i < party.Length; i++) {
				WriteMember(i, party[i]);
				foreach (var it in party[i].items) carriedBefore.Add(it);
			}
		}

		void SyncFromVm() {
			// The script's member count, at least the first four heroes and at
			// most seven; a blank name becomes "Companion".
			int n = Mathf.Clamp(vm.R[DwVm.RPartySize], Mathf.Min(4, party.Length), MaxParty);
			var next = new List<Hero>();
			var named = new List<Hero>(party);
			var leveled = new List<Hero>();
			for (int i = 0; i < n; i++) {
				string nm = MemberName(vm.PartyMem, i * MemberSize);
				// A hero stored under a name longer than 12 characters is matched by its trimmed
				// first 12, because that is all WriteMember stores.
				Hero h = named.Find(p => p.name == nm || p.name.Length > 12 && p.name.Substring(0, 12).Trim() == nm);
				bool fresh = h == null;
				if (fresh) {
					h = new Hero { name = nm.Length > 0 ? nm : "Companion", companion = true,
						color = CompanionColors[Mathf.Max(0, i - 4) % CompanionColors.Length] };
				} else named.Remove(h);
				if (ReadMember(i, h, fresh)) leveled.Add(h);
				if (fresh) {	// now that its skills are loaded, wake its spells
					GiveSkillSpells(h);
					Say(h.name + " joins the party!"); Sfx.Play("levelup", 0.7f, 1f);
				}
				next.Add(h);
			}
			// Companions the script did not return leave the party. Main heroes it did not return
			// are added after the rest, and the list is then capped at MaxParty.
			foreach (var lost in named) if (lost.companion) Say(lost.name + " leaves the party.");
			foreach (var h in named) if (!h.companion) next.Add(h);
			if (next.Count > MaxParty) next.RemoveRange(MaxParty, next.Count - MaxParty);
			party = next.ToArray();
			sheetHero = Mathf.Clamp(sheetHero, 0, party.Length - 1);
			foreach (var h in leveled) Say(h.name + " reaches level " + h.level + "! (+2 points: press C)");
			long g = 0;
			// Gold is summed over the members that were read, and the total is capped at
			// int.MaxValue.
			for (int i = 0; i < party.Length && i < n; i++) g += GetU32(vm.PartyMem, i * MemberSize + GoldOff);
			gold = (int)Math.Min(int.MaxValue, g);
		}

		/// <summary>The once-per-step hook.</summary>
		void RunStepScript(int x, int y, int d) {
			if (!ScriptsOn || ScriptRunning) return;
			scriptStepDir = d;
			// SyncToVm is given 0,0 so it only writes the map and the party. The true coordinates
			// are written on the next two lines.
			SyncToVm(0, 0, d);	// only the map number matters; we push our own
			vm.R[DwVm.RY] = (byte)(map.height - 1 - y);
			vm.R[DwVm.RX] = (byte)x;
			scriptPlace = null;
			if (x >= 0 && y >= 0 && x < map.width && y < map.height)
				placeAt.TryGetValue(y * map.width + x, out scriptPlace);
			scriptArmedBefore = vm.R[DwVm.RArmedEvent];
			// Treasure tiles run their own chest session.
			if (scriptPlace != null && scriptPlace.kind == 5 &&
				(scriptPlace.label == "Treasure" || scriptPlace.label == "Chest")) {
				bool spent = scriptPlace.sub == 9;	// "already searched" tile type
				// The values are copied into locals so the thread's closure does not read fields
				// that later steps may change.
				int cx = x, cy = y, cev = scriptPlace.ev;
				StartScript(() => ChestSession(cx, cy, spent, cev));
				return;
			}
			StartScript(() => vm.StepOnCell());
		}

		/// <summary>Run script work on a thread.</summary>
		void StartScript(Action work) {
			sh.Reset();
			scriptFinishing = false;
			typedLine = "";
			// Background threads do not keep the app alive. Cancellation is silent, other
			// exceptions are kept in sh.Error, and Finished is set in every case.
			scriptThread = new Thread(() => {
				try { work(); }
				catch (OperationCanceledException) { }
				catch (Exception e) { sh.Error = e; }
				finally { sh.Finished = true; }
			}) { IsBackground = true, Name = "DragonWarsScript" };
			scriptThread.Start();
			scriptFrame = Time.frameCount;
			// Scripts that finish at once shouldn't cost you a key press before
			// you're back in the world - let the game wait for a key only if
			// the script actually said something.
			if (scriptThread.Join(25)) {
				if (sh.Unseen && sh.Error == null) {
					string spoke = sh.Snapshot().Replace("\r", "").Trim();
					if (spoke.Length > 0 && spoke.Length <= 48 && spoke.IndexOf('\n') < 0 && sh.Title.Length == 0) {
						// a one-liner floats over the world
						Float(spoke, new Vector2(640, 250), new Color(0.75f, 0.9f, 1f), false);
						flashCount++;
						Sfx.Play("whoosh", 0.35f, 0.7f);
						FinishScript();
						return;
					}
					state = State.Script;
					scriptFinishing = true;
					return;
				}
				FinishScript();
				return;
			}
			state = State.Script;
		}

		void ScriptTick() {
			Glide();
			ApplyCellChanges();
			if (sh.Pending == ScriptHost.Fight) {	// the script asked for a fight
				// Setting Pending to -1 marks a script-started fight, the flag ScriptFightOver
				// checks for.
				sh.Pending = -1;
				StartFightForScript();
				return;
			}
			if (sh.Pending == ScriptHost.Key) {
				string one;
				if (IsOneLiner(out one)) {
					// A one-liner mid-walk floats over the world and the step
					// carries on.
					if (one != lastFlash || Time.unscaledTime - lastFlashAt > 0.8f) {
						Float(one, new Vector2(640, Mathf.Clamp(scriptTop - 34f, 40f, 250f)),
							new Color(0.75f, 0.9f, 1f), scriptTop < 250f);
						Sfx.Play("whoosh", 0.3f, 0.7f);
						lastFlash = one; lastFlashAt = Time.unscaledTime;
						flashCount++;
					}
					sh.KeyAnswer = 0x8D;	// answer the key wait with Enter
					sh.Release();
					return;
				}
			}
			if (sh.Finished && !scriptFinishing) {
				// A finished script with text the player has not seen waits for the player.
				// Otherwise it finishes now.
				if (sh.Unseen && sh.Error == null) scriptFinishing = true;
				else FinishScript();
			}
		}

		/// <summary>Start the fight a script asked for, against what its last text names.</summary>
		void StartFightForScript() {
			string theme = sh.LastText != null ? sh.LastText.Trim() : "";
			// When the bestiary knows nothing matching the last text, the fight starts with no
			// name and no type.
			var type = theme.Length > 0 ? Bestiary.ForText(theme) : null;
			state = State.Explore;
			StartCombat(type != null ? theme : null, type);
		}

		/// <summary>When a script started the fight, hands the result back to it.</summary>
		void ScriptFightOver(bool won) {
			// This acts only while a script-started fight is pending. The party is written back so
			// the script reads the state after the fight.
			if (sh == null || sh.Pending != -1) return;
			sh.FightWon = won;
			for (int i = 0; i < party.Length; i++) WriteMember(i, party[i]);	// the script reads the party back
			state = State.Script;
			sh.Release();
		}

		void AbortScript() {
			// The abort goes through the host, and only while the thread is alive.
			if (sh != null && ScriptRunning) sh.Abort();
			scriptFinishing = false;
		}

		void FinishScript() {
			scriptFinishing = false;
			scriptTop = 250f;
			var place = scriptPlace;
			scriptPlace = null;
			// The join waits at most 200 ms, so the thread can still be alive after it.
			if (scriptThread != null) scriptThread.Join(200);
			if (sh.Error != null) Debug.LogWarning("Script error: " + sh.Error.Message);
			ApplyCellChanges();
			// What the script said goes to the log.
			string said = sh.Snapshot().Replace("\n", " ").Trim();
			// Logged text is cut to 220 characters.
			if (said.Length > 0) Say(said.Length > 220 ? said.Substring(0, 220) + "..." : said);
			// The party is read back before the position registers are used.
			SyncFromVm();
			int mapNo = map.id - 70;
			int newMapNo = vm.R[DwVm.RMap], wy = vm.R[DwVm.RY], wx = vm.R[DwVm.RX], wf = vm.R[DwVm.RFacing] & 3;
			// Only VM maps 0 to 39, that is map ids 70 to 109, are followed. Their rows are
			// flipped back the same way SyncToVm flipped them.
			if (newMapNo != mapNo && newMapNo < 40) {
				// The scripts moved us to another map: load it and place the
				// party where they stand.
				int ni = Array.FindIndex(file.maps, m => m.id == 70 + newMapNo);
				if (ni >= 0) {
					var nm = file.maps[ni];
					vm.LoadMap(newMapNo);
					LoadMap(ni, Mathf.Clamp(wx, 0, nm.width - 1), Mathf.Clamp(nm.height - 1 - wy, 0, nm.height - 1));
					dir = wf; targetYaw = yaw = wf * 90f;
					cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
					cam.transform.position = targetPos;
					Sfx.Play("whoosh", 0.4f, 0.6f);
					state = State.Explore;
					Autosave();
					return;
				}
			}
			// Adopt a same-map move, without an encounter roll.
			int cx = Mathf.Clamp(wx, 0, map.width - 1), cy = Mathf.Clamp(map.height - 1 - wy, 0, map.height - 1);
			if (cx != gx || cy != gy) {
				gx = cx; gy = cy;
				targetPos = EyePos(gx, gy);
				cam.transform.position = targetPos;
				Reveal();
			}
			if (state == State.Script) state = State.Explore;
			// AfterScript gets the place saved before scriptPlace was cleared.
			AfterScript(place);
		}
}
}
