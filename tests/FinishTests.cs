/*
 * Checks how the guitar is finished once a game scene loads: its material, icon, sounds and the
 * parts it borrows in the shared game, the postponing while no render pipeline exists, and which
 * WAV files are loaded.
 */
using System.IO;
using Xunit;

namespace HiggsGuitar.Tests
{
    public class FinishTests
    {
        [Fact]
        public void TheGameSceneFinishesTheGuitarAndBorrowsFromTheShotgunAndTheOldBird()
        {
            Game.Fresh();
            // StartLog holds what the shared host printed when it first started, so these lines
            // come from that start and not from Fresh.
            Assert.Contains("Guitar finished in scene 'SampleSceneRelay': 1 blast sounds, 1 solos.", Game.StartLog);
            Assert.Contains("Borrowed the Old Bird's blowtorch for the guitar's fire and its sound.", Game.StartLog);
            string output = Game.Run("status");
            Assert.Contains("material: HiggsGuitar (HDRP/Lit); base guitar_bc, normal guitar_n, mask guitar_mask, smoothness up to 0.80", output);
            Assert.Contains("icon HiggsGuitarIcon", output);
            Assert.Contains("grab ShotgunGrab, drop ShotgunDrop, pocket ShotgunPocket, throw ShotgunThrow; mixer group SFX on 4 of 4 sources; collider trigger True, layer 6, tag PhysicsProp", output);
            Assert.Contains("flame source: BlowtorchFlame, loop BlowtorchLoop", output);
        }

        [Fact]
        public void ScenesBeforeTheRenderPipelinePostponeFinishingThreeTimes()
        {
            // Runs in a load of the plug-in of its own with no render pipeline; Assert.Contains
            // does not check order, so each message only has to appear somewhere in the output.
            string output = Game.Isolated("scene MainMenu scene InitScene status scene SampleSceneRelay status", pipeline: false);
            Assert.Contains("Render pipeline not ready in scene 'SampleSceneRelay'", output);
            Assert.Contains("Render pipeline not ready in scene 'InitScene'", output);
            Assert.Contains("sounds: 0 blast, 0 solo", output);
            Assert.Contains("Shader HDRP/Lit is not available; the guitar will have no material.", output);
            Assert.Contains("Guitar finished in scene 'SampleSceneRelay': 1 blast sounds, 1 solos.", output);
            Assert.Contains("material: none", output);
        }

        [Fact]
        public void AWavThatIsNot16BitPcmIsSkippedAndAGapEndsTheSearch()
        {
            string output = Game.Isolated("", prepare: folder =>
            {
                // In the canonical WAV header, offset 20 is the audio format code and offset 34
                // the bits per sample; 3 and 32 make guitar_blast_1 a 32-bit float file.
                string first = Path.Combine(folder, "guitar_blast_1.wav");
                File.Copy(first, Path.Combine(folder, "guitar_blast_2.wav"));
                File.Copy(first, Path.Combine(folder, "guitar_blast_4.wav"));
                byte[] floats = File.ReadAllBytes(first);
                floats[20] = 3;
                floats[34] = 32;
                File.WriteAllBytes(first, floats);
            });
            // With file 1 unreadable, 2 loaded and 3 missing, the search stops before 4, leaving
            // one blast sound.
            Assert.Contains("guitar_blast_1.wav could not be read: only 16 bit PCM is supported", output);
            Assert.Contains("1 blast sounds, 1 solos.", output);
        }
    }
}
