/*
 * Writes a text report of running processes, installed Windows services and device drivers to
 * log.txt, choosing what goes in from a single command-line switch. Program.Main reads the switch,
 * sets Service_Type and rootKey on one GetProcess instance, then calls ShowRunningProcesses,
 * GetAllServices or both, and writes the returned text. GetAllServices enumerates services or
 * devices through ServiceController and builds one line per entry from its status, its WMI start
 * mode and an executable path read from the registry, sorting each line into a list by type.
 * Service_Type then decides which sorted lists are printed and under which headings, so it must be
 * set before each call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.ServiceProcess;
using System.Collections.Generic;
using Microsoft.Win32;

namespace DriverAndServicesOut
{
    /// <summary>
    /// Console entry point. Each switch builds its text and writes the whole log file once at the
    /// end of its case, replacing the empty file made at startup.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Shared buffer for the switches that join several sections (/p, /f, /fw, /sd, /sdw).
        /// Single-section switches write the string that GetAllServices returns directly.
        /// </summary>
        private static StringBuilder log = new StringBuilder();
        /// <summary>
        /// Collects process paths so they can be sorted before being appended to log.
        /// </summary>
        private static List<string> processList = new List<string>();
        /// <summary>
        /// Resolved against the current working directory, not the executable's folder, so running
        /// from another folder writes the log there.
        /// </summary>
        private static string logpath = Path.Combine(Environment.CurrentDirectory, "log.txt");

        static void Main(string[] args)
        {
            //
            // Init the log file
            //

            File.Create(logpath).Close();

            // The window is only enlarged where it can be: not with output redirected, at its
            // largest size, or in a terminal that can't be resized.
            try
            {
                Console.WindowHeight += 8;
                Console.WindowWidth += 2;
            }
            catch (Exception)
            {
            }

            Console.Title = "DaS 2.1 © 2014 Example Maker (Jane Doe)";

            // With no switch, a usage screen is shown and the process exits after a key press,
            // leaving log.txt empty.
            if (args.Length == 0)
            {
                Console.WriteLine();
                Console.WriteLine(" DaS © 2014 Example Maker (Jane Doe)");
                Console.WriteLine();
                Console.WriteLine(" The switches will be parsed into lowercase.");
                Console.WriteLine();
                // The two width fields always add up so that the description starts in the same
                // column on every line. For example, 15 + 1 + 6 + 1 and 19 + 1 + 2 + 1 both give
                // 23.
                Console.WriteLine("{0, 15} {1,6} {2,0}", "/full or /f", ":", "The full log (All services, drivers and processes).");
                Console.WriteLine("{0, 15} {1,6} {2,0}", "/p", ":", "logs running processes");
                Console.WriteLine("{0, 15} {1,6} {2,0}", "/s", ":", "logs all services (own,share and others)");
                Console.WriteLine("{0, 15} {1,6} {2,0}", "/d", ":", "logs all drivers (fsd and kd)");
                Console.WriteLine("{0, 16} {1,5} {2,0}", "/sd", ":", "logs all services and drivers (fsd and kd)");
                Console.WriteLine();
                Console.WriteLine("{0, 17} {1,4} {2,0}", "/own", ":", "logs Win32Own services");
                Console.WriteLine("{0, 19} {1,2} {2,0}", "/share", ":", "logs Win32Share services");
                Console.WriteLine("{0, 19} {1,2} {2,0}", "/other", ":", "logs running services minus own and share");
                Console.WriteLine();
                Console.WriteLine("{0, 17} {1,4} {2,0}", "/fsd", ":", "logs FileSystemDriver");
                Console.WriteLine("{0, 16} {1,5} {2,0}", "/kd", ":", "logs KernelDriver");
                Console.WriteLine();
                Console.WriteLine("{0, 16} {1,5} {2,0}", "/fullw or /fw", ":", "The full log but Black Listed.");
                Console.WriteLine("{0, 16} {1,5} {2,0}", "/dw", ":", "logs all drivers (fsd and kd) Black Listed");
                Console.WriteLine("{0, 17} {1,4} {2,0}", "/sdw", ":", "logs all services and drivers (fsd and kd) Black Listed");
                Console.WriteLine("{0, 18} {1,3} {2,0}", "/fsdw", ":", "logs FileSystemDriver Black Listed");
                Console.WriteLine("{0, 17} {1,4} {2,0}", "/kdw", ":", "logs KernelDriver Black Listed");
                Console.WriteLine();
                Console.WriteLine("{0, 18} {1,3} {2,0}", "/list", ":", "Black List");
                Console.WriteLine();
                Console.WriteLine("{0, 24}", "* Example: DaS_21.exe /s");
                Console.WriteLine(Environment.NewLine);
                Console.WriteLine(" Press a Key to exit....");

                Console.ReadKey();
                Environment.Exit(0);
            }

            // Only the first argument is read, and it is lowercased, so "/S" selects the same case
            // as "/s". Any further arguments are ignored.
            string arg = args[0].ToLower();
            string log_out = "";
            // One instance serves the whole run; each case sets Service_Type and rootKey on it
            // before calling GetAllServices.
            GetProcess GP = new GetProcess();

            switch (arg)
            {
                case "/list":

                    // The "list" selection returns before Service_Type or rootKey are read, so
                    // neither needs to be set here.
                    log_out = GP.GetAllServices("list");

                    File.WriteAllText(logpath, log_out);

                    break;

                case "/p":

                    // Each process entry already ends with a line break, so the entries are
                    // appended without separators.
                    log.Append("*** Running processes ***").AppendLine().AppendLine();

                    processList.AddRange(GP.ShowRunningProcesses());

                    // Sorting full paths groups processes by folder, so all entries under one
                    // directory sit together.
                    processList.Sort();

                    foreach (string a in processList)
                    {
                        log.Append(a);
                    }

                    log.AppendLine();

                    File.WriteAllText(logpath, log.ToString());

                    break;

                case "/s":

                    GP.Service_Type = "all";
                    // GetPathName reads service keys under this local-machine key, so it must be
                    // set before any "s", "d" or "dw" selection.
                    GP.rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

                    // The "s" selection fills the own, share and other lists, and Service_Type
                    // "all" prints all three.
                    log_out = GP.GetAllServices("s");

                    File.WriteAllText(logpath, log_out);

                    break;

                case "/own":

                    GP.Service_Type = "own";
                    GP.rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

                    // Only the Win32OwnProcess section is printed, although every service is still
                    // enumerated and its path resolved.
                    log_out = GP.GetAllServices("s");

                    File.WriteAllText(logpath, log_out);

                    break;

                case "/other":

                    GP.Service_Type = "other";
                    GP.rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

                    // "other" prints services whose type name is neither of the two plain process
                    // types, such as a combined flags value.
                    log_out = GP.GetAllServices("s");

                    File.WriteAllText(logpath, log_out);

                    break;

                case "/share":

                    GP.Service_Type = "share";
                    GP.rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

                    log_out = GP.GetAllServices("s");

                    File.WriteAllText(logpath, log_out);

                    break;

                case "/d":

                    // "drivers" prints the file system and kernel driver sections from the "d"
                    // selection. Devices of any other type go into the others list, which this
                    // Service_Type does not print.
                    GP.Service_Type = "drivers";
                    GP.rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

                    log_out = GP.GetAllServices("d");

                    File.WriteAllText(logpath, log_out);

                    break;

                case "/fsd":

                    GP.Service_Type = "fsd";
                    GP.rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

                    log_out = GP.GetAllServices("d");

                    File.WriteAllText(logpath, log_out);

                    break;

                case "/kd":

                    GP.Service_Type = "kd";
                    GP.rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

                    log_out = GP.GetAllServices("d");

                    File.WriteAllText(logpath, log_out);

                    break;

                // /full and /f share one body by falling through the empty case label.
                case "/full":
                case "/f":

                    log.Append("*** Running processes ***").AppendLine().AppendLine();

                    processList.AddRange(GP.ShowRunningProcesses());

                    processList.Sort();

                    foreach (string a in processList)
                    {
                        log.Append(a);
                    }

                    log.AppendLine();

                    GP.Service_Type = "all";
                    // The key opened here is reused by the second GetAllServices call below.
                    GP.rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

                    log.Append(GP.GetAllServices("s"));

                    // Service_Type is changed between the two calls because it alone decides which
                    // sections each call prints: the first call prints services, the second
                    // drivers.
                    GP.Service_Type = "drivers";

                    log.Append(GP.GetAllServices("d"));

                    File.WriteAllText(logpath, log.ToString());

                    break;

                case "/fullw":
                case "/fw":

                    log.Append("*** Running processes ***").AppendLine().AppendLine();

                    processList.AddRange(GP.ShowRunningProcesses());

                    processList.Sort();

                    foreach (string a in processList)
                    {
                        log.Append(a);
                    }

                    log.AppendLine();

                    GP.Service_Type = "all";
                    GP.rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

                    log.Append(GP.GetAllServices("s"));

                    // "dw" is used both as the selection and as the Service_Type. The selection
                    // keeps only boot-start or listed drivers, and the Service_Type prints the
                    // file system and kernel sections.
                    GP.Service_Type = "dw";

                    log.Append(GP.GetAllServices("dw"));

                    File.WriteAllText(logpath, log.ToString());

                    break;

                case "/dw":

                    // Writes the same filtered driver set as the second half of /fw, on its own.
                    GP.Service_Type = "dw";
                    GP.rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

                    log_out = GP.GetAllServices("dw");

                    File.WriteAllText(logpath, log_out);

                    break;

                case "/fsdw":

                    // "fsdw" prints only the file system section of the filtered "dw" selection.
                    // The kernel drivers are collected but not written.
                    GP.Service_Type = "fsdw";
                    GP.rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

                    log_out = GP.GetAllServices("dw");

                    File.WriteAllText(logpath, log_out);

                    break;

                case "/kdw":

                    GP.Service_Type = "kdw";
                    GP.rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

                    log_out = GP.GetAllServices("dw");

                    File.WriteAllText(logpath, log_out);

                    break;

                case "/sd":

                    // Makes the same two calls as the service and driver part of /full, without
                    // the process list.
                    GP.Service_Type = "all";
                    GP.rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

                    log.Append(GP.GetAllServices("s"));

                    GP.Service_Type = "drivers";

                    log.Append(GP.GetAllServices("d"));

                    File.WriteAllText(logpath, log.ToString());

                    break;

                case "/sdw":

                    GP.Service_Type = "all";
                    GP.rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

                    log.Append(GP.GetAllServices("s"));

                    GP.Service_Type = "dw";

                    log.Append(GP.GetAllServices("dw"));

                    File.WriteAllText(logpath, log.ToString());

                    break;

                default:

                    // An unrecognised switch exits without writing, so log.txt stays empty from
                    // File.Create.
                    Environment.Exit(0);

                    break;
            }
        }
    }

    /// <summary>
    /// Collects and formats the report sections. All lists are local to each GetAllServices call,
    /// so only the two properties carry over between calls.
    /// </summary>
    class GetProcess
    {
        /// <summary>
        /// Chooses which collected lists GetAllServices prints and in what order. Any value not
        /// matched in its output switch falls to the default layout of the three service sections.
        /// </summary>
        public string Service_Type { get; set; }
        /// <summary>
        /// Base registry key for GetPathName, which dereferences it; a null here fails on the first
        /// service looked up.
        /// </summary>
        public RegistryKey rootKey { get; set; }

        /// <summary>
        /// select chooses what is collected: "list" returns the two name lists at once, "s" reads
        /// services, "d" reads drivers, and "dw" reads drivers filtered by start mode and name. Any
        /// other value collects nothing and leaves only headings.
        /// </summary>
        public string GetAllServices(string select)
        {
            StringBuilder log = new StringBuilder();
            List<string> log_ext = new List<string>();
            List<string> W32O = new List<string>();
            List<string> W32S = new List<string>();
            List<string> FSD = new List<string>();
            List<string> KD = new List<string>();
            List<string> rest = new List<string>();

            List<string> fsd_bl = new List<string>();
            List<string> kd_bl = new List<string>();

            // Names are compared with ==, so the case must match the service name exactly; for
            // example, "tcpip" would not match "Tcpip".
            fsd_bl.AddRange(new[] { "NetBIOS", "srv", "srv2" });

            // These counts bound the loops below: 3 entries here and 11 in kd_bl.
            int lfsd_bl = fsd_bl.Count();

            kd_bl.AddRange(new[] { "atapi", "NDIS", "pci", "Tcpip", "volsnap", "AFD", "Beep", "netbt", "tdx", "tcpipreg", "Tcpip6" });

            int lkd_bl = kd_bl.Count();

            switch (select)
            {
                case "list":

                    // The list output prints the fixed names only; nothing on the system is
                    // enumerated.
                    log.AppendLine("All R0 are logged...").AppendLine();

                    log.AppendLine("=== File System Driver Black List ===");
                    log.AppendLine();

                    for (int i = 0; i < lfsd_bl; i++)
                    {
                        log.Append(fsd_bl[i]).AppendLine();
                    }

                    log.AppendLine();
                    log.AppendLine("=== Kernel Driver Black List ===");
                    log.AppendLine();


                    for (int i = 0; i < lkd_bl; i++)
                    {
                        log.Append(kd_bl[i]).AppendLine();
                    }

                    return log.ToString();

                case "s":

                    ServiceController[] Serv;
                    // GetServices returns Win32 services but not drivers; drivers come from
                    // GetDevices in the next cases.
                    Serv = ServiceController.GetServices();

                    foreach (ServiceController service in Serv)
                    {
                        string servicename = service.ServiceName;
                        string servicedisplayname = service.DisplayName;
                        string servicestatus = service.Status.ToString();
                        // The enum is turned into its name, so a combined flags value reads like
                        // "Win32OwnProcess, InteractiveProcess". That matches neither label below
                        // and lands in rest.
                        string servicetype = service.ServiceType.ToString();


                        // An empty path drops the entry, and GetPathName returns empty for shared
                        // "svchost.exe -k" entries and for an empty name. GetPathName runs again
                        // when the line is built, so the registry is read twice for each kept
                        // entry.
                        if (GetPathName(servicename) != "")
                        {
                            switch (servicetype)
                            {
                                case "Win32OwnProcess":
                                    // Each line is the status, the start mode digit, then the
                                    // bracketed name, display name and path. For example, a
                                    // running auto-start service gives "R2 - [name] - display -
                                    // c:\dir\file.exe". A trailing " [x]" marks a file that was
                                    // not found.
                                    W32O.Add(ServiceStatus(servicestatus) + StartMode(servicename) + " - " + "[" + servicename + "]" + " - " + servicedisplayname + " - " + GetPathName(servicename));
                                    break;

                                case "Win32ShareProcess":
                                    W32S.Add(ServiceStatus(servicestatus) + StartMode(servicename) + " - " + "[" + servicename + "]" + " - " + servicedisplayname + " - " + GetPathName(servicename));
                                    break;

                                default:

                                    rest.Add(ServiceStatus(servicestatus) + StartMode(servicename) + " - " + "[" + servicename + "]" + " - " + servicedisplayname + " - " + GetPathName(servicename));
                                    break;
                            }
                        }
                    }

                    break;

                case "d":

                    ServiceController[] Dev;
                    Dev = ServiceController.GetDevices();

                    foreach (ServiceController dev in Dev)
                    {
                        string devicename = dev.ServiceName;
                        string devicedisplayname = dev.DisplayName;
                        string devicestatus = dev.Status.ToString();
                        // "FileSystemDriver" and "KernelDriver" below are enum names of
                        // ServiceType; devices of other types go to rest.
                        string devicetype = dev.ServiceType.ToString();

                        if (GetPathName(devicename) != "")
                        {
                            switch (devicetype)
                            {
                                case "FileSystemDriver":
                                    FSD.Add(ServiceStatus(devicestatus) + StartMode(devicename) + " - " + "[" + devicename + "]" + " - " + devicedisplayname + " - " + GetPathName(devicename));
                                    break;

                                case "KernelDriver":
                                    KD.Add(ServiceStatus(devicestatus) + StartMode(devicename) + " - " + "[" + devicename + "]" + " - " + devicedisplayname + " - " + GetPathName(devicename));
                                    break;

                                default:

                                    rest.Add(ServiceStatus(devicestatus) + StartMode(devicename) + " - " + "[" + devicename + "]" + " - " + devicedisplayname + " - " + GetPathName(devicename));
                                    break;
                            }
                        }
                    }


                    break;

                case "dw":

                    ServiceController[] Devw;
                    Devw = ServiceController.GetDevices();

                    foreach (ServiceController dev in Devw)
                    {
                        string devicename = dev.ServiceName;
                        string devicedisplayname = dev.DisplayName;
                        string devicestatus = dev.Status.ToString();
                        string devicetype = dev.ServiceType.ToString();

                        if (GetPathName(devicename) != "")
                        {
                            switch (devicetype)
                            {
                                // There is no default label here, so devices of other types are
                                // dropped in this selection.
                                case "FileSystemDriver":

                                    Boolean containsfsd = false;

                                    // The loop keeps scanning after a match; it only records
                                    // whether any entry equals the name.
                                    for (int i = 0; i < lfsd_bl; i++)
                                    {
                                        if (devicename == fsd_bl[i])
                                        {
                                            containsfsd = true;
                                        }
                                    }

                                    // The non-short-circuit | still calls StartMode for listed
                                    // drivers. A driver is kept when its WMI start mode is Boot
                                    // ("0") or its name is in fsd_bl, so "srv" is kept even if it
                                    // starts on demand.
                                    if (StartMode(devicename) == "0" | containsfsd)
                                    {
                                        FSD.Add(ServiceStatus(devicestatus) + StartMode(devicename) + " - " + "[" + devicename + "]" + " - " + devicedisplayname + " - " + GetPathName(devicename));
                                    }

                                    break;

                                case "KernelDriver":

                                    Boolean containskd = false;

                                    for (int i = 0; i < lkd_bl; i++)
                                    {
                                        if (devicename == kd_bl[i])
                                        {
                                            containskd = true;
                                        }
                                    }

                                    // The same rule applies with kd_bl: a boot-start kernel driver
                                    // is kept whether listed or not, and a demand-start one only
                                    // if its name is listed.
                                    if (StartMode(devicename) == "0" | containskd)
                                    {
                                        KD.Add(ServiceStatus(devicestatus) + StartMode(devicename) + " - " + "[" + devicename + "]" + " - " + devicedisplayname + " - " + GetPathName(devicename));
                                    }

                                    break;
                            }
                        }
                    }


                    break;

                default:

                    break;
            }

            // Each case sorts its lists just before adding them, so entries are ordered by their
            // status-and-start-mode prefix first; for example, "R2..." lines come before "S3..."
            // lines.
            switch (Service_Type)
            {
                case "own":

                    W32O.Sort();

                    // The own-process heading has no leading blank line because it opens every
                    // layout that includes it.
                    log_ext.Add("*** Win32OwnProcess *** ");
                    log_ext.Add("");
                    log_ext.AddRange(W32O);
                    break;

                case "share":

                    W32S.Sort();

                    log_ext.Add("");
                    log_ext.Add("*** Win32ShareProcess *** ");
                    log_ext.Add("");
                    log_ext.AddRange(W32S);
                    break;

                case "other":

                    rest.Sort();

                    log_ext.Add("");
                    log_ext.Add("*** Others ***");
                    log_ext.Add("");
                    log_ext.AddRange(rest);
                    break;

                case "fsd":

                case "fsdw":

                    FSD.Sort();

                    log_ext.Add("");
                    log_ext.Add("*** File System Driver *** ");
                    log_ext.Add("");
                    log_ext.AddRange(FSD);
                    break;

                case "kd":

                case "kdw":

                    KD.Sort();

                    log_ext.Add("");
                    log_ext.Add("*** Kernel Driver *** ");
                    log_ext.Add("");
                    log_ext.AddRange(KD);
                    break;

                // Prints all five lists, but one call fills only the service lists or only the
                // driver lists. The sections from the other selection therefore come out as
                // headings with no entries.
                case "sd":

                case "sdw":

                    W32O.Sort();

                    log_ext.Add("*** Win32OwnProcess *** ");
                    log_ext.Add("");
                    log_ext.AddRange(W32O);

                    W32S.Sort();

                    log_ext.Add("");
                    log_ext.Add("*** Win32ShareProcess *** ");
                    log_ext.Add("");
                    log_ext.AddRange(W32S);

                    rest.Sort();

                    log_ext.Add("");
                    log_ext.Add("*** Others ***");
                    log_ext.Add("");
                    log_ext.AddRange(rest);

                    FSD.Sort();

                    log_ext.Add("");
                    log_ext.Add("*** File System Driver *** ");
                    log_ext.Add("");
                    log_ext.AddRange(FSD);

                    KD.Sort();

                    log_ext.Add("");
                    log_ext.Add("*** Kernel Driver *** ");
                    log_ext.Add("");
                    log_ext.AddRange(KD);

                    break;

                case "all":

                case "allw":

                    W32O.Sort();

                    log_ext.Add("*** Win32OwnProcess *** ");
                    log_ext.Add("");
                    log_ext.AddRange(W32O);

                    W32S.Sort();

                    log_ext.Add("");
                    log_ext.Add("*** Win32ShareProcess *** ");
                    log_ext.Add("");
                    log_ext.AddRange(W32S);

                    rest.Sort();

                    log_ext.Add("");
                    log_ext.Add("*** Others ***");
                    log_ext.Add("");
                    log_ext.AddRange(rest);

                    break;

                // "drivers" and "dw" share this layout. rest, which collects other device types in
                // the "d" selection, is not printed.
                case "drivers":

                case "dw":

                    FSD.Sort();

                    log_ext.Add("");
                    log_ext.Add("*** File System Driver *** ");
                    log_ext.Add("");
                    log_ext.AddRange(FSD);

                    KD.Sort();

                    log_ext.Add("");
                    log_ext.Add("*** Kernel Driver *** ");
                    log_ext.Add("");
                    log_ext.AddRange(KD);
                    break;

                // Reached for any Service_Type not matched above, including null. It prints the
                // three service sections with slightly different spacing from "all".
                default:

                    W32O.Sort();

                    log_ext.Add("*** Win32OwnProcess ***");
                    log_ext.Add("");
                    log_ext.AddRange(W32O);
                    log_ext.Add("");
                    W32S.Sort();

                    log_ext.Add("*** Win32ShareProcess ***");
                    log_ext.Add("");
                    log_ext.AddRange(W32S);

                    log_ext.Add("*** Others ***");
                    log_ext.Add("");
                    log_ext.AddRange(rest);

                    break;
            }

            // Each list entry becomes one line, and the empty strings become the blank lines
            // around headings.
            foreach (string s in log_ext)
            {
                log.AppendLine(s);
            }

            return log.ToString();
        }

        /// <summary>
        /// Resolves a service's executable from its ImagePath value under
        /// SYSTEM\CurrentControlSet\Services. It returns an empty string to drop the entry, a path,
        /// or a path ending in " [x]" when the file is missing.
        /// </summary>
        private string GetPathName(string servname)
        {
            string result_path_name = "";
            string driverPath = "";
            string dllPath = "";

            // An empty name returns before the registry is touched.
            if (servname == "")
            {
                return "";
            }
            else
            {
                int lengthAfter;
                int intBefore;
                int intAfter;
                RegistryKey serviceKey = rootKey.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + servname);

                // Checking the value names separates services with no ImagePath, which use the
                // driver-folder lookup further down, from those that have one.
                bool cont_imagepath = serviceKey.GetValueNames().Contains("ImagePath");

                if (cont_imagepath)
                {
                    result_path_name = (string)serviceKey.GetValue("ImagePath");

                    if (result_path_name != null)
                    {
                        // Shared svchost entries become an empty string, which makes
                        // GetAllServices skip them.
                        if (result_path_name.Contains("svchost.exe -k"))
                        {
                            result_path_name = string.Empty;
                        }
                        else
                        {
                            // Lowercasing first lets ".DLL", ".EXE" and ".SYS" match the searches
                            // below, so the returned path is lowercase.
                            result_path_name = result_path_name.ToLower();

                            // Strips the NT object prefix before a drive letter; for example,
                            // "\??\c:\x\a.sys" becomes "c:\x\a.sys".
                            if (result_path_name.Contains("\\??\\"))     // remove \??\
                            {
                                result_path_name = result_path_name.Replace("\\??\\", "");
                            }

                            result_path_name = result_path_name.Replace("\"", "");     // remove all double quotes

                            // Taken only when ".dll" is not at index 0 and some text follows it.
                            // The path is then cut from just after the last space before ".dll" up
                            // to the end of ".dll".
                            if (result_path_name.Contains(".dll"))
                            {
                                // Worked example: for "c:\windows\system32\rundll32.exe
                                // c:\x\foo.dll,run", intBefore sits at ".dll" and intAfter at the
                                // space before "c:\x". lengthAfter is 4 for ",run", so the result
                                // is "c:\x\foo.dll". With no space before ".dll", intAfter is -1
                                // and the +1 below starts the cut at 0.
                                intBefore = result_path_name.LastIndexOf(".dll");
                                intAfter = result_path_name.LastIndexOf(" ", intBefore);
                                lengthAfter = result_path_name.Length - (intBefore + 4);

                                if (intBefore > 0 & lengthAfter > 0)
                                {
                                    intBefore = intBefore + 4;
                                    intAfter = intAfter + 1;
                                    dllPath = result_path_name.Substring(intAfter, intBefore - intAfter);

                                    if (File.Exists(dllPath) == false)
                                    {
                                        dllPath = dllPath + " [x]";
                                    }

                                    // This early return closes serviceKey itself, since it skips
                                    // the close further down.
                                    serviceKey.Close();
                                    return dllPath;
                                }
                            }

                            // Adding ".exe" lets the next branch trim arguments:
                            // "c:\windows\system32\msiexec /v" becomes "...msiexec.exe /v" and
                            // then "...msiexec.exe". A "\msiexec" with no following space is left
                            // unchanged.
                            if (result_path_name.Contains("\\msiexec"))
                            {
                                result_path_name = result_path_name.Replace("\\msiexec ", "\\msiexec.exe ");
                            }

                            if (result_path_name.Contains(".exe"))
                            {
                                // Everything after the last ".exe" is removed, so "c:\app\svc.exe
                                // -run" gives "c:\app\svc.exe". When ".exe" ends the string,
                                // lengthAfter is 0 and nothing is removed.
                                intBefore = result_path_name.LastIndexOf(".exe");
                                lengthAfter = result_path_name.Length - (intBefore + 4);

                                if (intBefore > -1 & lengthAfter > -1)
                                {
                                    intBefore = intBefore + 4;

                                    result_path_name = result_path_name.Remove(intBefore, lengthAfter);

                                    if (File.Exists(result_path_name) == false)
                                    {
                                        result_path_name = result_path_name + " [x]";
                                    }
                                }
                            }

                            // An ImagePath can be relative, such as "system32\drivers\x.sys", and
                            // File.Exists then resolves it against the working directory. When
                            // that check fails, the path is rebuilt from the system folder and the
                            // service name, not from the file name in ImagePath.
                            if (result_path_name.Contains(".sys"))
                            {
                                if (File.Exists(result_path_name))
                                {
                                    serviceKey.Close();
                                    return result_path_name;
                                }
                                else
                                {
                                    result_path_name = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\Drivers\\" + servname + ".sys";

                                    if (File.Exists(result_path_name) == false)
                                    {
                                        result_path_name = result_path_name + " [x]";
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Without ImagePath, the key is closed here and the driver is looked for by
                    // service name in the system Drivers folder.
                    serviceKey.Close();

                    driverPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\Drivers\\" + servname + ".sys";      // try to get ImagePath from Drivers Folder

                    if (File.Exists(driverPath) == false)
                    {
                        // On a 64-bit system, the sysWOW64 Drivers folder is tried next, and that
                        // second path is returned, with " [x]" if it is also missing. On 32-bit,
                        // the first path gets " [x]".
                        if (Environment.Is64BitOperatingSystem)
                        {
                            driverPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\sysWOW64\\Drivers\\" + servname + ".sys";   // try to get ImagePath from SysWow64 Drivers Folder

                            if (File.Exists(driverPath) == false)
                            {
                                driverPath = driverPath + " [x]";
                            }
                            return driverPath;
                        }
                        else
                        {
                            driverPath = driverPath + " [x]";
                        }
                    }
                    return driverPath;
                }
                serviceKey.Close();
                rootKey.Close();
            }

            // Reached with the processed ImagePath when no branch above returned. A value
            // containing none of ".dll", ".exe" or ".sys" comes back lowercased and without
            // quotes.
            return result_path_name;
        }

        /// <summary>
        /// Maps the ServiceControllerStatus name to the prefix that starts each line: "R" for
        /// running, "S" for stopped, "Paused" unchanged, and "x" for any pending state.
        /// </summary>
        private string ServiceStatus(string servstatus)
        {
            string servicestatus = "";

            switch (servstatus)
            {
                case "Paused":
                    servicestatus = "Paused";
                    break;

                case "Running":
                    servicestatus = "R";
                    break;

                case "Stopped":
                    servicestatus = "S";
                    break;

                default:
                    servicestatus = "x";
                    break;
            }

            return servicestatus;
        }

        /// <summary>
        /// Looks the name up through WMI and maps its StartMode string to a digit, from Boot 0 to
        /// Disabled 4, with "x" for anything else. Callers place the digit right after the status
        /// letter.
        /// </summary>
        private string StartMode(string servname)
        {
            string startmode = "";

            // Backslashes and single quotes are escaped for the WMI object path, so a name O'x
            // becomes O\'x inside the quotes.
            string escapedname = servname.Replace("\\", "\\\\").Replace("'", "\\'");
            ManagementObject service = new ManagementObject("Win32_Service.Name='" + escapedname + "'");
            // Win32_Service holds no drivers: a name that it lacks is looked up as a driver. Get
            // throws if neither class has it, which ends the whole listing.
            try
            {
                service.Get();
            }
            catch (ManagementException)
            {
                service = new ManagementObject("Win32_SystemDriver.Name='" + escapedname + "'");
                service.Get();
            }

            switch (service["StartMode"].ToString())
            {
                case "Boot":
                    startmode = "0";
                    break;

                case "System":
                    startmode = "1";
                    break;

                case "Auto":
                    startmode = "2";
                    break;

                case "Manual":
                    startmode = "3";
                    break;

                case "Disabled":
                    startmode = "4";
                    break;

                default:
                    startmode = "x";
                    break;
            }

            return startmode;
        }

        /// <summary>
        /// Lists the executable path of each process in the caller's session, one entry per process
        /// with a line break appended.
        /// </summary>
        public List<string> ShowRunningProcesses()
        {
            List<string> logList = new List<string>();

            Process[] processes;
            Process[] sessionProcesses;

            try
            {
                processes = Process.GetProcesses();
                // Only processes sharing this process's session ID are kept, so processes in other
                // sessions are left out.
                int currentSessionID = Process.GetCurrentProcess().SessionId;

                sessionProcesses = processes.Where(c => c.SessionId == currentSessionID).ToArray();

                foreach (Process s in sessionProcesses)
                {
                    // MainModule throws for some processes, such as elevated ones. Those are left
                    // out, and the loop goes on with the next process.
                    try
                    {
                        // The "\??\" prefix is stripped as in GetPathName, but the path keeps the
                        // case it was reported in.
                        logList.Add(s.MainModule.FileName.Replace("\\??\\", "") + Environment.NewLine);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
                //
                // fails when the process list can't be read
                //
            }

            // If reading the process list fails, the returned list holds whatever was added before
            // the failure, possibly nothing.
            return logList;
        }
    }
}
