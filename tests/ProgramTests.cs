/*
 * Runs the built program with switches that read no registry, then checks its console output or
 * log.txt: the usage table, the two watch lists, the process list and an unknown switch. Das.Run
 * also fails the test on a nonzero exit code.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static DriverAndServicesOut.Tests.Das;

namespace DriverAndServicesOut.Tests
{
    /// <summary>The jobs that need no registry: usage, /list, /p and an unknown switch.</summary>
    public class ProgramTests
    {
        [Fact]
        public void NoSwitchShowsTheUsageTableAndWaitsForAKey()
        {
            // The "x" on standard input answers the key prompt, so the run can end.
            Result run = Run("", input: "x");

            foreach (string sw in new[] { "/full or /f", "/p", "/s", "/d", "/sd", "/own", "/share", "/other", "/fsd", "/kd",
                                          "/fullw or /fw", "/dw", "/sdw", "/fsdw", "/kdw", "/list" })
            {
                // Each switch must follow a space and be followed by one or more spaces before ":
                // ", as in " /p   : ".
                Assert.Matches(" " + Regex.Escape(sw) + " +: ", run.Output);
            }
            Assert.EndsWith(" Press a Key to exit...." + NL, run.Output);
        }

        /// <summary>
        /// The switch is matched in any case, and a run in a terminal under script gives the same
        /// log.
        /// </summary>
        [Theory]
        [InlineData("/list", false)]
        [InlineData("/LIST", false)]
        [InlineData("/list", true)]
        public void ListWritesBothWatchListsInOrder(string sw, bool terminal)
        {
            Assert.Equal(Lines("All R0 are logged...", "",
                               "=== File System Driver Black List ===", "", "NetBIOS", "srv", "srv2", "",
                               "=== Kernel Driver Black List ===", "",
                               "atapi", "NDIS", "pci", "Tcpip", "volsnap", "AFD", "Beep", "netbt", "tdx", "tcpipreg", "Tcpip6"),
                         Run(sw, terminal: terminal).Log);
        }

        [Fact]
        public void ProcessesAreListedByMainModulePathInSortedOrder()
        {
            string log = Run("/p").Log;

            Assert.StartsWith("*** Running processes ***" + NL + NL, log);
            Assert.EndsWith(NL + NL, log);
            // RemoveEmptyEntries drops the blank lines and Skip(1) drops the heading, leaving only
            // the paths.
            string[] paths = log.Split(new[] { NL }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
            Assert.Equal(paths.OrderBy(p => p, StringComparer.CurrentCulture), paths);
            Assert.Contains(paths, p => p.Contains("mono"));
        }

        [Fact]
        public void UnknownSwitchLeavesAnEmptyLog()
        {
            // The earlier log is written first, so an empty result shows that log.txt is emptied
            // even for an unknown switch.
            Assert.Equal("", Run("/x", oldLog: "an earlier log").Log);
        }
    }
}
