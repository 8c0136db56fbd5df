/*
 * Covers the glute physics plugin, which attaches a driver to avatars with glute and thigh partner
 * bones. The configured preset decides the frequencies, damping and inertia logged at attach, and
 * the attached drivers are listed in the plugin's static Drivers. Renamed partner bones or a
 * disabled config attach nothing. The motion test shows the glute bone and its partner thigh bone
 * both leaving rest, settling back and obeying a live Amount. A helper compares the swing per
 * displacement at two avatar scales.
 */
using System;
using System.Globalization;
using System.IO;
using NordicGlutePhysics;
using Xunit;

namespace Tests
{
    public class GluteTests
    {
        [Fact]
        public void AvatarsWithGluteBonesGetADriverWithTheConfiguredPreset()
        {
            using (var s = new Session(glute: "[GlutePhysics]\nPreset = strong\n"))
            {
                // The start line reports the configured preset and the default Amount of 1 before
                // any avatar exists.
                Assert.Contains("Glute physics prototype enabled (preset strong, Amount 1).", s.Log);
                Assert.Equal(1, Session.Count(s.Run("spawn Sigrid"), "Glute physics attached to Sigrid(Clone): preset strong, freq out/up/back 2/1.5/2.1 Hz, damping 0.8, inertia 1.1"));
                Assert.Single(GlutePhysicsPlugin.Drivers);
            }
            using (var s = new Session(glute: "[GlutePhysics]\nPreset = bouncy\n"))
                Assert.Contains("Glute physics attached to Sigrid(Clone): preset bouncy, freq out/up/back 2.2/1.6/2.3 Hz", s.Run("spawn Sigrid"));
            // Renaming both thigh partner nodes makes the bone check fail, so no driver is
            // registered.
            using (var s = new Session(m => m.Replace("Glute_L_Thigh", "Glute_L_Partner").Replace("Glute_R_Thigh", "Glute_R_Partner")))
            {
                Assert.Equal(1, Session.Count(s.Run("spawn Sigrid", "frames 2"), "Glute physics not attached to Sigrid(Clone): glute bones not as expected."));
                Assert.Empty(GlutePhysicsPlugin.Drivers);
            }
            using (var s = new Session(glute: "[GlutePhysics]\nEnabled = false\n"))
            {
                Assert.DoesNotContain("Glute physics", s.Run("spawn Sigrid", "frames 2"));
                Assert.Empty(GlutePhysicsPlugin.Drivers);
            }
        }

        [Fact]
        public void GluteBonesAndPartnersMoveWithTheBodySettleAndFollowAmountLive()
        {
            // The swing per hip-local displacement does not change with the hip's scale.
            Assert.InRange(SwingPerDisplacement(2) / SwingPerDisplacement(1), 0.85, 1.15);
            using var s = new Session();
            s.Run("spawn Sigrid", "frames 5");
            var glute = s.Pose("Sigrid", "Glute_L");
            var partner = s.Pose("Sigrid", "Glute_R_Thigh");
            s.Run("move Sigrid 0 0 0.3", "frames 10");
            Assert.True(Session.Distance(s.Pose("Sigrid", "Glute_L"), glute) > 1e-3);
            // The partner thigh bone also moves, so the driver moves partner bones as well as the
            // glute.
            Assert.True(Session.Distance(s.Pose("Sigrid", "Glute_R_Thigh"), partner) > 1e-3);
            s.Run("frames 400");
            Assert.True(Session.Distance(s.Pose("Sigrid", "Glute_L"), glute) < 1e-4);
            Assert.True(Session.Distance(s.Pose("Sigrid", "Glute_R_Thigh"), partner) < 1e-4);
            // Amount 0 applied through the config command stops the response for the next move
            // without a respawn.
            s.Run("config local.valheim.nordicglutephysics GlutePhysics Amount 0", "move Sigrid 0 0 0.3", "frames 10");
            Assert.True(Session.Distance(s.Pose("Sigrid", "Glute_L"), glute) < 1e-4);
        }

        // The same move scaled with the avatar; the glute's turn over its shift from rest.
        static double SwingPerDisplacement(int scale)
        {
            // The settings file is overwritten before the game starts, so the avatar spawns at the
            // given scale.
            using var s = new Session(prepare: f => File.WriteAllText(Path.Combine(f, "VRM", "settings_Sigrid.txt"), "PlayerVrmScale=" + scale));
            s.Run("spawn Sigrid", "frames 5");
            var rest = s.Pose("Sigrid", "Glute_L");
            // The move grows with the scale so the avatar moves the same relative distance;
            // InvariantCulture keeps a point in the number (0.6, not 0,6) for the command parser.
            s.Run("move Sigrid 0 0 " + (0.3 * scale).ToString(CultureInfo.InvariantCulture), "frames 11");
            var moved = s.Pose("Sigrid", "Glute_L");
            var q = moved.Rotation;
            // The length of a unit quaternion's vector part is the sine of half the turn angle;
            // dividing it by the position shift gives turn per unit of displacement.
            return Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z) / (moved.Position - rest.Position).magnitude;
        }
    }
}
