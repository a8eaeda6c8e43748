/*
 * Checks the character sheet, the equipment rules and the weaponsmith, partly through PlayerRun
 * against the quick save Saved builds and partly by calling Hero and Rules directly. Saved finds
 * the smith's cell in maps.json so that F9 loads the party standing on it. C brings up the sheet,
 * and P with Weaponsmith opens the shop. The last test loads a save in the mine and checks that a
 * spell's opening is still there after a quick save and a load.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace DragonWars.Tests
{
    public class SheetTests
    {
        // A quick save: Aldric (12 points, a Long Sword) and Mira (a full pack) with 20 gold on the smith's cell of
        // Purgatory, the cell of map 71 whose event is the smith's (23 in make_scripts.py); more: Aldric's other items.
        static PlayerRun Saved(string more = "")
        {
            var maps = JsonDocument.Parse(File.ReadAllText(Path.Combine(PlayerRun.Resources, "DragonWars", "maps.json"))).RootElement;
            var m = maps.GetProperty("maps").EnumerateArray().First(e => e.GetProperty("id").GetInt32() == 71);
            int w = m.GetProperty("width").GetInt32(), i = 0;
            var cells = m.GetProperty("cells").EnumerateArray().Select(c => c.GetInt32()).ToArray();
            while (cells[i * 3 + 2] != 23) i++;
            return new PlayerRun().With("quicksave.json", "{\"map\":71,\"gx\":" + i % w + ",\"gy\":" + i / w
                + ",\"gold\":20,\"version\":2,\"heroes\":[{\"name\":\"Aldric\",\"str\":17,\"dex\":14,\"intel\":8,\"spr\":10,\"health\":37,"
                + "\"stun\":18,\"level\":2,\"charPoints\":12,\"skillIds\":[54],\"skillLevels\":[2],\"items\":[{\"name\":\"Long Sword\","
                + "\"isWeapon\":true,\"skill\":54,\"dmin\":2,\"dmax\":8,\"strReq\":12}" + more + "]},{\"name\":\"Mira\",\"str\":11,\"dex\":17,\"intel\":11,"
                + "\"spr\":10,\"health\":31,\"stun\":15,\"level\":1,\"items\":[" + string.Join(",", Enumerable.Repeat("{\"name\":\"Pebble\"}", 12)) + "]}]}");
        }

        [Fact]
        public void BuyingStrengthOnTheSheetSpendsAPointAndRaisesIt()
        {
            var run = Saved().Play("wait 1;key F9;wait 1;key C;wait 0.3;screen;click +  (1);wait 0.3;screen;quit");
            // Everything before the last screen marker holds the screen from before the click. The
            // last screen, after it, shows one point spent.
            Assert.Contains("Points 12\nStrength  17\n", run.Out.Substring(0, run.Out.LastIndexOf("--- screen")));
            Assert.Contains("Points 11\nStrength  18\n", run.Screen);
            // Health rises with strength, from 37 to 38.
            Assert.Contains("Health  38\n", run.Screen);
        }

        [Fact]
        public void ASkillCostsMostToOpenAndMagicMostOfAll()
        {
            Assert.Equal(5, Rules.SkillCost(Skill.LowMagic, 0));
            Assert.Equal(10, Rules.SkillCost(Skill.DruidMagic, 0));
            // Raising High Magic from level 3 costs 2, while the other cases open a skill from
            // level 0.
            Assert.Equal(2, Rules.SkillCost(Skill.HighMagic, 3));
            Assert.Equal(2, Rules.SkillCost(Skill.Swords, 0));
            Assert.Equal(1, Rules.SkillCost(Skill.TownLore, 0));
        }

        [Fact]
        public void TheSheetRefusesASkillShortOfPointsOrLowMagicAndAGiftToAFullPack()
        {
            // Druid Magic (10 of the 12 points) needs Low Magic first; Low Magic (5) leaves 7, too few for it then.
            var run = Saved().Play("wait 1;key F9;wait 1;key C;wait 0.3;click + (10);click + (5);click + (10);click Give;click Mira (full);wait 0.3;screen;quit");
            Assert.Contains("Points 7\n", run.Screen);
            Assert.Contains("Druid Magic\n", run.Screen);
            Assert.Contains("Low Magic  1\n", run.Screen);
            // The give menu lists Mira as full, and the click on her name finds no control. The
            // Long Sword stays with Aldric, whose count is still 1 of 12.
            Assert.Contains("Give Long Sword to:\nMira (full)\n", run.Screen);
            Assert.Contains("click: no control took the click on \"Mira (full)\"", run.Out);
            Assert.Contains("Items (1/12)", run.Screen);
        }

        [Fact]
        public void ArmourGoesOnInThePlaceItsNameNames()
        {
            var h = new Hero();
            Item helm = new Item { name = "Iron Helm", isArmor = true, ac = 2 }, coif = new Item { name = "Leather Coif", isArmor = true, ac = 1 };
            Item shield = new Item { name = "Small Shield", isArmor = true, ac = 1 }, jerkin = new Item { name = "Jerkin", isArmor = true, ac = 2 };
            // The Coif, worn last, replaces the Iron Helm. AC is 1 (Coif) + 1 (Shield) + 2
            // (Jerkin) = 4, and 3 once the shield is off.
            h.Wear(helm); h.Wear(shield); h.Wear(jerkin); h.Wear(coif);
            Assert.Same(coif, h.helm);
            Assert.Same(shield, h.shield);
            Assert.Same(jerkin, h.armor);
            Assert.Equal(4, h.Ac);
            h.TakeOff(shield);
            Assert.Equal(3, h.Ac);
        }

        [Fact]
        public void AWeaponAddsItsSkillToAvAndStrengthAboveItsNeedToDamage()
        {
            var h = new Hero { dex = 12 };
            h.skills[Skill.Swords] = 2;
            // Bare-handed AV is the baseline. The sword adds its Swords level of 2 plus its
            // avBonus of 1, which makes 3.
            int fists = h.WeaponAv;
            h.weapon = new Item { name = "Long Sword", isWeapon = true, skill = Skill.Swords, dmin = 5, dmax = 5, strReq = 12, avBonus = 1 };
            Assert.Equal(fists + 3, h.WeaponAv);
            h.str = 10;
            // dmin equals dmax, so the roll is fixed at 5. Strength 10, below the 12 needed,
            // leaves it at 5, and strength 18, 6 above the need, gives 7.
            Assert.Equal(5, h.RollDamage(false));
            h.str = 18;
            Assert.Equal(7, h.RollDamage(false));
        }

        [Fact]
        public void TheSmithRefusesAWareThePartyCannotPayForAndSellsOneItCan()
        {
            // 20 gold: the Jerkin ($30) is refused, the Small Shield ($15) is sold.
            var run = Saved().Play("wait 1;key F9;wait 1;key P;wait 0.3;click Weaponsmith;wait 0.5;key 1;wait 0.3;key B;wait 0.3;screen;key Return;"
                + "wait 0.3;key C;wait 0.3;key Return;wait 0.3;key Escape;wait 0.3;key Return;wait 0.5;screen;quit");
            Assert.Contains("You cannot afford that.", run.Out);
            // 20 gold less 15 for the shield leaves Gold 5.
            Assert.Contains("Gold 5 ", run.Screen);
            Assert.Contains("Aldric gets Small Shield.", run.Screen);
        }

        [Fact]
        public void TheSmithBuysTheItemTheChosenHeroSellsAndEscLeavesAllAsItWas()
        {
            var run = Saved(",{\"name\":\"Jerkin\",\"isArmor\":true,\"ac\":2}").Play("wait 1;key F9;wait 1;key P;wait 0.3;click Weaponsmith;"
                + "wait 0.5;key S;key 1;key Escape;key Return;wait 0.3;screen;key P;wait 0.3;click Weaponsmith;wait 0.5;key S;key 1;"
                + "wait 0.3;screen;key B;key Return;key Escape;key Return;wait 0.3;key C;wait 0.3;screen;quit");
            var seen = run.Out.Split("--- screen");
            // seen[1] follows the first sale, left with Escape, so the gold is still 20. seen[2]
            // is the second sale's list, with the Jerkin offered at 30.
            Assert.Contains("Gold 20 ", seen[1]);
            Assert.Contains("Aldric has 20 gold. Sell which item?\n[A]\nLong Sword\n", seen[2]);
            Assert.Contains("Jerkin\nAC 2   +2 vs no body armour\n30 gold", seen[2]);
            // After the Jerkin is sold, 20 + 30 gives Gold 50, and Aldric is down to the sword
            // alone.
            Assert.Contains("Gold 50 ", seen[3]);
            Assert.Contains("Items (1/12)", seen[3]);
        }

        [Fact]
        public void SoftenedStoneStaysOpenThroughAQuickSaveAndLoad()
        {
            // Aldric with Druid Magic, facing the mine's soft-stone wall from the west (make_scripts.py: 86, (7, 13) W).
            var run = new PlayerRun().With("quicksave.json", "{\"map\":86,\"gx\":6,\"gy\":13,\"dir\":1,\"steps\":1,\"version\":2,"
                + "\"heroes\":[{\"name\":\"Aldric\",\"str\":17,\"dex\":14,\"intel\":18,\"spr\":16,\"health\":37,\"stun\":18,\"power\":30,"
                + "\"level\":2,\"skillIds\":[48,46],\"skillLevels\":[1,1],\"spells\":[\"Soften Stone\"]}]}");
            // After the cast, the party quick saves, loads and walks east from 6,13.
            run.Play("wait 1;key F9;wait 1;key C;wait 0.3;click Soften Stone;wait 0.3;click Cast (6);wait 1;key F6;wait 0.3;key F9;wait 1;key W;wait 1;screen;quit");
            Assert.Contains("The stone ahead crumbles away.", run.Out);
            // Reaching 7,13, with the step count up from 1 to 2, shows the softened wall was kept
            // through the save.
            Assert.Contains("Facing E   cell 7,13   steps 2", run.Screen);
        }
    }
}
