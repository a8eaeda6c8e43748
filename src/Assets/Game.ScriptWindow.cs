/*
 * Runs the on-screen window for a running script and tidies the map after a script ends.
 * DrawScript runs on each GUI pass: it first routes input through ScriptKeys, then lays out the
 * script text and turns menu lines, shop rows and manual references into clickable rows. It
 * answers the prompt that sh is waiting on by setting KeyAnswer, YesAnswer or LineAnswer and then
 * calling Release. After a script, AfterScript and RefreshQuiet test each place's event against
 * the live state with WouldSpeak, and GoQuiet retires any place that would no longer speak.
 * NoteCellChange queues cell edits under a lock, and ApplyCellChanges later writes them into the
 * map data.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars {
public partial class Game : MonoBehaviour {
    /// <summary>
    /// Called with the place whose script just ran. A chest flagged for storing is retired
    /// silently. A kind 4, 5 or 6 place whose event ran without error or speech, and was not the
    /// event already armed, is retired with a message. The exception is an event that would speak
    /// from any direction (-1) but not from scriptStepDir: that place stays and the player is told
    /// to try another side.
    /// </summary>
    void AfterScript(Place visited) {
        if (chestToStore) {
            chestToStore = false;
            // The Contains check skips a place that an earlier step has already removed from
            // places.
            if (visited != null && visited.kind == 5 && places.Contains(visited)) GoQuiet(visited, false);
        }
        if (visited != null && sh.Error == null && !sh.Spoke && scriptArmedBefore != visited.ev && places.Contains(visited)) {
            // Kind 5 places with sub 9 are left out here, because GoQuiet returns at once for
            // them.
            if ((visited.kind == 4 || visited.kind == 5 || visited.kind == 6) && (visited.kind != 5 || visited.sub != 9)) {
                byte[] state = LiveState();
                if (state != null && !WouldSpeak(state, visited.ev, visited.x, visited.y, scriptStepDir) && WouldSpeak(state, visited.ev, visited.x, visited.y, -1))
                    Say("Nothing happens from this side.");
                else GoQuiet(visited, true);
            }
        }
        // A full re-scan runs only when a place was visited or the script spoke, because either
        // can change what other events would do.
        if (visited != null || sh.Spoke) RefreshQuiet();
    }
    /// <summary>
    /// Takes one of two paths. A kind 5 "Treasure" becomes a sub 9 "Chest" and stays in places, so
    /// any later call returns at the first check. Any other place is removed from places and from
    /// the placeAt index, keyed y*width+x (width 32, x 3, y 2 gives key 67). A kind 5 loses its
    /// whole root object; other kinds keep their root, lose only their text labels and are recorded
    /// in quietPlaces.
    /// </summary>
    void GoQuiet(Place p, bool say) {
        if (p.kind == 5 && p.sub == 9) return;
        if (p.kind == 5 && p.label == "Treasure") {
            p.sub = 9;
            p.label = "Chest";
            if (p.marker != null) { Destroy(p.marker); p.marker = null; }
            // Marks the hot-place state dirty and redraws the minimap so the renamed chest shows
            // at once.
            hotDirty = true;
            RebuildMinimap();
            return;
        }
        places.Remove(p);
        placeAt.Remove(p.y * map.width + p.x);
        if (p.kind != 5) quietPlaces.Add(p);
        if (p.marker != null) { Destroy(p.marker); p.marker = null; }
        if (p.root != null) {
            if (p.kind == 5) { Destroy(p.root); p.root = null; }
            else {
                foreach (TextMesh label in p.root.GetComponentsInChildren<TextMesh>())
                    if (label != null) Destroy(label.gameObject);
            }
        }
        if (say && p.kind == 4) Say("The " + p.label.ToLowerInvariant() + " has nothing more to say.");
        hotDirty = true;
        // Drops the hover reference so the retired place can no longer be targeted.
        if (hot == p) hot = null;
        RebuildMinimap();
    }
    void RefreshQuiet() {
        // Returns without work when scripts are off or running, when no map is loaded, or when no
        // places remain.
        if (!ScriptsOn || ScriptRunning || map == null || places.Count == 0) return;
        byte[] state = LiveState();
        if (state == null) return;
        // Several places can share one event, so each ev is probed with WouldSpeak only once per
        // pass and the answer is reused.
        Dictionary<int, bool> speaks = new Dictionary<int, bool>();
        // Walks backwards because GoQuiet removes entries from places during the loop.
        for (int i = places.Count - 1; i >= 0; i--) {
            Place p = places[i];
            if ((p.kind != 4 && p.kind != 5 && p.kind != 6) || (p.kind == 5 && p.sub == 9)) continue;
            bool will;
            if (!speaks.TryGetValue(p.ev, out will)) speaks[p.ev] = will = WouldSpeak(state, p.ev, p.x, p.y, -1);
            if (!will) GoQuiet(p, false);
        }
    }
    /// <summary>
    /// Encodes a key as its ASCII value with the high bit set, and returns 0 for any key that has
    /// no mapping. Typed characters are upper-cased first, so 'a' becomes 65 | 128 = 193. Return
    /// and keypad Enter share the value 141.
    /// </summary>
    static int KeyCodeFor(Event e) {
        if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) return 141;
        if (e.keyCode == KeyCode.Escape) return 155;
        if (e.keyCode == KeyCode.Space) return 160;
        // A KeyDown with KeyCode.None and a character is the character part of a typed key.
        if (e.keyCode == KeyCode.None && e.character != 0) return 128 | char.ToUpperInvariant(e.character);
        return 0;
    }
    /// <summary>
    /// The window hides only when sh waits on nothing or on a press-to-continue, no finish is
    /// pending and the text fits on one line.
    /// </summary>
    bool ScriptWindowHidden() {
        if (scriptFinishing || (sh.Pending != 1 && sh.Pending != 0)) return false;
        string line;
        return IsOneLiner(out line);
    }
    bool IsOneLiner(out string text) {
        // Carriage returns are removed before the newline test, so text with CRLF endings still
        // counts as one line when it has no other breaks.
        text = sh.Snapshot().Replace("\r", "").Trim();
        return sh.Title.Length == 0 && text.Length > 0 && text.Length <= 48 && text.IndexOf('\n') < 0;
    }
    /// <summary>
    /// Checks happen in a fixed order, and an earlier check that consumes the event ends the
    /// method. An open manual paragraph closes on any press. Then a left click on a paragraph link
    /// opens it. Then a press-to-continue or finishing state takes any press. Only after that are
    /// key, menu and yes/no prompts answered from KeyCodeFor.
    /// </summary>
    void ScriptKeys() {
        if (Time.frameCount == scriptFrame) { if (Event.current.type == EventType.KeyDown) Event.current.Use(); return; }    // the key that walked in answers nothing, nor types
        Event e = Event.current;
        int pending = sh.Pending;
        // && binds tighter than ||, so anyPress is any mouse-down, or a key-down that has either a
        // key code or a character.
        bool anyPress = e.type == EventType.MouseDown || e.type == EventType.KeyDown && (e.keyCode != KeyCode.None || e.character != 0);
        if (paraOpen > 0) {
            if (anyPress) { e.Use(); paraOpen = 0; }
            return;
        }
        if (e.type == EventType.MouseDown && e.button == 0) {
            foreach (ParaLink link in paraLinks) {
                Rect r = link.rect;
                if (r.Contains(e.mousePosition)) { e.Use(); paraOpen = link.n; return; }
            }
        }
        if ((pending == 1 || scriptFinishing) && anyPress) {
            e.Use();
            if (scriptFinishing) { FinishScript(); return; }
            // A continue prompt gets 141, the same value KeyCodeFor gives for Return.
            sh.KeyAnswer = 141;
            sh.Release();
            return;
        }
        // Line-entry prompts (pending 4) are left to the text field that DrawScript builds.
        if (e.type != EventType.KeyDown || scriptFinishing || pending == 4) return;
        int code = KeyCodeFor(e);
        if (code == 0) return;
        if (pending == 1 || pending == 3) { e.Use(); sh.KeyAnswer = code; sh.Release(); return; }
        if (pending == 2) {
            // The low seven bits recover the upper-case letter. Y or Return answers yes, and N or
            // Escape answers no. Any other key is ignored and not consumed.
            int letter = code & 127;
            if (letter == 'Y' || code == 141) { e.Use(); sh.YesAnswer = true; sh.Release(); return; }
            if (letter == 'N' || code == 155) { e.Use(); sh.YesAnswer = false; sh.Release(); }
        }
    }
    static MonsterType Look(string name, Color c, int shape, float size) {
        return new MonsterType(name, 1, 1, 0, c, 0, size, shape);
    }
    /// <summary>
    /// Picks a portrait by searching the text seen so far for phrases. The first branch that
    /// matches wins, so text that mentions both "guard" and "armor" gets the Guard. Returns null
    /// for plain text and for unrecognised speakers.
    /// </summary>
    Speaker WhoIsSpeaking() {
        if (sh.Plain) return null;
        string seen = sh.SeenSoFar().ToLowerInvariant();
        // The "which item..." prompt returns no speaker, so the smith branch's "which item" can
        // match only when that phrase is not followed by "...".
        if (seen.Contains("who will get loot") || seen.Contains("which item...")) return null;
        string key = null, title = null;
        Color tint = Color.white;
        int shape = 1;
        float size = 1f;
        if (seen.Contains("black market")) {
            key = "fence"; title = "Black Marketeer"; tint = new Color(0.3f, 0.3f, 0.36f); shape = 3; size = 0.95f;
        } else if (seen.Contains("barkeep") || seen.Contains("bartender") || seen.Contains("bar life")) {
            key = "barkeep"; title = "Barkeep"; tint = new Color(0.78f, 0.5f, 0.3f); size = 1.05f;
        } else if (seen.Contains("wizard") || seen.Contains("scroll") || seen.Contains("mage ")) {
            key = "wizard"; title = "Wizard"; tint = new Color(0.55f, 0.35f, 0.88f); shape = 3;
        } else if (seen.Contains("healer") || seen.Contains("tend your wounds") || seen.Contains("good health")) {
            key = "healer"; title = "Healer"; tint = new Color(0.92f, 0.92f, 0.96f); shape = 3;
        } else if (seen.Contains("arena") || seen.Contains("guard")) {
            key = "guard"; title = "Guard"; tint = new Color(0.5f, 0.56f, 0.72f); size = 1.1f;
        } else if (seen.Contains("hand axe") || seen.Contains("broadsword") || seen.Contains("armor") || seen.Contains("which item")) {
            key = "smith"; title = "Merchant"; tint = new Color(0.72f, 0.32f, 0.26f); size = 1.1f;
        } else if (seen.Contains("slave market") || seen.Contains("trader") || seen.Contains("merchant")) {
            key = "trader"; title = "Trader"; tint = new Color(0.62f, 0.55f, 0.32f);
        }
        if (key == null) return null;
        Speaker s;
        // Speakers are cached by key, so each portrait is generated once.
        if (!speakers.TryGetValue(key, out s)) {
            MonsterType look = Look(title, tint, shape, size);
            s = new Speaker { name = title, look = look, art = ProceduralArt.MonsterPortrait(look) };
            speakers[key] = s;
        }
        return s;
    }
    /// <summary>
    /// Compares by reference against the weapon and the four worn slots (0 to 3).
    /// </summary>
    static bool IsEquipped(Hero h, Item it) {
        if (it == null) return false;
        if (h.Weapon == it) return true;
        for (int slot = 0; slot < 4; slot++) if (h.WornIn(slot) == it) return true;
        return false;
    }
    int ShopGold(string text) {
        Match m = GoldLine.Match(text);
        // With no gold line in the text, the party's own gold is used.
        if (!m.Success) return gold;
        return int.Parse(m.Groups[1].Value);
    }
    /// <summary>
    /// Builds the stat note and colour for a shop row. The ware is looked up by exact name first,
    /// then ignoring spaces and case ("Hand Axe" matches "handaxe"). A comparison is added only
    /// when the WhoHas match names a party member.
    /// </summary>
    void ShopStats(string ware, string text, out string stats, out Color col) {
        stats = "";
        col = new Color(0.78f, 0.8f, 0.85f);
        if (ware.StartsWith("Dragon Stone", StringComparison.OrdinalIgnoreCase)) {
            stats = "restores a character's Power";
            return;
        }
        byte[] rec;
        if (!itemTemplates.TryGetValue(ware, out rec)) {
            string squashed = ware.Replace(" ", "").ToLowerInvariant();
            foreach (KeyValuePair<string, byte[]> kv in itemTemplates) {
                if (kv.Key.Replace(" ", "").ToLowerInvariant() == squashed) { rec = kv.Value; break; }
            }
            if (rec == null) return;
        }
        Item item = ItemFromRecord(rec, 0);
        if (item == null) return;
        stats = item.Blurb;
        Match who = WhoHas.Match(text);
        Hero buyer = null;
        if (who.Success)
            buyer = Array.Find(party, p => p.name.Trim().Length > 0 && who.Groups[1].Value.IndexOf(p.name.Trim(), StringComparison.Ordinal) >= 0);
        if (buyer == null) return;
        if (item.isWeapon) {
            // Compares average damage. A 2-8 weapon (average 5) against a worn 1-4 (average 2.5)
            // gives "+2.5", shown green because it is above 0.05.
            float diff = (item.dmin + item.dmax) * 0.5f - (buyer.Weapon.dmin + buyer.Weapon.dmax) * 0.5f;
            stats = stats + "   " + (diff >= 0f ? "+" : "") + diff.ToString("0.#") + " vs " + buyer.Weapon.Title;
            col = diff > 0.05f ? new Color(0.55f, 0.9f, 0.55f) : diff < -0.05f ? new Color(0.95f, 0.6f, 0.5f) : col;
            if (buyer.str < item.strReq) {
                stats = stats + "  (too heavy)";
                col = new Color(0.95f, 0.6f, 0.5f);
            }
        } else if (item.isArmor) {
            Item worn = buyer.WornIn(item.ArmorSlot);
            int had = worn != null ? worn.ac : 0;
            int diff = item.ac - had;
            // The stats text and the comparison are joined by three spaces; DrawScript later
            // splits on that separator.
            stats = stats + "   " + (diff >= 0 ? "+" : "") + diff + " vs " + (worn != null ? worn.Title : "no " + Item.SlotNames[item.ArmorSlot]);
            col = diff > 0 ? new Color(0.55f, 0.9f, 0.55f) : diff < 0 ? new Color(0.95f, 0.6f, 0.5f) : col;
        }
    }
    void DrawScript() {
        ScriptKeys();
        paraLinks.Clear();
        string text = sh.Snapshot();
        Speaker speaker = WhoIsSpeaking();
        // The narrow, centred layout is for a short, untitled, single-line yes/no prompt with no
        // speaker.
        bool narrow = speaker == null && sh.Pending == 2 && sh.Title.Length == 0 && text.Trim().Length < 120 && text.Trim().IndexOf('\n') < 0;
        float width = narrow ? 700f : 1060f;
        float left = speaker != null ? 230f : 24f;
        float textW = width - left - 24f;
        GUIStyle style = new GUIStyle(body) { fontSize = 20, wordWrap = true, alignment = narrow ? TextAnchor.UpperCenter : TextAnchor.UpperLeft };
        // Height is the measured text plus 150 (plus 40 for a title). It is held to at least 300
        // with a portrait, 170 when narrow or 220 otherwise, and to at most 500. The box is
        // centred on x 640, and its bottom sits at 552.
        float height = Mathf.Clamp(style.CalcHeight(new GUIContent(text), textW) + 150f + (sh.Title.Length > 0 ? 40 : 0), speaker != null ? 300 : narrow ? 170 : 220, 500f);
        Rect box = new Rect(640f - width * 0.5f, 552f - height, width, height);
        scriptTop = box.y;
        Box(box);
        Box(box);
        if (speaker != null) {
            Rect art = new Rect(box.x + 20f, box.y + 18f, 190f, Mathf.Min(height - 90f, 236f));
            GUI.color = new Color(0.45f, 0.3f, 0.12f, 1f);
            GUI.DrawTexture(new Rect(art.x - 4f, art.y - 4f, art.width + 8f, art.height + 8f), white);
            GUI.color = new Color(0.2f, 0.12f, 0.1f, 1f);
            GUI.DrawTexture(art, white);
            GUI.color = new Color(0.55f, 0.32f, 0.12f, 0.55f);
            GUI.DrawTexture(new Rect(art.x, art.y + art.height * 0.55f, art.width, art.height * 0.45f), white);
            GUI.color = Color.white;
            GUI.DrawTexture(art, speaker.art, ScaleMode.ScaleToFit, true);
            GUIStyle nameStyle = new GUIStyle(bold) { alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(art.x - 4f, art.yMax + 8f, art.width + 8f, 28f), speaker.name, nameStyle);
        }
        float top = box.y + 14f;
        if (sh.Title.Length > 0) {
            GUI.Label(new Rect(box.x + left, top, textW, 34f), sh.Title, bold);
            top += 40f;
        }
        int pending = sh.Pending;
        HashSet<char> menuKeys = new HashSet<char>();
        bool pickHero = false;
        // Collects the letters that the menu accepts. A Range entry from 'A' to 'D' adds A, B, C
        // and D. A Party entry only changes the footer hint.
        if (pending == 3 && sh.MenuSpec != null) {
            foreach (DwMenuEntry entry in sh.MenuSpec.Entries) {
                if (entry.Kind == DwMenuKind.Party) pickHero = true;
                else if (entry.Kind == DwMenuKind.Key && entry.Lo >= 'A' && entry.Lo <= 'Z') menuKeys.Add((char)entry.Lo);
                else if (entry.Kind == DwMenuKind.Range && entry.Lo >= 'A' && entry.Hi <= 'Z')
                    for (int k = entry.Lo; k <= entry.Hi; k++) menuKeys.Add((char)k);
            }
        }
        bool anyOption = false;
        HashSet<char> usedKeys = new HashSet<char>();
        string[] lines = text.Split('\n');
        // firstOption ends up just after the last prompt line (ending in "...", ":" or "?") that
        // is followed by a line starting with a letter that is not itself a prompt. Lines before
        // it never get guessed letter keys.
        int firstOption = 0;
        Func<string, bool> isPrompt = x => x.EndsWith("...") || x.EndsWith(":") || x.EndsWith("?");
        for (int i = 0; i < lines.Length; i++) {
            if (!isPrompt(lines[i].Trim())) continue;
            for (int j = i + 1; j < lines.Length; j++) {
                string next = lines[j].Trim();
                if (next.Length > 0 && char.IsLetter(next[0]) && !isPrompt(next)) { firstOption = i + 1; break; }
            }
        }
        float viewH = Mathf.Max(80f, box.yMax - 70f - top);
        float contentH = 0f;
        // Empty lines are measured as a space so that they still take up height.
        foreach (string line in lines) contentH += style.CalcHeight(new GUIContent(line.Length == 0 ? " " : line), textW);
        bool scrolls = contentH > viewH;
        Rect view = new Rect(box.x + left, top, textW, viewH);
        if (scrolls && Event.current.type == EventType.ScrollWheel && view.Contains(Event.current.mousePosition)) {
            // Each wheel step scrolls 20 pixels, clamped between the top of the text and its last
            // full view.
            scriptScroll = Mathf.Clamp(scriptScroll + Event.current.delta.y * 20f, 0f, contentH - viewH);
            Event.current.Use();
        }
        // The scroll is clamped again on every pass, because the text can shrink between passes.
        scriptScroll = scrolls ? Mathf.Clamp(scriptScroll, 0f, contentH - viewH) : 0f;
        Hero seller = null;
        if (text.Contains("Sell which item") || text.Contains("Examine which item")) {
            Match who = WhoHas.Match(text);
            if (who.Success)
                seller = Array.Find(party, h => h.name.Trim().Length > 0 && who.Groups[1].Value.IndexOf(h.name.Trim(), StringComparison.Ordinal) >= 0);
        }
        List<Hero> owners = null;
        // Finds whose inventory a lettered list shows. A hero matches only if every listed letter
        // indexes an item of the same title. At least two rows are required, so a single row
        // cannot match by chance, and several heroes may still match.
        if (seller == null && pending == 3) {
            Regex itemLine = new Regex("^\\s*\\[?[A-Za-z]?\\]?\\s*([A-Z])\\)-?\\s*(.+?)\\.?\\s*$");
            List<KeyValuePair<int, string>> listed = new List<KeyValuePair<int, string>>();
            foreach (string line in lines) {
                Match m = itemLine.Match(line);
                if (m.Success) listed.Add(new KeyValuePair<int, string>(m.Groups[1].Value[0] - 'A', m.Groups[2].Value.Trim()));
            }
            if (listed.Count >= 2) {
                foreach (Hero h in party) {
                    bool matches = true;
                    foreach (KeyValuePair<int, string> entry in listed) {
                        if (entry.Key < 0 || entry.Key >= h.items.Count || !string.Equals(h.items[entry.Key].Title.TrimEnd('.'), entry.Value.TrimEnd('.'), StringComparison.OrdinalIgnoreCase)) {
                            matches = false;
                            break;
                        }
                    }
                    if (matches) {
                        if (owners == null) owners = new List<Hero>();
                        owners.Add(h);
                    }
                }
            }
        }
        // Rows start above the view by the scroll amount, and the group clips them to the view.
        float rowY = -scriptScroll;
        GUI.BeginGroup(view);
        for (int i = 0; i < lines.Length; i++) {
            string line = lines[i];
            GUIContent content = new GUIContent(line.Length == 0 ? " " : line);
            float lineH = style.CalcHeight(content, textW);
            Rect row = new Rect(0f, rowY, textW, lineH);
            char key = '\0';
            string shown = line;
            if (pending == 3) {
                // A line that starts with an explicit "X) " gives its key directly.
                Match lead = Regex.Match(line, "^\\s*([A-Za-z0-9])\\)\\s");
                if (lead.Success) key = char.ToUpperInvariant(lead.Groups[1].Value[0]);
                else {
                    string trimmed = line.Trim();
                    if (i >= firstOption && trimmed.Length > 0 && char.IsLetter(trimmed[0]) && trimmed.Length < 40 && !trimmed.EndsWith("...") && !trimmed.EndsWith(":") && !trimmed.EndsWith("?")) {
                        char first = char.ToUpperInvariant(trimmed[0]);
                        // usedKeys.Add lets each letter claim only the first eligible line that
                        // starts with it.
                        if (menuKeys.Contains(first) && usedKeys.Add(first)) {
                            key = first;
                            shown = "[" + first + "]  " + trimmed;
                        }
                    }
                }
            }
            if (key != 0) {
                anyOption = true;
                if (row.Contains(Event.current.mousePosition)) {
                    GUI.color = new Color(1f, 0.9f, 0.4f, 0.22f);
                    GUI.DrawTexture(row, white);
                    GUI.color = Color.white;
                }
                if (GUI.Button(row, GUIContent.none, GUIStyle.none)) {
                    // Uses the same high-bit encoding as KeyCodeFor, so a click answers just like
                    // a typed key.
                    sh.KeyAnswer = 128 | key;
                    sh.Release();
                }
            }
            Match para = ParaRef.Match(line);
            Match shop = key != 0 ? ShopLine.Match(line) : null;
            if (shop != null && shop.Success) {
                // When group 4 matches, the row is priceless and is never shown as affordable.
                bool priceless = shop.Groups[4].Success;
                int price = priceless ? 0 : int.Parse(shop.Groups[3].Value);
                bool affordable = !priceless && price <= ShopGold(text);
                GUIStyle priceStyle = new GUIStyle(style) { alignment = TextAnchor.UpperRight, wordWrap = false };
                priceStyle.normal.textColor = affordable ? new Color(1f, 0.86f, 0.35f) : new Color(0.55f, 0.5f, 0.45f);
                GUIStyle wareStyle = new GUIStyle(style) { wordWrap = false };
                if (!affordable) wareStyle.normal.textColor = new Color(0.55f, 0.55f, 0.58f);
                GUI.Label(new Rect(row.x, row.y, 44f, lineH), "[" + shop.Groups[1].Value + "]", wareStyle);
                GUI.Label(new Rect(row.x + 52f, row.y, 260f, lineH), shop.Groups[2].Value.Trim(), wareStyle);
                string stats;
                Color statsCol;
                ShopStats(shop.Groups[2].Value.Trim(), text, out stats, out statsCol);
                if (seller != null) {
                    int slot = char.ToUpperInvariant(shop.Groups[1].Value[0]) - 'A';
                    if (slot >= 0 && slot < seller.items.Count && IsEquipped(seller, seller.items[slot])) {
                        // An equipped item keeps only the blurb in front of the three-space
                        // separator, and the comparison is replaced by EQUIPPED.
                        int cut = stats.IndexOf("   ", StringComparison.Ordinal);
                        stats = "EQUIPPED" + (cut > 0 ? "   " + stats.Substring(0, cut) : "");
                        statsCol = new Color(0.55f, 0.95f, 0.6f);
                    }
                }
                if (stats.Length > 0) {
                    GUIStyle statsStyle = new GUIStyle(small) { wordWrap = false };
                    statsStyle.normal.textColor = affordable ? statsCol : new Color(0.5f, 0.5f, 0.52f);
                    GUI.Label(new Rect(row.x + 320f, row.y + 4f, textW - 480f, lineH), stats, statsStyle);
                }
                GUI.Label(new Rect(row.xMax - 150f, row.y, 150f, lineH), priceless ? "priceless" : price + " gold", priceStyle);
                GUI.color = new Color(1f, 1f, 1f, 0.07f);
                GUI.DrawTexture(new Rect(row.x, row.yMax - 1f, row.width, 1f), white);
                GUI.color = Color.white;
            } else if (para.Success && ParagraphText(int.Parse(para.Groups[1].Value)) != null) {
                int n = int.Parse(para.Groups[1].Value);
                // The hit rectangle is stored in screen coordinates, because ScriptKeys tests
                // clicks outside the group. ScriptKeys runs before paraLinks is cleared, so a
                // click is tested against the previous pass's links.
                Rect hit = new Rect(view.x + row.x, view.y + row.y, textW, lineH);
                paraLinks.Add(new ParaLink { rect = hit, n = n });
                bool over = row.Contains(Event.current.mousePosition);
                if (over) {
                    GUI.color = new Color(1f, 0.9f, 0.4f, 0.18f);
                    GUI.DrawTexture(row, white);
                    GUI.color = Color.white;
                }
                GUIStyle linkStyle = new GUIStyle(style);
                linkStyle.normal.textColor = over ? new Color(1f, 0.95f, 0.6f) : new Color(1f, 0.82f, 0.35f);
                GUI.Label(row, line.TrimEnd() + "   (click to read it here)", linkStyle);
            } else {
                if (owners != null && key != 0) {
                    int slot = key - 'A';
                    int equipped = 0;
                    foreach (Hero h in owners)
                        if (slot >= 0 && slot < h.items.Count && IsEquipped(h, h.items[slot])) equipped++;
                    // "(EQUIPPED)" shows when every matching owner has that slot equipped, and
                    // "(equipped?)" when only some do.
                    if (equipped > 0) shown = shown.TrimEnd() + (equipped == owners.Count ? "   (EQUIPPED)" : "   (equipped?)");
                }
                GUI.Label(row, shown == line ? content : new GUIContent(shown), style);
            }
            rowY += lineH;
        }
        GUI.EndGroup();
        GUIStyle hint = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
        hint.normal.textColor = new Color(0.9f, 0.8f, 0.5f);
        Rect foot = new Rect(box.x + left, box.yMax - 66f, textW, 52f);
        if (scriptFinishing || pending == 1) {
            GUI.Label(foot, "(press any key or click)", hint);
        } else if (pending == 3) {
            GUI.Label(foot, anyOption ? (scrolls ? "(click an option, or press the key shown; mouse wheel scrolls the list)" : "(click an option, or press the key shown)") : pickHero ? "(press the hero's number)" : "(press a key)", hint);
        } else if (pending == 2) {
            float buttonW = 250f;
            float gap = 40f;
            float buttonX = foot.x + (textW - (2f * buttonW + gap)) * 0.5f;
            if (GUI.Button(new Rect(buttonX, foot.y, buttonW, 48f), "Yes  (Y)", button)) {
                sh.YesAnswer = true;
                sh.Release();
            }
            if (GUI.Button(new Rect(buttonX + buttonW + gap, foot.y, buttonW, 48f), "No  (N)", button)) {
                sh.YesAnswer = false;
                sh.Release();
            }
        } else if (pending == 4) {
            GUI.SetNextControlName("scriptline");
            typedLine = GUI.TextField(new Rect(foot.x + 60f, foot.y + 4f, 400f, 40f), typedLine, Mathf.Max(1, sh.MaxLine), button);
            GUI.FocusControl("scriptline");
            bool enter = Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
            // The non-short-circuit | draws the OK button on every pass, even on a pass where
            // Enter has already submitted the line.
            if (GUI.Button(new Rect(foot.x + 480f, foot.y, 180f, 48f), "OK", button) | enter) {
                sh.LineAnswer = typedLine;
                typedLine = "";
                sh.Release();
            }
        }
        // The paragraph overlay is drawn last so that it lies over the script window.
        if (paraOpen > 0) DrawParagraph();
    }
    void DrawParagraph() {
        string text = ParagraphText(paraOpen) ?? "";
        // The shade rectangle reaches well beyond the 1280-by-720 layout so that it covers the
        // whole screen.
        GUI.DrawTexture(new Rect(-2000f, -10f, 5300f, 740f), shadeTex);
        GUIStyle style = new GUIStyle(body) { fontSize = 19, wordWrap = true };
        float width = 860f;
        // The box is capped at 660 high and centred on y 360; longer text is cut off by the label.
        float height = Mathf.Min(style.CalcHeight(new GUIContent(text), width - 60f) + 120f, 660f);
        Rect box = new Rect(640f - width * 0.5f, 360f - height * 0.5f, width, height);
        Box(box);
        Box(box);
        GUI.Label(new Rect(box.x + 30f, box.y + 14f, width - 60f, 34f), "Manual, paragraph " + paraOpen, bold);
        GUI.Label(new Rect(box.x + 30f, box.y + 56f, width - 60f, height - 100f), text, style);
        GUIStyle hint = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
        hint.normal.textColor = new Color(0.9f, 0.8f, 0.5f);
        GUI.Label(new Rect(box.x, box.yMax - 36f, width, 28f), "(press any key or click to close)", hint);
    }
    public void NoteCellChange(int mapNo, int x, int y, byte b0, byte b1, byte b2) {
        // The lock stops queueing here from colliding with ApplyCellChanges, which empties the
        // same list.
        lock (cellChanges) {
            cellChanges.Add(new CellChange { map = mapNo, x = x, y = y, b0 = b0, b1 = b1, b2 = b2 });
        }
    }
    /// <summary>
    /// Takes the queued changes under the lock and applies them outside it. Bytes are written into
    /// whichever map they name. The dungeon is rebuilt, and true returned, only when the current
    /// map was touched.
    /// </summary>
    bool ApplyCellChanges() {
        CellChange[] changes;
        lock (cellChanges) {
            if (cellChanges.Count == 0) return false;
            changes = cellChanges.ToArray();
            cellChanges.Clear();
        }
        bool touchedCurrent = false;
        foreach (CellChange c in changes) {
            // Maps are found by id 70 plus the reported map number. A change that names a missing
            // map, or is out of range, is dropped.
            MapData m = Array.Find(file.maps, mm => mm.id == 70 + c.map);
            if (m == null || c.x < 0 || c.x >= m.width) continue;
            // y counts from the bottom, so on a map 16 high, y 0 is stored in row 15.
            int row = m.height - 1 - c.y;
            if (row < 0 || row >= m.height) continue;
            // Each cell takes three bytes, so the offset is the cell index times 3.
            int at = (row * m.width + c.x) * 3;
            m.cells[at] = c.b0;
            m.cells[at + 1] = c.b1;
            m.cells[at + 2] = c.b2;
            if (m == map) touchedCurrent = true;
        }
        if (touchedCurrent) RebuildDungeon();
        return touchedCurrent;
    }
}
}
