/*
 * Gathers Windows state for a diagnostic report. Each internal method reads one source: the
 * registry, network interfaces, WMI, the service manager, running processes, certificate stores,
 * the System event log or the hosts file. It returns one CheckResult with raw values in Data and a
 * Russian summary. Each check starts with status "ok" and the ones that test a condition move to
 * "warning" when it holds. The methods keep no state between calls, so Worker can run them in any
 * order. Hosts asks Engine's plan for the names that the DNS checks use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

namespace NetworkDiagnostics
{
    /// <summary>
    /// The Windows system probes: exactly what the "Что собирается" tab lists, and nothing it
    /// excludes (no MAC, user name, passwords or proxy credentials). A Windows source the platform
    /// lacks throws, and Engine reports that check as not checked.
    /// </summary>
    internal static class SystemProbes
    {
        /// <summary>
        /// Builds the OS string, clock and time zone values, and free memory and temp-disk space,
        /// then derives the status from the two sizes.
        /// </summary>
        internal static CheckResult Windows()
        {
            CheckResult check = CheckResult.Make("system", "Windows и время", "ok", "");
            // When the CurrentVersion key or its ProductName is missing, the runtime's OSVersion
            // string is used instead; missing DisplayVersion or CurrentBuild values just
            // concatenate as empty text.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                check.Data["windows"] = key != null && key.GetValue("ProductName") != null ? key.GetValue("ProductName") + " " + key.GetValue("DisplayVersion") + ", сборка " + key.GetValue("CurrentBuild") : Environment.OSVersion.VersionString;
            DateTime now = DateTime.Now;
            check.Data["local_time"] = now.ToString("o");
            check.Data["utc_offset"] = TimeZoneInfo.Local.GetUtcOffset(now).ToString();
            check.Data["time_zone"] = TimeZoneInfo.Local.Id;
            // AvailablePhysicalMemory is in bytes, and dividing by 1048576 gives whole MiB:
            // 8589934592 bytes becomes 8192.
            long memory = (long)(new ComputerInfo().AvailablePhysicalMemory / 1048576);
            // Only the drive that holds the temp folder is measured (for example C:\ when the temp
            // path is on C:), because that is where downloads land first.
            long disk = new DriveInfo(Path.GetPathRoot(Path.GetTempPath())).AvailableFreeSpace / 1048576;
            check.Data["available_memory_mib"] = memory;
            check.Data["temp_disk_free_mib"] = disk;
            // Under 512 MiB of memory or 1 GiB of disk the report says so as a conclusion.
            if (memory < 512 || disk < 1024)
            {
                check.Status = "warning";
                check.Summary = "Мало свободных ресурсов: памяти " + memory + " МиБ, на диске временных файлов " + disk + " МиБ. Загрузки и обновления могут обрываться; освободите память и место и повторите проверку.";
            }
            else check.Summary = check.Data["windows"] + "; свободно памяти " + memory + " МиБ, на диске " + disk + " МиБ.";
            return check;
        }

        internal static CheckResult Adapters()
        {
            CheckResult check = CheckResult.Make("adapters", "Сетевые адаптеры", "ok", "");
            List<string> adapters = new List<string>();
            bool gateway = false;
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are down, and the loopback adapter, are skipped entirely, so they
                // never count towards the gateway test.
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                IPInterfaceProperties properties = adapter.GetIPProperties();
                List<string> ipv4 = new List<string>(), ipv6 = new List<string>(), dns = new List<string>(), gateways = new List<string>();
                // Every unicast address that is not IPv4 goes into the IPv6 list.
                foreach (UnicastIPAddressInformation address in properties.UnicastAddresses) (address.Address.AddressFamily == AddressFamily.InterNetwork ? ipv4 : ipv6).Add(address.Address.ToString());
                foreach (IPAddress address in properties.DnsAddresses) dns.Add(address.ToString());
                foreach (GatewayIPAddressInformation address in properties.GatewayAddresses) gateways.Add(address.Address.ToString());
                // One adapter with any gateway is enough to avoid the warning.
                gateway |= gateways.Count > 0;
                // The adapter type is written but not its name or MAC; Join puts "—" into empty
                // fields so each line keeps all four labels.
                adapters.Add(adapter.NetworkInterfaceType + " · IPv4: " + Join(ipv4) + " · IPv6: " + Join(ipv6) + " · DNS: " + Join(dns) + " · шлюзы: " + Join(gateways));
            }
            check.Data["adapters"] = adapters;
            if (!gateway) { check.Status = "warning"; check.Summary = "Ни у одного активного адаптера нет шлюза: выхода в сеть может не быть."; }
            else check.Summary = "Активных адаптеров: " + adapters.Count + "; шлюз есть.";
            return check;
        }

        /// <summary>
        /// Reads the per-user WinINet proxy, the machine-wide WinHTTP proxy and what the system
        /// proxy resolves for one control URL, removing credentials from every proxy string.
        /// </summary>
        internal static CheckResult Proxy()
        {
            CheckResult check = CheckResult.Make("proxy", "Настройки прокси", "ok", "");
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            using (RegistryKey connections = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections"))
            {
                // A missing key or value reads as disabled, because the default passed to GetValue
                // is 0.
                check.Data["wininet_proxy_enabled"] = key != null && Convert.ToInt32(key.GetValue("ProxyEnable", 0)) != 0;
                check.Data["wininet_proxy_server"] = WithoutCredentials(key?.GetValue("ProxyServer") as string);
                check.Data["wininet_bypass"] = key?.GetValue("ProxyOverride") as string ?? "";
                check.Data["wininet_pac"] = WithoutCredentials(key?.GetValue("AutoConfigURL") as string);
                // Byte 8 of the connection settings holds the flags; 8 is "detect settings automatically".
                byte[] settings = connections?.GetValue("DefaultConnectionSettings") as byte[];
                // The length test keeps index 8 inside the array; a missing or short value reads
                // as not auto-detecting.
                check.Data["wininet_auto_detect"] = settings != null && settings.Length > 8 && (settings[8] & 8) != 0;
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections"))
            {
                // The static WinHTTP blob: flags at offset 8 (2 = a named proxy), then the proxy's
                // length at 12 and its ASCII text from 16.
                byte[] blob = key?.GetValue("WinHttpSettings") as byte[];
                // A blob shorter than 12 bytes counts as absent. The result is "direct" if the
                // named-proxy flag is clear or no text can follow offset 16, and "proxy"
                // otherwise.
                check.Data["winhttp"] = blob == null || blob.Length < 12 ? "absent" : (blob[8] & 2) == 0 || blob.Length < 16 ? "direct" : "proxy";
                // The declared length is clamped to the bytes actually present and to at least 0.
                // In a 20-byte blob declaring 10, only 4 characters are read.
                if ((string)check.Data["winhttp"] == "proxy") check.Data["winhttp_proxy_server"] = WithoutCredentials(Encoding.ASCII.GetString(blob, 16, Math.Max(0, Math.Min(BitConverter.ToInt32(blob, 12), blob.Length - 16))));
            }
            Uri control = new Uri("https://www.google.com/generate_204");
            // GetProxy returns the destination itself when the request would go direct, so an
            // unchanged or null URI is recorded as "direct"; otherwise Authority gives only the
            // proxy's host and port.
            Uri used = WebRequest.GetSystemWebProxy().GetProxy(control);
            check.Data["google_control_proxy"] = used == null || used == control ? "direct" : used.Authority;
            check.Summary = "Прокси WinINet " + ((bool)check.Data["wininet_proxy_enabled"] ? "включён: " + check.Data["wininet_proxy_server"] : "выключен") + ((string)check.Data["wininet_pac"] != "" ? "; задан PAC" : "")
                + "; WinHTTP: " + check.Data["winhttp"] + "; для контрольного адреса Google: " + check.Data["google_control_proxy"] + ".";
            return check;
        }

        /// <summary>
        /// Default and split-default routes first, then the others, at most 24 in the report.
        /// </summary>
        internal static CheckResult Routes()
        {
            CheckResult check = CheckResult.Make("routes", "Маршруты IPv4", "ok", "");
            List<string> routes = new List<string>(), others = new List<string>();
            bool hasDefault = false;
            // Each row of the WMI IPv4 route table becomes one text line, and the lines are sorted
            // into two lists by how they relate to the default route.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Destination, Mask, NextHop, Metric1, InterfaceIndex FROM Win32_IP4RouteTable"))
                foreach (ManagementBaseObject route in searcher.Get())
                {
                    string destination = Convert.ToString(route["Destination"]), mask = Convert.ToString(route["Mask"]);
                    string line = destination + "/" + mask + " → " + route["NextHop"] + " (метрика " + route["Metric1"] + ", интерфейс " + route["InterfaceIndex"] + ")";
                    hasDefault |= destination == "0.0.0.0" && mask == "0.0.0.0";
                    (mask == "0.0.0.0" || (mask == "128.0.0.0" && (destination == "0.0.0.0" || destination == "128.0.0.0")) ? routes : others).Add(line);
                }
            // The count is taken before truncation: 30 routes report route_count 30 but list only
            // the first 24.
            check.Data["route_count"] = routes.Count + others.Count;
            routes.AddRange(others);
            check.Data["routes"] = routes.GetRange(0, Math.Min(24, routes.Count));
            if (!hasDefault) { check.Status = "warning"; check.Summary = "Нет маршрута IPv4 по умолчанию: трафик в интернет может не уходить."; }
            else check.Summary = "Маршрут по умолчанию есть; всего маршрутов IPv4: " + check.Data["route_count"] + ".";
            return check;
        }

        internal static CheckResult Services()
        {
            CheckResult check = CheckResult.Make("services", "Службы", "ok", "");
            List<string> states = new List<string>(), stopped = new List<string>();
            foreach (string name in new[] { "Dnscache", "Dhcp", "NlaSvc", "WinHttpAutoProxySvc", "BFE", "MpsSvc", "CryptSvc", "W32Time", "iphlpsvc" })
                using (ServiceController service = new ServiceController(name))
                {
                    // A ServiceController for an absent service is created without error; the
                    // InvalidOperationException comes on reading Status, and that service is
                    // listed as not found without counting as stopped.
                    try
                    {
                        states.Add(name + ": " + service.Status + ", " + service.StartType);
                        // Only services set to start automatically and not running raise the
                        // warning, so a manual or disabled service that is stopped is normal.
                        if (service.StartType == ServiceStartMode.Automatic && service.Status != ServiceControllerStatus.Running) stopped.Add(name);
                    }
                    catch (InvalidOperationException) { states.Add(name + ": не найдена"); }
                }
            check.Data["services"] = states;
            if (stopped.Count > 0) { check.Status = "warning"; check.Summary = "Не работают службы с автозапуском: " + string.Join(", ", stopped) + "."; }
            else check.Summary = "Службы с автозапуском из списка работают.";
            return check;
        }

        /// <summary>
        /// Lists the versions of running Happ and browser processes, then reads the Qt and OpenSSL
        /// DLL versions from the folder of the Happ executable.
        /// </summary>
        internal static CheckResult Apps()
        {
            CheckResult check = CheckResult.Make("apps", "Версии Happ и браузеров", "ok", "");
            List<string> running = new List<string>(), components = new List<string>();
            string happFolder = null;
            bool happ = false;
            foreach (string name in new[] { "Happ", "chrome", "msedge", "firefox", "opera", "browser", "brave", "vivaldi" })
                foreach (Process process in Process.GetProcessesByName(name))
                    using (process)
                    {
                        string version;
                        // This is set before the module is read, so a Happ process whose version
                        // cannot be read still counts as running.
                        happ |= name == "Happ";
                        // MainModule can throw for processes that cannot be inspected, and any
                        // such failure becomes a placeholder version; happFolder comes from the
                        // last Happ process that could be read.
                        try { version = process.MainModule.FileVersionInfo.ProductVersion; if (name == "Happ") happFolder = Path.GetDirectoryName(process.MainModule.FileName); }
                        catch (Exception) { version = "версия недоступна"; }
                        // Several processes of one browser with the same version give a single
                        // entry.
                        if (!running.Contains(name + " " + version)) running.Add(name + " " + version);
                    }
            // With no readable Happ process there is no folder, and components stay empty.
            if (happFolder != null)
                foreach (string file in new[] { "Qt6Core.dll", "Qt6Network.dll", "libssl-3-x64.dll", "libcrypto-3-x64.dll" })
                    if (File.Exists(Path.Combine(happFolder, file))) components.Add(file + " " + FileVersionInfo.GetVersionInfo(Path.Combine(happFolder, file)).FileVersion);
            check.Data["running"] = running;
            check.Data["happ_components"] = components;
            if (!happ) { check.Status = "warning"; check.Summary = "Happ не был запущен во время проверки: его версия и компоненты Qt/OpenSSL не собраны. Если сбой в Happ, запустите его и повторите проверку."; }
            else check.Summary = "Запущенные программы: " + string.Join("; ", running) + ".";
            return check;
        }

        internal static CheckResult Security()
        {
            CheckResult check = CheckResult.Make("security", "Защитное ПО", "ok", "");
            List<string> products = new List<string>();
            // Bit 0x1000 of productState is set while the product is on.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct"))
                foreach (ManagementBaseObject product in searcher.Get())
                    products.Add(product["displayName"] + ": " + ((Convert.ToInt64(product["productState"]) & 0x1000) != 0 ? "включён" : "выключен"));
            check.Data["antivirus"] = products;
            // Status stays "ok" here in every case; an empty list only changes the summary
            // wording.
            check.Summary = products.Count == 0 ? "В Центре безопасности Windows антивирусы не зарегистрированы." : "Зарегистрированные антивирусы: " + string.Join("; ", products) + ".";
            return check;
        }

        internal static CheckResult Certificates()
        {
            CheckResult check = CheckResult.Make("certificates", "Корневые сертификаты", "ok", "");
            // The user store count is reported but does not affect the status; only an empty
            // machine Root store gives the warning.
            int machine = RootCount(StoreLocation.LocalMachine), user = RootCount(StoreLocation.CurrentUser);
            check.Data["machine_root_count"] = machine;
            check.Data["user_root_count"] = user;
            if (machine == 0) { check.Status = "warning"; check.Summary = "В хранилище корневых сертификатов компьютера пусто: HTTPS-серверам нечем подтвердить доверие."; }
            else check.Summary = "Корневых сертификатов: компьютера " + machine + ", пользователя " + user + ".";
            return check;
        }

        /// <summary>
        /// Scans at most 5000 of the newest System log entries for up to 12 Schannel events.
        /// </summary>
        internal static CheckResult Events()
        {
            CheckResult check = CheckResult.Make("events", "События TLS", "ok", "");
            List<string> events = new List<string>();
            using (EventLog log = new EventLog("System"))
            {
                EventLogEntryCollection entries = log.Entries;
                // The loop walks from the end of the collection backwards and stops at whichever
                // comes first: the start, 5000 entries scanned, or 12 matches. With 20000 entries
                // it reads indices 19999 down to 15000. InstanceId & 0xFFFF keeps the event ID.
                for (int i = entries.Count - 1; i >= 0 && i >= entries.Count - 5000 && events.Count < 12; i--)
                    if (entries[i].Source == "Schannel") events.Add((entries[i].InstanceId & 0xFFFF) + " · " + entries[i].TimeGenerated.ToUniversalTime().ToString("o"));
            }
            check.Data["schannel_events"] = events;
            if (events.Count > 0) { check.Status = "warning"; check.Summary = "В журнале System есть недавние события Schannel (TLS): " + events.Count + ". Коды и время сохранены."; }
            else check.Summary = "Недавних событий Schannel в журнале System нет.";
            return check;
        }

        /// <summary>
        /// The hosts file under %SystemRoot%: active entries, and those that pin a host this tool
        /// checks.
        /// </summary>
        internal static CheckResult Hosts()
        {
            CheckResult check = CheckResult.Make("hosts", "Записи hosts", "ok", "");
            List<string> checkedHosts = new List<string>(), pinned = new List<string>();
            // The names to look for are the targets of the "dns" jobs in the general plan, so the
            // hosts test follows whatever that plan checks.
            foreach (ProbeJob job in Engine.Plan(Engine.GeneralIssue, null)) if (job.Id == "dns") checkedHosts.Add(job.Target);
            int active = 0;
            foreach (string raw in File.ReadAllLines(Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "System32", "drivers", "etc", "hosts")))
            {
                // Text after '#' is a comment; the rest splits on spaces and tabs, and a blank or
                // comment-only line gives no parts.
                string[] parts = raw.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                active++;
                for (int i = 1; i < parts.Length; i++) if (checkedHosts.Contains(parts[i].ToLowerInvariant())) pinned.Add(parts[0] + " " + parts[i]);
            }
            check.Data["active_entries"] = active;
            check.Data["pinned"] = pinned;
            if (pinned.Count > 0) { check.Status = "warning"; check.Summary = "В hosts закреплены проверяемые узлы: " + string.Join(", ", pinned) + ". Такие записи подменяют DNS; не меняйте их без поддержки."; }
            else check.Summary = "Активных записей hosts: " + active + "; проверяемые узлы не закреплены.";
            return check;
        }

        private static int RootCount(StoreLocation location)
        {
            // Opening read-only is enough to count certificates; the using block closes the store.
            using (X509Store store = new X509Store(StoreName.Root, location))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Count;
            }
        }

        /// <summary>
        /// Drops any "user:password@" from a proxy or PAC setting.
        /// </summary>
        private static string WithoutCredentials(string value) { return Regex.Replace(value ?? "", "[^;=/@]+(:[^;=/@]*)?@", ""); }

        /// <summary>
        /// Gives "—" for an empty list so a missing value still shows in the adapter line.
        /// </summary>
        private static string Join(List<string> values) { return values.Count > 0 ? string.Join(", ", values) : "—"; }
    }
}
