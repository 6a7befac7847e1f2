/*
 * Checks how WinAPI.GetProcsAndModules applies the process lists held as static fields on
 * DrasarioWebSocket, using the test's own process as the scanned target.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace ValleRex.Tests
{
    public class WinAPITests
    {
        /// <summary>
        /// Returns the module list scanned for the given process id, or null when the scan left
        /// that process out.
        /// </summary>
        private static List<WinAPI.Module> Scanned(int id)
        {
            foreach (KeyValuePair<WinAPI.Proc, List<WinAPI.Module>> entry in WinAPI.GetProcsAndModules(false))
            {
                if (entry.Key.Id == id)
                    return entry.Value;
            }
            return null;
        }

        [Fact]
        public void TheScanFollowsTheServicesLists()
        {
            Process self = Process.GetCurrentProcess();
            string name = self.ProcessName.ToUpperInvariant();
            try
            {
                DrasarioWebSocket.BLACK_LIST_PROC = new List<string> { name };
                Assert.Empty(Scanned(self.Id));

                DrasarioWebSocket.PROC_MODULE_CHECK = new List<string> { name };
                Assert.NotEmpty(Scanned(self.Id));

                DrasarioWebSocket.WHITE_LIST_PROC = new List<string> { name };
                // The name is still on the other two lists here, so the whitelist takes precedence
                // and drops the process from the results.
                Assert.Null(Scanned(self.Id));
            }
            finally
            {
                DrasarioWebSocket.BLACK_LIST_PROC = new List<string>();
                DrasarioWebSocket.PROC_MODULE_CHECK = new List<string>();
                DrasarioWebSocket.WHITE_LIST_PROC = new List<string>();
            }
        }
    }
}
