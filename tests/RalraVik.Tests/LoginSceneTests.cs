/*
 * Tests of the login scene without a server. The account field keeps only digits, up to eight of
 * them. The login button's glow follows hover and press. The settings button opens the language
 * panel, and OK closes it.
 */
using RalraVik.Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RalraVik.Tests
{
    public class LoginSceneTests
    {
        [Fact]
        public void AccountFieldKeepsEightDigitsAndDropsLetters()
        {
            Driver driver = Play.Start("01_Login");
            // "12-34 5678 90" holds ten digits. Only the first eight are kept, and the dashes and
            // spaces are dropped.
            driver.Type("AccountInput", "12-34 5678 90");
            Assert.Equal("12345678", Driver.TextOf("AccountInput"));

            // The field is emptied directly between typings, so the second check starts from
            // blank.
            Driver.Find("AccountInput").GetComponent<InputField>().text = string.Empty;
            driver.Type("AccountInput", "a1b2c");
            Assert.Equal("12", Driver.TextOf("AccountInput"));
        }

        [Fact]
        public void LoginButtonGlowsWhileHoveredOrPressed()
        {
            Driver driver = Play.Start("01_Login");
            Image glow = Driver.Find("LoginGlow").GetComponent<Image>();
            Assert.False(glow.enabled);

            driver.Point("LoginButton");
            Assert.True(glow.enabled);
            driver.Tap("LoginButton");
            Assert.True(glow.enabled);
            // The glow stays on through the tap and turns off only when the pointer leaves.
            driver.Leave();
            Assert.False(glow.enabled);
        }

        [Fact]
        public void SettingsOpensLanguagePanelAndOkClosesIt()
        {
            Driver driver = Play.Start("01_Login");
            Assert.False(Driver.Find("LanguagePanel").activeSelf);

            driver.Tap("SettingsButton");
            Assert.True(Driver.Find("LanguagePanel").activeSelf);
            driver.Tap("OkButton");
            Assert.False(Driver.Find("LanguagePanel").activeSelf);
        }
    }
}
