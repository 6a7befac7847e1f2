/*
 * Checks that Scheme.Parse reads base64url-encoded links. A JSON login link fills
 * GameDll.Arguments, ui= and fm= links fill Program's interface requests without a login, and text
 * outside the base64 alphabet is refused.
 */
using System;
using System.IO;
using System.Text;
using ValleRex.Properties;
using Xunit;

namespace ValleRex.Tests
{
    public class SchemeTests
    {
        /// <summary>
        /// Encodes text as unpadded base64url: the UTF-8 bytes are encoded, the '=' padding is
        /// dropped, and '+' and '/' become '-' and '_'. For example, "a" becomes "YQ==" and then
        /// "YQ".
        /// </summary>
        private static string Link(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        [Fact]
        public void LoginLinkFillsTheGameArguments()
        {
            string game = Path.Combine(Folders.Create(), "game.dll");
            Settings.Default.Path = game;

            // The keys ip, p, a and t map to Host, Port, Account and Pass, while the game path
            // comes from Settings.Default.Path; the accented name checks the UTF-8 round trip.
            Assert.True(Scheme.Parse(Link("{\"ip\":\"127.0.0.1\",\"p\":10300,\"a\":\"Artús\",\"t\":\"token-1\"}")));

            Assert.True(GameDll.Arguments.Ready);
            Assert.Equal("127.0.0.1", GameDll.Arguments.Host);
            Assert.Equal(10300, GameDll.Arguments.Port);
            Assert.Equal("Artús", GameDll.Arguments.Account);
            Assert.Equal("token-1", GameDll.Arguments.Pass);
            Assert.Equal(game, GameDll.Arguments.Path.FullName);
        }

        [Fact]
        public void InterfaceLinksFillTheirRequestsAndNoLogin()
        {
            Assert.True(Scheme.Parse(Link("ui=https://ui.gameshard.example/MyPack.zip")));
            Assert.Equal("https://ui.gameshard.example/MyPack.zip", Program.UIRequest);
            Assert.False(GameDll.Arguments.Ready);

            Assert.True(Scheme.Parse(Link("fm=https://ui.gameshard.example/ui_floatingmessages.xaml")));
            Assert.Equal("https://ui.gameshard.example/ui_floatingmessages.xaml", Program.UIFloatingMessages);
            Assert.False(GameDll.Arguments.Ready);
        }

        [Fact]
        public void TextThatIsNotBase64IsRefused()
        {
            Assert.False(Scheme.Parse("not a link!"));
            Assert.False(GameDll.Arguments.Ready);
        }
    }
}
