/*
 * Checks how Odin's remark line behaves on screen: which lines it picks, when it may show again,
 * when it is invisible or dropped, and how its canvas scale is worked out. Each test loads the
 * plugin, mostly through LoadClosing, opens a door as the player and plays time. It then reads
 * Line, whose text, font and colour are the shown remark, and Scaler, whose scaleFactor sizes it,
 * both from Session.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Xunit;

namespace OdinsLatch.Tests
{
    /// <summary>The rules of Odin's remarks on screen and of their scale.</summary>
    public class RemarkTests : Session
    {
        [Fact]
        public void Remark_NamesTheCreatureAndNeverSaysTheSameLineTwiceInARow()
        {
            Load();
            // A zero delay and cooldown let every Play(0.3f) shut the door and show a new remark;
            // the player's Interact then reopens the door for the next of 30 rounds.
            Plugin.CloseDelay.Value = 0f;
            Plugin.RemarkCooldown.Value = 0f;
            Greydwarf(10f, 0f);
            string[] expected = LinesFor("Enemy").Select(l => string.Format(l, "Greydwarf")).ToArray();
            Door door = OpenDoor();
            // Starting with null gives the first round something to compare against that no line
            // can equal.
            List<string> said = new List<string> { null };
            for (int i = 0; i < 30; i++)
            {
                Play(0.3f);
                Assert.Contains(Line.text, expected);
                Assert.NotEqual(said[^1], Line.text);
                said.Add(Line.text);
                door.Interact(Me, false, false);
            }
            // Not every line has to name the creature, but over 30 rounds at least one must show
            // Greydwarf in place of {0}.
            Assert.Contains(said, l => l != null && l.Contains("Greydwarf"));
        }

        [Theory]
        [InlineData(0f, true)]
        [InlineData(30f, false)]
        public void Remark_WaitsForTheCooldown(float cooldown, bool again)
        {
            LoadClosing();
            // With 0 the remark shows again on the second shutting; with 30 the 0.3 s after
            // reopening falls well inside the cooldown, so the line stays hidden.
            Plugin.RemarkCooldown.Value = cooldown;
            Door door = OpenDoor();
            Play(4f);
            Assert.False(Line.gameObject.activeSelf);
            door.Interact(Me, false, false);
            Play(0.3f);
            Assert.Equal(again, Line.gameObject.activeSelf);
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void Remark_IsInvisibleWhileTheHudIsHidden(bool userHidden, bool visible)
        {
            LoadClosing();
            Hud.m_userHidden = userHidden;
            // Each case sets just one hiding flag, user-hidden with the HUD visible or not hidden
            // with it invisible, and both must give alpha 0.
            Hud.m_visible = visible;
            OpenDoor();
            Play(1f);
            Assert.Equal(0f, Line.color.a);
            Hud.m_userHidden = false;
            Hud.m_visible = true;
            Play(0.1f);
            Assert.Equal(1f, Line.color.a);
        }

        [Fact]
        public void Remark_IsDroppedNotQueuedWhileTheGameHasNoFont()
        {
            LoadClosing();
            // Without a font no remark object is made; once the font comes back the missed remark
            // is not shown late, while the door is still shut and logged.
            Messages.m_messageCenterText.font = null;
            OpenDoor();
            Play(0.5f);
            Messages.m_messageCenterText.font = new TMP_FontAsset();
            Play(1f);
            Assert.Null(Line);
            Assert.Contains("Shut wood_door", Text);
        }

        [Fact]
        public void TextScale_TakesANonPositiveGuiScaleAsOne()
        {
            LoadClosing();
            Plugin.TextScale.Value = 2f;
            // A GUI scale of 0 is taken as 1, so the factor is just the setting, 2.
            GuiScaler.m_largeGuiScale = 0f;
            OpenDoor();
            Play(0.2f);
            Assert.Equal(2f, Scaler.scaleFactor, 4);
        }
    }
}
