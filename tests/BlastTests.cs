/*
 * Drives the shared game through text commands and reads its status report to check what one strum
 * does: who in front of the guitar is hurt or stunned, what only hears it, what a wall or distance
 * shields, and how settings, the player who strums and the use cooldown change that. Each test
 * starts from Game.Fresh, so any setting changed after it applies only to that test's own runs.
 */
using System.Linq;
using GameNetcodeStuff;
using Xunit;

namespace HiggsGuitar.Tests
{
    public class BlastTests
    {
        [Fact]
        public void TheBlastHurtsAndStunsEnemiesInTheCone()
        {
            Game.Fresh();
            string output = Game.Run("buy grab spawn enemy 0 3 5 spawn enemy 0 9 5 spawn enemy 6 2 5 spawn enemy 0 25 5 use wait 0.3 status");
            // Enemies 1 and 2 are expected hurt and stunned, enemy 3 off to the side only hears
            // the noise, and enemy 4 farther out is left alone.
            Assert.Contains("Enemy 1: 3 hp, stunned", output);
            Assert.Contains("Enemy 2: 4 hp, stunned", output);
            Assert.Contains("Enemy 3: 5 hp, not stunned, heard a noise", output);
            // The trailing newline makes the line end right after "not stunned", which rules out
            // ", heard a noise"; carriage returns are dropped first so this holds with either line
            // ending.
            Assert.Contains("Enemy 4: 5 hp, not stunned\n", output.Replace("\r", ""));
            // Sound waves must still exist 0.3 s after the strum and be gone 1.5 s later.
            Assert.DoesNotContain("sound waves: 0", output);
            Assert.Contains("camera shakes: 1 (last Big)", output);
            Assert.Contains("blast sound: playing guitar_blast_1", output);
            Assert.Contains("sound waves: 0", Game.Run("wait 1.5 status"));
        }

        [Fact]
        public void AWallProtectsTheEnemyBehindIt()
        {
            Game.Fresh();
            Assert.Contains("Enemy 2: 5 hp, not stunned", Game.Run("buy grab spawn wall 0 2 spawn enemy 0 5 5 use wait 0.3 status"));
        }

        [Fact]
        public void HazardsAreHitOnlyWithHitHazards()
        {
            Game.Fresh();
            string output = Game.Run("buy grab spawn mine 0 6 spawn turret 1 5 use wait 0.3 status");
            Assert.Contains("Landmine 1: exploded", output);
            Assert.Contains("Turret 2: Berserk", output);
            Game.Fresh();
            // Fresh has just put every setting back to its default, so HitHazards is turned off
            // after it.
            Plugin.HitHazards.Value = false;
            output = Game.Run("buy grab spawn mine 0 6 spawn turret 1 5 use wait 0.3 status");
            Assert.Contains("Landmine 1: armed", output);
            Assert.Contains("Turret 2: Detection", output);
        }

        [Fact]
        public void OtherPlayersAreHurtOnlyWithFriendlyFire()
        {
            Game.Fresh();
            Assert.Contains("Player 1: health 100", Game.Run("buy grab spawn player 0 4 use wait 0.3 status"));
            Game.Fresh();
            Plugin.FriendlyFire.Value = true;
            // PlayerControllerB.Hit costs force × 20 health, so 80 means one hit of force 1.
            Assert.Contains("Player 1: health 80", Game.Run("buy grab spawn player 0 4 use wait 0.3 status"));
        }

        [Fact]
        public void ABlastFromAnotherMachineStunsButDoesNoDamage()
        {
            Game.Fresh();
            Game.Run("buy spawn player 0 8 spawn enemy 0 5");
            var other = UnityEngine.Object.FindObjectsOfType<PlayerControllerB>().Single(p => p.playerUsername == "Player 1");
            Assert.True(other.GrabObject(Game.Guitar));
            Game.Run("wait 0.1");
            other.ActivateItem();
            string output = Game.Run("wait 0.3 status");
            // EnemyAI starts at 3 hp, so 3 hp here means stunned but not damaged; the shake is
            // Small, not the Big of a local player's own blast.
            Assert.Contains("Enemy 2: 3 hp, stunned", output);
            Assert.Contains("camera shakes: 1 (last Small)", output);
        }

        [Fact]
        public void ASecondUseWithinTheCooldownIsRefused()
        {
            Game.Fresh();
            // The second use comes 0.5 s after the first and must be refused; the third comes
            // about 1.8 s after the first and must go through, so the cooldown lies between those
            // times.
            Assert.Contains("camera shakes: 1", Game.Run("buy grab use wait 0.5 use wait 0.3 status"));
            Assert.Contains("camera shakes: 2", Game.Run("wait 1 use wait 0.3 status"));
        }
    }
}
