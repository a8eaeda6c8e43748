#!/usr/bin/env python3
# Writes maps.json and scripts.bytes (DWSC v1, read by DwData.Load) from the maps and events below, so the two agree.
import json, os, struct

# ---- text: 5-bit codes, 30 = next letter upper case, 31 = a 6-bit escape to table entries 30..93; 13 is a new line
DIRECT, ESCAPED = " etaoinsrhldcumwyfgpbvkjxqz.,", "\r'\"!?-:;()$0123456789"
CHARS = (b"\0" + DIRECT.encode() + ESCAPED.encode()).ljust(128, b"\0")

def T(s):
    bits = []
    put = lambda v, n: bits.extend((v >> (n - 1 - i)) & 1 for i in range(n))
    for ch in s.replace("\n", "\r"):
        if ch.isupper(): put(30, 5); ch = ch.lower()
        if ch in DIRECT: put(DIRECT.index(ch) + 1, 5)
        else: put(31, 5); put(ESCAPED.index(ch), 6)
    put(0, 5)
    bits += [0] * (-len(bits) % 8)
    return bytes(sum(b << (7 - i) for i, b in enumerate(bits[k:k + 8])) for k in range(0, len(bits), 8))

# ---- code: ints are bytes, bytes are text, a str defines a label, at(label) is its 16-bit offset, pad(n) fills to n
at = lambda name: ("@", name)
pad = lambda n: ("pad", n)

def asm(items, base=0):
    out, labels, fix = bytearray(), {}, []
    def emit(it):
        if isinstance(it, int): out.append(it)
        elif isinstance(it, bytes): out.extend(it)
        elif isinstance(it, str): labels[it] = base + len(out)
        elif it[0] == "pad": out.extend(b"\x59" * (it[1] - len(out)))
        elif it[0] == "@": fix.append((len(out), it[1])); out.extend(b"\0\0")
        else: [emit(x) for x in it]
    emit(items)
    for p, name in fix: struct.pack_into("<H", out, p, labels[name])
    return bytes(out)

# ---- the opcodes used here (src/Assets/Scripts/Vm/DwVm.cs); R is the register file, A:B the accumulator, X the index
WIDE, NARROW, POPDS, LDX, LDA, LDAR, LDAW, LDAIX, LDAFAR = 0x00, 0x01, 0x03, 0x06, 0x09, 0x0a, 0x0c, 0x0e, 0x0f
CLR, STA, FARST, MOV, SETR, TAX, INC, INX, DECA, SHL = 0x11, 0x12, 0x17, 0x19, 0x1a, 0x21, 0x23, 0x25, 0x27, 0x2a
ADD, ADDI, SUB, SUBI, ANDI, CMPR, CMPI = 0x2f, 0x30, 0x31, 0x32, 0x38, 0x3d, 0x3e
JNC, JC, JZ, JNZ = 0x41, 0x42, 0x44, 0x45
SEC, CLC, JMP, CALL, RET, POPA, PUSHA, FAR, FARRET, END = 0x4b, 0x4c, 0x52, 0x53, 0x54, 0x55, 0x56, 0x58, 0x59, 0x5a
CLEAREV, EACHPC, PCLD, PCST, PCBITOFF = 0x5b, 0x5c, 0x5d, 0x5e, 0x60
EACHITEM, GIVE, TAKE, ITEMLD, GETCELL, SETCELL = 0x63, 0x64, 0x67, 0x68, 0x6f, 0x70
CLS, SAYCLS, SAY, SAYDS, PCNAME, NAMEIT, NAMEDS, NUM, NUM32, CHAR = 0x76, 0x77, 0x78, 0x79, 0x7d, 0x7e, 0x7f, 0x81, 0x82, 0x83
KEY, MENU, YESNO, LINE, TEST, ESC = 0x88, 0x89, 0x8c, 0x8d, 0x99, 0x9b
say, page = lambda s: [SAY, T(s)], lambda s: [SAYCLS, T(s)]              # page clears the window first
FIGHT, DOOR, PARA, SHOP, HEAL = [FAR, 3, 0, 0], [FAR, 8, 6, 0], [FAR, 8, 21, 0], [FAR, 10, 0, 0], [FAR, 17, 0, 0]
LOOT = [FAR, 11, 15, 0]

# ---- library routines, run when the host leaves a far call to the VM. The caller's frame is popped into R[0x70]
# (a word: where its inline operands start) and R[0x72] (its resource), and pushed back pointing past them.
FRAME_IN = [NARROW, POPA, POPA, STA, 0x72, WIDE, POPA, STA, 0x70, NARROW]
FRAME_OUT = [PUSHA, NARROW, LDAR, 0x72, PUSHA, LDA, 0, PUSHA, FARRET]        # A (wide): where the caller goes on
ARG = lambda k: [LDX, k, LDAFAR, 0x70]                                       # A = inline byte k (a word when wide)
PAY = ["pay", MOV, 6, 0x7e, CLR, 6, WIDE, PCLD, 85, SUB, 0x76, STA, 0x7c, PCLD, 87, JC, at("paid"),
       TEST, JZ, at("poor"), DECA, PCST, 87, "paid", LDAR, 0x7c, PCST, 85, NARROW, MOV, 0x7e, 6, CLC, RET,
       "poor", NARROW, MOV, 0x7e, 6, SEC, RET]       # R76 gold from member 0, who holds the purse; carry: too poor

LIB = {
    3: [CLC, FARRET],                                                        # 0: a fight no host fought is won
    # 8: 6 a door: a 13-byte block (map, x, y, facing, 9 spare) and the question; 21 and 24 skip a paragraph number
    8: [pad(6), JMP, at("door"), pad(21), JMP, at("para"), JMP, at("para"),
        "door", FRAME_IN, LDAR, 0x72, PUSHA, POPDS, WIDE, LDAR, 0x70, ADDI, 13, 0, SAYDS, STA, 0x74, NARROW,
        YESNO, JNZ, at("stay"), [[ARG(k), STA, r] for k, r in enumerate((2, 1, 0, 3))],
        "stay", WIDE, LDAR, 0x74, FRAME_OUT,
        "para", FRAME_IN, WIDE, LDAR, 0x70, ADDI, 2, 0, FRAME_OUT],
    # 10: 0 a shop: the item data resource, 0, n, then n wares of 4 bytes (item number, price word, 0). It buys any
    # item for the price word at byte 4 of its record
    10: [FRAME_IN, ARG(2), STA, 0x73, ARG(0), PUSHA, POPDS,
         say("\n\nWho will buy?\nS) Sell something"), MENU, 0, 0, 1, at("list"), 0xd3, at("sell"), ESC, at("out"), 0xff,
         "list", CLS, say("The party has "), CALL, at("purse"), say(" gold. For sale:\n"), CLR, 0x74,
         "ware", LDAR, 0x74, ADDI, 0x41, CHAR, say(") "), CALL, at("rec"), ADDI, 11, 0, NAMEDS, say(" -- $"),
         CALL, at("price"), NUM, NARROW, say("\n"), INC, 0x74, LDAR, 0x74, CMPR, 0x73, JNZ, at("ware"),
         say("Buy which?"), MENU, 0, 0, 0x41, 0x5a, at("buy"), ESC, at("out"), 0xff,
         "buy", ANDI, 0x7f, SUBI, 0x41, STA, 0x74, CMPR, 0x73, JC, at("list"),
         CALL, at("price"), STA, 0x76, CALL, at("rec"), TEST, GIVE, JNZ, at("full"), NARROW, CALL, at("pay"),
         JC, at("dear"), page("Sold: "), CALL, at("rec"), ADDI, 11, 0, NAMEDS, NARROW, say("."), KEY, JMP, at("list"),
         "dear", TAKE, page("You cannot afford that."), KEY, JMP, at("list"),
         "sell", page("Who will sell?"), MENU, 0, 0, 1, at("pack"), ESC, at("out"), 0xff,
         "pack", CLS, PCNAME, say(" has "), CALL, at("purse"), say(" gold. Sell which item?\n"), EACHITEM, at("line"),
         MENU, 0, 0, 0x41, 0x5a, at("sold"), ESC, at("out"), 0xff,
         "sold", ANDI, 0x7f, SUBI, 0x41, STA, 7, CMPI, 12, JC, at("pack"), ITEMLD, 11, TEST, JZ, at("pack"),
         WIDE, ITEMLD, 4, STA, 0x76, NARROW, page("Sold: "), NAMEIT, say(" for "), WIDE, LDAR, 0x76, NUM, NARROW,
         say(" gold."), TAKE, MOV, 6, 0x7e, CLR, 6, WIDE, PCLD, 85, ADD, 0x76, PCST, 85, JNC, at("kept"),
         PCLD, 87, ADDI, 1, 0, PCST, 87, "kept", NARROW, MOV, 0x7e, 6, KEY, JMP, at("pack"),
         "line", LDAR, 7, ADDI, 0x41, CHAR, say(") "), NAMEIT, say(" -- $"), WIDE, ITEMLD, 4, NUM, NARROW, say("\n"), END,
         "purse", MOV, 6, 0x7e, CLR, 6, WIDE, PCLD, 85, STA, 0x78, PCLD, 87, STA, 0x7a,     # prints the party's gold
         NARROW, MOV, 0x7e, 6, NUM32, 0x78, RET,
         "full", NARROW, page("No one has room to carry it."), KEY, JMP, at("list"),
         "out", page("You leave the shop."), LDAR, 0x73, SHL, SHL, ADDI, 3, WIDE, ADD, 0x70, FRAME_OUT,
         "price", NARROW, LDAR, 0x74, SHL, SHL, ADDI, 4, TAX, WIDE, LDAFAR, 0x70, RET,      # A = price of ware R74
         "rec", NARROW, LDAR, 0x74, SHL, SHL, ADDI, 3, TAX, LDAFAR, 0x70, SHL, STA, 0x7c, CLR, 0x7d,  # A = its record
         WIDE, LDAW, 6, 0, ADD, 0x7c, STA, 0x7c, LDX, 0, LDAIX, 0x7c, RET, PAY],
    # 11: 15 loot: gold (word), the item data resource, 0, then item numbers each with 0 (1 once taken), 0xff.
    # Member 0 gets the gold (once), the first member with room each item; carry: something was left
    11: [pad(15), FRAME_IN, ARG(2), PUSHA, POPDS, CLR, 0x78, WIDE, ARG(0), TEST, JZ, at("items"), STA, 0x76,
         say("\nThere are "), NUM, say(" gold pieces inside."), LDA, 0, 0, FARST, 0x70,
         CLR, 6, PCLD, 85, ADD, 0x76, PCST, 85, JNC, at("items"), PCLD, 87, ADDI, 1, 0, PCST, 87,
         "items", NARROW, SETR, 0x74, 4,
         "item", LDAR, 0x74, TAX, LDAFAR, 0x70, CMPI, 0xff, JZ, at("done"), INX, LDAFAR, 0x70, TEST, JNZ, at("next"),
         LDAR, 0x74, TAX, LDAFAR, 0x70, SHL, STA, 0x7c, CLR, 0x7d, WIDE, LDAW, 6, 0, ADD, 0x7c, STA, 0x7c,
         LDX, 0, LDAIX, 0x7c, STA, 0x7a, NARROW, CLR, 6,                                   # R7a: the item's record
         "who", LDAR, 6, CMPR, 0x1f, JC, at("room"), WIDE, LDAR, 0x7a, TEST, GIVE, NARROW, JZ, at("got"), INC, 6,
         JMP, at("who"),
         "room", say("\nNo one has room for the "), WIDE, LDAR, 0x7a, ADDI, 11, 0, NAMEDS, NARROW, say("."), INC, 0x78,
         JMP, at("next"),
         "got", say("\nYou find: "), NAMEIT, say("."), LDAR, 0x74, TAX, INX, LDA, 1, FARST, 0x70,
         "next", INC, 0x74, INC, 0x74, JMP, at("item"),
         "done", LDAR, 0x74, WIDE, ADD, 0x70, ADDI, 1, 0, STA, 0x7c, NARROW, LDAR, 0x78, CMPI, 1, WIDE, LDAR, 0x7c,
         FRAME_OUT],
    # 17: 0 a healer: the offset where the caller goes on (word), the price (word)
    17: [FRAME_IN, WIDE, ARG(2), STA, 0x76, say("\nThe price is "), NUM, NARROW,
         say(" gold for the whole party. Agreed?"), YESNO, JNZ, at("no"), CALL, at("pay"), JC, at("broke"),
         EACHPC, at("mend"), say("\nHands that smell of vinegar and prayer go over you. Your wounds close."),
         JMP, at("out"), "broke", say("\nYou cannot pay."), JMP, at("out"),
         "no", say("\n\"Then bleed somewhere else.\""), "out", WIDE, ARG(0), FRAME_OUT,
         "mend", WIDE, PCLD, 22, PCST, 20, PCLD, 26, PCST, 24, NARROW, LDA, 0, PCBITOFF, 76, LDA, 7, PCBITOFF, 76, END,
         PAY],
}

# ---- the maps: W x H cells of solid ground, rectangles (x0, y0, x1, y1, c) painted over them in turn, then the events'
# letters (EVENTS). c: '#' solid ground, '~' solid water, ' ' open. Walls stand between open and solid cells and round
# the rim; EDGES overrides the north ('N') or west ('W') side of a cell: 0 open, 1 wall, 2 door, 3 soft stone,
# 5 illusory wall. The game walks off a map only through an open north or west side of the rim.
O = " "
LAYOUT = {
70: (24, 32, [(1, 1, 22, 30, O), (6, 0, 6, 0, O),                                   # open country, the road out north
              (1, 1, 4, 5, "#"), (15, 1, 22, 7, "#"), (1, 12, 4, 20, "#"), (18, 11, 22, 16, "#"), (8, 13, 10, 15, "#"),
              (9, 4, 12, 6, "~"), (1, 28, 12, 30, "~")],                             # hills, a lake, the sea
     {"D": (13, 27), "S": (6, 9), "B": (17, 22)}),
71: (28, 36, [(3, 8, 24, 28, O)] + [(x, y, x + 5, y + 4, "#") for x in (5, 17) for y in (10, 21)]   # streets, 4 blocks
             + [(8, 2, 16, 4, O), (11, 5, 11, 7, O),                                # the court behind the north arch
                (21, 29, 26, 33, O), (8, 29, 8, 31, O), (4, 31, 7, 31, O),          # the gate yard; a blind alley
                (6, 3, 7, 3, O)],                                                  # a locked cell off the court
     {"P": (16, 2), "K": (8, 3), "G": (11, 5), "W": (25, 12), "S": (11, 15), "F": (16, 15), "B": (16, 20), "H": (2, 24),
      "A": (4, 31), "D": (26, 34), "C": (3, 8)}),
86: (16, 16, [(3, 1, 3, 6, O), (2, 7, 6, 10, O), (7, 8, 12, 8, O), (10, 3, 13, 6, O), (11, 7, 11, 7, O), (8, 4, 9, 5, O),
              (9, 9, 9, 12, O), (9, 12, 12, 12, O), (13, 11, 14, 13, O), (4, 11, 4, 11, O), (2, 12, 6, 14, O),
              (7, 13, 8, 14, O)],
     {"L": (3, 1), "V": (13, 3), "M": (5, 13), "T": (14, 12)})}
FLOORS = {70: {" ": 1, "#": 5, "~": 0}, 71: {" ": 0, "#": 3}, 86: {" ": 0, "#": 4}}    # byte 1 = floor << 4
EDGES = {70: {(6, 0, "N"): 0}, 71: {(11, 5, "N"): 1, (8, 3, "W"): 1, (3, 24, "W"): 2, (25, 12, "W"): 2},
         86: {(13, 12, "W"): 1, (7, 13, "W"): 3, (7, 14, "W"): 1, (10, 5, "W"): 5, (10, 4, "W"): 1}}

def art(w, h, rects, marks):        # the rows of characters, north row first
    g = [["#"] * w for _ in range(h)]
    for x0, y0, x1, y1, c in rects:
        for y in range(y0, y1 + 1): g[y][x0:x1 + 1] = c * (x1 - x0 + 1)
    for c, (x, y) in marks.items(): g[y][x] = c
    return ["".join(r) for r in g]
ART = {m: art(*LAYOUT[m]) for m in LAYOUT}
H = {m: len(ART[m]) for m in ART}

STRINGS = {
70: ["A band of bandits rises out of the ditch, asking a toll in silver or in blood.",
     "Snakes, woken in the long grass, come at you in a knot.",
     "The trees along this stretch of road lean closer, and their branches are reaching."],
71: ["A rowdy drunk takes exception to your faces.",
     "Crazed militia come round the corner, looking for someone to blame.",
     "Vermin boil out of a drain, bold as rent collectors.",
     "A pack of starving dogs decides you will do for supper."],
86: ["Vermin pour out of the spoil heaps.", "A wraith drifts out of the dark, cold as an old debt."]}

def open_wall(h, x, y, side):      # clears a wall nibble of cell (x, y) and puts the party's place back afterwards
    return [MOV, 0, 0x60, MOV, 1, 0x61, MOV, 3, 0x62, SETR, 0, h - 1 - y, SETR, 1, x, SETR, 3, 0,   # facing north
            GETCELL, 0x64, LDAR, 0x64, ANDI, 0x0F if side == "N" else 0xF0, STA, 0x64, SETCELL, 0x64,
            MOV, 0x60, 0, MOV, 0x61, 1, MOV, 0x62, 3]

def fight(ev, text, after):        # the host fights; won (or slipped past), the event clears itself
    return [page(text), FIGHT, JC, at("lost%d" % ev), CLEAREV, say(after), "lost%d" % ev, END]

def password(word, wrong):          # the typed line, upper-cased, must be the word
    return [LINE, [[LDAR, 0xC6 + k, ANDI, 0xDF, CMPI, ord(c) | 0x80, JNZ, at(wrong)] for k, c in enumerate(word)],
            LDAR, 0xC6 + len(word), CMPI, 0x8D, JNZ, at(wrong)]

DOORS = {  # map, event: the map it leads to, x, y there (as in the art), the facing there, the question
    (71, 4): (70, 13, 26, 0, "Leave Purgatory by the south gate"),
    (70, 1): (71, 26, 33, 0, "Enter Purgatory by the south gate"),
    (86, 1): (70, 6, 1, 2, "Leave the mine by the ladder")}
EDGE_OUT = (70, 86, 3, 2, 2, "Follow the old road north to the mine")   # walking off the wilds' north rim
WARES = [("Short Sword", 1, 6, 0, 25), ("Jerkin", 2, 0, 2, 30), ("Small Shield", 2, 0, 1, 15)]   # type, weight, AC, $
ITEMS = WARES + [("Lesser Heal", 0, 0, 0, 0, 0x83), ("Rusty Key", 0, 0, 0, 2)]   # then the chest's scroll (record
# byte 6 0x83: a scroll) and the grave's key

EVENTS = {  # art letter: (event number, code); None: a door from DOORS
70: {"S": (2, page("A sign leans at the crossroads: \"PURGATORY, SOUTH. SUMP HOLLOW MINE, NORTH.\" Below it, in "
                   "another hand: 'Neither, if you can help it.'")),
     "B": (3, fight(3, "Bandits step out of the bracken with knives and grins. \"Toll road,\" says the tallest. "
                       "The toll is everything.", "\nThese bandits will collect no more tolls.")),
     "D": (1, None)},
71: {"S": (1, page("A sign is nailed above the square: \"WELCOME TO PURGATORY. MIND YOUR PURSE.\" Someone has "
                   "scratched underneath: 'What purse?'\nBelow it hangs a longer notice under the magistrates' seal.\n"
                   "Read paragraph 3.")),
     "B": (2, [page("A beggar in the rags of a magistrate's robe plucks at your sleeve. \"A secret, friends, for "
                    "nothing at all. Will you hear it?\""), YESNO, JNZ, at("no2"),
               page("\"The watchman at the north arch opens for one word: MERCY,\" he whispers. \"Nobody here ever "
                    "thinks to ask for it.\" He laughs until he coughs."), END,
               "no2", page("\"Nor would I,\" he sighs. \"Nor would I.\""), END]),
     "G": (3, [page("A guard lounges against a barred arch, picking his teeth with a dagger. \"Word?\" he says."),
               password("MERCY", "no3"), open_wall(H[71], 11, 5, "N"), CLEAREV,
               page("He lifts the bar without looking at you. \"Mind the smell.\" Then he wanders off to be bored "
                    "somewhere else."), END,
               "no3", page("\"Wrong,\" he says, and goes back to his teeth."), END]),
     "D": (4, None),
     "H": (5, [page("A temple healer with tired eyes looks up from a row of groaning cots. \"Wounds, fevers, the "
                    "newly dead. I mend them all, for a price.\""), HEAL, at("end5"), 20, 0, "end5", END]),
     "P": (6, [page("In the corner of the court stands a grave, its stone scratched with small, careful words, as if "
                    "whoever wrote them had all the time in the world:"), PARA, 1, 0,
               LOOT, 0, 0, 31, 0, len(WARES) + 1, 0, 0xFF, END]),
     "K": (9, page("A narrow door is set into the west wall of the court, iron-bound, its lock red with rust.")),
     "A": (7, fight(7, "Three militia men come round the corner, clubs out and eyes wrong. \"Papers!\" one shouts. "
                       "You have none.", "\nThe alley is quiet again.")),
     "F": (21, [page("An old woman squats by a brazier of burning dung, reading the smoke.\n\"Sit or go, it is all "
                     "one to me.\"\n\nA) Ask her your fortune\nB) Warm your hands at her fire\nC) Walk on"),
                MENU, 0, 0, 0xC1, at("a21"), 0xC2, at("b21"), 0xC3, at("c21"), ESC, at("c21"), 0xFF,
                "a21", page("\"You will leave this place,\" she says, \"one way or the other. Most go the other.\" "
                            "She does not smile."), END,
                "b21", page("The fire is small and it stinks, but for a moment the damp goes out of your bones."), END,
                "c21", page("She spits into the fire and goes back to her smoke."), END]),
     "W": (23, [page("A one-eyed smith looks up from his anvil. \"Blades and leather. No credit, no haggling, no "
                     "refunds.\""), SHOP, 31, 0, len(WARES),
                [[i, p & 255, p >> 8, 0] for i, (_, _, _, _, p) in enumerate(WARES)], END]),
     "C": (8, [page("Wedged into the corner where the two streets meet is an iron-bound chest, its lid swollen shut "
                    "with rain. Everybody in Purgatory walks past it. You heave, and the lid gives."),
               LOOT, 12, 0, 31, 0, len(WARES), 0, 0xFF, JC, at("left8"), CLEAREV, "left8", END])},
86: {"L": (1, None),
     "V": (2, [page("Above a rusted lever, an inscription: \"PULL, IF YOU MUST.\" You heave on it, and somewhere to "
                    "the south-east stone grinds against stone."), open_wall(H[86], 13, 12, "W"), CLEAREV, END]),
     "M": (3, fight(3, "The spoil heaps heave and split, and vermin pour out of them, all teeth and hunger.",
                    "\nThe last of them scurries off into the dark.")),
     "T": (4, [page("An altar of black stone stands in the chamber, older than the mine. Words are cut into its "
                    "face:"), PARA, 2, 0, END])}}

TRIGGERS = {  # map: its item triggers (0x80, item number, the event where it is used, the event it runs; 0xFF), the
# events that only a trigger runs
71: ([0x80, len(WARES) + 1, 9, 10, 0xFF],
     {10: [page("The rusty key grinds round in the lock, and the door swings in on a cell no bigger than a cupboard. "
                "Whoever was kept in it is long gone."), open_wall(H[71], 8, 3, "W"), CLEAREV]})}

PARAGRAPHS = {
1: "They told us Purgatory was a holding pen, a place to wait until the courts of Dilmun remembered us. The courts "
   "have forgotten. The watch has forgotten. Only the rats remember, and they are patient. If you can read this, "
   "you are still alive, which is more than most of us managed. Go south. Do not come back for anyone.",
2: "Here the miners broke into something they should have left alone. They dug for silver and found a door; they "
   "opened the door and found a stair; they went down the stair. Something came back up it wearing their faces. "
   "Seal this place, traveller, or follow them down. But do not linger where they passed.",
3: "BY ORDER OF THE MAGISTRATES. Those held in Purgatory are reminded that this is a place of waiting, not of living. "
   "Bread will be given out when the courts of Dilmun so decide. Arms may be bought from licensed smiths only. "
   "Gathering in the streets after dark is forbidden, as is gathering before dark. The south gate is closed to all "
   "who have not been pardoned. No pardons have been issued. Any prisoner found beyond the walls will be presumed "
   "dead, and treated accordingly."}

def cells(m):
    g = ART[m]
    w, h = len(g[0]), len(g)
    solid = lambda x, y: x < 0 or y < 0 or g[y][x] in "#~"
    out = []
    for y in range(h):
        for x in range(w):
            n = EDGES.get(m, {}).get((x, y, "N"), int(y == 0 or solid(x, y) != solid(x, y - 1)))
            wv = EDGES.get(m, {}).get((x, y, "W"), int(x == 0 or solid(x, y) != solid(x - 1, y)))
            ev = EVENTS[m][g[y][x]][0] if g[y][x] in EVENTS[m] else 0
            out += [n << 4 | wv, FLOORS[m].get(g[y][x], FLOORS[m][" "]) << 4, ev]
    return w, h, out

def transfer(frm, ev, to, x, y, _facing, prompt):     # DoTransfer keeps the facing the party walked in
    return {"from": frm, "ev": ev, "to": to, "kind": "door" if ev > 0 else "edge", "prompt": prompt,
            "r0": [H[to] - 1 - y] * 4, "r1": [x] * 4}

here = os.path.dirname(os.path.abspath(__file__))
res, table, mapfile = {}, b"", []
for m in (70, 71, 86):
    w, h, grid = cells(m)
    evs = dict(EVENTS[m].values())
    trig, only = TRIGGERS.get(m, ([0xFF], {}))
    evs.update(only)
    for (dm, ev), (to, x, y, f, q) in DOORS.items():
        if dm == m: evs[ev] = [DOOR, to - 70, x, H[to] - 1 - y, f, [0] * 9, T(q + "?"), END]
    slots = max(evs) + 2            # 0 runs after every step, 1 is the item trigger table, e + 1 is event e
    code = ["step", END, "triggers", trig, [["ev%d" % e, c, END] for e, c in evs.items()]]
    names = ["step", "triggers"] + ["ev%d" % e if e in evs else "step" for e in range(1, slots - 1)]
    res[m] = bytes(grid) + asm([at(n) for n in names] + code, len(grid))
    table += struct.pack("<BBBHHH", m - 70, w, h, 0, len(grid), slots)
    mapfile.append({"id": m, "width": w, "height": h, "flags": 0, "cells": grid, "strings": STRINGS[m]})
for k, c in LIB.items(): res[k] = asm(c)
rec = lambda n, t, wt, ac, price, fx=0: (bytes([0, t, wt, ac, price & 255, price >> 8, fx] + [0] * 4)   # 23 bytes,
       + (bytes(ord(c) | 0x80 for c in n[:-1]) + n[-1].encode()).ljust(12, b"\0"))         # the name from 11 on
tbl = [10 + 2 * len(ITEMS) + 23 * i for i in range(len(ITEMS))] + [0]                 # item table of map 71's data
res[31] = struct.pack("<6xH%dH" % len(tbl), 8, *tbl) + b"".join(rec(*w) for w in ITEMS)
blob = b"DWSC" + struct.pack("<HH", 1, len(res)) + CHARS + struct.pack("<H", len(ART)) + table
blob += b"".join(struct.pack("<HI", k, len(v)) + v for k, v in sorted(res.items()))
open(os.path.join(here, "scripts.bytes"), "wb").write(blob)
tr = [transfer(dm, ev, *d) for (dm, ev), d in DOORS.items()] + [transfer(EDGE_OUT[0], -1, *EDGE_OUT[1:])]
dump = lambda name, obj: open(os.path.join(here, name), "w").write(json.dumps(obj, separators=(",", ":")) + "\n")
dump("maps.json", {"maps": mapfile})
dump("transfers.json", {"transfers": tr})
dump("paragraphs.json", {"paragraphs": [{"n": n, "text": t} for n, t in PARAGRAPHS.items()]})
