/*
 * Tests the wardrobe, which shows the avatar's Garment_<item>_Q<level> nodes for worn armour. It
 * picks the best level not above the item's quality, and the underwear and Body Mask entries
 * follow the garment. The selection freezes after death, and another client mirrors the owner's
 * level. Test garments are given once per level as free slots allow and recorded in the player's
 * custom data. The last test calls the private Pick directly.
 */
using System.Linq;
using HarmonyLib;
using LocalValheimFixes;
using Xunit;

namespace Tests
{
    public class WardrobeTests
    {
        [Fact]
        public void WornArmourShowsItsGarmentsAndTheSelectionFreezesAfterDeath()
        {
            using var s = new Session();
            // The chest at quality 4 shows Q3 and the helmet at quality 2 shows Q1, since no
            // garment level above the quality is chosen.
            s.Run("spawn Sigrid", "equip Sigrid ArmorBronzeChest 4", "equip Sigrid ArmorBronzeLegs", "equip Sigrid HelmetBronze 2", "frames 2");
            var shown = s.Run("shown Sigrid");
            foreach (var line in new[] { "Garment_ArmorBronzeChest_Q3 shown", "Garment_ArmorBronzeChest_Q1 hidden", "Garment_ArmorBronzeLegs_Q1 shown",
                "Garment_HelmetBronze_Q1 shown", "Underwear_Briefs hidden", "Body Mask_Garment_ArmorBronzeChest_Q3 = 100" })
                Assert.Contains(line, shown);
            // Without legs the underwear shows, and a quality 2 chest falls back to Q1, so the Q3
            // mask reads 0.
            s.Run("unequip Sigrid legs", "unequip Sigrid chest", "equip Sigrid ArmorBronzeChest 2", "frames 2");
            shown = s.Run("shown Sigrid");
            foreach (var line in new[] { "Garment_ArmorBronzeChest_Q1 shown", "Garment_ArmorBronzeChest_Q3 hidden", "Garment_ArmorBronzeLegs_Q1 hidden",
                "Underwear_Briefs shown", "Body Mask_Garment_ArmorBronzeChest_Q3 = 0" })
                Assert.Contains(line, shown);
            // After death, unequipping the chest no longer changes what is shown.
            s.Run("die Sigrid", "unequip Sigrid chest", "frames 2");
            Assert.Contains("Garment_ArmorBronzeChest_Q1 shown", s.Run("shown Sigrid"));
        }

        [Fact]
        public void AnotherClientShowsTheOwnersGarmentLevel()
        {
            using var s = new Session();
            s.Run("spawn Sigrid", "equip Sigrid ArmorBronzeChest 3", "frames 1", "peer Sigrid", "frames 2");
            // The @peer suffix addresses another client's copy of the avatar, which shows the
            // owner's quality 3 level.
            Assert.Contains("Garment_ArmorBronzeChest_Q3 shown", s.Run("shown Sigrid@peer"));
            s.Run("unequip Sigrid chest", "equip Sigrid ArmorBronzeChest 1", "frames 2");
            var shown = s.Run("shown Sigrid@peer");
            Assert.Contains("Garment_ArmorBronzeChest_Q1 shown", shown);
            Assert.Contains("Garment_ArmorBronzeChest_Q3 hidden", shown);
        }

        [Fact]
        public void TestGarmentsAreGivenOncePerLevelAsSlotsAllow()
        {
            // Adds a garment node and renderer for an item the game cannot create, ArmorMissing,
            // so one grant fails.
            string Model(string m) => m.Replace("{\"name\": \"Underwear_Briefs\"}", "{\"name\": \"Underwear_Briefs\"}, {\"name\": \"Garment_ArmorMissing_Q1\"}")
                .Replace("\"renderers\": [", "\"renderers\": [{\"node\": \"Garment_ArmorMissing_Q1\", \"mesh\": \"Missing\", \"vertices\": 10},");
            const string config = "[Wardrobe]\nGiveTestGarments = true\n";
            using (var s = new Session(Model, config))
            {
                s.Run(new[] { "spawn Sigrid" }.Concat(Enumerable.Repeat("equip Sigrid HelmetBronze", 28)).ToArray());
                var log = s.Run("frames 31");
                Assert.Contains("Test garments given to Sigrid: ArmorBronzeChest quality 1, ArmorBronzeChest quality 3, ArmorBronzeLegs quality 1", log);
                Assert.Contains("Test garments could not be created: ArmorMissing:1", log);
                // ArmorMissing is recorded despite failing, and HelmetBronze:1 is recorded without
                // appearing in the given list; recorded entries are not given again, as the next
                // 60 frames show.
                Assert.Equal("ArmorBronzeChest:1;ArmorBronzeChest:3;ArmorBronzeLegs:1;ArmorMissing:1;HelmetBronze:1",
                    Player.m_localPlayer.m_customData["NordicTestGarmentsGivenItems"]);
                Assert.DoesNotContain("Test garments", s.Run("frames 60"));
                // Twenty-eight helmets plus the three given garments make 31 items.
                Assert.Contains("31 items.", s.Run("inventory Sigrid"));
            }
            using (var s = new Session(Model, config))
            {
                // With 31 helmets only one more item fits, so the remaining three wait and stay
                // out of the record.
                s.Run(new[] { "spawn Sigrid" }.Concat(Enumerable.Repeat("equip Sigrid HelmetBronze", 31)).ToArray());
                var log = s.Run("frames 31");
                Assert.Contains("Test garments given to Sigrid: ArmorBronzeChest quality 1", log);
                Assert.Contains("3 test garments wait for free inventory slots.", log);
                Assert.Equal("ArmorBronzeChest:1;HelmetBronze:1", Player.m_localPlayer.m_customData["NordicTestGarmentsGivenItems"]);
            }
        }

        [Fact]
        public void PickTakesTheBestLevelNotAboveTheQuality()
        {
            var garments = new[] { ("A", 4), ("A", 1), ("A", 3), ("B", 2), ("B", 3) }
                .Select(g => new Wardrobe.Garment { Item = g.Item1, Level = g.Item2 }).ToList();
            // Pick is private and static, so it is called by reflection with the list, item and
            // quality; a null result gives a null level.
            int? Level(string item, int quality) =>
                ((Wardrobe.Garment)AccessTools.Method(typeof(Wardrobe), "Pick").Invoke(null, new object[] { garments, item, quality }))?.Level;
            // For A (levels 4, 1, 3): quality 2 gives 1, 3 gives 3 and 5 gives 4, while quality 0
            // falls back to the lowest level, 1. B at quality 0 gives 2, and an unknown or null
            // item gives null.
            Assert.Equal(new int?[] { 1, 3, 4, 1, 2, null, null },
                new[] { Level("A", 2), Level("A", 3), Level("A", 5), Level("A", 0), Level("B", 0), Level("C", 3), Level(null, 3) });
        }
    }
}
