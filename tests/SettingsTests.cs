using UnityEngine;
using Xunit;

namespace HiggsGuitar.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void AnEditedSettingsFileIsPickedUpWhileTheGameRuns()
        {
            Game.Fresh();
            string output = Game.Run("buy grab wait 1 spawn enemy 0 6 10 set Blast.Damage=3 wait 2 use wait 1 status");
            Assert.Contains("Settings file changed, reloaded.", output);
            Assert.Contains("Enemy 1: 7 hp", output);
            Game.Run("pocket wait 1");
            Vector3 before = Game.Peek<GameObject>("backVisual").transform.localPosition;
            Game.Run("set Back.Height=0 wait 2");
            Assert.True(Game.Peek<GameObject>("backVisual").transform.localPosition.y > before.y + 0.3f);
        }

        [Fact]
        public void TheFileIsCheckedAtMostOnceASecond()
        {
            Game.Fresh();
            Game.Run("buy grab set Blast.Damage=2");
            for (int frame = 0; frame < 120 && Plugin.Damage.Value != 2; frame++) Engine.Step(1f / 60f);
            Assert.Equal(2, Plugin.Damage.Value);
            Game.Run("set Blast.Damage=4 wait 0.5");
            Assert.Equal(2, Plugin.Damage.Value);
            Game.Run("wait 0.6");
            Assert.Equal(4, Plugin.Damage.Value);
        }

        [Fact]
        public void ValuesOutsideTheirRangeOrListAreBroughtBack()
        {
            Game.Fresh();
            Game.Run("buy grab set Blast.Volume=5 set Solo.FireStyle=Laser wait 1.1");
            Assert.Equal(1f, Plugin.Volume.Value);
            Assert.Equal("Flame", Plugin.FireStyle.Value);
        }

        [Fact]
        public void ColoursTakeALeadingHashAndFallBackWhenTheyDoNotParse()
        {
            Assert.NotNull(Game.Host);
            Assert.Equal(new Color(1f, 0f, 0f), Plugin.ParseColour(" #FF0000", Color.black));
            Assert.Equal(Color.black, Plugin.ParseColour("nonsense", Color.black));
            Plugin.WaveColor.Value = "nonsense";
            Assert.Equal(new Color(1f, 0.48f, 0.12f), Plugin.WaveColour());
            Plugin.WaveColor.Value = (string)Plugin.WaveColor.DefaultValue;
        }
    }
}
