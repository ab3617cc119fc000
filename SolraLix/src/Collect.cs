using GarreRia;
using FileScanLib;
using Log;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.XPath;
using Tools;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using FileTransfer;
using System.Xml.Serialization;
namespace SolraLix
{
    /// <summary>
    /// Collects one machine's inventory. The collector methods fill m and ad in place, some of them
    /// from pool threads, so a second GetData on the same instance writes into the same objects.
    /// </summary>
    internal class Collect
    {
        public const string anon = "***anonymized***";
        internal static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);
        private MachineFull m = new MachineFull();
        private Microsoft.VisualBasic.Devices.Computer myComputer = new Microsoft.VisualBasic.Devices.Computer();
        private ADContentElement ad = new ADContentElement();
        private bool IsPartOfDomain;
        /// <summary>
        /// Read once, when the instance is created. When true, personal names in local user and
        /// directory data are replaced by the anon marker.
        /// </summary>
        private bool CPA = Tools.AppConfig.getBoolValue("CPAnonymous", false);
        internal List<string> errors = new List<string>();
        internal readonly string host;
        internal readonly string domain;
        internal readonly string biosGuid;
        public static InventoryData.Extension WriteExtensions(Assembly a, bool inMemory = false)
        {
            try
            {
                return new InventoryData.Extension
                {
                    Name = NNToString(a.GetName().Name),
                    Version = string.Format("{0}{1}", NNToString(a.GetName().Version), inMemory ? "$" : "")

                };

            }
            catch (Exception e1)
            {
                string Message = string.Format("Error while reading the assembly:{0} extension list", a.GetName());
                Log.Error(Message, e1);
            }

            return null;
        }

        /************************************************************************
                              Internal Functions
        ************************************************************************/
        private static async Task<MachineSite[]> SharePointData()
        {
            char paramDel = ';';
            string[] Urls = NNToString(AppConfig.getStringValue("CPSharePointUrls", null)).Split(paramDel);

            if (Urls == null || Urls.Length == 0)
            {
                return null;
            }

            List<MachineSite> mslist = new List<MachineSite>();

            string script = string.Empty;
            try
            {
                var scriptstream = new StreamReader(
                Assembly.GetExecutingAssembly().GetManifestResourceStream("SolraLix.PS_Scripts.CollectSharepoint.ps1"));
                script = await scriptstream.ReadToEndAsync();
                var path = PathTools.getExecutionPath("CollectSharepoint.ps1");

            }
            catch (Exception e)
            {
                string msg = "Error while loading the powershell script of the assembly";
                Log.Error(msg, e);
            }

            try
            {
                string feature = string.Empty;
                using (PowerShell ps = PowerShell.Create())
                {
                    // Running the script once defines its functions in this runspace.
                    // GetFeatureInfo and Get-SharePointUsers are then called by name in the same
                    // runspace for each URL.
                    ps.AddScript(script);
                    ps.Invoke();

                    foreach (var url in Urls)
                    {
                        if (url != null)
                        {
                            // The command list has to be cleared before each AddCommand; otherwise
                            // the new command would be appended to the previous pipeline.
                            ps.Commands.Clear();
                            ps.AddCommand("GetFeatureInfo")
                              .AddParameter("url", url);
                            var outputCollection = new PSDataCollection<PSObject>();
                            var settings = new PSInvocationSettings();
                            // SilentlyContinue keeps non-terminating errors in the function from
                            // being collected or reported.
                            settings.ErrorActionPreference = ActionPreference.SilentlyContinue;
                            ps.Invoke(null, outputCollection, settings);

                            //run the query
                            foreach (var psObject in outputCollection)
                            {
                                // feature keeps the text of the last output object. It is not
                                // reset between URLs, so a URL that returns nothing keeps the
                                // previous URL's feature.
                                feature = psObject.ToString();
                            }

                            ps.Commands.Clear();
                            ps.AddCommand("Get-SharePointUsers")
                              .AddParameter("url", url);

                            //run the query
                            var outputCollection2 = new PSDataCollection<PSObject>();
                            // The thread is blocked in one-second sleeps until the user listing
                            // completes.
                            var handle = ps.BeginInvoke<PSObject, PSObject>(null, outputCollection2);
                            while (!handle.IsCompleted)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }

                            //Convert outputCollection to our own structure
                            List<MachineSiteUser> Users = new List<MachineSiteUser>();
                            // Every URL that gets this far produces a MachineSite, with an empty
                            // Users array when the function returned nothing.
                            if (outputCollection2 != null)
                            {
                                foreach (var users in outputCollection2)
                                {

                                    if (users != null)
                                    {
                                        int i = 0;
                                        MachineSiteUser mu = new MachineSiteUser();
                                        foreach (var props in users.Properties)
                                        {
                                            i++;
                                            switch (props.Name)
                                            {
                                                case "LoginName":
                                                    mu.LoginName = props.Value.ToString();
                                                    break;
                                                case "Sid":
                                                    mu.Sid = props.Value.ToString();
                                                    break;
                                                default:
                                                    break;
                                            }
                                            if (i % 2 == 0)
                                            {
                                                mu.FeatureType = feature;
                                                Users.Add(mu);
                                            }
                                        }
                                    }
                                }
                                MachineSite ms = new MachineSite();
                                ms.URL = url;
                                ms.Users = Users.ToArray();
                                mslist.Add(ms);

                            }


                        }
                    }
                }

                return mslist.ToArray();

            }
            catch (Exception e2)
            {
                Log.Info("No Sharepointpages available");
                string msg = "error while executing the sharepoint powershell";
                Log.Debug(msg, e2);
            }

            return null;
        }

        private async Task<MachineFull> GeneralData()
        {
            var tasks = new List<Task>();

            tasks.Add(Computer());
            tasks.Add(Entity());
            tasks.Add(UUID());
            tasks.Add(OperatingSystem());
            // Enviroment runs before CPU starts the ComputerSystem chain. On a machine outside a
            // domain, Enviroment first sets Domain to empty, and ComputerSystem later replaces it
            // with the workgroup name. Moving Enviroment after CPU would let the empty string
            // overwrite the workgroup.
            tasks.Add(Enviroment());
            tasks.Add(Registry());
            tasks.Add(Drives());
            tasks.Add(Services());
            tasks.Add(LocalUser());
            // CPU is the only caller of Grafikkarte and ComputerSystem. Removing it from this list
            // also drops the computer model, the workgroup name and the virtualisation detection.
            tasks.Add(CPU());
            tasks.Add(SysFeatures());
            tasks.Add(Auslagerungsdatei());
            tasks.Add(Netzwerkkarte());
            tasks.Add(SQLServer());
            tasks.Add(Software());
            tasks.Add(BiosSerialNumber());
            tasks.Add(ClusterData());

            try
            {
                Task.WaitAll(tasks.ToArray());
            }
            catch (Exception e)
            {
                var msg = "Wait for finish failed";
                Log.Error(msg, e);
                m.AddError(msg);

            }
            return m;
        }
        private async Task Entity()
        {
            try
            {
                // The CP value from the application config wins. Program.configuration is
                // consulted only when that value is null.
                m.EntityId = AppConfig.getStringValue("CP", null) ?? Program.configuration[ConfigurationStrings.CP];

            }
            catch (Exception ex)
            {
                string msg = "error on reading Entity ID";
                Log.Debug(msg, ex);
                m.AddError(msg);

            }
        }
        private async Task Computer()
        {
            try
            {
                m.Name = myComputer.Name;
            }
            catch (Exception ex)
            {
                string msg = "error on reading computername";

                Log.Error(msg, ex);
                m.AddError(msg);

            }

            try
            {
                // TotalPhysicalMemory is in bytes, so RAM is stored in kilobytes: 8589934592 bytes
                // give "8388608".
                m.RAM = (myComputer.Info.TotalPhysicalMemory / 1024).ToString();
            }
            catch (Exception ex)
            {
                string msg = "error on reading ram";
                Log.Error(msg, ex);
                m.AddError(msg);

            }

            try
            {

                // Keeps the text before the first '|', trimmed. A name without '|' is only
                // trimmed.
                m.OS = myComputer.Info.OSFullName.Split('|')[0].Trim();
            }
            catch (Exception ex)
            {
                string msg = "error on reading OS";
                Log.Error(msg, ex);
                m.AddError(msg);

            }
        }
        private async Task UUID()
        {
            try
            {
                m.UUID = Host.getHostUUID("00000000-0000-0000-0000-000000000000");
            }
            catch (Exception ex)
            {
                string msg = "error on reading UUID";
                Log.Error(msg, ex);
                m.AddError(msg);

            }
        }
        private async Task OperatingSystem()
        {
            try
            {
                // First() throws when WMI returns no row, and that is recorded as a WMI error.
                ManagementObject mo =
                new ManagementObjectSearcher("select LastBootUpTime , ServicePackMajorVersion from Win32_OperatingSystem").Get().Cast<ManagementObject>().First();
                var value = mo["LastBootUpTime"];
                if (value != null)
                {
                    // LastBootUpTime arrives as a CIM datetime string and must be converted before
                    // formatting.
                    var BootTime = ManagementDateTimeConverter.ToDateTime(value.ToString());
                    m.LastBootUpTime = DateTimeTools.DateTimeToXMLString(BootTime);
                }

                if (mo["ServicePackMajorVersion"] != null)
                {
                    // "0" gives an empty string, and 2 gives "Service Pack 2".
                    m.ServicePack = (mo["ServicePackMajorVersion"].ToString() == "0" ? string.Empty : "Service Pack " + mo["ServicePackMajorVersion"].ToString());
                }
            }
            catch (Exception ex)
            {
                string msg = "WMI-error at Win32_OperatingKlasse";
                Log.Error(msg, ex);
                m.AddError(msg);

            }
        }
        private async Task Enviroment()
        {
            try
            {
                m.Architecture = (Environment.Is64BitOperatingSystem ? ARCHITECTURE.Item64BIT : ARCHITECTURE.Item32BIT);
            }
            catch (Exception ex)
            {

                string msg = "error on reading the BitOperatingSystem";
                Log.Error(msg, ex);
                m.AddError(msg);

            }

            try
            {
                // The DNS domain is used only on a joined machine. Otherwise Domain is emptied
                // here and later filled with the workgroup name by ComputerSystem.
                if (IsPartOfDomain)
                { m.Domain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName ?? string.Empty; }
                else
                { m.Domain = string.Empty; }
            }
            catch (Exception ex)
            {

                string msg = "error on reading the domain";
                Log.Error(msg, ex);
                m.AddError(msg);

            }
            // CPDoReadEnvVar can switch this off; it defaults to on. Only machine-level variables
            // are enumerated.
            if (AppConfig.getBoolValue("CPDoReadEnvVar", true))
            {

                try
                {
                    var vars = new MachineFullEnvironmentVariable[Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine).Count];

                    var i = 0;
                    foreach (var item in Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine))
                    {

                        var de = (System.Collections.DictionaryEntry)item;

                        var v = new MachineFullEnvironmentVariable()
                        {
                            Name = NNToString(de.Key),
                            Value = NNToString(de.Value)
                        };
                        vars[i] = v;

                        i++;
                    }
                    m.EnvironmentVariables = vars;
                }
                catch (Exception ex)
                {

                    string msg = "error on reading the system variables";
                    Log.Error(msg, ex);
                    m.AddError(msg);

                }
            }

        }

        private async Task Registry()
        {
            try
            {
                // PowerShellVersion under the engine key "3" is preferred, with the key "1" as
                // fallback. When neither exists the version is empty, since GetValue returns null
                // for a missing key as well as for a missing value with a null default.
                m.PSVersion = (Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\PowerShell\\3\\PowerShellEngine", "PowerShellVersion", null) == null) ? NNToString(Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellEngine", "PowerShellVersion", null)) : NNToString(Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\PowerShell\\3\\PowerShellEngine", "PowerShellVersion", null));
            }
            catch (Exception ex)
            {

                string msg = "error on reading PowerShell version";
                Log.Error(msg, ex);
                m.AddError(msg);

            }
            try
            {
                var DigitalProductId = (byte[])Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DigitalProductId", null);

                string ProductKey = DecodeProductKey(DigitalProductId);
                // When the key from DigitalProductId decodes to the all-B pattern,
                // DigitalProductId4 is decoded instead: its key starts at byte 808, which skipping
                // 756 bytes moves to the 52 that DecodeProductKey reads. If that value is absent,
                // the all-B string is stored as it is.
                if (ProductKey == "BBBBB-BBBBB-BBBBB-BBBBB-BBBBB")
                {
                    DigitalProductId = (byte[])Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DigitalProductId4", null);
                    if (DigitalProductId != null)
                    {
                        ProductKey = DecodeProductKey(DigitalProductId.Skip(756).ToArray());

                    }

                }

                m.ProductKey = ProductKey;
            }
            catch (Exception ex)
            {

                string msg = "error on reading the product key";
                Log.Error(msg, ex);
                m.AddError(msg);

            }
            try
            {
                m.OSInstallDate = string.Empty;
                // InstallDate holds seconds counted from the base below. ToLocalTime treats the
                // base, whose Kind is Unspecified, as UTC and shifts the result to local time, so
                // 86400 gives one day after the base in local time. The empty preset stays when
                // the value is missing or cannot be converted.
                DateTime origTime = new DateTime(1970, 1, 1, 0, 0, 0);
                var isvalue = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallDate", null);
                if (isvalue != null)
                {
                    long iSeconds = Convert.ToInt64(isvalue.ToString());

                    DateTime dtInstallTime = origTime.AddSeconds(iSeconds).ToLocalTime();
                    m.OSInstallDate = DateTimeTools.DateTimeToXMLString(dtInstallTime);
                }
            }
            catch (Exception ex)
            {
                string msg = "error on reading the windows install date";
                Log.Error(msg, ex);
                m.AddError(msg);

            }
            // Preset so that a missing value or a failed read reports False. Only the string "1"
            // gives True.
            m.TSAppCompat = BOOLEANNN.False;
            try
            {
                var TSAppCompatvalue = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Terminal Server\", "TSAppCompat", null);
                if (TSAppCompatvalue != null)
                {
                    m.TSAppCompat = (TSAppCompatvalue.ToString() == "1" ? BOOLEANNN.True : BOOLEANNN.False);

                }
            }
            catch (Exception ex)
            {

                string msg = "error on reading the terminal server";
                Log.Debug(msg, ex);
                m.AddError(msg);

            }
            // GetValue returns null when the key or value is absent, which NNToString turns into
            // an empty string. This read has no catch of its own, so an exception here faults the
            // Registry task.
            m.PhysicalHostNameFullQualified = NNToString(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Virtual Machine\Guest\Parameters\", "PhysicalHostNameFullyQualified", null));

        }
        private async Task Services()
        {
            try
            {
                var mfullservices = new List<MachineFullService>();
                //Query the services directly on the Agent!
                ServiceController[] ses = ServiceController.GetServices();
                if (ses == null)
                {
                    return;
                }
                foreach (var se in ses)
                {
                    if (se == null)
                    {
                        continue;
                    }
                    // Running is the default, so a service whose status matches none of the tests
                    // below is reported as Running.
                    MSServiceState state = MSServiceState.Running;
                    if (se.Status == ServiceControllerStatus.ContinuePending)
                    {
                        state = MSServiceState.ContinuePending;
                    }
                    if (se.Status == ServiceControllerStatus.Paused)
                    {
                        state = MSServiceState.Paused;
                    }
                    if (se.Status == ServiceControllerStatus.PausePending)
                    {
                        state = MSServiceState.PausePending;
                    }
                    if (se.Status == ServiceControllerStatus.StartPending)
                    {
                        state = MSServiceState.StartPending;
                    }
                    if (se.Status == ServiceControllerStatus.Stopped)
                    {
                        state = MSServiceState.Stopped;
                    }
                    if (se.Status == ServiceControllerStatus.StopPending)
                    {
                        state = MSServiceState.StopPending;
                    }
                    MachineFullService mfullservice = new MachineFullService()
                    {
                        Name = NNToString(se.ServiceName),
                        DisplayName = NNToString(se.DisplayName),
                        Status = state

                    };
                    mfullservices.Add(mfullservice);
                }
                m.Services = mfullservices.ToArray();
            }
            catch (Exception ex)
            {
                string msg = "error on reading the services";
                Log.Error(msg, ex);
                m.AddError(msg);

            }
        }
        private async Task Drives()
        {
            // CPDoReadDrives can switch drive reading off; it defaults to on.
            if (!AppConfig.getBoolValue("CPDoReadDrives", true))
            {
                return;
            }
            try
            {
                // Only fixed drives are listed; removable, network and optical drives are left
                // out.
                List<DriveInfo> driveslist = DriveInfo.GetDrives().Where((a) => { return a.DriveType == DriveType.Fixed; }).ToList();
                if (driveslist == null)
                {
                    return;
                }
                var mdrives = new List<MachineFullDrive>();
                foreach (var drive in driveslist)
                {
                    if (drive == null)
                    {
                        continue;
                    }
                    // Each drive has its own try, so one drive that cannot report its sizes adds
                    // an error and is skipped while the rest are still listed.
                    try
                    {
                        MachineFullDrive mdrive = new MachineFullDrive()
                        {
                            DeviceID = NNToString(drive.Name).Substring(0, 2),
                            DeviceMountpoint = string.Empty,
                            Freespace = NNToString(drive.TotalFreeSpace),
                            Size = NNToString(drive.TotalSize)
                        };
                        mdrives.Add(mdrive);
                    }
                    catch (Exception e1)
                    {

                        string msg = "error on reading a single disk";
                        Log.Debug(msg, e1);
                        m.AddError(msg);

                    }
                }
                m.Drives = mdrives.ToArray();
            }
            catch (Exception e)
            {
                string msg = "error on reading the disks";
                Log.Error(msg, e);
                m.AddError(msg);

            }
        }
        /// <summary>
        /// Local accounts are not read on a domain controller. Each discoverable controller's name
        /// is cut at the first dot and uppercased, then compared with this machine's name:
        /// "DC01.corp.example" becomes "DC01". A null controller list ends the method without
        /// reading users. A failed lookup is recorded, and users are read anyway.
        /// </summary>
        private async Task LocalUser()
        {
            //Skip this on a domain controller!
            var PDC = false;
            if (IsPartOfDomain)
            {

                try
                {
                    DomainControllerCollection dc = Domain.GetComputerDomain().FindAllDiscoverableDomainControllers();
                    if (dc == null)
                    {
                        return;
                    }

                    foreach (var controller in dc)
                    {
                        if (controller != null)
                        {
                            string controllerName = controller.ToString();
                            var i = controllerName.IndexOf(".");
                            controllerName = controllerName.Substring(0, i).ToUpper();
                            Log.Debug("Domain Controller: {0} machine: {1}", controllerName, Environment.MachineName);
                            if (Environment.MachineName.Equals(controllerName))
                            {

                                PDC = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    string msg = "error on reading the domain of the machine";
                    Log.Error(msg, ex);
                    m.AddError(msg);

                }
            }
            if (!PDC)
            {

                try
                {

                    // The WinNT provider entry supplies UserFlags, which the principal objects
                    // below do not expose.
                    using var root = new DirectoryEntry("WinNT://" + Environment.MachineName);
                    using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
                    {
                        using (UserPrincipal qbeUser = new UserPrincipal(context))
                        {
                            using (PrincipalSearcher srch = new PrincipalSearcher(qbeUser))
                            {
                                List<MachineFullLocalUser> LocalUserList = new List<MachineFullLocalUser>();
                                PrincipalSearchResult<Principal> principals = srch.FindAll();
                                if (principals == null)
                                {
                                    return;
                                }
                                foreach (AuthenticablePrincipal user in principals)
                                {
                                    if (user != null)
                                    {
                                        MachineFullLocalUser mluser = new MachineFullLocalUser
                                        {
                                            Guid = (user.Guid == null ? Guid.NewGuid().ToString().ToUpper() : user.Guid.ToString().ToUpper()),
                                            SID = NNToString(user.Sid),
                                            Name = user.Name,
                                            FullName = user.DisplayName ?? string.Empty,
                                            Description = user.Description ?? string.Empty,
                                            HomeDirectory = user.HomeDirectory ?? string.Empty,
                                            HomeDirDrive = user.HomeDrive ?? string.Empty
                                        };
                                        using var user2 = root.Children.Find(mluser.Name);
                                        // A user is listed only when the WinNT entry and its
                                        // UserFlags value are found. Accounts without them are
                                        // dropped along with their groups.
                                        if (user2 != null && user2.Properties["UserFlags"] != null && user2.Properties["UserFlags"].Value != null)
                                        {
                                            mluser.UserFlags = user2.Properties["UserFlags"].Value.ToString();
                                            List<MachineFullLocalUserGroup> grparr = new List<MachineFullLocalUserGroup>();
                                            //del Properties and add Groups
                                            foreach (GroupPrincipal group in user.GetGroups())
                                            {
                                                MachineFullLocalUserGroup grp = new MachineFullLocalUserGroup()
                                                {
                                                    SID = NNToString(group.Sid),
                                                    Value = NNToString(group.Name)
                                                };
                                                // With CPAnonymous set, group SIDs and names are
                                                // masked here, and the user's name, full name and
                                                // description are masked below. The user's SID, home
                                                // directory and flags are still sent.
                                                if (CPA)
                                                {
                                                    grp.SID = anon;
                                                    grp.Value = anon;
                                                }
                                                grparr.Add(grp);
                                            }
                                            if (CPA)
                                            {
                                                mluser.Name = anon;
                                                mluser.FullName = anon;
                                                mluser.Description = anon;
                                            }
                                            mluser.Groups = grparr.ToArray();
                                            LocalUserList.Add(mluser);
                                        }
                                    }
                                }
                                m.LocalUsers = LocalUserList.ToArray();
                                return;
                            }
                        }

                    }
                }
                catch (Exception ex1)
                {
                    string msg = "error on reading local users";
                    Log.Error(msg, ex1);
                    m.AddError(msg);
                }

            }
        }
        /// <summary>
        /// Runs its query on a pool thread. The workgroup name overwrites Domain only when the
        /// machine is not joined, which happens after Enviroment has already cleared it. First()
        /// throws on an empty result, and that is recorded like any other WMI error.
        /// </summary>
        private async Task ComputerSystem()
        {
            await Task.Run(() =>
             {
                 try
                 {
                     var query = new ManagementObjectSearcher("select Workgroup, Manufacturer,Model from Win32_ComputerSystem").Get().Cast<ManagementObject>();
                     ManagementObject mo =
                         query.First();

                     if (mo != null)
                     {
                         var modelOfComputer = new MachineFullComputerModel()
                         {
                             Manufacturer = NNToString(mo["Manufacturer"]),
                             Model = NNToString(mo["Model"])
                         };
                         m.ComputerModel = modelOfComputer;

                         if (!IsPartOfDomain) { m.Domain = NNToString(mo["Workgroup"]); }
                     }
                 }
                 catch (Exception ex)
                 {
                     string msg = "WMI Error on Win32_ComputerSystem";
                     Log.Error(msg, ex);
                     m.AddError(msg);

                 }
             });
        }
        /// <summary>
        /// Waits for Grafikkarte first, because the CPU count rule reads m.Virtual and the thread
        /// rule reads m.ComputerModel, and that chain sets both. The wait is a blocking Sleep loop
        /// on the calling thread, not an await, so it delays every collector listed after CPU in
        /// GeneralData.
        /// </summary>
        private async Task CPU()
        {
            var graphics = Grafikkarte();
            while (!graphics.IsCompleted)
            {
                System.Threading.Thread.Sleep(1000);
            }
            await Task.Run(() =>
            {
                try
                {
                    ManagementScope ms = new ManagementScope("\\root\\cimv2");
                    ObjectQuery query = new ObjectQuery("select * from Win32_Processor");
                    var winmgmts = new ManagementObjectSearcher(ms, query);
                    var hardware = winmgmts.Get().Cast<ManagementObject>();
                    if (hardware == null)
                    {
                        return;
                    }
                    // Each Win32_Processor instance counts as one socket. Cores is the
                    // per-instance core count times the socket count: two instances reporting 8
                    // cores give "16". Every pass overwrites the totals, so with mixed processors
                    // the last instance decides. A null NumberOfCores leaves Cores at whatever an
                    // earlier pass set.
                    int socket = hardware.Count();
                    for (int count = 0; count < socket; count++)
                    {
                        ManagementObject mo = hardware.ToArray().ElementAt(count);
                        uint NumberOfCores = 0;
                        uint ThreadCount = 0;
                        if (mo["NumberOfCores"] != null)
                        {
                            NumberOfCores = (uint)mo["NumberOfCores"];
                            m.Cores = (NumberOfCores * socket).ToString();
                        }
                        // On Hyper-V, CPUs repeats the core total instead of the socket count, for
                        // example "16" rather than "2".
                        if (m.Virtual == Virtual.HyperV)
                        {
                            m.CPUs = m.Cores;
                        }
                        else
                        {
                            m.CPUs = socket.ToString();
                        }

                        try
                        {
                            ThreadCount = (uint)mo["NumberOfLogicalProcessors"];
                        }
                        catch (Exception e)
                        {
                            string msg = "error on reading NumberOfLogicalProcessors";

                            Log.Error(msg, e);
                            m.AddError(msg);
                        }
                        try
                        {
                            // For a model named exactly "Virtual Machine", Threads copies CPUs.
                            // Otherwise it is the logical processor count times the sockets, for
                            // example 16 × 2 = "32". A null ComputerModel throws here and is
                            // recorded as a thread-count error.
                            if (!m.ComputerModel.Model.Equals("Virtual Machine"))
                            {
                                m.Threads = (Convert.ToInt32(ThreadCount) * socket).ToString();
                            }
                            else
                            {
                                m.Threads = m.CPUs;
                            }
                        }
                        catch (Exception e)
                        {
                            string msg = "error on reading ThreadCount";

                            Log.Error(msg, e);
                            m.AddError(msg);
                        }
                        // True only when this instance reports more logical processors than cores.
                        // When a count could not be read it stays 0, so 8 cores with an unread
                        // thread count gives False.
                        if (NumberOfCores < ThreadCount)
                        {
                            m.HyperThreading = BOOLEAN.True;
                        }
                        else
                        {
                            m.HyperThreading = BOOLEAN.False;
                        }
                        try
                        {
                            var mfullcpuinfo = new MachineFullCPUDetail[socket];
                            for (int i = 0; i < socket; i++)
                            {
                                var mocpuarr = hardware.ToArray();
                                ManagementObject mocpu = mocpuarr.ElementAt(i);

                                MachineFullCPUDetail mfcpud = new MachineFullCPUDetail()
                                {
                                    Architecture = NNToString(mocpu["Architecture"]),
                                    Availability = NNToString(mocpu["Availability"]),
                                    DataWidth = NNToString(mocpu["DataWidth"]),
                                    DeviceID = NNToString(mocpu["DeviceID"]),
                                    Family = NNToString(mocpu["Family"]),
                                    Level = NNToString(mocpu["Level"]),
                                    Manufacturer = NNToString(mocpu["Manufacturer"]),
                                    MaxClockSpeed = NNToString(mocpu["MaxClockSpeed"]),
                                    Name = NNToString(mocpu["Name"]),
                                    NumberOfCores = NNToString(mocpu["NumberOfCores"]),
                                    NumberOfLogicalProcessors = NNToString(mocpu["NumberOfLogicalProcessors"]),
                                    ProcessorType = NNToString(mocpu["ProcessorType"]),
                                    SocketDesignation = NNToString(mocpu["SocketDesignation"]),
                                    Version = NNToString(mocpu["Version"]),
                                    Description = NNToString(mocpu["Description"])
                                };
                                object cpusecond = null;
                                object cpupwrmgmt = null;
                                object vmmon = null;
                                try
                                {
                                    // Indexing a property that the class does not define throws.
                                    // Scanning the property list first means these three values
                                    // are read only when Win32_Processor on this system actually
                                    // has them.
                                    foreach (var prop in mocpu.Properties)
                                    {
                                        switch (prop.Name)
                                        {
                                            case "SecondLevelAddressTranslationExtensions":
                                                cpusecond = mocpu.GetPropertyValue("SecondLevelAddressTranslationExtensions");
                                                break;
                                            case "PowerManagementSupported":
                                                cpupwrmgmt = mocpu.GetPropertyValue("PowerManagementSupported");
                                                break;
                                            case "VMMonitorModeExtensions":
                                                vmmon = mocpu.GetPropertyValue("VMMonitorModeExtensions");
                                                break;
                                            default:
                                                break;
                                        }
                                    }

                                }
                                catch (Exception e)
                                {
                                    string msg = "error on reading CPU SecondLevelAddressTranslationExtensions";

                                    Log.Error(msg, e);
                                    m.AddError(msg);
                                }


                                // A value that is missing or not reported becomes an empty string
                                // and maps to BOOLEAN.Empty in the switches below, which keeps
                                // "unknown" separate from False.
                                string bCpusecon = (cpusecond == null ? string.Empty : ((bool)mocpu["SecondLevelAddressTranslationExtensions"]).ToString());
                                string bCpupwrmgmt = (cpupwrmgmt == null ? string.Empty : ((bool)mocpu["PowerManagementSupported"]).ToString());
                                string bvmmon = (vmmon == null ? string.Empty : ((bool)mocpu["VMMonitorModeExtensions"]).ToString());

                                switch (bCpusecon)
                                {
                                    case "True":
                                        mfcpud.SecondLevelAddressTranslationExtensions = BOOLEAN.True;
                                        break;
                                    case "False":
                                        mfcpud.SecondLevelAddressTranslationExtensions = BOOLEAN.False;
                                        break;
                                    default:
                                        mfcpud.SecondLevelAddressTranslationExtensions = BOOLEAN.Empty;
                                        break;
                                }
                                switch (bCpupwrmgmt)
                                {
                                    case "True":
                                        mfcpud.PowerManagementSupported = BOOLEAN.True;
                                        break;
                                    case "False":
                                        mfcpud.PowerManagementSupported = BOOLEAN.False;
                                        break;
                                    default:
                                        mfcpud.PowerManagementSupported = BOOLEAN.Empty;
                                        break;
                                }
                                switch (bvmmon)
                                {
                                    case "True":
                                        mfcpud.VMMonitorModeExtensions = BOOLEAN.True;
                                        break;
                                    case "False":
                                        mfcpud.VMMonitorModeExtensions = BOOLEAN.False;
                                        break;
                                    default:
                                        mfcpud.VMMonitorModeExtensions = BOOLEAN.Empty;
                                        break;
                                }


                                mfcpud.OtherFamilyDescription = NNToString(mocpu["OtherFamilyDescription"]);

                                mfcpud.Revision = NNToString(mocpu["Revision"]);

                                mfullcpuinfo[i] = mfcpud;
                            }
                            m.CPUDetails = mfullcpuinfo;



                        }
                        catch (Exception e)
                        {
                            string msg = "error on reading  CPU Details";
                            Log.Error(msg, e);
                            m.AddError(msg);
                        }
                    }
                }
                catch (Exception e)
                {
                    string msg = "error on reading CPU";
                    Log.Error(msg, e);
                    m.AddError(msg);
                }
            });
        }

        /// <summary>
        /// Each ComputerManagement namespace with a two-digit suffix under root\Microsoft\SqlServer
        /// is queried for SqlService rows of type 1, and every returned service becomes one
        /// MachineFullSQLInstance. SQLInstances is assigned after the outer catch, so instances
        /// found before a failure are kept. A machine without the namespace ends with an empty
        /// array and one recorded error.
        /// </summary>
        private async Task SQLServer()
        {

            List<MachineFullSQLInstance> mfullsqllist = new List<MachineFullSQLInstance>();

            Regex computerManagementPattern = new Regex(@"ComputerManagement[0-9][0-9]");
            try
            {

                ManagementScope scope = new ManagementScope(@"\\root\Microsoft\SqlServer");
                ObjectQuery objquery = new ObjectQuery("Select __Relpath from __namespace");
                var winmgmts = new ManagementObjectSearcher(scope, objquery);
                var objects = winmgmts.Get().Cast<ManagementObject>();
                if (objects == null)
                {
                    return;
                }
                List<string> Namespaces = new List<string>();
                foreach (var curobj in objects)
                {
                    if (curobj != null)
                    {
                        string currelpath = NNToString(curobj.GetPropertyValue("__Relpath"));

                        if (computerManagementPattern.IsMatch(currelpath))
                        {
                            Log.Debug("Namespace: {0}", currelpath);
                            currelpath = currelpath.Substring(18, 20);
                            Namespaces.Add(currelpath);
                            Log.Debug("Namespace nach substring: {0}", currelpath);
                        }
                    }
                }
                if (Namespaces == null)
                {
                    return;
                }
                foreach (var Namespace in Namespaces)
                {
                    if (Namespace != null)
                    {
                        Log.Debug("Namespace in Schleife: {0}", Namespace);
                        ManagementScope scope2 = new ManagementScope(@"\\root\Microsoft\SqlServer\" + Namespace ?? "");
                        Log.Debug("ManagementScope: {0}", scope2.Path);
                        try
                        {
                            ObjectQuery objquery2 = new ObjectQuery("select ServiceName from SqlService Where SQLServiceType = 1");
                            var winmgmts2 = new ManagementObjectSearcher(scope2, objquery2);
                            var objects2 = winmgmts2.Get().Cast<ManagementObject>();

                            foreach (var objel in objects2)
                            {
                                // Items and ItemsElementName are parallel arrays: the tag at index
                                // i names the value at index i. Every Add to one list must be
                                // matched by an Add to the other, or the values are labelled with
                                // the wrong tags. The first pair is the service name.
                                MachineFullSQLInstance MFullSQLInfo = new MachineFullSQLInstance();
                                List<string> Items = new List<string>();
                                List<ItemsChoiceType> ItemsElements = new List<ItemsChoiceType>();
                                MFullSQLInfo.Items = Items.ToArray();
                                MFullSQLInfo.ItemsElementName = ItemsElements.ToArray();
                                var servicename = objel.GetPropertyValue("ServiceName");

                                Log.Debug("SQL Servicename: {0}", servicename);
                                object Value = servicename; ItemsChoiceType ItemsElementName = ItemsChoiceType.ServiceName;

                                Items.Add(Convert.ToString(Value));
                                ItemsElements.Add(ItemsElementName);

                                // The service name goes into a double-quoted WQL literal.
                                // Backslashes are doubled first and quotes escaped second, so a\"b
                                // becomes a\\\"b. Reversing the two Replace calls would also
                                // double the backslash inserted in front of each quote.
                                string SQLQuery = "select PropertyName, PropertyValueType, PropertyStrValue, PropertyNumValue from SqlServiceAdvancedProperty Where SQLServiceType = 1 AND ServiceName = \"" + NNToString(servicename).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

                                Log.Debug("SQL WMI Query: {0}", SQLQuery);

                                ObjectQuery objquery3 = new ObjectQuery(SQLQuery);
                                var winmgmts3 = new ManagementObjectSearcher(scope2, objquery3);
                                var objects3 = winmgmts3.Get().Cast<ManagementObject>();

                                if (objects3 != null)
                                {
                                    foreach (var curobj3 in objects3)
                                    {
                                        if (curobj3 != null)
                                        {
                                            try
                                            {
                                                string PropertyName = NNToString(curobj3.GetPropertyValue("PropertyName"));

                                                if (Convert.ToInt32(curobj3.GetPropertyValue("PropertyValueType")) > 0)
                                                {
                                                    Value = curobj3.GetPropertyValue("PropertyNumValue");
                                                }
                                                else
                                                {
                                                    Value = curobj3.GetPropertyValue("PropertyStrValue");
                                                }

                                                switch (PropertyName)
                                                {
                                                    case "CLUSTERED":
                                                        ItemsElementName = ItemsChoiceType.Clustered;
                                                        break;
                                                    case "DATAPATH":
                                                        ItemsElementName = ItemsChoiceType.DataPath;
                                                        break;
                                                    case "DUMPDIR":
                                                        ItemsElementName = ItemsChoiceType.DumpDir;
                                                        break;
                                                    case "ERRORREPORTING":
                                                        ItemsElementName = ItemsChoiceType.ErrorReporting;
                                                        break;
                                                    case "FILEVERSION":
                                                        ItemsElementName = ItemsChoiceType.FileVersion;
                                                        break;
                                                    case "INSTALLPATH":
                                                        ItemsElementName = ItemsChoiceType.InstallPath;
                                                        break;
                                                    case "INSTANCEID":
                                                        ItemsElementName = ItemsChoiceType.InstanceID;
                                                        break;
                                                    case "ISWOW64":
                                                        ItemsElementName = ItemsChoiceType.IsWOW64;
                                                        break;
                                                    case "LANGUAGE":
                                                        ItemsElementName = ItemsChoiceType.Language;
                                                        break;
                                                    case "REGROOT":
                                                        ItemsElementName = ItemsChoiceType.RegRoot;
                                                        break;
                                                    case "SERVICENAME":
                                                        ItemsElementName = ItemsChoiceType.ServiceName;
                                                        break;
                                                    case "SKU":
                                                        ItemsElementName = ItemsChoiceType.SKU;
                                                        break;
                                                    case "SKUNAME":
                                                        ItemsElementName = ItemsChoiceType.SKUName;
                                                        break;
                                                    case "SPLEVEL":
                                                        ItemsElementName = ItemsChoiceType.SPLevel;
                                                        break;
                                                    case "SQLSTATES":
                                                        ItemsElementName = ItemsChoiceType.SQLStates;
                                                        break;
                                                    case "SQMREPORTING":
                                                        ItemsElementName = ItemsChoiceType.SQMReporting;
                                                        break;
                                                    case "STARTUPPARAMETERS":
                                                        ItemsElementName = ItemsChoiceType.StartupParameters;
                                                        break;
                                                    case "VERSION":
                                                        ItemsElementName = ItemsChoiceType.Version;
                                                        break;
                                                    // Every property name not listed above is tagged
                                                    // VSName, so all unrecognised names appear under
                                                    // that one tag.
                                                    default:
                                                        ItemsElementName = ItemsChoiceType.VSName;
                                                        break;
                                                }
                                                Items.Add(Convert.ToString(Value));
                                                ItemsElements.Add(ItemsElementName);
                                            }
                                            catch (Exception eq)
                                            {
                                                string msg = string.Format("error on reading SQL Details {0}", scope2.Path);

                                                Log.Error(msg, eq);
                                                m.AddError(msg);
                                            }
                                            // The arrays are copied again after every property
                                            // row, so a row that fails still leaves the pairs
                                            // added before it in place.
                                            MFullSQLInfo.Items = Items.ToArray();
                                            MFullSQLInfo.ItemsElementName = ItemsElements.ToArray();

                                        }
                                    }
                                    mfullsqllist.Add(MFullSQLInfo);
                                }
                            }
                        }

                        catch (Exception er)
                        {
                            string msg = "error on sql looping";

                            Log.Error(msg, er);
                            m.AddError(msg);
                        }
                    }
                }


            }
            catch (Exception e)
            {
                Log.Info("No MS SQL instance available");
                string msg = "error on reading SQL instances";
                Log.Debug(msg, e);
                m.AddError(msg);
            }
            m.SQLInstances = mfullsqllist.ToArray();

        }
        private async Task SysFeatures()
        {
            await Task.Run(() =>
            {
                try
                {
                    // Only features that the query returns with installstate 1 are listed.
                    IEnumerable<ManagementObject> hardware = new ManagementObjectSearcher("select Name, Caption from win32_optionalfeature where installstate = 1").Get().Cast<ManagementObject>();
                    if (hardware == null)
                    {
                        return;
                    }
                    List<MachineFullFeature> mfullfeatures = new List<MachineFullFeature>();
                    foreach (var mo in hardware)
                    {
                        if (mo != null)
                        {
                            MachineFullFeature mfullfeature = new MachineFullFeature()
                            {
                                Name = NNToString(mo["Name"]),
                                DisplayName = NNToString(mo["Caption"])
                            };

                            mfullfeatures.Add(mfullfeature);
                        }
                    }
                    m.Features = mfullfeatures.ToArray();

                }
                catch (Exception ex)
                {
                    string msg = "error on reading systemfeatures";

                    Log.Error(msg, ex);
                    m.AddError(msg);
                }
            });
        }
        private async Task Auslagerungsdatei()
        {
            await Task.Run(() =>
            {
                try
                {
                    int totalcurSize = 0;
                    uint totCurrentSize;
                    IEnumerable<ManagementObject> hardware = new ManagementObjectSearcher("select AllocatedBaseSize from Win32_PageFileUsage ").Get().Cast<ManagementObject>();
                    if (hardware == null)
                    {
                        return;
                    }
                    int pageFileCount = hardware.Count();
                    for (int count = 0; count < pageFileCount; count++)
                    {
                        ManagementObject mo = hardware.ToArray().ElementAt(count);
                        if (mo != null && mo["AllocatedBaseSize"] != null)
                        {
                            totCurrentSize = (uint)mo["AllocatedBaseSize"];

                            // Sizes from all page files are summed, each multiplied by 1024. Files
                            // of 4096 and 2048 give "6291456". With AllocatedBaseSize in megabytes
                            // the result is in kilobytes, the same unit as m.RAM. No page file
                            // gives "0".
                            totalcurSize = totalcurSize + Convert.ToInt32(totCurrentSize) * 1024;
                        }

                    }
                    m.Pagefile = totalcurSize.ToString();
                }
                catch (Exception ex)
                {
                    string msg = "error on reading the pagefile";
                    Log.Error(msg, ex);
                    m.AddError(msg);
                }
            });


        }
        private async Task Netzwerkkarte()
        {
            await Task.Run(() =>
            {
                try
                {
                    //get a list of all network adapter GUIDS in the system
                    IEnumerable<ManagementObject> hardware = new ManagementObjectSearcher("select DeviceID, Name, MACAddress, Description, AdapterType, ServiceName  from Win32_NetworkAdapter").Get().Cast<ManagementObject>();
                    if (hardware == null)
                    {
                        return;
                    }
                    var mfullnetworkinterfaces = new List<MachineFullNetworkinterface>();

                    foreach (var mo in hardware)
                    {
                        // Adapters without a MAC address are left out entirely.
                        if (mo != null && mo["MACAddress"] != null)
                        {
                            MachineFullNetworkinterface mfnetinterface = new MachineFullNetworkinterface()
                            { ID = NNToString(mo["DeviceID"]), ServiceName = NNToString(mo["ServiceName"]), MAC = NNToString(mo["MACAddress"]), AdapterType = NNToString(mo["AdapterType"]), Name = NNToString(mo["Name"]), Description = NNToString(mo["Description"]) };
                            // Win32_NetworkAdapter.DeviceID matches
                            // Win32_NetworkAdapterConfiguration.Index, and that link ties each
                            // adapter to its configuration row. The ID is numeric, so it goes into
                            // the query without quotes.
                            var hardware2 = new ManagementObjectSearcher("select DHCPEnabled, DefaultIPGateway, DNSDomain, IPAddress, IPSubnet  from Win32_NetworkAdapterConfiguration Where Index =" + mfnetinterface.ID).Get().Cast<ManagementObject>();
                            string[] def = new string[] { };

                            foreach (var mo2 in hardware2)
                            {
                                mfnetinterface.DNSDomain = NNToString(mo2["DNSDomain"]);
                                mfnetinterface.DHCPEnabled = ((bool)mo2["DHCPEnabled"] ? BOOLEAN.True : BOOLEAN.False);
                                // A missing gateway list becomes an empty array, so
                                // DefaultIPGateway is "" rather than null. Several gateways are
                                // joined with ", ".
                                string[] gateways = mo2["DefaultIPGateway"] != null ? (string[])mo2["DefaultIPGateway"] : def;
                                mfnetinterface.DefaultIPGateway = (gateways == null ? null : string.Join(", ", gateways));
                                // If more than one configuration row comes back, the last one's
                                // values are kept.
                                mfnetinterface.IPs = new MachineFullNetworkinterfaceIPs();
                                var ips = mo2["IPAddress"] != null ? (string[])mo2["IPAddress"] : null;
                                var subnets = mo2["IPSubnet"] != null ? (string[])mo2["IPSubnet"] : null;
                                if (ips != null)
                                {
                                    var ips1Count = ips.Length;
                                    var ips1 = new List<object>(ips1Count);
                                    for (var i1 = 0; i1 < ips1Count; i1++)
                                    {

                                        // IPAddress and IPSubnet are paired by position. Any
                                        // address that contains ':' is stored as IPv6, and all
                                        // others as IPv4.
                                        if (ips[i1].Contains(":"))
                                        {
                                            MachineFullNetworkinterfaceIPsIPv6 ipipv6 = new MachineFullNetworkinterfaceIPsIPv6();
                                            ipipv6.IP = ips[i1];
                                            ipipv6.Subnet = subnets[i1];
                                            ips1.Add(ipipv6);
                                        }
                                        else
                                        {
                                            MachineFullNetworkinterfaceIPsIPv4 ipipv4 = new MachineFullNetworkinterfaceIPsIPv4();
                                            ipipv4.IP = ips[i1];
                                            ipipv4.Subnet = subnets[i1];
                                            ips1.Add(ipipv4);
                                        }
                                    }
                                    mfnetinterface.IPs.Items = ips1.ToArray();
                                }

                            }
                            mfullnetworkinterfaces.Add(mfnetinterface);
                        }
                    }
                    m.Networkinterfaces = mfullnetworkinterfaces.ToArray();
                }
                catch (Exception er)
                {
                    string msg = "error on reading the networkcard";
                    Log.Error(msg, er);
                    m.AddError(msg);
                }
            });
        }
        /// <summary>
        /// The virtualisation test needs ComputerModel, so this polls ComputerSystem to completion
        /// first. Without a model, for example after a WMI failure, m.Virtual is never set. The
        /// first video controller that matches a rule decides, and Hyper-V is tested before VMware.
        /// The model and manufacturer tests sit inside the loop, so with no video controller rows
        /// they never run.
        /// </summary>
        private async Task Grafikkarte()
        {
            var computerSystem = ComputerSystem();
            while (!computerSystem.IsCompleted)
            {
                System.Threading.Thread.Sleep(1000);
            }
            await Task.Run(() =>
            {
                if (m.ComputerModel != null)
                {
                    try
                    {
                        ManagementObjectCollection videoControllers = new ManagementObjectSearcher("select Caption from Win32_VideoController").Get();
                        if (videoControllers == null)
                        {
                            return;
                        }
                        foreach (ManagementObject mo in videoControllers)
                        {
                            if (mo != null)
                            {
                                if (NNToString(mo["Caption"]).Contains("Hyper-V") || (m.ComputerModel.Model.Contains("Virtual Machine") && m.ComputerModel.Manufacturer.Contains("Microsoft")))
                                {
                                    // Hyper-V Hosts are not detected!
                                    m.Virtual = Virtual.HyperV;
                                    break;
                                }
                                else if (NNToString(mo["Caption"]).Contains("VMware") || (m.ComputerModel.Model.Contains("VMware Virtual Platform")))
                                {
                                    m.Virtual = Virtual.VMWare;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        string msg = "error on reading the virtualisation";
                        Log.Error(msg, e);
                        m.AddError(msg);
                    }
                }
            });
        }
        private async Task BiosSerialNumber()
        {
            try
            {
                m.BiosSerialNumber = Tools.BiosSerialNumber.Get();
            }
            catch (Exception ex)
            {
                string msg = "error on reading BIOS serialnumber";

                Log.Error(msg, ex);
                m.AddError(msg);

            }
        }


        /// <summary>
        /// "\0P" is removed before a lone "\0", so a P that follows a null character goes too:
        /// "Tool\0P" becomes "Tool". The entity "&amp;#x7;" is removed as literal text. The regex
        /// then strips every character from 0x00 to 0x1F, including tab, CR and LF. Trim runs
        /// first, so whitespace exposed by the later removals stays: "App \0" becomes "App ". A
        /// null argument throws; the callers pass NNToString results, which are never null.
        /// </summary>
        private static string RemoveBadChars(string toremove)
        {
            toremove = toremove.Trim();
            toremove = toremove.Replace("\0P", "");
            toremove = toremove.Replace("\0", "");
            toremove = toremove.Replace("&#x7;", "");
            toremove = Regex.Replace(toremove, @"[\x00-\x1F]", "");
            return toremove;
        }
        /// <summary>
        /// Reads the native Uninstall key and its Wow6432Node copy. Software is assigned after the
        /// catch. If the second key is absent, OpenSubKey returns null and GetSubKeyNames throws;
        /// the entries from the first key are still kept, and an error is recorded.
        /// </summary>
        private async Task Software()
        {
            var mfullsw = new List<MachineFullSoftware>();
            try
            {
                string regpath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regpath))
                {
                    string[] Subkeys = key.GetSubKeyNames();
                    if (Subkeys != null)
                    {
                        foreach (string subkey in Subkeys)
                        {
                            if (subkey != null)
                            {
                                MachineFullSoftware mfullsws = new MachineFullSoftware();
                                using (RegistryKey X64 = key.OpenSubKey(subkey))
                                {
                                    mfullsws.Name = RemoveBadChars(NNToString(X64.GetValue("DisplayName")));
                                    mfullsws.Manufacturer = RemoveBadChars(NNToString(X64.GetValue("Publisher")));
                                    mfullsws.InstallPath = RemoveBadChars(NNToString(X64.GetValue("InstallLocation")));
                                    mfullsws.UninstallPath = RemoveBadChars(NNToString(X64.GetValue("UninstallPath")));
                                    mfullsws.Version = RemoveBadChars(NNToString(X64.GetValue("DisplayVersion")));

                                }
                                // An entry whose DisplayName is empty after cleaning is dropped,
                                // because it has nothing to identify it.
                                if (mfullsws.Name != string.Empty)
                                {
                                    mfullsw.Add(mfullsws);
                                }
                            }
                        }
                    }
                }

                string regpathwow64 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regpathwow64))
                {
                    string[] Subkeys = key.GetSubKeyNames();
                    if (Subkeys != null)
                    {
                        foreach (string subkey in Subkeys)
                        {
                            if (subkey != null)
                            {
                                MachineFullSoftware mfullsws = new MachineFullSoftware();
                                using (RegistryKey X32 = key.OpenSubKey(subkey))
                                {
                                    mfullsws.Name = RemoveBadChars(NNToString(X32.GetValue("DisplayName")));
                                    mfullsws.Manufacturer = RemoveBadChars(NNToString(X32.GetValue("Publisher")));
                                    mfullsws.InstallPath = RemoveBadChars(NNToString(X32.GetValue("InstallLocation")));
                                    mfullsws.UninstallPath = RemoveBadChars(NNToString(X32.GetValue("UninstallPath")));
                                    mfullsws.Version = RemoveBadChars(NNToString(X32.GetValue("DisplayVersion")));
                                }
                                if (mfullsws.Name != string.Empty)
                                {
                                    mfullsw.Add(mfullsws);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string msg = "error on reading installed software";
                Log.Error(msg, e);
                m.AddError(msg);
            }

            // Distinct removes duplicates only as far as MachineFullSoftware defines equality.
            m.Software = mfullsw.Distinct().ToArray();

        }
        /// <summary>
        /// Reads bytes 52 to 66 of the value as one 15-byte number, with the most significant byte
        /// at index 66, and converts it to base 24 by long division. Each inner pass divides the
        /// whole number by 24 in place and keeps the remainder, which picks one character from the
        /// 24-character alphabet. Characters are prepended, so the remainder from the last pass
        /// ends up first. The caller's array is changed in place. A null array, or one shorter than
        /// 67 bytes, throws inside the loop; the exception is logged and whatever was built so far
        /// is returned, which is an empty string for a null array.
        /// </summary>
        private static string DecodeProductKey(byte[] productkey)
        {
            string result = "";
            // charpos counts down the 29 output positions: 25 characters plus 4 dashes.
            int charpos = 28;
            try
            {
                do
                {
                    Int64 iKeypos = 0;
                    int i = 14;
                    do
                    {
                        iKeypos = (iKeypos * 256);
                        iKeypos = iKeypos + Convert.ToInt64(productkey[52 + i]);
                        // Before the division iKeypos is at most 23 × 256 + 255 = 6143, so the
                        // float division and Floor give the exact integer quotient. The & 255
                        // keeps the stored quotient within a byte.
                        productkey[52 + i] = Convert.ToByte((Convert.ToInt64(Math.Floor((Single)(iKeypos / (Single)24))) & Convert.ToInt64(255)));
                        iKeypos = iKeypos % 24;
                        i--;
                    } while (i >= 0);
                    charpos--;
                    result = "BCDFGHJKMPQRTVWXY2346789"[(int)iKeypos].ToString() + result;

                    // After 5, 10, 15 and 20 characters charpos is 23, 17, 11 and 5, and 29 minus
                    // each is a multiple of 6, so a dash is prepended and one more position is
                    // used. After the 25th character charpos is -1, which also gives a multiple of
                    // 6. The check below stops a leading dash in that case, and the outer loop
                    // then ends.
                    if ((29 - charpos) % 6 == 0)
                    {
                        if (-1 != charpos)
                        {
                            charpos--;
                            result = "-" + result;
                        }

                    }
                } while (charpos >= 0);
            }
            catch (Exception e)
            {
                string msg = "Fehler beim encodieren des Product Key";
                Log.Error(msg, e);

            }
            return result;
        }

        private async Task ClusterData()
        {

            m.PRTGID = string.Empty;
            try
            {
                m.ClusterInfos = null;

                if (myComputer.Info.OSFullName.Contains("Server"))
                {
                    Log.Debug("Wir haben die Cluster Info erreicht.");
                    ManagementScope scope = new ManagementScope(@"\\root\CIMV2");
                    ObjectQuery query = new ObjectQuery("SELECT ID FROM Win32_ServerFeature Where ID = 33");
                    ManagementObject mo = new ManagementObjectSearcher(scope, query).Get().Cast<ManagementObject>().First();
                    bool failover = false;
                    if (mo["ID"] != null)
                    {
                        failover = true;
                    }

                    if (failover)
                    {
                        MachineFullClusterInfos clusterinfos = new MachineFullClusterInfos
                        {
                            IsClustered = BOOLEAN.False,
                            State = ClusterState.NotRunning,
                            SmartPagingFileInUse = BOOLEAN.False,
                            PhysicalHostNameFullQualified = m.PhysicalHostNameFullQualified
                        };
                        ManagementScope scope2 = new ManagementScope(@"\\root\MSCluster");
                        ObjectQuery query2 = new ObjectQuery("SELECT * FROM MSCluster_Cluster");
                        ManagementObject mo2 = new ManagementObjectSearcher(scope2, query2).Get().Cast<ManagementObject>().First();
                        m.Cluster = mo2["Name"].ToString();
                        clusterinfos.VMName = m.Name;
                        clusterinfos.State = ClusterState.Running;
                        clusterinfos.IsClustered = BOOLEAN.True;
                        ObjectQuery query3 = new ObjectQuery("SELECT * FROM MSCluster_Resource");
                        var MClusterResources = new List<MachineFullClusterResource>();
                        foreach (ManagementObject mo3 in new ManagementObjectSearcher(scope2, query3).Get().Cast<ManagementObject>())
                        {
                            MachineFullClusterResource MClusterResource = new MachineFullClusterResource();
                            foreach (var prop in mo3.Properties)
                            {
                                switch (prop.Name)
                                {
                                    case "Name":
                                        MClusterResource.Name = prop.Value.ToString();
                                        break;
                                    case "Id":
                                        MClusterResource.Id = prop.Value.ToString();
                                        break;
                                    case "OwnerNode":
                                        MClusterResource.OwnerNode = prop.Value.ToString();
                                        break;
                                    case "OwnerGroup":
                                        MClusterResource.OwnerGroup = prop.Value.ToString();
                                        break;
                                    case "Type":
                                        MClusterResource.ResourceType = prop.Value.ToString();
                                        break;
                                    default:
                                        MClusterResource.Cluster = m.Cluster;
                                        break;
                                }
                            }
                            MClusterResources.Add(MClusterResource);
                        }
                        clusterinfos.Resources = MClusterResources.ToArray();
                        m.ClusterInfos = clusterinfos;
                    }
                }


            }
            catch (Exception e)
            {
                string msg = "Fehler beim auslesen des Clusters";
                Log.Debug(msg, e);
                m.AddError(msg);

            }
        }
        /************************************************************************
                              VMM 
        ************************************************************************/

        private static async Task<VMStateElement> VMMData()
        {
            try
            {
                VMStateElement result = ExecPowerShell();
                Log.Debug("amount of VMs: {0}", result.VMlist.Count);
                if (result.VMlist.Count == 0)
                {
                    Log.Debug("ExecPowershell is null!");
                    result = Hyper_V();
                }
                return result;
            }
            catch (Exception e)
            {
                Log.Info("No VMs on this machine available");
                string msg = "error while reading VMM";

                Log.Debug(msg, e);
            }
            return null;
        }

        private static VMStateElement Hyper_V()
        {
            String Name = string.Empty;

            try
            {
                List<VMStateElementVM> VMs = new List<VMStateElementVM>();

                var query = new ObjectQuery("Select InstanceID , BIOSGUID,ElementName, VirtualSystemIdentifier from Msvm_VirtualSystemSettingData");
                var scope = new ManagementScope(@"\\root\virtualization\v2");

                var searcher = new ManagementObjectSearcher(scope, query);

                var collection = searcher.Get();
                if (collection == null) { return null; }
                foreach (ManagementObject baseObject in collection)
                {
                    if (baseObject != null)
                    {
                        VMStateElementVM vm = new VMStateElementVM();

                        VMStateElementVMInfo vminfo = new VMStateElementVMInfo { Hypervisor = "Hyper-V", Miscellaneous = new List<Miscellaneous>(), Disks = new List<VMStateElementVMInfoDisk>() };

                        //Memory Reservation and NumberOfProcessors
                        ManagementObjectCollection memorySettings = baseObject.GetRelated("Msvm_MemorySettingData");
                        if (memorySettings != null)
                        {
                            foreach (ManagementObject memorySetting in memorySettings)
                            {
                                if (memorySetting != null && memorySetting.Properties != null)
                                {
                                    foreach (PropertyData property in memorySetting.Properties)
                                    {

                                        if (property != null && property.Name != null && property.Value != null)
                                        {
                                            switch (property.Name)
                                            {
                                                case "Reservation":
                                                    long reservevalue;
                                                    // Memory values come in megabytes and are stored in
                                                    // bytes: 4096 becomes 4294967296. A value that does
                                                    // not parse skips only that property, because
                                                    // continue applies to the enclosing foreach.
                                                    if (!long.TryParse(property.Value.ToString(), out reservevalue)) { continue; }
                                                    vminfo.Miscellaneous.Add(new Miscellaneous()
                                                    {
                                                        Key = property.Name,
                                                        Value = (reservevalue * Math.Pow(1024, 2)).ToString()
                                                    });

                                                    break;
                                                case "VirtualQuantity":
                                                    long QuantityValueLong;
                                                    if (!long.TryParse(property.Value.ToString(), out QuantityValueLong)) { continue; }
                                                    vminfo.Miscellaneous.Add(new Miscellaneous()
                                                    {
                                                        Key = property.Name,
                                                        Value = (QuantityValueLong * Math.Pow(1024, 2)).ToString()
                                                    });

                                                    break;
                                                case "Limit":
                                                    long limitvalue;
                                                    if (!long.TryParse(property.Value.ToString(), out limitvalue)) { continue; }
                                                    vminfo.Miscellaneous.Add(new Miscellaneous()
                                                    {
                                                        Key = property.Name,
                                                        Value = (limitvalue * Math.Pow(1024, 2)).ToString()
                                                    });

                                                    break;

                                                case "InstanceID":
                                                    vminfo.Miscellaneous.Add(new Miscellaneous()
                                                    {
                                                        Key = property.Name,
                                                        Value = property.Value.ToString()
                                                    });
                                                    break;

                                                default:
                                                    break;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        PropertyDataCollection properties = baseObject.Properties;
                        if (properties != null)
                        {
                            foreach (PropertyData prop in properties)
                            {

                                switch (prop.Name)
                                {
                                    case "BIOSGUID":
                                        vm.BiosGuid = prop.Value.ToString().Replace("{", string.Empty).Replace("}", string.Empty);
                                        break;

                                    case "ElementName":
                                        // The lowercased name is used below to match the summary
                                        // row and the Msvm_ComputerSystem row, so it must be set
                                        // before those queries run.
                                        Name = prop.Value.ToString().ToLower();
                                        vm.computerName = (!string.IsNullOrEmpty(Name) ? Name : string.Empty);
                                        break;
                                    case "VirtualSystemIdentifier":
                                        vminfo.Miscellaneous.Add(new Miscellaneous()
                                        {
                                            Key = "VMId",
                                            Value = prop.Value.ToString()
                                        });

                                        break;
                                    default:
                                        break;
                                }
                            }
                        }

                        try
                        {
                            var query2 = new ObjectQuery("Select * from Msvm_VirtualSystemManagementService");
                            var searcher2 = new ManagementObjectSearcher(scope, query2);

                            var collection2 = searcher2.Get();

                            if (collection2 != null)
                            {
                                foreach (ManagementObject managementService in collection2)
                                {

                                    if (managementService != null)
                                    {
                                        ManagementBaseObject inParams = managementService.GetMethodParameters("GetSummaryInformation");

                                        inParams["RequestedInformation"] = new uint[] { 1, 4, 103, 112, 0 };

                                        ManagementBaseObject outParams = managementService.InvokeMethod("GetSummaryInformation", inParams, null);

                                        // Only a zero ReturnValue is read. Any other value leaves
                                        // RAM, VCPU and MemoryUsage unset for this VM.
                                        if ((UInt32)(outParams["ReturnValue"]) == 0)
                                        {
                                            foreach (ManagementBaseObject summary in (ManagementBaseObject[])outParams["SummaryInformation"])
                                            {
                                                if (summary != null && (NNToString(summary["ElementName"]).ToLower() == Name))
                                                {
                                                    long memoryUse;
                                                    if (long.TryParse(NNToString(summary["MemoryUsage"]), out memoryUse))
                                                    {
                                                        vminfo.Miscellaneous.Add(new Miscellaneous()
                                                        {
                                                            Key = "MemoryUsage",
                                                            Value = (memoryUse * Math.Pow(1024, 2)).ToString()
                                                        });

                                                    }
                                                    int memoryVM;
                                                    if (int.TryParse(NNToString(summary["MemoryAvailable"]), out memoryVM))
                                                    { vminfo.RAM = memoryVM; }
                                                    int cpuVM;
                                                    if (int.TryParse(NNToString(summary["NumberOfProcessors"]), out cpuVM))
                                                    { vminfo.VCPU = cpuVM; }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            string msg = "error while reading Msvm_SummaryInformation";

                            Log.Error(msg, e);
                        }

                        try
                        {

                            // Machine name plus DNS domain. Outside a domain the domain part is
                            // empty and the result ends in a dot, for example "HOST.".
                            vm.hostName = Environment.MachineName + "." + System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;

                            // The name goes into a single-quoted WQL literal. Backslashes are
                            // doubled before quotes are escaped, for the same reason as in the SQL
                            // query.
                            var query3 = new ObjectQuery(string.Format("Select * from Msvm_ComputerSystem where ElementName = '{0}'", Name.Replace("\\", "\\\\").Replace("'", "\\'")));
                            var searcher3 = new ManagementObjectSearcher(scope, query3);

                            var collection3 = searcher3.Get();

                            if (collection3 != null)
                            {
                                foreach (ManagementObject computerSystem in collection3)
                                {

                                    if (computerSystem != null && computerSystem.Properties != null)
                                    {
                                        foreach (PropertyData prop in computerSystem.Properties)
                                        {
                                            if (prop != null && prop.Name != null && prop.Value != null && prop.Name.Equals("EnabledState"))
                                            {
                                                // EnabledState "2" is reported as Running, and every
                                                // other value as Off.
                                                if (prop.Value.ToString() == "2")
                                                {
                                                    vm.VirtualMachineState = "Running";
                                                }
                                                else
                                                {
                                                    vm.VirtualMachineState = "Off";
                                                }

                                            }
                                        }
                                        try
                                        {
                                            // Guest key-value data is read only from running VMs.
                                            if (vm.VirtualMachineState == "Running")
                                            {
                                                var providers = computerSystem.GetRelated("Msvm_KvpExchangeComponent");

                                                if (providers != null)
                                                {
                                                    foreach (ManagementObject provider in providers)
                                                    { //e.g. not Vista
                                                        if (provider != null)
                                                        {
                                                            foreach (string exchangeItem in (string[])provider["GuestIntrinsicExchangeItems"])
                                                            {
                                                                if (exchangeItem != null)
                                                                {

                                                                    var exchangeDocument = new XPathDocument(new StringReader(exchangeItem));
                                                                    var xpathnav = exchangeDocument.CreateNavigator();

                                                                    // The first query only confirms that this exchange
                                                                    // item is the FullyQualifiedDomainName entry. The
                                                                    // second starts again at the root to take the item's
                                                                    // Data value, and a non-empty FQDN replaces the name
                                                                    // taken from ElementName.
                                                                    xpathnav = xpathnav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'FullyQualifiedDomainName']");
                                                                    if (xpathnav != null)
                                                                    {
                                                                        xpathnav = xpathnav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                                                        if (!string.IsNullOrEmpty(xpathnav.Value))
                                                                        {

                                                                            vm.computerName = xpathnav.Value.ToLower();
                                                                        }
                                                                    }
                                                                    var xpathnav2 = exchangeDocument.CreateNavigator();
                                                                    xpathnav2 = xpathnav2.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'OSName']");
                                                                    if (xpathnav2 != null)
                                                                    {
                                                                        xpathnav2 = xpathnav2.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                                                        Log.Debug("Virtual machine {0} DNS Betreiebssystem is: {1}", Name, xpathnav2.Value);
                                                                        if (!string.IsNullOrEmpty(xpathnav2.Value))
                                                                        {
                                                                            vminfo.OS_System = xpathnav2.Value;
                                                                        }
                                                                    }

                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                //Get Info from Hyper-V Host
                                                try
                                                {
                                                    using (PowerShell PowerShellInstance = PowerShell.Create())
                                                    {
                                                        Log.Debug(" Dieser wird an PS übergeben {0}", Name);
                                                        PowerShellInstance.AddCommand("Get-VMHardDiskDrive").AddParameter("VMName", Name)
                                                            .AddCommand("Select-Object").AddParameter("Property", "VMId")
                                                            .AddCommand("Get-VHD")
                                                            .AddCommand("Select-Object").AddParameter("Property", new[] { "Size", "Path" });
                                                        PowerShellInstance.Invoke();

                                                        //run the query
                                                        var outputCollection2 = new PSDataCollection<PSObject>();
                                                        var settings = new PSInvocationSettings();
                                                        settings.ErrorActionPreference = ActionPreference.SilentlyContinue;
                                                        PowerShellInstance.Invoke(null, outputCollection2, settings);
                                                        List<VMStateElementVMInfoDisk> diskArray = new List<VMStateElementVMInfoDisk>();

                                                        //Convert outputCollection to our own structure
                                                        if (outputCollection2 != null)
                                                        {
                                                            foreach (var disk in outputCollection2)
                                                            {

                                                                if (disk != null)
                                                                {
                                                                    if (disk != null && disk.Properties != null)
                                                                    {
                                                                        VMStateElementVMInfoDisk hardDisk = new VMStateElementVMInfoDisk();
                                                                        PSMemberInfoCollection<PSPropertyInfo> propCollection = disk.Properties;
                                                                        foreach (var mem in propCollection)
                                                                        {
                                                                            if (mem != null && mem.Name != null && mem.Value != null)
                                                                            {
                                                                                switch (mem.Name)
                                                                                {
                                                                                    case "Size":
                                                                                        long DiskSize = long.Parse(mem.Value.ToString());
                                                                                        hardDisk.Diskspace = DiskSize;
                                                                                        break;
                                                                                    case "Path":
                                                                                        // Keeps only the file name after the last backslash:
                                                                                        // "X:\VMs\disk1.vhdx" becomes "disk1.vhdx". A path
                                                                                        // without a backslash stays whole, because -1 + 1 =
                                                                                        // 0.
                                                                                        int SubStart = mem.Value.ToString().LastIndexOf(@"\") + 1;
                                                                                        int SubLength = mem.Value.ToString().Length - SubStart;
                                                                                        string fileName = mem.Value.ToString().Substring(SubStart, SubLength);
                                                                                        hardDisk.Name = fileName;
                                                                                        break;
                                                                                    default:
                                                                                        break;

                                                                                }
                                                                            }
                                                                        }
                                                                        // Disks are de-duplicated by file name, so two files
                                                                        // with the same name in different folders are
                                                                        // reported once.
                                                                        if (!diskArray.Exists(a => { return a.Name == hardDisk.Name; }))
                                                                        {
                                                                            diskArray.Add(hardDisk);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        vminfo.Disks = diskArray;
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    string msg = "error while reading disks of VM";

                                                    Log.Error(msg, ex);
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            string msg = "error while reading the Msvm_KvpExchangeComponent";

                                            Log.Error(msg, e);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            string msg = "error while reading Msvm_ComputerSystem";

                            Log.Error(msg, ex);

                        }
                        // A VM is reported only when a Msvm_ComputerSystem row supplied its
                        // EnabledState. Without one, the settings already read are discarded.
                        if (vm.VirtualMachineState != null)
                        {
                            vm.Info = vminfo;
                            VMs.Add(vm);
                        }
                    }
                }

                return new VMStateElement() { Date = DateTimeTools.DateTimeToXMLString(DateTime.Now), VMlist = VMs };

            }
            catch (Exception ex)
            {
                string msg = "error on VMM inside WMIFallback";

                Log.Debug(msg, ex);
            }
            return null;
        }

        /// <summary>
        /// The embedded script is run first to define its functions. The SCVMM command is then
        /// invoked in the same runspace, and each output object is read as a Hashtable of VM
        /// fields.
        /// </summary>
        private static VMStateElement ExecPowerShell()
        {

            List<VMStateElementVM> VMs = new List<VMStateElementVM>();

            string psScript = string.Empty;
            try
            {
                var scriptstream = new StreamReader(
                Assembly.GetExecutingAssembly().GetManifestResourceStream("SolraLix.PS_Scripts.CollectVMM.ps1"));
                psScript = scriptstream.ReadToEnd();
            }
            catch (Exception ex)
            {
                string msg = "error on loading the Powershell for SCVMM";

                Log.Error(msg, ex);
            }


            VMStateElement vMStateElement = new VMStateElement();
            using (PowerShell PowerShellInstance = PowerShell.Create())
            {
                PowerShellInstance.AddScript(psScript);
                PowerShellInstance.Invoke();

                PowerShellInstance.Commands.Clear();
                PowerShellInstance.AddCommand("SCVMM");
                var outputCollection = new PSDataCollection<PSObject>();
                var settings = new PSInvocationSettings();
                settings.ErrorActionPreference = ActionPreference.SilentlyContinue;
                PowerShellInstance.Invoke(null, outputCollection, settings);
                try
                {
                    if (outputCollection == null)
                    {
                        return null;
                    }
                    foreach (var vmsettings in outputCollection)
                    {
                        if (vmsettings != null)
                        {

                            VMStateElementVM vm = new VMStateElementVM();

                            VMStateElementVMInfo vminfo = new VMStateElementVMInfo { Hypervisor = "Hyper-V", Miscellaneous = new List<Miscellaneous>() };

                            List<VMStateElementVMInfoDisk> diskArray = new List<VMStateElementVMInfoDisk>();

                            // An output item that is not a Hashtable throws InvalidCastException,
                            // which is caught below, so the method returns null and drops VMs read
                            // before it.
                            Hashtable hashtable = (Hashtable)vmsettings.BaseObject;

                            if (hashtable != null)
                            {
                                foreach (DictionaryEntry entry in hashtable)
                                {
                                    if (entry.Key != null && entry.Value != null)
                                    {
                                        // The switch compares case-sensitively, so the script's
                                        // keys must match these spellings exactly, including
                                        // "NumberofProcessors".
                                        switch (entry.Key as string)
                                        {
                                            case "MemoryAssignedMB":
                                                long MemoryAssigned;
                                                if (!long.TryParse(entry.Value.ToString(), out MemoryAssigned)) { continue; }
                                                // Megabytes are converted to bytes with a long
                                                // multiplication: 4096 becomes 4294967296. A value
                                                // that does not parse skips that entry.
                                                vminfo.Miscellaneous.Add(new Miscellaneous()
                                                {
                                                    Key = "MemoryAssigned",
                                                    Value = (MemoryAssigned * (long)Math.Pow(1024, 2)).ToString()
                                                });
                                                break;
                                            case "hostName":
                                                vm.hostName = entry.Value.ToString();
                                                break;
                                            case "computerName":
                                                vm.computerName = entry.Value.ToString();
                                                break;
                                            case "BiosGuid":
                                                vm.BiosGuid = entry.Value.ToString();
                                                break;
                                            case "Memory":
                                                long memory;
                                                if (!long.TryParse(entry.Value.ToString(), out memory)) { continue; }
                                                memory = memory * (long)Math.Pow(1024, 2);
                                                vminfo.RAM = memory;
                                                break;
                                            case "HostId":
                                                vminfo.Miscellaneous.Add(new Miscellaneous()
                                                {
                                                    Key = entry.Key.ToString(),
                                                    Value = entry.Value != null ? entry.Value.ToString() : string.Empty
                                                });

                                                break;
                                            case "GuestOS":
                                                vminfo.OS_System = entry.Value.ToString();
                                                break;
                                            case "NumberofProcessors":
                                                int cpu;
                                                if (!int.TryParse(entry.Value.ToString(), out cpu)) { continue; }
                                                vminfo.VCPU = cpu;

                                                break;
                                            case "VirtualMachineState":
                                                vm.VirtualMachineState = entry.Value.ToString();
                                                break;
                                            case "VMId":
                                                vminfo.Miscellaneous.Add(new Miscellaneous()
                                                {
                                                    Key = entry.Key.ToString(),
                                                    Value = entry.Value.ToString()
                                                });
                                                break;

                                            case "Disks":
                                                // Disks arrives as an object array of Hashtables.
                                                // Unlike the WMI path, duplicate names are kept, and
                                                // a Size that does not parse leaves Diskspace at its
                                                // default.
                                                object[] disks = (object[])entry.Value;
                                                for (int i = 0; i < disks.Length; i++)
                                                {
                                                    Hashtable htable = (Hashtable)disks[i];
                                                    if (htable != null)
                                                    {
                                                        VMStateElementVMInfoDisk hardDisk = new VMStateElementVMInfoDisk();
                                                        {
                                                            foreach (DictionaryEntry ent in htable)
                                                            {
                                                                if (ent.Key != null && ent.Value != null)
                                                                {
                                                                    switch (ent.Key as string)
                                                                    {
                                                                        case "Name":
                                                                            hardDisk.Name = ent.Value.ToString();
                                                                            break;
                                                                        case "Size":
                                                                            long DiskSize;
                                                                            if (long.TryParse(ent.Value.ToString(), out DiskSize))
                                                                            {
                                                                                hardDisk.Diskspace = DiskSize;
                                                                            }
                                                                            break;
                                                                        default:
                                                                            break;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        diskArray.Add(hardDisk);
                                                    }
                                                }
                                                vminfo.Disks = diskArray;

                                                break;

                                            default:
                                                break;
                                        }
                                    }
                                }
                                vm.Info = vminfo;
                                VMs.Add(vm);
                            }
                        }
                    }
                    vMStateElement.VMlist = VMs;
                    vMStateElement.Date = DateTimeTools.DateTimeToXMLString(DateTime.Now);
                    return vMStateElement;
                }
                catch (Exception e2)
                {
                    string msg = "error while reading SCVMM2";
                    Log.Debug(msg, e2);
                }
            }
            return null;
        }

        /************************************************************************
                              AD 
        ************************************************************************/
        private async Task<ADContentElement> ADData()
        {
            if (IsPartOfDomain) //skip this part if no domain...
            {
                try
                {
                    Domain domain = Domain.GetComputerDomain();
                    string pdcname = domain.PdcRoleOwner.Name;
                    var dotIndex = pdcname.IndexOf(".");
                    pdcname = pdcname.Substring(0, dotIndex).ToUpper();
                    string machineName = Environment.MachineName;
                    Log.Debug("Primary Domain Controller: {0} name of maschine: {1}", pdcname, machineName);
                    if (pdcname.Equals(machineName) || AppConfig.getBoolValue("CPDoReadAD", false))
                    {
                        ad.AD = NNToString(domain.GetDirectoryEntry().Guid);
                        // Local date, a literal "T", then local time with its UTC offset, in the
                        // form yyyy-MM-ddTHH:mm:ss+hh:mm.
                        ad.Date = System.DateTime.Now.ToString("yyyy-MM-dd") + "T" + DateTime.Now.ToString("HH:mm:sszzz");
                        ad.DNSRoot = domain.Name;
                        //Asynchronous tasks
                        var Tasks = new List<Task> { GetMembers(domain, pdcname), GETOU(domain), GetDelObjects(domain), GetGroups(domain, pdcname), GetUsers(domain) };
                        try
                        {
                            Task.WaitAll(Tasks.ToArray());
                        }
                        catch (Exception e)
                        {
                            string msg = "Wait for finish failed";
                            Log.Error(msg, e);
                        }
                        return ad;
                    }
                }
                catch (Exception e)
                {
                    string msg = "Error while setting the variable for reading AD";
                    Log.Error(msg, e);
                }
            }
            return null;
        }
        private async Task GETOU(Domain domain)
        {
            //Operational Units for AD
            Log.Debug("Start AD Get OU");
            List<ADContentElementOU> adOUlist = new List<ADContentElementOU>();
            try
            {
                // Searches the whole subtree through the PDC role owner. When an attribute has
                // several values, the last one read is kept.
                using DirectorySearcher searcher = domain.PdcRoleOwner.GetDirectorySearcher();
                searcher.Filter = "(objectClass=organizationalUnit)";
                searcher.SearchScope = SearchScope.Subtree;
                using SearchResultCollection results = searcher.FindAll();
                if (results == null)
                {
                    return;
                }
                foreach (SearchResult sr in results)
                {
                    if (sr != null)
                    {
                        ADContentElementOU adOU = new ADContentElementOU();

                        foreach (var value in sr.Properties["objectguid"])
                        {
                            if (value != null)
                            {
                                var guid = new Guid((byte[])value);
                                adOU.objectGUID = guid.ToString();
                            }
                        }
                        foreach (var value in sr.Properties["distinguishedname"])
                        {
                            if (value != null)
                            {
                                adOU.distinguishedName = value.ToString();
                            }
                        }
                        foreach (var value in sr.Properties["name"])
                        {
                            if (value != null)
                            {
                                adOU.Name = value.ToString();
                            }
                        }

                        adOUlist.Add(adOU);
                    }
                }
                ad.OUs = adOUlist.ToArray();
                Log.Debug("End AD Get OU");
            }
            catch (Exception ex)
            {
                string msg = "Error on reading AD Organisational Units";
                Log.Error(msg, ex);

            }
        }
        private async Task GetDelObjects(Domain domain)
        {
            Log.Debug("Start AD Get DelObjects");
            List<ADContentElementDeletedObject> delobjlist = new List<ADContentElementDeletedObject>();
            //Get deleted User
            try
            {
                DirectorySearcher searcher = domain.PdcRoleOwner.GetDirectorySearcher();
                searcher.Filter = "(&(isDeleted=TRUE)(objectclass=user))";
                // Deleted objects are returned only when Tombstone is set; the isDeleted filter
                // alone would match nothing.
                searcher.Tombstone = true;
                SearchResultCollection results = searcher.FindAll();
                if (results != null)
                {
                    foreach (SearchResult sr in results)
                    {
                        ADContentElementDeletedObject delobj = new ADContentElementDeletedObject();
                        foreach (var value in sr.Properties["objectguid"])
                        {
                            if (value != null)
                            {
                                var guid = new Guid((byte[])value);
                                delobj.objectGUID = guid.ToString();
                            }
                        }
                        foreach (var value in sr.Properties["whenchanged"])
                        {
                            delobj.whenChanged = (DateTime)value;
                        }
                        delobjlist.Add(delobj);
                    }
                }
                Log.Debug("End AD Get DelObjects");
            }
            catch (Exception ex)
            {
                string msg = "Error on reading AD deleted users";
                Log.Error(msg, ex);
            }

            ad.DeletedObjects = delobjlist.ToArray();
        }
        private async Task GetUsers(Domain domain)
        {
            Log.Debug("Start AD Get Users");
            //Configuration included which additional attributes has to extract
            string adAttributes = AppConfig.getStringValue("CPADAttributes", null);

            List<ADContentElementUser> adUserlist = new List<ADContentElementUser>();
            try
            {
                SearchResultCollection users = null;
                using (DirectorySearcher usearcher = domain.PdcRoleOwner.GetDirectorySearcher())
                {

                    usearcher.Filter = "(&(objectcategory=person)(objectclass=user))";
                    usearcher.Asynchronous = true;
                    // A nonzero PageSize turns on paged retrieval, so the result is not cut off at
                    // the server's per-query limit.
                    usearcher.PageSize = int.MaxValue;
                    usearcher.SizeLimit = int.MaxValue;
                    users = usearcher.FindAll();


                }
                if (users != null)
                {
                    foreach (SearchResult sru in users)
                    {

                        if (sru != null)
                        {
                            // Presets make absent attributes come out as empty strings.
                            // samAccountName has no preset and stays null when absent.
                            ADContentElementUser user = new ADContentElementUser { Surname = string.Empty, givenName = string.Empty, userPrincipalName = string.Empty, distinguishedName = string.Empty };

                            string membershipusr = string.Empty;

                            //Property
                            foreach (DictionaryEntry pr in sru.Properties)
                            {
                                if (pr.Key != null && pr.Value != null)
                                {
                                    switch (pr.Key.ToString().ToLower())
                                    {
                                        case "objectguid":
                                            foreach (var value in pr.Value as ResultPropertyValueCollection)
                                            {
                                                if (value != null)
                                                {
                                                    var guid = new Guid((byte[])value);
                                                    user.objectGUID = guid.ToString();
                                                }
                                            }
                                            break;
                                        case "distinguishedname":
                                            foreach (var value in pr.Value as ResultPropertyValueCollection)
                                            {
                                                if (value != null)
                                                {
                                                    user.distinguishedName = value.ToString();
                                                }
                                            }
                                            break;

                                        case "name":
                                            foreach (var value in pr.Value as ResultPropertyValueCollection)
                                            {
                                                if (value != null)
                                                {
                                                    // With CPAnonymous set, every name-like attribute
                                                    // writes the marker into Name and leaves its own
                                                    // field at the preset value. samAccountName stays
                                                    // null in that case.
                                                    if (CPA)
                                                    {
                                                        user.Name = anon;
                                                    }
                                                    else
                                                    {
                                                        user.Name = value.ToString();
                                                    }
                                                }
                                            }
                                            break;
                                        case "samaccountname":
                                            foreach (var value in pr.Value as ResultPropertyValueCollection)
                                            {
                                                if (value != null)
                                                {
                                                    if (CPA)
                                                    {
                                                        user.Name = anon;
                                                    }
                                                    else
                                                    {
                                                        user.samAccountName = value.ToString();
                                                    }
                                                }
                                            }
                                            break;
                                        case "objectsid":
                                            foreach (var value in pr.Value as ResultPropertyValueCollection)
                                            {
                                                if (value != null)
                                                {
                                                    var sid = new SecurityIdentifier((byte[])value, 0);
                                                    user.Sid = sid.ToString();
                                                }
                                            }

                                            break;

                                        case "sn":
                                            foreach (var value in pr.Value as ResultPropertyValueCollection)
                                            {
                                                if (value != null)
                                                {

                                                    if (CPA)
                                                    {
                                                        user.Name = anon;
                                                    }
                                                    else
                                                    {
                                                        user.Surname = value.ToString();
                                                    }
                                                }
                                            }
                                            break;
                                        case "userprincipalname":
                                            foreach (var value in pr.Value as ResultPropertyValueCollection)
                                            {
                                                if (value != null)
                                                {

                                                    if (CPA)
                                                    {
                                                        user.Name = anon;
                                                    }
                                                    else
                                                    {
                                                        user.userPrincipalName = value.ToString();
                                                    }
                                                }
                                            }
                                            break;
                                        case "mstsexpiredate":
                                            foreach (var value in pr.Value as ResultPropertyValueCollection)
                                            {

                                                user.msTSExpireDate = DateTimeTools.DateTimeToXMLString((DateTime)value);
                                                // from DateTime
                                            }
                                            break;
                                        case "msrtcsip-userenabled":
                                            foreach (var value in pr.Value as ResultPropertyValueCollection)
                                            {

                                                user.msRTCSIPUserEnabled = value.ToString();
                                            }
                                            break;
                                        case "msexchmailboxguid":
                                            foreach (var value in pr.Value as ResultPropertyValueCollection)
                                            {
                                                if (value != null)
                                                {

                                                    var guid = new System.Guid((byte[])value);
                                                    user.msExchMailboxGuid = guid.ToString();
                                                }
                                            }
                                            break;

                                        case "msexcharchiveguid":
                                            foreach (var value in pr.Value as ResultPropertyValueCollection)
                                            {
                                                if (value != null)
                                                {

                                                    var guid = new Guid((byte[])value);
                                                    user.msExchArchiveGUID = guid.ToString();
                                                }
                                            }
                                            break;

                                        case "memberof":
                                            foreach (string value in pr.Value as ResultPropertyValueCollection)
                                            {
                                                if (value != null)
                                                {
                                                    // Each group DN is followed by CRLF, so a non-empty
                                                    // MemberOf also ends with CRLF.
                                                    membershipusr = membershipusr + value + "\r\n";
                                                }
                                            }
                                            user.MemberOf = membershipusr;

                                            break;
                                        case "givenname":
                                            foreach (var value in pr.Value as ResultPropertyValueCollection)
                                            {
                                                if (value != null)
                                                {

                                                    if (CPA)
                                                    {
                                                        user.Name = anon;
                                                    }
                                                    else
                                                    {
                                                        user.givenName = value.ToString();
                                                    }
                                                }
                                            }
                                            break;

                                        case "useraccountcontrol":
                                            foreach (var value in pr.Value as ResultPropertyValueCollection)
                                            {
                                                int accountControl;
                                                int.TryParse(value.ToString(), out accountControl);
                                                // Bit 0x02 set means the account is disabled: 512
                                                // gives Enabled True, 514 gives False. A value that
                                                // does not parse counts as 0, which means enabled.
                                                bool enabled = !Convert.ToBoolean(accountControl & 0x02);
                                                user.Enabled = enabled ? BOOLEAN.True : BOOLEAN.False;
                                            }

                                            break;

                                        case "accountexpirationdate":
                                            foreach (var value in pr.Value as ResultPropertyValueCollection)
                                            {
                                                user.accountExpirationDate = value.ToString();
                                            }

                                            break;

                                    }
                                    //Check if additional Attributes should be taken in account     
                                    if (adAttributes != null)
                                    {
                                        // CPADAttributes holds extra attribute names separated by
                                        // ';'. Each value of each named attribute is copied to the
                                        // user.
                                        char paramDel = ';';
                                        string[] attributes = adAttributes.Split(paramDel);
                                        List<ADContentElementUserADAttribute> attrlist = new List<ADContentElementUserADAttribute>();
                                        foreach (var attributeName in attributes)
                                        {
                                            if (attributeName != null)
                                            {
                                                ResultPropertyValueCollection values = sru.Properties[attributeName];
                                                if (values != null)
                                                {
                                                    foreach (var attributeValue in values)
                                                    {
                                                        if (attributeValue != null)
                                                        {
                                                            ADContentElementUserADAttribute attribut = new ADContentElementUserADAttribute() { name = attributeName };
                                                            // An attribute whose name contains "SID" is read as
                                                            // a binary SID. A LASTLOGON value of zero is
                                                            // skipped; the continue moves on to the next value
                                                            // only.
                                                            if (attribut.name.ToUpper().Contains("SID"))
                                                            {
                                                                byte[] bytes = (byte[])attributeValue;
                                                                attribut.Value = new SecurityIdentifier(bytes, 0).ToString();


                                                            }
                                                            else if (attribut.name.ToUpper().Contains("LASTLOGON"))
                                                            {
                                                                //skip if value is zero!

                                                                long ZeroCheck; long.TryParse(attributeValue.ToString(), out ZeroCheck);
                                                                if (ZeroCheck == 0)
                                                                {
                                                                    continue;
                                                                }
                                                                attribut.Value = attributeValue.ToString();
                                                            }
                                                            else
                                                            {

                                                                attribut.Value = attributeValue.ToString();
                                                            }
                                                            attrlist.Add(attribut);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        user.ADAttributes = attrlist.ToArray();
                                    }
                                }
                            }


                            adUserlist.Add(user);
                        }
                    }
                }

                Log.Debug("END AD Get Users");
            }
            catch (Exception ex)
            {
                string msg = "Error on reading AD organisational units";
                Log.Error(msg, ex);
            }
            ad.Users = adUserlist.ToArray();
        }
        private async Task GetMembers(Domain domain, string pdcname)
        {
            Log.Debug("Start AD Get Members");

            // The dictionary works as a set that can be written concurrently, with concurrency
            // level twice the processor count and an initial capacity of 10000. TryAdd ignores a
            // membership that is already present, as far as ADContentElementMembership equality
            // goes.
            ConcurrentDictionary<ADContentElementMembership, byte> memberships = new ConcurrentDictionary<ADContentElementMembership, byte>(Environment.ProcessorCount * 2, 10000);
            try
            {
                using (PrincipalContext groupContext = new PrincipalContext(ContextType.Domain))
                {
                    // Only groups whose names start with "Billing" are read. GetMembers(true)
                    // expands nested groups, so indirect members are listed against the top-level
                    // group.
                    using (GroupPrincipal group = new GroupPrincipal(groupContext) { Name = "Billing*" })
                    {
                        using (PrincipalSearcher searcher = new PrincipalSearcher(group))
                        {

                            PrincipalSearchResult<Principal> results = searcher.FindAll();
                            if (results == null)
                            {
                                return;
                            }
                            foreach (GroupPrincipal foundGroup in results)
                            {
                                if (foundGroup == null || foundGroup.GetType() != typeof(GroupPrincipal))
                                {
                                    return;
                                }
                                foreach (Principal member in foundGroup.GetMembers(true))
                                {
                                    ADContentElementMembership adMembership = new ADContentElementMembership
                                    {
                                        groupGUID = NNToString(foundGroup.Guid),
                                        memberGUID = NNToString(member.Guid)
                                    };
                                    //Test if ADMemberShip exist already!
                                    memberships.TryAdd(adMembership, default(byte));

                                }
                            }
                        }
                    }
                }
                Log.Debug("End AD Get Members");
            }
            catch (Exception ex)
            {
                string msg = "Error on reading AD members";
                Log.Error(msg, ex);
            }
            // Assigned after the catch, so memberships read before a failure are still reported.
            ad.Memberships = memberships.Keys.ToArray();
        }
        private async Task GetGroups(Domain domain, string pdcname)
        {
            Log.Debug("Start AD Get Groups");
            List<ADContentElementGroup> adGrouplist = new List<ADContentElementGroup>();

            try
            {
                using (PrincipalContext groupContext = new PrincipalContext(ContextType.Domain))
                {
                    // An empty GroupPrincipal used as the query example matches every group in the
                    // domain.
                    using (PrincipalSearcher searcher = new PrincipalSearcher(new GroupPrincipal(groupContext)))
                    {
                        PrincipalSearchResult<Principal> results = searcher.FindAll();
                        if (results == null)
                        {
                            return;
                        }
                        foreach (GroupPrincipal result in results)
                        {
                            if (result != null)
                            {
                                ADContentElementGroup group = new ADContentElementGroup
                                {
                                    distinguishedName = NNToString(result.DistinguishedName),
                                    Name = NNToString(result.Name),
                                    objectGUID = NNToString(result.Guid),
                                    samAccountName = NNToString(result.SamAccountName)
                                };
                                adGrouplist.Add(group);
                            }
                        }
                    }
                }
                Log.Debug("End AD Groups");
            }
            catch (Exception ex)
            {
                string msg = "Error on reading AD groups";
                Log.Error(msg, ex);
            }
            ad.Groups = adGrouplist.ToArray();
        }
        /************************************************************************
                              File card
        ************************************************************************/
        private static async Task<byte[]> FileScanData()
        {
            return await Task.Run(() =>
            {
                if (AppConfig.getBoolValue("SkipFileScan", false))
                {
                    return new byte[0];
                }
                string filepath = Environment.ExpandEnvironmentVariables(@"%WINDIR%\TEMP\SI\out.fs");
                string directory = Path.GetDirectoryName(filepath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                FileScanLib.FileScanLib fsl = new FileScanLib.FileScanLib(filepath, false);
                var driveLetters = string.Empty;
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    // IsReady is checked first because DriveFormat throws on a drive that is not
                    // ready.
                    if (drive.IsReady)
                    {
                        if (drive.DriveType.Equals(DriveType.Fixed) && drive.DriveFormat != "GFS")
                        {
                            // One letter per drive: drives C and D give "CD", which is passed on
                            // as { 'C', 'D' }.
                            driveLetters += drive.Name.Substring(0, 1);
                        }
                    }
                }

                fsl.Scan(false, driveLetters.ToArray());

                // The whole output file is read into memory. Any exception in this method faults
                // the task, and GetData then sets Filescan to null.
                var data = File.ReadAllBytes(filepath);

                return data;
            });
        }

        /**************************************************************************
                                      Functions
        ************************************************************************/
        private static string NNToString<T>(T Object)
        {
            if (Object == null)
            {
                return string.Empty;
            }
            return Object.ToString();
        }

        /// <summary>
        /// The host name, user domain and BIOS GUID are captured once here. GetData uses the host
        /// name and domain both for the record and for its error block.
        /// </summary>
        public Collect()
        {
            host = Environment.GetEnvironmentVariable("COMPUTERNAME");
            domain = Environment.GetEnvironmentVariable("USERDOMAIN");
            biosGuid = Host.getHostUUID("00000000-0000-0000-0000-000000000000");

        }
        public InventoryData GetData()
        {
            // IsPartOfDomain must be set before any collector starts, because Enviroment,
            // LocalUser, ComputerSystem and ADData read it.
            IsPartOfDomain = PartOfDomain();
            CollectLogErros();
            var tasks = new List<Task>();

            // The file scan starts first because it is the only part fully moved to a pool thread.
            // ADData, VMMData and GeneralData contain no await, so each finishes on this thread
            // before the next line runs. SharePointData can continue after its first await.
            Task<byte[]> filescan = FileScanData();
            Task<ADContentElement> adTask = ADData();
            Task<VMStateElement> vmmTask = VMMData();
            Task<MachineFull> generalTask = GeneralData();
            Task<MachineSite[]> sharePointTask = SharePointData();

            //Add functions that are running asynchronously without any synchr part

            tasks.Add(filescan);
            tasks.Add(adTask);
            tasks.Add(vmmTask);
            tasks.Add(generalTask);
            tasks.Add(sharePointTask);

            var inv = new InventoryData
            {
                stamp = DateTime.Now,
                file = "SolraLix.exe",
                host = host,
                username = string.Format("{0}\\{1}", domain, Environment.GetEnvironmentVariable("USERNAME"))

            };
            try
            {
                string usernameidentity = WindowsIdentity.GetCurrent().Name;
                Log.Info(string.Format("Inventory Username: {0} and Windiows Identity: {1}", inv.username, usernameidentity));
            }
            catch
            {

            }
            // WriteExtensions returns null when it cannot read the assembly, and the list keeps
            // that null.
            List<InventoryData.Extension> extensions = new List<InventoryData.Extension>()
            {
                                WriteExtensions(Assembly.GetExecutingAssembly())
            };
            inv.ExtensionList = extensions;
            inv.Machines = new InventoryDataMachines
            {
                Machine = new Machine[1]
            };

            Machine machine;
            inv.Machines.Machine[0] = machine = new Machine();
            Program.Notify("Collecting data", "Collecting data", null, System.Windows.Forms.ToolTipIcon.Info, false, 10000);

            Task main = Task.WhenAll(tasks);


            try
            {
                // Wait throws an AggregateException when any part faulted. It is logged, and every
                // part that did finish is still used below.
                main.Wait();
            }
            catch (Exception ex)
            {
                Log.Error("Wait for finish failed", ex);

            }
            if (main.Status == TaskStatus.RanToCompletion)
            {
                Log.Info("Finished successful");
            }
            else
            {
                Log.Warn("Finished with status {0}", main.Status.ToString());
                errors.Add(main.Exception.ToString().Substring(0, 100));
            }

            // Each part is taken only if it completed without a fault. A faulted part is sent as
            // null while the others are still reported.
            machine.Filescan = filescan.IsCompleted && !filescan.IsFaulted ? filescan.Result : null;
            machine.AD = adTask.IsCompleted && !adTask.IsFaulted ? adTask.Result : null;
            machine.VMM = vmmTask.IsCompleted && !vmmTask.IsFaulted ? vmmTask.Result : null;
            machine.General = generalTask.IsCompleted && !generalTask.IsFaulted ? generalTask.Result : null;
            machine.SharePoint = sharePointTask.IsCompleted && !sharePointTask.IsFaulted ? sharePointTask.Result : null;

            foreach (var task in tasks)
            {
                if (task.IsFaulted)
                {
                    // Only the first 100 characters of each exception text are kept. Errors that a
                    // collector recorded through m.AddError travel inside General, not in this
                    // list.
                    errors.Add(task.Exception.ToString().Substring(0, 100));
                }
            }
            // The Errors block is attached only when this instance recorded something.
            if (errors.Count > 0)
            {
                machine.Errors = new MachineError()
                {
                    Name = host,
                    Domain = domain,
                    Errors = errors.ToArray()
                };
            }


            return inv;
        }
        private void CollectLogErros()
        {

            string errorEntry = string.Empty;
            string logText = null;
            string[] logFileCollection = Directory.GetFiles(PathTools.getExecutionPath(), "SolraLix*.log*");
            string[] logLines = null;
            char[] columnDelimiters = { ' ', '\t' };
            char[] lineDelimiters = { '\n', '\r' };



            foreach (string logfile in logFileCollection)
            {
                if (!string.IsNullOrWhiteSpace(logfile))
                {
                    using (FileStream stream = File.Open(logfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {

                        using (StreamReader reader = new StreamReader(stream))
                        {
                            if (string.IsNullOrWhiteSpace(logText))
                            {
                                logText = reader.ReadToEnd();
                            }
                            else
                            {
                                logText = logText + "\r\n" + reader.ReadToEnd();
                            }

                        }

                    }

                }
            }
            if (!string.IsNullOrWhiteSpace(logText))
            {
                logLines = logText.Split(lineDelimiters, StringSplitOptions.RemoveEmptyEntries);

            }
            logText = null;

            if (logLines == null || string.IsNullOrWhiteSpace(logLines[0]))
            {
                return;
            }
            for (int i = 0; i < 20; i++)
            {
                DateTime parsed; DateTime.TryParse(logLines[i].Split(columnDelimiters)[0], out parsed);
                if (DateTime.Compare(parsed, DateTime.Now.AddDays(-14)) < 0)
                {
                    foreach (string line in logLines)
                    {
                        if (!string.IsNullOrWhiteSpace(line) && !line.Contains("WARN") && !line.Contains("DEBUG") && !line.Contains("INFO"))
                        {
                            if (line.Contains("ERROR"))
                            {
                                if (!string.IsNullOrWhiteSpace(errorEntry))
                                {
                                    if (errorEntry.Length > 200)
                                    {
                                        errorEntry = errorEntry.Substring(0, 199);
                                    }
                                    errors.Add(errorEntry);
                                }
                                errorEntry = line;
                            }
                            else
                            {
                                errorEntry = errorEntry + "\r\n" + line;
                            }


                        }
                    }
                    if (!string.IsNullOrWhiteSpace(errorEntry))
                    {
                        errors.Add(errorEntry.Length > 200 ? errorEntry.Substring(0, 199) : errorEntry);
                    }
                    foreach (string logfile in logFileCollection)
                    {
                        try
                        {
                            if (logfile.EndsWith("SolraLix.log"))
                            {
                                File.WriteAllText(logfile, string.Empty);
                            }
                            else
                            {
                                File.Delete(logfile);
                            }


                        }
                        catch (Exception)
                        {
                        }
                    }

                }
                return;
            }

        }

        /// <summary>
        /// Also stores the result in IsPartOfDomain. If the query fails, the previous value is
        /// returned, which on a fresh instance is false, so the machine is then treated as not
        /// joined.
        /// </summary>
        internal bool PartOfDomain()
        {

            try
            {
                var computerSystems = new ManagementObjectSearcher("select PartOfDomain from Win32_ComputerSystem").Get().Cast<ManagementObject>();
                ManagementObject mo =
                    computerSystems.First();
                IsPartOfDomain = (bool)mo["PartOfDomain"];
            }
            catch (Exception e)
            {
                Log.Error(" Error while checking if machine is in a domain", e);
            }

            return IsPartOfDomain;
        }

    }


}
