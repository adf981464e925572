using UnityEngine;
using Xunit;

namespace HiggsGuitar.Tests
{
    public class SoloTests
    {
        private static int HitPoints(string enemy) => System.Array.Find(Object.FindObjectsOfType<EnemyAI>(), e => e.name == enemy).enemyHP;

        [Fact]
        public void TheSoloPlaysAndItsFireBurnsTheEnemyInTheBeam()
        {
            Game.Fresh();
            string output = Game.Run("buy grab spawn enemy 0 6 20 q wait 2.5 status");
            Assert.Contains("solo: playing guitar_solo_1", output);
            Assert.Contains("fire: on, flame of 5 segments", output);
            Assert.InRange(HitPoints("Enemy 1"), 10, 16);
        }

        [Fact]
        public void TheFireComesOnlyFromFireStartAndWhileTheBatteryHoldsCharge()
        {
            Game.Fresh();
            Assert.Contains("fire: off", Game.Run("buy grab q wait 1 status"));
            Assert.Contains("fire: on", Game.Run("wait 0.5 status"));

            Game.Fresh();
            Game.Run("buy grab");
            Game.Guitar.insertedBattery.charge = 0f;
            Assert.Contains("fire: off", Game.Run("q wait 2 status"));
        }

        [Fact]
        public void TheFireDrainsTheBatteryAndStopsWhenItIsEmpty()
        {
            Game.Fresh();
            Plugin.FireSeconds.Value = 1f;
            string output = Game.Run("buy grab q wait 2.5 status");
            Assert.Contains("battery 1%", output);
            Assert.Contains("fire: off", output);
            Assert.Contains("solo: playing", output);
            Assert.Contains("battery 100%", Game.Run("charge status"));
        }

        [Theory]
        [InlineData("q")]
        [InlineData("pocket")]
        [InlineData("drop")]
        public void QPocketingOrDroppingEndsTheSoloAndSyncsTheCharge(string ender)
        {
            Game.Fresh();
            Game.Run("buy grab q wait 1.5 " + ender + " wait 0.3");
            Assert.Contains("solo: off; blast sound: quiet\n  fire: off", Game.Run("status").Replace("\r", ""));
            float charge = Game.Guitar.insertedBattery.charge * 100f;
            Assert.Equal(System.MathF.Round(charge), charge, 3);
        }

        [Fact]
        public void TheSplashBurnsBesideWhereTheBeamLands()
        {
            Game.Fresh();
            Game.Run("buy grab spawn wall 0 8 spawn enemy 1.6 7.6 20 q wait 2");
            Assert.InRange(HitPoints("Enemy 2"), 1, 19);
            Game.Fresh();
            Plugin.FireSplash.Value = 0f;
            Game.Run("buy grab spawn wall 0 8 spawn enemy 1.6 7.6 20 q wait 2");
            Assert.Equal(20, HitPoints("Enemy 2"));
        }

        [Fact]
        public void TheBeamStyleShowsTheBeamAndTintPaintsTheFlame()
        {
            Game.Fresh();
            Plugin.FireStyle.Value = "Beam";
            Assert.Contains("fire: on, beam 14.00 long", Game.Run("buy grab q wait 1.5 status"));
            Game.Fresh();
            Assert.DoesNotContain("tinted", Game.Run("buy grab q wait 1.5 status"));
            Game.Fresh();
            Plugin.FireTint.Value = true;
            Assert.Contains(", tinted", Game.Run("buy grab q wait 1.5 status"));
        }
    }
}
