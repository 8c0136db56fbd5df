/*
 * Exercises the breast physics add-on end to end through Session. On spawn it either replaces the
 * sample avatar's two breast springs with one driver, or it keeps all three VRM springs when the
 * layout differs or the add-on is disabled. The motion test checks that the bones swing, settle
 * and follow a live Amount of 0, and that wearing a chest garment switches between bare and
 * clothed parameters. Further tests cover CSV recording and JiggleParams.Blend, and each test
 * opens its own Session so config files and patches never carry over between them.
 */
using System.IO;
using System.Linq;
using LocalValheimFixes;
using Xunit;

namespace Tests
{
    public class BreastPhysicsTests
    {
        [Fact]
        public void SigridsBreastSpringsAreReplacedByADriver()
        {
            using var s = new Session();
            Assert.Equal(1, Session.Count(s.Run("spawn Sigrid"),
                "Breast physics attached to Sigrid (Sigrid), clone Sigrid(Clone): bones CC_Base_L_Breast, CC_Base_R_Breast; bare freq out/up/fwd 2.5/3.2/5.5 Hz"));
            // The sample model has three springs (see the next test); once the two breast springs
            // are removed one remains.
            Assert.Contains("1 springs; the spring runtime drives 2 joints.", s.Run("springs Sigrid"));
        }

        [Fact]
        public void AnyOtherLayoutKeepsItsSpringsAndDisabledAttachesNothing()
        {
            // Renaming the right breast node reference to a clavicle leaves one spring ending on a
            // breast bone, so the two-spring check fails with "found 1".
            using (var s = new Session(m => m.Replace("{\"node\": \"CC_Base_R_Breast\"", "{\"node\": \"CC_Base_R_Clavicle\"")))
            {
                Assert.Equal(1, Session.Count(s.Run("spawn Sigrid"),
                    "Breast physics not attached to Sigrid (Sigrid): expected two breast springs with end bones, found 1; VRM springs kept."));
                Assert.Contains("3 springs", s.Run("springs Sigrid"));
            }
            using (var s = new Session(config: "[BreastPhysics]\nEnabled = false\n"))
            {
                Assert.Contains("Breast physics disabled in the config", s.Log);
                // With the add-on disabled nothing mentioning breast physics is printed, not even
                // over two frames after the spawn.
                Assert.DoesNotContain("Breast physics", s.Run("spawn Sigrid", "frames 2"));
                Assert.Contains("3 springs", s.Run("springs Sigrid"));
            }
        }

        [Fact]
        public void BreastBonesMoveWithTheBodySettleAndFollowAmountLive()
        {
            using var s = new Session();
            // Five frames run before the rest pose is sampled.
            s.Run("spawn Sigrid", "frames 5");
            var rest = s.Pose("Sigrid", "CC_Base_L_Breast");
            // A 0.3 move along z; three frames later the bone is more than 1e-3 from rest,
            // measured as position distance plus quaternion component differences
            // (Session.Distance).
            s.Run("move Sigrid 0 0 0.3", "frames 3");
            Assert.True(Session.Distance(s.Pose("Sigrid", "CC_Base_L_Breast"), rest) > 1e-3);
            // Three hundred further frames bring it back within 1e-4 of the rest pose.
            s.Run("frames 300");
            Assert.True(Session.Distance(s.Pose("Sigrid", "CC_Base_L_Breast"), rest) < 1e-4);
            // Amount 0 set through the config command takes effect without a respawn: the same
            // move now leaves the bone at rest.
            s.Run("config local.valheim.vrm1springclonefix BreastPhysics Amount 0", "move Sigrid 0 0 0.3", "frames 3");
            Assert.True(Session.Distance(s.Pose("Sigrid", "CC_Base_L_Breast"), rest) < 1e-4);
            // Equipping the chest switches to supported parameters and names the garment node, and
            // unequipping switches back; each change is logged exactly once within 30 frames.
            Assert.Equal(1, Session.Count(s.Run("equip Sigrid ArmorBronzeChest", "frames 30"),
                "Breast physics Sigrid (Sigrid): clothed (Garment_ArmorBronzeChest_Q1), supported parameters."));
            Assert.Equal(1, Session.Count(s.Run("unequip Sigrid chest", "frames 30"), "Breast physics Sigrid (Sigrid): bare parameters."));
        }

        [Fact]
        public void RecordingWritesACsvAndAgainWhenTheValueChanges()
        {
            // A RecordSeconds of 0.1 starts a recording at spawn, and ten frames are enough for
            // one file to be written.
            using var s = new Session(config: "[BreastPhysics]\nRecordSeconds = 0.1\n");
            Assert.Equal(1, Session.Count(s.Run("spawn Sigrid", "frames 10"), "Breast physics record written: "));
            var csv = File.ReadAllLines(Directory.GetFiles(Path.Combine(s.Folder, "BepInEx", "breast-physics-records")).Single());
            Assert.StartsWith("frame,time,dt,support,L_px", csv[0]);
            // One header line plus six or seven data rows, each with 24 comma-separated fields.
            Assert.InRange(csv.Length, 7, 8);
            Assert.All(csv.Skip(1), line => Assert.Equal(24, line.Split(',').Length));
            // Changing RecordSeconds live starts a new recording, which writes one more record.
            Assert.Equal(1, Session.Count(s.Run("config local.valheim.vrm1springclonefix BreastPhysics RecordSeconds 0.05", "frames 10"),
                "Breast physics record written: "));
        }

        [Fact]
        public void BlendEasesBetweenBareAndClothedAndCopiesOutsideTheRange()
        {
            var bare = new JiggleParams();
            var clothed = bare.Supported();
            var into = bare.Clone();
            // At t = 0.5 every field, nested Base and Swing included, is the mean of bare and
            // clothed to 12 decimal places.
            JiggleParams.Blend(bare, clothed, 0.5, into);
            Assert.Equal((bare.Inertia + clothed.Inertia) / 2, into.Inertia, 12);
            Assert.Equal((bare.Base.Freq[1] + clothed.Base.Freq[1]) / 2, into.Base.Freq[1], 12);
            Assert.Equal((bare.Swing.Amount + clothed.Swing.Amount) / 2, into.Swing.Amount, 12);
            // A t outside 0..1 copies the nearer end: 2 gives clothed values and -1 gives bare
            // ones.
            JiggleParams.Blend(bare, clothed, 2, into);
            Assert.Equal(clothed.Base.LimNeg[1], into.Base.LimNeg[1]);
            JiggleParams.Blend(bare, clothed, -1, into);
            Assert.Equal(bare.Base.Zeta[2], into.Base.Zeta[2]);
            // Blending into a clone leaves bare untouched: its Freq[1] is still 3.2, the "up"
            // value in the bare attach log.
            Assert.Equal(3.2, bare.Base.Freq[1]);
        }
    }
}
