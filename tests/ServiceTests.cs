/*
 * Checks the service and driver jobs against a registry written as Mono's files. One shared
 * machine of ten keys is built once, each switch is run against it through Das.Run, and log.txt
 * must equal the sections that Expected joins for that switch. A separate test builds its own
 * registry to check how each ImagePath becomes the logged path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Xunit;
using static DriverAndServicesOut.Tests.Das;

namespace DriverAndServicesOut.Tests
{
    /// <summary>
    /// The service and driver jobs, run against a registry that the test writes in Mono's format:
    /// HKEY_LOCAL_MACHINE kept as files under MONO_REGISTRY_PATH, key names in lower case.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Expected driver paths are built from this machine's System32 folder, because the program
        /// retries missing .sys files under it.
        /// </summary>
        private static readonly string System32 = Environment.GetFolderPath(Environment.SpecialFolder.System);

        /// <summary>The path that a driver's .sys, not found as written, is retried under.</summary>
        private static string Retried(string name) => System32 + "\\Drivers\\" + name + ".sys [x]";

        /// <summary>Writes one key under HKLM\SYSTEM\CurrentControlSet\Services.</summary>
        private static void Service(string registry, string name, int type, int start, string displayName, string imagePath)
        {
            // Each key is a folder holding a values.xml file, with every path part in lower case.
            string key = Path.Combine(registry, "LocalMachine", "system", "currentcontrolset", "services", name);
            Directory.CreateDirectory(key);
            // A null displayName or imagePath leaves that value out, so the program falls back:
            // archiver, which has no DisplayName, is logged under its key name.
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values>" + Value("Type", "int", type) + Value("Start", "int", start)
                + (displayName == null ? "" : Value("DisplayName", "string", displayName))
                + (imagePath == null ? "" : Value("ImagePath", "expand", imagePath)) + "</values>");
        }

        /// <summary>
        /// SecurityElement.Escape turns XML special characters, such as the quotes in a quoted
        /// ImagePath, into entities, so values.xml stays well formed.
        /// </summary>
        private static string Value(string name, string type, object data) =>
            "<value name=\"" + name + "\" type=\"" + type + "\">" + SecurityElement.Escape(data.ToString()) + "</value>";

        /// <summary>
        /// Written once when the class is first used; every theory reads it and none writes to it,
        /// so they can all share it.
        /// </summary>
        private static readonly string Machine = WriteMachine();

        private static string WriteMachine()
        {
            string registry = NewFolder();
            // Type 16 is own process, 32 share process, 1 kernel driver and 2 file system driver.
            // Start 0 to 2 is logged as R and 3 or 4 as S, followed by the number: webserver with
            // Start 2 becomes R2.
            Service(registry, "webserver", 16, 2, "Web Server", "c:\\apps\\web.exe");
            Service(registry, "archiver", 16, 3, null, "c:\\apps\\archiver.exe");
            Service(registry, "sharedsvc", 32, 4, "Shared Service", "c:\\apps\\shared.exe");
            // 16 | 256 adds the interactive bit, and such a service is listed under Others, not
            // Win32OwnProcess.
            Service(registry, "desktopsvc", 16 | 256, 2, "Desktop Service", "c:\\apps\\desktop.exe");
            Service(registry, "bootfs", 2, 0, "Boot FS", "system32\\drivers\\bootfs.sys");
            // srv2 and pci start on demand but are on the /list watch lists, so the watched jobs
            // keep them.
            Service(registry, "srv2", 2, 3, "Server 2", "system32\\drivers\\srv2.sys");
            Service(registry, "offfs", 2, 3, "Off FS", "system32\\drivers\\offfs.sys");
            Service(registry, "bootkd", 1, 0, "Boot KD", "system32\\drivers\\bootkd.sys");
            Service(registry, "pci", 1, 3, "PCI Bus", "system32\\drivers\\pci.sys");
            Service(registry, "offkd", 1, 3, "Off KD", "system32\\drivers\\offkd.sys");
            return registry;
        }

        private static readonly string Own = Lines("*** Win32OwnProcess *** ", "",
            "R2 - [webserver] - Web Server - c:\\apps\\web.exe [x]",
            "S3 - [archiver] - archiver - c:\\apps\\archiver.exe [x]");
        /// <summary>
        /// Each section after the first opens with a blank line, and every heading except Others
        /// ends in a space.
        /// </summary>
        private static readonly string Share = Lines("", "*** Win32ShareProcess *** ", "",
            "S4 - [sharedsvc] - Shared Service - c:\\apps\\shared.exe [x]");
        private static readonly string Others = Lines("", "*** Others ***", "",
            "R2 - [desktopsvc] - Desktop Service - c:\\apps\\desktop.exe [x]");
        /// <summary>
        /// Drivers are sorted by name, not kept in the order they were written: bootfs, offfs,
        /// srv2. None of their .sys files is found as written, so each shows the retried System32
        /// path.
        /// </summary>
        private static readonly string Fsd = Lines("", "*** File System Driver *** ", "",
            "R0 - [bootfs] - Boot FS - " + Retried("bootfs"),
            "S3 - [offfs] - Off FS - " + Retried("offfs"),
            "S3 - [srv2] - Server 2 - " + Retried("srv2"));
        private static readonly string Kd = Lines("", "*** Kernel Driver *** ", "",
            "R0 - [bootkd] - Boot KD - " + Retried("bootkd"),
            "S3 - [offkd] - Off KD - " + Retried("offkd"),
            "S3 - [pci] - PCI Bus - " + Retried("pci"));
        /// <summary>
        /// The watched jobs drop offfs and offkd, which neither start at boot nor appear on a watch
        /// list.
        /// </summary>
        private static readonly string FsdWatched = Fsd.Replace("S3 - [offfs] - Off FS - " + Retried("offfs") + NL, "");
        private static readonly string KdWatched = Kd.Replace("S3 - [offkd] - Off KD - " + Retried("offkd") + NL, "");

        /// <summary>
        /// /f and /sd expect the same sections, as do /fw and /sdw; /f and /fw also begin with the
        /// process list, which is checked below.
        /// </summary>
        private static readonly Dictionary<string, string> Expected = new Dictionary<string, string>
        {
            ["/s"] = Own + Share + Others, ["/own"] = Own, ["/share"] = Share, ["/other"] = Others,
            ["/d"] = Fsd + Kd, ["/fsd"] = Fsd, ["/kd"] = Kd,
            ["/dw"] = FsdWatched + KdWatched, ["/fsdw"] = FsdWatched, ["/kdw"] = KdWatched,
            ["/sd"] = Own + Share + Others + Fsd + Kd, ["/f"] = Own + Share + Others + Fsd + Kd,
            ["/sdw"] = Own + Share + Others + FsdWatched + KdWatched, ["/fw"] = Own + Share + Others + FsdWatched + KdWatched,
        };

        [Theory]
        [InlineData("/s")]
        [InlineData("/own")]
        [InlineData("/share")]
        [InlineData("/other")]
        public void ServicesAreSortedIntoTheirBuckets(string sw)
        {
            Assert.Equal(Expected[sw], Run(sw, Machine).Log);
        }

        [Theory]
        [InlineData("/d")]
        [InlineData("/fsd")]
        [InlineData("/kd")]
        public void DriversAreSortedByKind(string sw)
        {
            Assert.Equal(Expected[sw], Run(sw, Machine).Log);
        }

        [Theory]
        [InlineData("/dw")]
        [InlineData("/fsdw")]
        [InlineData("/kdw")]
        public void WatchedDriversAreTheBootStartAndListedOnes(string sw)
        {
            Assert.Equal(Expected[sw], Run(sw, Machine).Log);
        }

        [Theory]
        [InlineData("/f")]
        [InlineData("/fw")]
        [InlineData("/sd")]
        [InlineData("/sdw")]
        public void CombinedLogsHoldTheirSectionsInOrder(string sw)
        {
            string log = Run(sw, Machine).Log;

            // Only /f and /fw open with the running processes.
            Assert.Equal(sw.StartsWith("/f"), log.StartsWith("*** Running processes ***" + NL));
            // Cutting the log at the Win32OwnProcess heading skips the process list, which the
            // expected text does not contain.
            Assert.Equal(Expected[sw], log.Substring(log.IndexOf("*** Win32OwnProcess *** ")));
        }

        [Fact]
        public void PathsAreTakenFromImagePath()
        {
            // This test uses its own registry, whose folder also holds present.exe and
            // present.sys, so two of the paths exist on disk.
            string registry = NewFolder();
            string exe = Path.Combine(registry, "present.exe");
            string sys = Path.Combine(registry, "present.sys");
            File.WriteAllText(exe, "");
            File.WriteAllText(sys, "");
            // The quotes and arguments are dropped, and the path is lower-cased.
            Service(registry, "quoted", 16, 2, null, "\"C:\\Program Files\\App\\App.exe\" -run now");
            Service(registry, "native", 16, 2, null, "\\??\\C:\\Tools\\Raw.exe");
            // msiexec, given without an extension, gets .exe added.
            Service(registry, "installer", 16, 3, null, "C:\\Windows\\system32\\msiexec /V");
            // For rundll32, the logged path is the DLL named in the arguments, up to the comma.
            Service(registry, "rundll", 32, 2, null, "C:\\Windows\\system32\\rundll32.exe C:\\Windows\\system32\\Shell.dll,Run");
            // A svchost service is left out of the log entirely.
            Service(registry, "host", 32, 2, null, "C:\\Windows\\system32\\svchost.exe -k netsvcs");
            // An existing file is logged as written, without the [x] that marks a missing one.
            Service(registry, "presentexe", 16, 2, null, exe + " /quiet");
            Service(registry, "relative", 1, 3, null, "system32\\drivers\\relative.sys");
            // With no ImagePath, the program uses Windows\sysWOW64\Drivers\<name>.sys.
            Service(registry, "noimage", 1, 3, null, null);
            Service(registry, "presentsys", 2, 3, null, sys);

            string log = Run("/sd", registry).Log;

            Assert.Contains("[quoted] - quoted - c:\\program files\\app\\app.exe [x]" + NL, log);
            Assert.Contains("[native] - native - c:\\tools\\raw.exe [x]" + NL, log);
            Assert.Contains("[installer] - installer - c:\\windows\\system32\\msiexec.exe [x]" + NL, log);
            Assert.Contains("[rundll] - rundll - c:\\windows\\system32\\shell.dll [x]" + NL, log);
            Assert.DoesNotContain("[host]", log);
            Assert.Contains("[presentexe] - presentexe - " + exe + NL, log);
            Assert.Contains("[relative] - relative - " + Retried("relative") + NL, log);
            Assert.Contains("[noimage] - noimage - " + Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\sysWOW64\\Drivers\\noimage.sys [x]" + NL, log);
            Assert.Contains("[presentsys] - presentsys - " + sys + NL, log);
        }
    }
}
