/*
 * Feeds binary frames straight to DrasarioWebSocket's private static receive handler and checks
 * which static events fire and with what. One frame carries group member and group window records,
 * the other text and damage records, so it also checks that every record in a frame is read and
 * sent to its own event. Handlers are attached for the test and removed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace ValleRex.Tests
{
    public class DrasarioWebSocketTests
    {
        /// <summary>
        /// Hands a binary frame to the private handler that WebSocket4Net calls.
        /// </summary>
        private static void Receive(string hex)
        {
            // Each pair of hex digits gives one byte; with an odd length the last digit is
            // dropped, because Length / 2 rounds down.
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            // Looked up by name, so renaming the handler makes GetMethod return null and the
            // Invoke call throw; the sender is passed as null.
            typeof(DrasarioWebSocket)
                .GetMethod("WS_Client_DataReceived", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { null, new WebSocket4Net.DataReceivedEventArgs(data) });
        }

        [Fact]
        public void ReadsEachRecordOfAFrame()
        {
            // The list handlers keep the last list raised, and the text and damage handlers
            // collect every call in order.
            List<DrasarioWebSocket.GroupMember> members = null;
            List<DrasarioWebSocket.GroupWindow> window = null;
            var texts = new List<string>();
            var damages = new List<ushort>();
            DrasarioWebSocket.DataReceived_GroupMembers_EventHandler onMembers = m => members = m;
            DrasarioWebSocket.DataReceived_GroupWindow_EventHandler onWindow = w => window = w;
            DrasarioWebSocket.DataReceived_LauncherText_EventHandler onText = (type, text) => texts.Add(type + " " + text);
            DrasarioWebSocket.DataReceived_LauncherMessage_EventHandler onMessage = (type, flag, damage, critical, dmgType) => damages.Add(damage);
            // The events are static, so the finally block removes these handlers and later tests
            // don't trigger them.
            DrasarioWebSocket.DataReceived_GroupMembers += onMembers;
            DrasarioWebSocket.DataReceived_GroupWindow += onWindow;
            DrasarioWebSocket.DataReceived_FloatingText += onText;
            DrasarioWebSocket.DataReceived_FloatingMessage += onMessage;
            try
            {
                // A 22 record with the member Ann, Cleric 50, then a 112 record with one dead
                // member at index 0 in the same region, which the group window pairs with Ann.
                Receive("0013160601" + "03416E6E" + "06436C65726963" + "0001" + "32"
                    + "001470" + "20" + "64505A" + "01" + "32" + "01" + "001234" + "00000000000000");

                Assert.Equal("Ann", Assert.Single(members).Name);
                Assert.Equal(50, members[0].Level);
                // Exactly one window entry, with full health even though the member is dead.
                var entry = Assert.Single(window);
                Assert.Equal(0, entry.Index);
                Assert.Equal(100, entry.HealthPercent);
                Assert.True(entry.IsDead && entry.SameRegion);

                // A 203 text record "Hello world" of type 3, then a 203 damage record of 500.
                Receive("0013CB013203000B48656C6C6F20776F726C64" + "000BCB01000201F4006407");

                // The text handler joins type and text with a space, so this also checks the type
                // was read as 3.
                Assert.Equal(new[] { "3 Hello world" }, texts);
                // Only the damage value is kept; the other arguments of the message event aren't
                // checked.
                Assert.Equal(new ushort[] { 500 }, damages);
            }
            finally
            {
                DrasarioWebSocket.DataReceived_GroupMembers -= onMembers;
                DrasarioWebSocket.DataReceived_GroupWindow -= onWindow;
                DrasarioWebSocket.DataReceived_FloatingText -= onText;
                DrasarioWebSocket.DataReceived_FloatingMessage -= onMessage;
            }
        }
    }
}
