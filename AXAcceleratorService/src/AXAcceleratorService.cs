/*
 * Runs as a Windows service that launches, configures and stops a separate network core process
 * for chosen game processes, and answers one-line JSON requests from a single permitted desktop
 * executable over a named pipe. Each request on the pipe thread goes through HandleRequest to
 * StartProcessRelay, StopProcessRelay, UpdateSpeedPolicy or a read-only status method. The core's
 * stdout and stderr come back through CoreOutput and CoreError, which update shared state under
 * coreLock and set the ManualResetEvents that starting and updating calls wait on. A timer stops
 * the core when heartbeats stop, and every stop removes a firewall rule and restores saved DNS
 * settings. Main instead installs, removes or stops the service when given a command-line switch.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
/// <summary>
/// Holds both the long-running service and the static install and uninstall helpers that Main
/// dispatches to; all runtime state shared between threads lives in its instance fields.
/// </summary>
internal sealed class AXAcceleratorService : ServiceBase {
    private const string ServiceNameValue = "AXAcceleratorService";
    /// <summary>
    /// Service name of the kernel driver; it is registered, configured, started and stopped only
    /// through sc.exe.
    /// </summary>
    private const string DriverServiceName = "netfilter2";
    private const string DriverFileName = "AXNetFilter.sys";
    private const string PipeName = "AXAcceleratorService";
    private const uint Th32csSnapProcess = 2;
    /// <summary>
    /// A heartbeat at least this old (20 s) makes the watchdog stop the core; with a 5 s check
    /// interval the stop lands between about 20 and 25 s after the last heartbeat.
    /// </summary>
    private const int ClientHeartbeatTimeoutMs = 20000;
    private const int ClientHeartbeatWatchdogIntervalMs = 5000;
    /// <summary>
    /// BuildTrafficPolicy writes at most eight dynamic routes, and the accepted route indexes 4
    /// through 11 are also eight values.
    /// </summary>
    private const int MaxDynamicGameRoutes = 8;
    private const int FirstDynamicGameRouteIndex = 4;
    private const int LastDynamicGameRouteIndex = 11;
    /// <summary>
    /// One level above the service executable's folder; the core executable, driver file and
    /// nfapi.dll are all expected in its core subfolder.
    /// </summary>
    private static string RuntimeRoot { get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..")); } }
    private static string CoreRoot { get { return Path.Combine(RuntimeRoot, "core"); } }
    private static string CoreExe { get { return Path.Combine(CoreRoot, "AXNetworkCore.exe"); } }
    /// <summary>
    /// The only executable allowed on the pipe, three folders above the service's own;
    /// IsTrustedPipeClient compares the connecting process's full path with this, ignoring case.
    /// </summary>
    private static string ClientExe { get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "AX加速器.exe")); } }
    /// <summary>
    /// Log, DNS backup and runtime folder live under the machine-wide application data folder,
    /// shared by all users.
    /// </summary>
    private static string StateRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AXAccelerator"); } }
    private static string LogPath { get { return Path.Combine(StateRoot, "service.log"); } }
    private static string DnsBackupPath { get { return Path.Combine(StateRoot, "dns-backup.txt"); } }
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// Guards coreProcess, the session ID, latestCoreStats, the pending speed-policy revision and
    /// error, and the observation lists, since the pipe thread, the watchdog timer and the process
    /// event callbacks all touch them.
    /// </summary>
    private readonly object coreLock = new object();
    /// <summary>
    /// Read by the pipe loop and the watchdog on other threads; OnStop clears it before closing the
    /// pipe so the loop exits instead of logging the resulting error.
    /// </summary>
    private volatile bool running;
    private Thread pipeThread;
    /// <summary>
    /// The pipe currently waiting or serving; OnStop closes it to break a blocked
    /// WaitForConnection.
    /// </summary>
    private volatile NamedPipeServerStream activePipe;
    private Timer clientHeartbeatWatchdog;
    /// <summary>
    /// UTC ticks of the last start or heartbeat, accessed only through Interlocked; zero means
    /// nothing is armed, and StopProcessRelay writes zero so the watchdog stays idle until the next
    /// start.
    /// </summary>
    private long lastClientHeartbeatUtcTicks;
    /// <summary>
    /// Set to 1 while a watchdog callback runs, so an overlapping tick returns at once instead of
    /// stopping the core a second time.
    /// </summary>
    private int clientHeartbeatWatchdogBusy;
    private Process coreProcess;
    /// <summary>
    /// Tells CoreExited whether an exit was asked for; StopProcessRelay sets it and
    /// StartProcessRelay clears it before launching the next core.
    /// </summary>
    private bool coreStopRequested;
    /// <summary>
    /// Set once per start by a ready marker, a startup error line or an exit before readiness;
    /// StartProcessRelay waits on it.
    /// </summary>
    private readonly ManualResetEvent coreReady = new ManualResetEvent(false);
    /// <summary>
    /// Releases a waiting UpdateSpeedPolicy call after an acknowledgement, a failure line, an exit
    /// or a stop.
    /// </summary>
    private readonly ManualResetEvent corePolicyUpdated = new ManualResetEvent(false);
    /// <summary>
    /// Name of the global event passed to the core; SignalCoreStop sets it, and an empty name means
    /// there is nothing to signal.
    /// </summary>
    private string coreStopEventName = "";
    /// <summary>
    /// Empty on a clean start; CoreError or CoreExited fills it before setting coreReady, and
    /// StartProcessRelay returns it as the error code.
    /// </summary>
    private string coreStartError = "";
    /// <summary>
    /// The last JSON line the core printed, starting as zero counters, or an error object after an
    /// unexpected exit.
    /// </summary>
    private string latestCoreStats = "{\"upload_bytes\":0,\"download_bytes\":0,\"upload_bps\":0,\"download_bps\":0}";
    private string currentCoreSessionId = "";
    /// <summary>
    /// Revision UpdateSpeedPolicy is waiting for; CoreOutput accepts only an answer carrying this
    /// value, so late answers to an abandoned update are ignored.
    /// </summary>
    private string pendingSpeedPolicyRevision = "";
    private string speedPolicyUpdateError = "";
    /// <summary>
    /// Configured target names and PIDs of the current session; StopProcessRelay replaces both with
    /// empty lists.
    /// </summary>
    private List<string> observedProcessNames = new List<string>();
    private List<int> observedProcessIds = new List<int>();
    /// <summary>
    /// Targets seen in core output, at most 240 rows with the oldest dropped first.
    /// </summary>
    private List<Dictionary<string, object>> runtimeObservations = new List<Dictionary<string, object>>();
    /// <summary>
    /// AutoLog is off, so ServiceBase writes no entries of its own; the service logs only through
    /// Log.
    /// </summary>
    public AXAcceleratorService() { ServiceName = ServiceNameValue; CanStop = true; CanShutdown = true; AutoLog = false; }
    /// <summary>
    /// Gives the PID at the other end of the pipe, checked before any request is read.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);
    /// <summary>
    /// With a name, CreateEvent opens the existing event of that name or creates it, which is how
    /// SignalCoreStop reaches the event named in the core's configuration.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr CreateEvent(IntPtr attributes, bool manualReset, bool initialState, string name);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetEvent(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// The Toolhelp snapshot supplies parent PIDs, which SnapshotRunningProcesses needs for the
    /// process tree.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry32 entry);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry32 entry);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool MoveFileEx(string existingFileName, string newFileName, uint flags);
    /// <summary>
    /// Mirrors the native wide-character process entry, whose image name is a fixed 260-character
    /// buffer; Size must be filled in before it is passed to the snapshot calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct ProcessEntry32 { public uint Size; public uint Usage; public uint ProcessId; public IntPtr DefaultHeapId; public uint ModuleId; public uint Threads; public uint ParentProcessId; public int BasePriority; public uint Flags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile; }
    private static readonly object logLock = new object();
    /// <summary>
    /// Each line is redacted, stamped with a sortable local time and appended under a static lock
    /// so threads do not interleave lines; any I/O failure is swallowed so logging never throws
    /// into a caller.
    /// </summary>
    private static void Log(string message) { try { Directory.CreateDirectory(StateRoot); lock (logLock) File.AppendAllText(LogPath, DateTime.Now.ToString("s") + " " + PublicLogText(message) + Environment.NewLine, Encoding.UTF8); } catch { } }
    /// <summary>
    /// Core output passes through the same redaction before being logged or kept as stats.
    /// </summary>
    private static string PublicRuntimeText(string value) { return PublicLogText(value); }
    /// <summary>
    /// Matches a secret-looking key such as token or password, then ':' or '=', then the value up
    /// to whitespace, a comma, semicolon, closing brace or line break; key and separator are kept
    /// and only the value replaced. Example: "password=abc123, x" becomes "password=[redacted], x".
    /// </summary>
    private static readonly Regex SensitiveLogSecret = new Regex("(?<prefix>\\b(?:token|password|secret|authorization|private_key|public_key|session_token|credential|fingerprint|certificate)\\s*[:=]\\s*)(?<value>[^\\s,;}\\r\\n]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Same shape for endpoint keys; the value stops only at those delimiters, so
    /// "endpoint=host.example:443" loses host and port together to "[network-redacted]".
    /// </summary>
    private static readonly Regex SensitiveLogEndpoint = new Regex("(?<prefix>\\b(?:endpoint|node_endpoint|server_endpoint|control_url|control_endpoint|relay_endpoint|entry_endpoint|exit_endpoint|game_endpoint|download_endpoint|load_endpoint)\\s*[:=]\\s*)(?<value>[^\\s,;}\\r\\n]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static string PublicLogText(string value) {
        // Null returns "" and an empty string returns unchanged, so callers can concatenate the
        // result without checks.
        if (string.IsNullOrEmpty(value)) return value ?? "";
        string redacted = SensitiveLogSecret.Replace(value, "${prefix}[redacted]");
        redacted = SensitiveLogEndpoint.Replace(redacted, "${prefix}[network-redacted]");
        // Catches a Bearer credential that appears without one of the listed keys in front of it;
        // secrets are replaced before endpoints and this runs last.
        redacted = Regex.Replace(redacted, "Bearer\\s+[A-Za-z0-9._~-]+", "Bearer [redacted]", RegexOptions.IgnoreCase);
        return redacted;
    }
    /// <summary>
    /// A log above 8 MiB is cut to its last 1 MiB when the service starts.
    /// </summary>
    private const long MaxExistingLogBytes = 8L * 1024 * 1024;
    private const int RetainedExistingLogBytes = 1024 * 1024;
    private static void ScrubExistingLog() { ScrubLogFile(LogPath); }
    /// <summary>
    /// Reads the whole log, or past the limit only its final 1 MiB with sharing that lets other
    /// writers keep the file open, then drops the first line because the cut may land mid-line or
    /// mid-character. The text is redacted and the file rewritten only if it was cut or redaction
    /// changed something. Example: a 10 MiB log is read from offset 9 MiB, its leading partial line
    /// removed and the rest saved. Errors are ignored.
    /// </summary>
    private static void ScrubLogFile(string path) { try { if (!File.Exists(path)) return; FileInfo info = new FileInfo(path); string original; if (info.Length > MaxExistingLogBytes) { int keep = (int)Math.Min(info.Length, RetainedExistingLogBytes); byte[] bytes = new byte[keep]; using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) { stream.Seek(-keep, SeekOrigin.End); int offset = 0; while (offset < bytes.Length) { int count = stream.Read(bytes, offset, bytes.Length - offset); if (count <= 0) break; offset += count; } original = Encoding.UTF8.GetString(bytes, 0, offset); } int firstLine = original.IndexOf('\n'); if (firstLine >= 0 && firstLine + 1 < original.Length) original = original.Substring(firstLine + 1); } else { original = File.ReadAllText(path, Encoding.UTF8); } string redacted = PublicLogText(original); if (info.Length > MaxExistingLogBytes || !string.Equals(original, redacted, StringComparison.Ordinal)) File.WriteAllText(path, redacted, Encoding.UTF8); } catch { } }
    /// <summary>
    /// Deletes traffic-policy-*.conf files in the runtime folder; StartProcessRelay passes the
    /// policy over the core's stdin, not through these files.
    /// </summary>
    private static void RemoveLegacyPolicyFiles() { try { string directory = Path.Combine(StateRoot, "runtime"); if (!Directory.Exists(directory)) return; foreach (string file in Directory.GetFiles(directory, "traffic-policy-*.conf")) File.Delete(file); } catch { } }
    /// <summary>
    /// Start-up order: keep the service on demand start, trim and redact the old log, delete stray
    /// policy files, run a full stop to undo DNS or firewall state a previous run left, then open
    /// the pipe thread and arm the watchdog.
    /// </summary>
    protected override void OnStart(string[] args) {
        running = true;
        RunSc("config AXAcceleratorService start= demand");
        ScrubExistingLog();
        RemoveLegacyPolicyFiles();
        // No core runs yet, so this mainly removes the firewall rule and restores a DNS backup if
        // one exists.
        StopProcessRelay();
        // A background thread, so it does not keep the process alive by itself.
        pipeThread = new Thread(PipeLoop) { IsBackground = true, Name = "AXServicePipe" }; pipeThread.Start();
        // First check after 5 s, then every 5 s; CheckClientHeartbeat returns at once while no
        // core runs.
        clientHeartbeatWatchdog = new Timer(CheckClientHeartbeat, null, ClientHeartbeatWatchdogIntervalMs, ClientHeartbeatWatchdogIntervalMs);
        Log("service started transport=ax-tunnel");
    }
    /// <summary>
    /// Clearing running first lets the pipe loop exit quietly; the timer is stopped and disposed so
    /// no further checks are scheduled; closing the pipe breaks a blocked WaitForConnection; then
    /// the core, firewall rule and DNS are reset and the driver service stopped. The pipe thread
    /// gets up to 5 s to finish.
    /// </summary>
    protected override void OnStop() { running = false; Timer watchdog = clientHeartbeatWatchdog; clientHeartbeatWatchdog = null; if (watchdog != null) { try { watchdog.Change(Timeout.Infinite, Timeout.Infinite); } catch { } try { watchdog.Dispose(); } catch { } } try { if (activePipe != null) activePipe.Close(); } catch { } StopProcessRelay(); RunSc("stop netfilter2"); if (pipeThread != null && pipeThread.IsAlive) pipeThread.Join(ClientHeartbeatWatchdogIntervalMs); Log("service stopped"); }
    protected override void OnShutdown() { OnStop(); base.OnShutdown(); }
    /// <summary>
    /// Network logons are denied outright, local system and administrators get full control, and
    /// the local Users group gets read and write so an ordinary desktop session can connect; the
    /// executable path check in IsTrustedPipeClient narrows this further.
    /// </summary>
    private static PipeSecurity CreatePipeSecurity() { PipeSecurity security = new PipeSecurity(); SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null); SecurityIdentifier administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null); SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null); SecurityIdentifier networkService = new SecurityIdentifier(WellKnownSidType.NetworkSid, null); security.AddAccessRule(new PipeAccessRule(networkService, PipeAccessRights.FullControl, AccessControlType.Deny)); security.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow)); security.AddAccessRule(new PipeAccessRule(administrators, PipeAccessRights.FullControl, AccessControlType.Allow)); security.AddAccessRule(new PipeAccessRule(users, PipeAccessRights.ReadWrite, AccessControlType.Allow)); return security; }
    /// <summary>
    /// True when Everyone, Authenticated Users or the local Users group holds an allow rule with
    /// any right that can change, delete or re-permission the object. Deny rules are not weighed
    /// against it, so one matching allow is enough.
    /// </summary>
    private static bool GrantsUnprivilegedWrite(FileSystemSecurity security) {
        FileSystemRights writeRights = FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        HashSet<string> unprivileged = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { new SecurityIdentifier(WellKnownSidType.WorldSid, null).Value, new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null).Value, new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null).Value };
        // Explicit and inherited rules are both read, with identities as SIDs, so the comparison
        // is by SID value rather than by localized account names.
        AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
        foreach (FileSystemAccessRule rule in rules) { SecurityIdentifier identity = rule.IdentityReference as SecurityIdentifier; if (identity != null && unprivileged.Contains(identity.Value) && rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & writeRights) != 0) return true; }
        return false;
    }
    /// <summary>
    /// Rejects the client when its executable or the folder holding it carries such a grant,
    /// because an ordinary account could then replace the file that passed the path comparison; an
    /// error reading either ACL also rejects.
    /// </summary>
    private static bool IsTrustedClientPathSecure(string executable) {
        try { string full = Path.GetFullPath(executable); string directory = Path.GetDirectoryName(full); if (string.IsNullOrWhiteSpace(directory) || GrantsUnprivilegedWrite(File.GetAccessControl(full)) || GrantsUnprivilegedWrite(Directory.GetAccessControl(directory))) { Log("pipe client rejected: installation path is writable by an unprivileged account"); return false; } return true; }
        catch (Exception ex) { Log("pipe client rejected: unable to verify installation ACL: " + ex.Message); return false; }
    }
    /// <summary>
    /// Gets the client PID from the pipe handle, then requires that process's main module path to
    /// equal ClientExe, ignoring case, and to pass IsTrustedClientPathSecure. A missing PID, an
    /// exited process or an access failure on MainModule all end in rejection with a log line.
    /// </summary>
    private static bool IsTrustedPipeClient(NamedPipeServerStream pipe) {
        uint processId; if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out processId) || processId == 0) { Log("pipe client rejected: process id unavailable"); return false; }
        try { using (Process client = Process.GetProcessById((int)processId)) { string executable = client.MainModule.FileName; bool trusted = string.Equals(Path.GetFullPath(executable), ClientExe, StringComparison.OrdinalIgnoreCase) && IsTrustedClientPathSecure(executable); if (!trusted) Log("pipe client rejected: unexpected executable pid=" + processId); return trusted; } }
        catch (Exception ex) { Log("pipe client rejected: " + ex.Message); return false; }
    }
    /// <summary>
    /// Serves one connection at a time: create the pipe with the ACL above, wait, reject the client
    /// unless it passes IsTrustedPipeClient, then read exactly one line, write exactly one reply
    /// line and dispose the pipe. Reader and writer leave the stream open so only the outer using
    /// disposes it; a rejected client gets the pipe closed with no reply.
    /// </summary>
    private void PipeLoop() { while (running) { try { using (NamedPipeServerStream pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.None, 65536, 65536, CreatePipeSecurity())) { activePipe = pipe; pipe.WaitForConnection(); if (!running) return; if (!IsTrustedPipeClient(pipe)) continue; using (StreamReader reader = new StreamReader(pipe, Encoding.UTF8, false, 65536, true)) { using (StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false), 65536, true) { AutoFlush = true }) writer.WriteLine(HandleRequest(reader.ReadLine())); } } } catch (Exception ex) { if (running) Log("pipe error: " + ex.Message); } finally { activePipe = null; } } }
    /// <summary>
    /// Each request is a JSON object whose "command" picks the action, and every reply is a
    /// Response object. A null line is parsed as "{}", so it falls through to UNKNOWN_COMMAND; any
    /// exception is logged and returned as a failure carrying its message. Only start and heartbeat
    /// refresh the heartbeat, while heartbeat, runtime-status and observe all answer with the relay
    /// state.
    /// </summary>
    private string HandleRequest(string line) { try { Dictionary<string, object> request = json.Deserialize<Dictionary<string, object>>(line ?? "{}"); string command = Value(request, "command"); if (command == "ping") return Response(true, "", "alive"); if (command == "heartbeat") { TouchClientHeartbeat(); return Response(true, "", IsProcessRelayRunning() ? "ax-relay-active" : "ax-relay-idle"); } if (command == "start") {
        TouchClientHeartbeat();
        // Absent optional lists are passed as null, and domainScopedAllProcesses goes through
        // Convert.ToBoolean, so a value it cannot convert throws and becomes a request error.
        Dictionary<string, object> transport = AsDictionary(request.ContainsKey("transport") ? request["transport"] : null);
        string protocol = Value(transport, "protocol");
        // success is true exactly when StartProcessRelay returned an empty error code.
        if (protocol == "ax-tunnel-v1") { string error = StartProcessRelay(transport, request.ContainsKey("transports") ? request["transports"] as IEnumerable : null, request.ContainsKey("processIds") ? request["processIds"] as IEnumerable : null, request.ContainsKey("processNames") ? request["processNames"] as IEnumerable : null, request.ContainsKey("domainScopedProcessNames") ? request["domainScopedProcessNames"] as IEnumerable : null, request.ContainsKey("connectionResetExemptProcessNames") ? request["connectionResetExemptProcessNames"] as IEnumerable : null, request.ContainsKey("domainScopedAllProcesses") && Convert.ToBoolean(request["domainScopedAllProcesses"]), AsDictionary(request.ContainsKey("speedPolicy") ? request["speedPolicy"] : null), request.ContainsKey("trafficRules") ? request["trafficRules"] as IEnumerable : null, request.ContainsKey("dynamicGameRoutes") ? request["dynamicGameRoutes"] as IEnumerable : null, Value(request, "sessionId")); return Response(string.IsNullOrEmpty(error), error, string.IsNullOrEmpty(error) ? "started" : ""); }
        return Response(false, "AX_TRANSPORT_INVALID", "");
    } if (command == "stop") { Log("stop requested reason=" + (Value(request, "reason") ?? "unknown")); StopProcessRelay(); return Response(true, "", "stopped"); } if (command == "stats") return Response(true, "", ReadCoreStats()); if (command == "update-speed-policy") { string error = UpdateSpeedPolicy(AsDictionary(request.ContainsKey("speedPolicy") ? request["speedPolicy"] : null), Value(request, "revision")); return Response(string.IsNullOrEmpty(error), error, string.IsNullOrEmpty(error) ? "updated" : ""); } if (command == "runtime-status") return Response(true, "", IsProcessRelayRunning() ? "ax-relay-active" : "ax-relay-idle"); if (command == "session-status") return Response(true, "", ReadSessionStatus()); if (command == "observe") return Response(true, "", IsProcessRelayRunning() ? "ax-relay-active" : "ax-relay-idle"); if (command == "rule-observations") return Response(true, "", CollectRuleObservations()); return Response(false, "UNKNOWN_COMMAND", ""); } catch (Exception ex) { Log("request error: " + ex); return Response(false, ex.Message, ""); } }
    /// <summary>
    /// Starts a relay session: check core files and driver, validate the main and per-line
    /// transports, collect target names and PIDs, build the policy, stop any earlier core, launch a
    /// new one, send its whole configuration on stdin and wait for readiness before resetting the
    /// targets' existing TCP connections. Returns "" on success or an error code; most failures
    /// after launch call StopProcessRelay before returning.
    /// </summary>
    private string StartProcessRelay(Dictionary<string, object> transport, IEnumerable transports, IEnumerable processIds, IEnumerable processNames, IEnumerable domainScopedProcessNames, IEnumerable connectionResetExemptProcessNames, bool domainScopedAllProcesses, Dictionary<string, object> speedPolicy, IEnumerable trafficRules, IEnumerable dynamicGameRoutes, string sessionId) {
        if (!File.Exists(CoreExe)) return "AX_PROCESS_CORE_MISSING";
        // EnsureDriverRunning checks the same two files again before registering and starting the
        // driver service.
        if (!File.Exists(Path.Combine(CoreRoot, DriverFileName)) || !File.Exists(Path.Combine(CoreRoot, "nfapi.dll"))) return "AX_WFP_RUNTIME_MISSING";
        string driverError = EnsureDriverRunning();
        if (!string.IsNullOrEmpty(driverError)) return driverError;
        // Value returns "" for missing keys, so Trim never sees null.
        string endpoint = Value(transport, "endpoint").Trim(); string token = Value(transport, "password"); string dns = Value(transport, "dns").Trim();
        string udpCompatibilityMode = Value(transport, "udp_compatibility_mode").Trim();
        bool strictTcpUdp = string.Equals(udpCompatibilityMode, "tcp", StringComparison.OrdinalIgnoreCase);
        // Endpoint must be a host name or dotted address, a colon and one to five digits; DNS must
        // be a dotted numeric address on port 53; the password must be 24 to 256 characters.
        if (!Regex.IsMatch(endpoint, "^[a-zA-Z0-9.-]+:[0-9]{1,5}$")) return "AX_RELAY_ENDPOINT_INVALID";
        if (!Regex.IsMatch(dns, "^[0-9.]+:53$")) return "AX_RELAY_DNS_INVALID";
        if (token.Length < 24 || token.Length > 256) return "AX_RELAY_CREDENTIAL_INVALID";
        // Route classes are keyed case-insensitively, and the request's top-level transport starts
        // as the game line.
        Dictionary<string, Dictionary<string, object>> lineTransports = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        lineTransports["game"] = transport;
        // A row needs a recognized line_type and a transport object or it is skipped, but a row
        // whose transport fails validation fails the whole start. A later row of a class replaces
        // an earlier one; a "game" row replaces the top-level transport in this map, while the
        // game endpoint and password sent to the core stay the ones read above.
        if (transports != null) foreach (object item in transports) { Dictionary<string,object> row=AsDictionary(item); Dictionary<string,object> lineTransport=AsDictionary(row!=null&&row.ContainsKey("transport")?row["transport"]:null); string lineType=NormalizeRouteClass(Value(row,"line_type")); if(lineType==""||lineTransport==null)continue; string lineError=ValidateProcessTransport(lineTransport); if(!string.IsNullOrEmpty(lineError))return lineError; lineTransports[lineType]=lineTransport; }
        // Fallback chain: download and load reuse the game line when absent, then dedicated reuses
        // load. Example: with only a download row, load and dedicated both end up as the game
        // transport.
        if (!lineTransports.ContainsKey("download")) lineTransports["download"] = lineTransports["game"];
        if (!lineTransports.ContainsKey("load")) lineTransports["load"] = lineTransports["game"];
        // Used only for the ready log line.
        bool hasDedicatedTransport = lineTransports.ContainsKey("dedicated");
        if (!hasDedicatedTransport) lineTransports["dedicated"] = lineTransports["load"];
        Dictionary<string, object> downloadTransport = lineTransports["download"]; Dictionary<string, object> loadTransport = lineTransports["load"]; Dictionary<string, object> dedicatedTransport = lineTransports["dedicated"];
        string downloadEndpoint = Value(downloadTransport, "endpoint").Trim(); string loadEndpoint = Value(loadTransport, "endpoint").Trim(); string dedicatedEndpoint = Value(dedicatedTransport, "endpoint").Trim();
        string downloadToken = Value(downloadTransport, "password"); string loadToken = Value(loadTransport, "password"); string dedicatedToken = Value(dedicatedTransport, "password");
        // Names are reduced to lower-case file names ending ".exe", must have 1 to 128 characters
        // before ".exe" with no path, wildcard or comma characters (commas would split the
        // comma-joined list sent to the core), and are de-duplicated. Example: "C:\Games\Foo"
        // becomes "foo.exe".
        List<string> names = new List<string>(); if (processNames != null) foreach (object value in processNames) { string name = NormalizeProcessImageName(Convert.ToString(value)); if (Regex.IsMatch(name, "^[^\\\\/:*?\"<>|,]{1,128}\\.exe$") && !names.Contains(name)) names.Add(name); }
        List<string> allTargetPids = new List<string>();
        // Explicit PIDs are kept as positive numbers in request order; PIDs of running processes
        // with listed names follow, and resolvedPidCount counts only those not already given.
        if (processIds != null) foreach (object value in processIds) { int pid; if (int.TryParse(Convert.ToString(value), out pid) && pid > 0 && !allTargetPids.Contains(pid.ToString())) allTargetPids.Add(pid.ToString()); }
        int resolvedPidCount = 0; foreach (int pid in ResolveRunningProcessIds(names)) { string textPid = pid.ToString(); if (!allTargetPids.Contains(textPid)) { allTargetPids.Add(textPid); resolvedPidCount++; } }
        // Converts the string list back to distinct positive integers for the observation state
        // and the TCP reset.
        List<int> parsedPidFilter = new List<int>(); foreach (string pid in allTargetPids) { int parsed; if (int.TryParse(pid, out parsed) && parsed > 0 && !parsedPidFilter.Contains(parsed)) parsedPidFilter.Add(parsed); }
        // Checked after PID lookup but before any state changes, so a request carrying only PIDs
        // still fails here.
        if (names.Count == 0) return "GAME_PROCESS_RULES_REQUIRED";
        List<string> domainScopedNames = new List<string>();
        // A domain-scoped name must also be a target name; others are dropped without error.
        if (domainScopedProcessNames != null) foreach (object value in domainScopedProcessNames) { string name = NormalizeProcessImageName(Convert.ToString(value)); if (names.Any(candidate => string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase)) && Regex.IsMatch(name, "^[^\\\\/:*?\"<>|,]{1,128}\\.exe$") && !domainScopedNames.Any(candidate => string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase))) domainScopedNames.Add(name); }
        HashSet<string> exemptProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Reset-exempt names are filtered the same way and only spare a process's connections in
        // CloseExistingTargetTcpConnections.
        if (connectionResetExemptProcessNames != null) foreach (object value in connectionResetExemptProcessNames) { string name = NormalizeProcessImageName(Convert.ToString(value)); if (names.Any(candidate => string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase)) && Regex.IsMatch(name, "^[^\\\\/:*?\"<>|,]{1,128}\\.exe$")) exemptProcessNames.Add(name); }
        // Targets must all be valid and end non-empty, with an absent list becoming the single
        // wildcard "any@*"; bypass targets may be empty but one bad entry fails the start; bad UDP
        // ports are dropped without error.
        List<string> targets = ValidateRelayTargets(transport.ContainsKey("targets") ? transport["targets"] as IEnumerable : null, true); if (targets == null || targets.Count == 0) return "AX_RELAY_TARGETS_INVALID"; List<string> bypassTargets = ValidateRelayTargets(transport.ContainsKey("bypass_targets") ? transport["bypass_targets"] as IEnumerable : null, false); if (bypassTargets == null) return "AX_RELAY_BYPASS_INVALID"; List<int> blockedUdpPorts = ValidatePortList(transport.ContainsKey("block_udp_ports") ? transport["block_udp_ports"] : null);
        // A session ID that is not 32 hex characters is replaced by a new GUID in the same 32-hex
        // form, so the substrings taken below always exist.
        if (!Regex.IsMatch(sessionId ?? "", "^[0-9a-f]{32}$", RegexOptions.IgnoreCase)) sessionId = Guid.NewGuid().ToString("N");
        // Derived from the first four hex digits. Example: a session starting "1a2b" gives 0x1a2b
        // = 6699, 6699 % 1000 = 699, so the local endpoint is loopback port 18779 and the extra
        // port sent later is 28779; values always fall in 18080–19079 and 28080–29079.
        int localPort = 18080 + (int.Parse(sessionId.Substring(0, 4), System.Globalization.NumberStyles.HexNumber) % 1000);
        string localEndpoint = "127.0.0.1:" + localPort;
        // Any previous core is stopped before the new policy is built and the shared state is
        // reset below. The stop clears the heartbeat, so this start's heartbeat is taken again.
        StopProcessRelay(); TouchClientHeartbeat();
        // Built after the stop but before any state reset; a build exception returns without
        // launching a core.
        List<string> policyConfiguration;
        try { policyConfiguration = BuildTrafficPolicy(speedPolicy, trafficRules, dynamicGameRoutes); }
        catch (Exception ex) { Log("traffic policy write failed: " + ex.Message); return "AX_TRAFFIC_POLICY_WRITE_FAILED"; }
        // Per-session state is reset before launch so a ready signal, error or stats line left by
        // the previous core does not satisfy the wait below; the stop event name uses the first 16
        // hex characters of the session ID.
        coreReady.Reset(); coreStartError = ""; coreStopRequested = false; coreStopEventName = "Global\\AXNetworkCoreStop_" + sessionId.Substring(0, 16); latestCoreStats = "{\"upload_bytes\":0,\"download_bytes\":0,\"upload_bps\":0,\"download_bps\":0}";
        // Swapped under coreLock because output callbacks and CollectRuleObservations read these
        // lists on other threads.
        lock (coreLock) { observedProcessNames = new List<string>(names); observedProcessIds = parsedPidFilter; runtimeObservations = new List<Dictionary<string, object>>(); }
        Log("process relay start session=" + sessionId.Substring(0, 8) + " processes=" + names.Count + " existing_pids=" + parsedPidFilter.Count);
        RestoreHttp3Fallback();
        // Configuration goes over stdin rather than arguments, so passwords never appear on the
        // core's command line; stdout and stderr are redirected so CoreOutput and CoreError see
        // every line.
        ProcessStartInfo coreStart = new ProcessStartInfo { FileName = CoreExe, Arguments = "-runtime-config-stdin 1", WorkingDirectory = CoreRoot, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        bool coreStarted = false;
        // Launch, the first write and the start of asynchronous reads all happen under coreLock,
        // so CoreExited, which takes the same lock, waits until coreProcess is fully set up. The
        // payload is one item per line in this fixed order: local endpoint, game, download, load
        // and dedicated endpoints, DNS, session ID, four passwords, joined names, domain-scoped
        // names (prefixed "*|" when all processes are domain-scoped), blocked UDP ports, TCP-only
        // flag, stop event name, extra port, policy line count, policy lines. Stdin stays open for
        // speed updates.
        lock (coreLock) { coreProcess = new Process { StartInfo = coreStart, EnableRaisingEvents = true }; coreProcess.OutputDataReceived += CoreOutput; coreProcess.ErrorDataReceived += CoreError; coreProcess.Exited += CoreExited; try { coreStarted = coreProcess.Start(); if (coreStarted) { WriteUtf8Input(coreProcess, localEndpoint + "\n" + endpoint + "\n" + downloadEndpoint + "\n" + loadEndpoint + "\n" + dedicatedEndpoint + "\n" + dns + "\n" + sessionId + "\n" + token + "\n" + downloadToken + "\n" + loadToken + "\n" + dedicatedToken + "\n" + string.Join(",", names) + "\n" + (domainScopedAllProcesses ? "*|" + string.Join(",", domainScopedNames) : string.Join(",", domainScopedNames)) + "\n" + string.Join(",", blockedUdpPorts) + "\n" + (strictTcpUdp ? "1" : "0") + "\n" + coreStopEventName + "\n" + (localPort + 10000) + "\n" + policyConfiguration.Count + "\n" + string.Join("\n", policyConfiguration) + "\n", false); coreProcess.BeginOutputReadLine(); coreProcess.BeginErrorReadLine(); } } catch (Exception exception) { Log("process core start failed: " + exception.Message); } }
        if (!coreStarted) { StopProcessRelay(); return "AX_PROCESS_CORE_START_FAILED"; }
        // Waits up to 25 s; a timeout, a recorded start error, or a core that is gone afterwards
        // all end the start.
        if (!coreReady.WaitOne(25000)) { StopProcessRelay(); return "AX_PROCESS_CORE_START_TIMEOUT"; }
        // The error is copied before StopProcessRelay and returned as is, so it may be a raw
        // trimmed core error line.
        if (!string.IsNullOrEmpty(coreStartError)) { string error = coreStartError; StopProcessRelay(); return error; }
        // The session ID is published only once the core is confirmed running, so session-status
        // shows it only for a ready core; this path returns without calling StopProcessRelay.
        lock (coreLock) { if (coreProcess == null || coreProcess.HasExited) return "AX_PROCESS_CORE_NOT_RUNNING"; currentCoreSessionId = sessionId; }
        // Runs last, after readiness, so any connection the targets open from here on starts while
        // the core runs.
        CloseExistingTargetTcpConnections(parsedPidFilter, exemptProcessNames);
        Log("process relay ready session=" + sessionId.Substring(0, 8) + " game_route=configured download_route=configured load_route=configured dedicated_route=" + (hasDedicatedTransport ? "configured" : "fallback") + " udp_compatibility=" + (strictTcpUdp ? "tcp" : "native") + " processes=" + names.Count + " domain_scoped_all_processes=" + (domainScopedAllProcesses ? "true" : "false") + " domain_scoped_processes=" + domainScopedNames.Count + " resolved_pids=" + resolvedPidCount + " total_pids=" + allTargetPids.Count);
        return "";
    }
    /// <summary>
    /// "relay", "login" and "client" all count as load; anything else, including null or empty,
    /// returns "" and the caller skips the row.
    /// </summary>
    private static string NormalizeRouteClass(string lineType) {
        switch ((lineType ?? "").Trim().ToLowerInvariant()) {
            case "game": return "game";
            case "dedicated": return "dedicated";
            case "download": return "download";
            case "relay": case "load": case "login": case "client": return "load";
            default: return "";
        }
    }
    /// <summary>
    /// Atomic exchange keeps the 64-bit value whole when the timer thread reads it.
    /// </summary>
    private void TouchClientHeartbeat() { Interlocked.Exchange(ref lastClientHeartbeatUtcTicks, DateTime.UtcNow.Ticks); }
    /// <summary>
    /// Runs on a timer thread and does nothing while the service is stopping, no core runs, or an
    /// earlier tick is still inside. A zero timestamp never stops anything. Example: heartbeat at
    /// t=0 s, tick at t=21 s gives age 21 s ≥ 20 s, so the core is stopped.
    /// </summary>
    private void CheckClientHeartbeat(object state) {
        if (!running || !IsProcessRelayRunning() || Interlocked.Exchange(ref clientHeartbeatWatchdogBusy, 1) != 0) return;
        try { long lastSeen = Interlocked.Read(ref lastClientHeartbeatUtcTicks); long ageTicks = DateTime.UtcNow.Ticks - lastSeen; if (lastSeen <= 0 || ageTicks < TimeSpan.FromMilliseconds(ClientHeartbeatTimeoutMs).Ticks) return; Log("trusted client heartbeat expired; stopping acceleration core"); StopProcessRelay(); }
        finally { Interlocked.Exchange(ref clientHeartbeatWatchdogBusy, 0); }
    }
    /// <summary>
    /// Same protocol, endpoint and password rules as the main transport but without the DNS rule;
    /// used for extra lines and dynamic routes, returning "" when valid.
    /// </summary>
    private static string ValidateProcessTransport(Dictionary<string, object> transport) { if (transport == null || Value(transport, "protocol") != "ax-tunnel-v1") return "AX_TRANSPORT_INVALID"; string endpoint = Value(transport, "endpoint").Trim(); string token = Value(transport, "password"); if (!Regex.IsMatch(endpoint, "^[a-zA-Z0-9.-]+:[0-9]{1,5}$")) return "AX_RELAY_ENDPOINT_INVALID"; if (token.Length < 24 || token.Length > 256) return "AX_RELAY_CREDENTIAL_INVALID"; return ""; }
    /// <summary>
    /// A missing key, unparsable text or a value ≤ 0 gives 0; values at or above ulong.MaxValue
    /// clamp to it; the cast drops fractions toward zero. Example: "1500.9" gives 1500.
    /// </summary>
    private static ulong UnsignedValue(Dictionary<string, object> values, string key) { if (values == null || !values.ContainsKey(key)) return 0UL; decimal value; if (!decimal.TryParse(Convert.ToString(values[key]), out value) || value <= 0m) return 0UL; return value >= ulong.MaxValue ? ulong.MaxValue : (ulong)value; }
    /// <summary>
    /// Always exactly ten lines: total download and upload rates, then download and upload for
    /// game, download, load and dedicated in that order, with 0 for anything missing. A missing
    /// "dedicated" class borrows the "load" class values. Example: only game.download_bps=1000
    /// yields "game_download_bps=1000" and nine other lines with 0.
    /// </summary>
    private static List<string> BuildSpeedPolicy(Dictionary<string, object> speedPolicy) {
        Dictionary<string, object> classes = AsDictionary(speedPolicy != null && speedPolicy.ContainsKey("classes") ? speedPolicy["classes"] : null);
        Dictionary<string, object> total = AsDictionary(speedPolicy != null && speedPolicy.ContainsKey("total") ? speedPolicy["total"] : null);
        List<string> lines = new List<string>();
        lines.Add("total_download_bps=" + UnsignedValue(total, "download_bps"));
        lines.Add("total_upload_bps=" + UnsignedValue(total, "upload_bps"));
        foreach (string trafficClass in new[] { "game", "download", "load", "dedicated" }) {
            object raw = classes != null && classes.ContainsKey(trafficClass) ? classes[trafficClass] : trafficClass == "dedicated" && classes != null && classes.ContainsKey("load") ? classes["load"] : null;
            Dictionary<string, object> values = AsDictionary(raw);
            lines.Add(trafficClass + "_download_bps=" + UnsignedValue(values, "download_bps"));
            lines.Add(trafficClass + "_upload_bps=" + UnsignedValue(values, "upload_bps"));
        }
        return lines;
    }
    /// <summary>
    /// Produces the policy text for the core: a version header, the ten speed lines, up to 4096
    /// "rule=class|type|value" lines, then up to eight
    /// "#AX_DYNAMIC_GAME_ROUTE=index|endpoint|password" lines, each followed by up to 128
    /// "#AX_DYNAMIC_GAME_RULE=index|type|value" lines. Rows containing '|' or line breaks are
    /// skipped because those characters separate fields and lines.
    /// </summary>
    private static List<string> BuildTrafficPolicy(Dictionary<string, object> speedPolicy, IEnumerable trafficRules, IEnumerable dynamicGameRoutes) {
        List<string> lines = new List<string> { "# AX traffic policy v1" };
        lines.AddRange(BuildSpeedPolicy(speedPolicy));
        int ruleCount = 0;
        // Bad rows are dropped without error; the counter is checked after adding, so the 4096th
        // accepted rule is the last. Example: class "Game", type "Domain", value " Example.COM "
        // becomes "rule=game|domain|example.com".
        if (trafficRules != null) foreach (object item in trafficRules) { Dictionary<string, object> row = AsDictionary(item); string trafficClass = Value(row, "traffic_class").Trim().ToLowerInvariant(); string type = Value(row, "type").Trim().ToLowerInvariant(); string value = Value(row, "value").Trim().ToLowerInvariant(); if (!Regex.IsMatch(trafficClass, "^(game|download|load|dedicated|direct)$") || !Regex.IsMatch(type, "^(domain|domain-map|ip|ip-cidr|cidr|tcp|udp)$") || value.Length == 0 || value.Length > 256 || value.Contains("|") || value.Contains("\r") || value.Contains("\n")) continue; lines.Add("rule=" + trafficClass + "|" + type + "|" + value); if (++ruleCount >= 4096) break; }
        int dynamicRouteCount = 0;
        // A route counts toward the eight only when written; an index outside 4–11, an invalid
        // transport or a password holding a separator skips it without counting. The password is
        // not lower-cased, and dynamic rules allow only address and port types, not domains.
        if (dynamicGameRoutes != null) foreach (object item in dynamicGameRoutes) { if (dynamicRouteCount >= MaxDynamicGameRoutes) break; Dictionary<string, object> row = AsDictionary(item); Dictionary<string, object> transport = AsDictionary(row != null && row.ContainsKey("transport") ? row["transport"] : null); int routeIndex; if (row == null || !int.TryParse(Value(row, "route_index"), out routeIndex) || routeIndex < FirstDynamicGameRouteIndex || routeIndex > LastDynamicGameRouteIndex || transport == null || !string.IsNullOrEmpty(ValidateProcessTransport(transport))) continue; string endpoint = Value(transport, "endpoint").Trim(); string token = Value(transport, "password"); if (token.Contains("|") || token.Contains("\r") || token.Contains("\n")) continue; lines.Add("#AX_DYNAMIC_GAME_ROUTE=" + routeIndex + "|" + endpoint + "|" + token); int dynamicRuleCount = 0; IEnumerable rules = row.ContainsKey("rules") ? row["rules"] as IEnumerable : null; if (rules != null) foreach (object ruleItem in rules) { Dictionary<string, object> rule = AsDictionary(ruleItem); string type = Value(rule, "type").Trim().ToLowerInvariant(); string value = Value(rule, "value").Trim().ToLowerInvariant(); if (!Regex.IsMatch(type, "^(ip|ip-cidr|cidr|tcp|udp)$") || value.Length == 0 || value.Length > 256 || value.Contains("|") || value.Contains("\r") || value.Contains("\n")) continue; lines.Add("#AX_DYNAMIC_GAME_RULE=" + routeIndex + "|" + type + "|" + value); if (++dynamicRuleCount >= 128) break; } dynamicRouteCount++; }
        return lines;
    }
    /// <summary>
    /// Closes existing TCP connections of the target PIDs: reads the owner-PID TCP table, skips
    /// rows of other processes, rows with no remote address and loopback rows, spares processes
    /// whose snapshot name is exempt, and passes each remaining row to SetTcpEntry with state 12.
    /// Closed, failed and spared counts are logged.
    /// </summary>
    private void CloseExistingTargetTcpConnections(IEnumerable<int> processIds, ISet<string> exemptProcessNames) {
        HashSet<uint> pids = new HashSet<uint>();
        foreach (int pid in processIds) if (pid > 0) pids.Add((uint)pid);
        if (pids.Count == 0) return;
        // One snapshot maps PID to name; GroupBy keeps the first entry for a PID.
        Dictionary<uint, string> names = SnapshotRunningProcesses()
            .Where(process => process.ProcessId > 0)
            .GroupBy(process => (uint)process.ProcessId)
            .ToDictionary(group => group.Key, group => group.First().Name);
        int size = 0;
        // The call with no buffer only asks for the size; continuing requires status 122 and a
        // size larger than the leading four-byte row count, and anything else logs and skips the
        // reset.
        uint probeStatus = GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, TcpTableClass.OwnerPidAll, 0);
        if (probeStatus != 122 || size <= Marshal.SizeOf(typeof(uint))) { Log("existing tcp reset skipped table_status=" + probeStatus); return; }
        IntPtr table = Marshal.AllocHGlobal(size);
        int closed = 0, failed = 0, preserved = 0;
        try {
            // The table can change between the two calls, for example if it grew; a non-zero
            // status then logs and returns, and finally still frees the buffer.
            uint status = GetExtendedTcpTable(table, ref size, false, 2, TcpTableClass.OwnerPidAll, 0);
            if (status != 0) { Log("existing tcp reset failed table_status=" + status); return; }
            // A four-byte row count followed by fixed-size rows, so row i starts at 4 + i ×
            // rowSize. With six four-byte fields rowSize is 24, so row 2 starts at byte 52.
            int count = Marshal.ReadInt32(table);
            int rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
            IntPtr row = IntPtr.Add(table, 4);
            for (int index = 0; index < count; index++) {
                MIB_TCPROW_OWNER_PID entry = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(IntPtr.Add(row, index * rowSize), typeof(MIB_TCPROW_OWNER_PID));
                // A zero remote address marks rows such as listening sockets, which have no peer
                // to close.
                if (!pids.Contains(entry.OwningPid) || entry.RemoteAddress == 0 || IsLoopbackAddress(entry.RemoteAddress)) continue;
                string processName;
                // A PID missing from the snapshot is not exempted, so its rows are reset.
                if (names.TryGetValue(entry.OwningPid, out processName) && exemptProcessNames != null && exemptProcessNames.Contains(processName)) { preserved++; continue; }
                // The four address and port fields are copied as the same raw network-order values
                // the table returned.
                MIB_TCPROW command = new MIB_TCPROW { State = 12, LocalAddress = entry.LocalAddress, LocalPort = entry.LocalPort, RemoteAddress = entry.RemoteAddress, RemotePort = entry.RemotePort };
                uint setStatus = SetTcpEntry(ref command); if (setStatus == 0) closed++; else failed++;
            }
        } catch (Exception ex) { Log("existing tcp reset error: " + ex.Message); }
        finally { Marshal.FreeHGlobal(table); }
        Log("existing tcp reset targets=" + pids.Count + " closed=" + closed + " failed=" + failed + " preserved=" + preserved);
    }
    /// <summary>
    /// Addresses come in network byte order, so on little-endian hardware the lowest byte of the
    /// uint is the first octet. Example: bytes 7F 00 00 01 read as 0x0100007F, and &amp; 0xff gives
    /// 127.
    /// </summary>
    private static bool IsLoopbackAddress(uint address) { byte first = (byte)(address & 0xff); return first == 127; }
    /// <summary>
    /// Returns every snapshot entry with a positive PID and non-blank name, names normalized like
    /// target names; a failed snapshot yields an empty list, and the handle is closed in all other
    /// cases.
    /// </summary>
    private static List<PassiveProcessEntry> SnapshotRunningProcesses() {
        List<PassiveProcessEntry> entries = new List<PassiveProcessEntry>();
        IntPtr snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        // -1 is the invalid-handle value CreateToolhelp32Snapshot returns on failure.
        if (snapshot == new IntPtr(-1)) return entries;
        try {
            ProcessEntry32 entry = default(ProcessEntry32);
            entry.Size = (uint)Marshal.SizeOf(typeof(ProcessEntry32));
            if (!Process32FirstW(snapshot, ref entry)) return entries;
            do {
                string name = NormalizeProcessImageName(entry.ExeFile);
                int processId = (int)entry.ProcessId;
                int parentId = (int)entry.ParentProcessId;
                if (processId > 0 && !string.IsNullOrWhiteSpace(name)) {
                    entries.Add(new PassiveProcessEntry { ProcessId = processId, ParentProcessId = parentId, Name = name });
                }
                // Size is set again before each Process32NextW call, the same way the first call
                // is prepared.
                entry.Size = (uint)Marshal.SizeOf(typeof(ProcessEntry32));
            } while (Process32NextW(snapshot, ref entry));
        } finally { CloseHandle(snapshot); }
        return entries;
    }
    /// <summary>
    /// Finds descendants of processes whose names are in processNames: the snapshot is indexed by
    /// parent PID, then walked breadth-first from every matching process. Nodes up to six levels
    /// below a match are reached, each PID is visited once (rootPids doubles as the visited set,
    /// which also stops parent-PID loops), and at most 128 entries are returned. A descendant with
    /// a target name is walked through but not returned, since it is already covered by name.
    /// </summary>
    private static List<PassiveProcessEntry> CollectPassiveChildProcesses(List<string> processNames) {
        List<PassiveProcessEntry> snapshot = SnapshotRunningProcesses();
        HashSet<string> names = new HashSet<string>(processNames ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        HashSet<int> rootPids = new HashSet<int>();
        Dictionary<int, List<PassiveProcessEntry>> childrenByParent = new Dictionary<int, List<PassiveProcessEntry>>();
        foreach (PassiveProcessEntry entry in snapshot) {
            if (names.Contains(entry.Name)) rootPids.Add(entry.ProcessId);
            List<PassiveProcessEntry> children;
            if (!childrenByParent.TryGetValue(entry.ParentProcessId, out children)) {
                children = new List<PassiveProcessEntry>();
                childrenByParent[entry.ParentProcessId] = children;
            }
            children.Add(entry);
        }
        Queue<KeyValuePair<int, int>> queue = new Queue<KeyValuePair<int, int>>();
        foreach (int pid in rootPids) queue.Enqueue(new KeyValuePair<int, int>(pid, 0));
        List<PassiveProcessEntry> discovered = new List<PassiveProcessEntry>();
        // The loop ends when the queue drains or 128 descendants are collected; this condition and
        // the inner break enforce the cap together.
        while (queue.Count > 0 && discovered.Count < 128) {
            KeyValuePair<int, int> current = queue.Dequeue();
            List<PassiveProcessEntry> children;
            // A node at depth 6 is not expanded, so a root's great-great-great-great-grandchildren
            // are the deepest nodes queued.
            if (current.Value >= 6 || !childrenByParent.TryGetValue(current.Key, out children)) continue;
            foreach (PassiveProcessEntry child in children) {
                if (!rootPids.Add(child.ProcessId)) continue;
                queue.Enqueue(new KeyValuePair<int, int>(child.ProcessId, current.Value + 1));
                if (!names.Contains(child.Name)) discovered.Add(child);
                if (discovered.Count >= 128) break;
            }
        }
        return discovered;
    }
    /// <summary>
    /// Builds the JSON list for the rule-observations command. Sources are merged in this order and
    /// the first row for each type:value wins: observations from core output, running processes
    /// with a configured name except svchost.exe, their descendants with parent details, then
    /// current TCP connections of the named processes. The TCP pass stops once the list reaches 160
    /// rows.
    /// </summary>
    private string CollectRuleObservations() {
        List<string> names; lock (coreLock) names = new List<string>(observedProcessNames);
        Dictionary<int, string> pidNames = new Dictionary<int, string>(); HashSet<string> nameSet = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        // ProcessName carries no extension, so normalization adds ".exe" to match configured
        // names; a process that throws on access is skipped and every Process object is disposed.
        foreach (Process process in Process.GetProcesses()) { try { string name = NormalizeProcessImageName(process.ProcessName); if (nameSet.Contains(name)) pidNames[process.Id] = name; } catch {} finally { try { process.Dispose(); } catch {} } }
        List<Dictionary<string, object>> observations = new List<Dictionary<string, object>>(); HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Copied under the lock so core callbacks can keep adding rows while this method reads.
        List<Dictionary<string, object>> runtimeRows; lock (coreLock) runtimeRows = new List<Dictionary<string, object>>(runtimeObservations);
        foreach (Dictionary<string, object> runtimeRow in runtimeRows) {
            string type = Convert.ToString(runtimeRow.ContainsKey("type") ? runtimeRow["type"] : "");
            string value = Convert.ToString(runtimeRow.ContainsKey("value") ? runtimeRow["value"] : "");
            Dictionary<string, object> details = runtimeRow.ContainsKey("evidence") ? runtimeRow["evidence"] as Dictionary<string, object> : null;
            string protocol = details != null && details.ContainsKey("protocol") ? Convert.ToString(details["protocol"]) : "";
            // Rows without evidence default to source "wfp".
            string source = details != null && details.ContainsKey("source") ? Convert.ToString(details["source"]) : "wfp";
            string processName = details != null && details.ContainsKey("processName") ? Convert.ToString(details["processName"]) : "";
            int observedPid = 0; if (details != null && details.ContainsKey("pid")) int.TryParse(Convert.ToString(details["pid"]), out observedPid);
            AddObservation(observations, seen, type, value, observedPid, processName, protocol, source, details);
        }
        // svchost.exe is left out here but can still appear through runtime or TCP rows.
        foreach (KeyValuePair<int, string> item in pidNames) { if (string.Equals(item.Value, "svchost.exe", StringComparison.OrdinalIgnoreCase)) continue; AddObservation(observations, seen, "process", item.Value, item.Key, item.Value, "", "process-tree", null); }
        Dictionary<int, PassiveProcessEntry> availableProcesses = new Dictionary<int, PassiveProcessEntry>();
        foreach (PassiveProcessEntry process in SnapshotRunningProcesses()) availableProcesses[process.ProcessId] = process;
        // Parent names come from a separate snapshot; a parent that has exited leaves only
        // parentPid in the details.
        foreach (PassiveProcessEntry child in CollectPassiveChildProcesses(names)) {
            Dictionary<string, object> details = new Dictionary<string, object> { { "parentPid", child.ParentProcessId } };
            PassiveProcessEntry parent; if (availableProcesses.TryGetValue(child.ParentProcessId, out parent)) details["parentProcessName"] = parent.Name;
            AddObservation(observations, seen, "process", child.Name, child.ProcessId, child.Name, "", "process-tree", details);
        }
        // The probe's status is not checked here; only a non-zero size leads to the real call,
        // only status 0 to parsing, and the third argument requests a sorted table.
        int size = 0; GetExtendedTcpTable(IntPtr.Zero, ref size, true, 2, TcpTableClass.OwnerPidAll, 0);
        if (size > 0) { IntPtr buffer = Marshal.AllocHGlobal(size);
        try { if (GetExtendedTcpTable(buffer, ref size, true, 2, TcpTableClass.OwnerPidAll, 0) == 0) { int count = Marshal.ReadInt32(buffer); IntPtr rowPtr = IntPtr.Add(buffer, 4); int rowSize = Marshal.SizeOf(typeof(MibTcpRowOwnerPid));
            // Rows use the byte-port layout; rows with port 0 or an unspecified remote address are
            // skipped, and each remaining "address:port" is deduplicated like other rows.
            for (int i = 0; i < count; i++) { MibTcpRowOwnerPid row = (MibTcpRowOwnerPid)Marshal.PtrToStructure(IntPtr.Add(rowPtr, i * rowSize), typeof(MibTcpRowOwnerPid)); int pid = (int)row.OwningPid; string processName; if (!pidNames.TryGetValue(pid, out processName)) continue; int remotePort = Port(row.RemotePort1, row.RemotePort2); string address = Address(row.RemoteAddress); if (remotePort <= 0 || address == "0.0.0.0") continue; AddObservation(observations, seen, "tcp", address + ":" + remotePort, pid, processName, "tcp", "netstat", null); if (observations.Count >= 160) break; } } } catch (Exception ex) { Log("rule observations failed: " + ex.Message); } finally { Marshal.FreeHGlobal(buffer); } }
        return json.Serialize(observations);
    }
    /// <summary>
    /// Accepts a JSON list or a single value; a string is wrapped first because it is itself
    /// enumerable and would be read character by character. Example: "27015" gives [27015], not [2,
    /// 7, 0, 1, 5]. Non-integers and values outside 1–65535 are dropped, duplicates removed, and a
    /// value that is neither list nor string gives an empty list.
    /// </summary>
    private static List<int> ValidatePortList(object value) {
        List<int> ports = new List<int>();
        IEnumerable values = value as IEnumerable;
        if (value is string) values = new object[] { value };
        if (values == null) return ports;
        foreach (object item in values) {
            int port;
            if (!int.TryParse(Convert.ToString(item), out port) || port <= 0 || port > 65535) continue;
            if (!ports.Contains(port)) ports.Add(port);
        }
        return ports;
    }
    /// <summary>
    /// Skips a blank value or a "type:value" key already added, compared ignoring case, so here pid
    /// does not separate rows as it does in TrackObservation. The evidence is rebuilt with source,
    /// any processName, protocol and positive pid, plus only the listed detail fields that are
    /// present and non-null; other detail keys are dropped.
    /// </summary>
    private static void AddObservation(List<Dictionary<string, object>> observations, HashSet<string> seen, string type, string value, int pid, string processName, string protocol, string source, Dictionary<string, object> details = null) {
        if (string.IsNullOrWhiteSpace(value)) return;
        string key = type + ":" + value; if (!seen.Add(key)) return;
        Dictionary<string, object> evidence = new Dictionary<string, object> { { "source", source } };
        if (!string.IsNullOrWhiteSpace(processName)) evidence["processName"] = processName;
        if (!string.IsNullOrWhiteSpace(protocol)) evidence["protocol"] = protocol;
        if (pid > 0) evidence["pid"] = pid;
        if (details != null) foreach (string field in new[] { "parentPid", "parentProcessName", "phase", "remoteAddress", "remotePort", "localPort", "hitCount", "firstSeenAt", "lastSeenAt", "resolvedAddress", "ttl" }) if (details.ContainsKey(field) && details[field] != null) evidence[field] = details[field];
        observations.Add(new Dictionary<string, object> { { "type", type }, { "value", value }, { "evidence", evidence } });
    }
    /// <summary>
    /// Turns one core output line into an observation, trying three shapes in order: a process-rule
    /// line with pid, parent_pid and process name; a DNS line with domain, resolved address and
    /// TTL; and capture or connect lines with an address:port target. Endpoints that do not parse
    /// as a literal address with a valid port, or that IsIgnoredRuntimeTarget rejects, are dropped;
    /// each observation gets a phase from InferObservationPhase.
    /// </summary>
    private void TrackRuntimeObservation(string data) {
        // The keys must appear in this order, and process= takes the rest of the line, so names
        // containing spaces stay whole.
        Match process = Regex.Match(data, @"\bWFP_PROCESS_RULE_ADDED\b.*\bpid=(\d+).*\bparent_pid=(\d+).*\bprocess=(.+)$");
        if (process.Success) {
            int pid = 0; int.TryParse(process.Groups[1].Value, out pid);
            int parentPid = 0; int.TryParse(process.Groups[2].Value, out parentPid);
            string name = NormalizeProcessImageName(process.Groups[3].Value);
            Dictionary<string, object> evidence = new Dictionary<string, object> { { "source", "process-tree" }, { "pid", pid }, { "parentPid", parentPid }, { "phase", InferObservationPhase("process", name, "") } };
            if (parentPid > 0) { string parentName = TryGetProcessNameByPid(parentPid); if (!string.IsNullOrWhiteSpace(parentName)) evidence["parentProcessName"] = parentName; }
            TrackObservation("process", name, evidence);
            return;
        }
        Match dns = Regex.Match(data, @"\bWFP_DNS_OBSERVATION\b.*\bdomain=([^\s]+).*\baddress=([^\s]+).*\bttl=(\d+)");
        if (dns.Success) {
            // The domain is lower-cased with its trailing dot removed: "Example.COM." becomes
            // "example.com".
            string domain = dns.Groups[1].Value.Trim().TrimEnd('.').ToLowerInvariant();
            Dictionary<string, object> evidence = new Dictionary<string, object> { { "source", "dns-cache" }, { "resolvedAddress", dns.Groups[2].Value.Trim() }, { "ttl", dns.Groups[3].Value }, { "phase", InferObservationPhase("domain", "", domain) } };
            TrackObservation("domain", domain, evidence);
            return;
        }
        // UDP capture is tried first, then TCP capture, then relay connect results; type and
        // protocol are reassigned with each fallback, so after a match they describe the pattern
        // that matched.
        Match match = Regex.Match(data, @"\bWFP_UDP_CAPTURE\b.*\btarget=([^\s]+)");
        string type = "udp", protocol = "udp";
        if (!match.Success) { match = Regex.Match(data, @"\bWFP_TCP_CAPTURE\b.*\btarget=([^\s]+)"); type = "tcp"; protocol = "tcp"; }
        if (!match.Success) { match = Regex.Match(data, @"\bSS_TCP_(?:CONNECTED|CONNECT_FAILED)\b.*\btarget=([^\s]+)"); type = "tcp"; protocol = "tcp"; }
        if (!match.Success) return;
        string value = match.Groups[1].Value.Trim().ToLowerInvariant();
        string remoteAddress;
        int remotePort;
        // IPv6 targets fail IsIgnoredRuntimeTarget's single-colon pattern and are dropped, so only
        // IPv4 endpoints are kept.
        if (!TryParseRuntimeEndpoint(value, out remoteAddress, out remotePort) || IsIgnoredRuntimeTarget(value)) return;
        int pidValue = ExtractPid(data);
        Match processMatch = Regex.Match(data, @"\bprocess=(.+)$");
        // A process= tail wins, reduced to its file name; otherwise the PID is looked up live,
        // which gives "" once the process has exited.
        string processName = processMatch.Success ? NormalizeProcessImageName(Path.GetFileName(processMatch.Groups[1].Value)) : pidValue > 0 ? TryGetProcessNameByPid(pidValue) : "";
        Dictionary<string, object> endpointEvidence = new Dictionary<string, object> { { "source", "wfp" }, { "protocol", protocol }, { "remoteAddress", remoteAddress }, { "remotePort", remotePort }, { "phase", InferObservationPhase(type, processName, value) } };
        if (pidValue > 0) endpointEvidence["pid"] = pidValue;
        if (!string.IsNullOrWhiteSpace(processName)) endpointEvidence["processName"] = processName;
        TrackObservation(type, value, endpointEvidence);
    }

    /// <summary>
    /// Splits "address:port" or "[address]:port" at the last colon and succeeds only when the
    /// address parses as an IP and the port is 1–65535; host names fail.
    /// </summary>
    private static bool TryParseRuntimeEndpoint(string value, out string address, out int port) {
        address = ""; port = 0; string text = (value ?? "").Trim(); Match bracket = Regex.Match(text, @"^\[([^\]]+)\]:(\d{1,5})$");
        if (bracket.Success) { address = bracket.Groups[1].Value; int.TryParse(bracket.Groups[2].Value, out port); }
        else { int split = text.LastIndexOf(':'); if (split <= 0) return false; address = text.Substring(0, split); int.TryParse(text.Substring(split + 1), out port); }
        IPAddress parsed; return port > 0 && port <= 65535 && IPAddress.TryParse(address, out parsed);
    }
    /// <summary>
    /// Updates or adds a runtime row under coreLock. A row matches on type and value ignoring case
    /// plus equal evidence pid (0 when absent), so one target seen from two processes gives two
    /// rows. A match gets a higher hitCount, a fresh lastSeenAt and the new evidence's non-null
    /// values merged over the old; a new row starts with hitCount 1 and equal UTC round-trip
    /// timestamps. Past 240 rows the oldest is dropped.
    /// </summary>
    private void TrackObservation(string type, string value, Dictionary<string, object> evidence) {
        if (string.IsNullOrWhiteSpace(value)) return;
        string now = DateTime.UtcNow.ToString("o");
        lock (coreLock) {
            foreach (Dictionary<string, object> row in runtimeObservations) {
                if (string.Equals(Convert.ToString(row["type"]), type, StringComparison.OrdinalIgnoreCase) && string.Equals(Convert.ToString(row["value"]), value, StringComparison.OrdinalIgnoreCase) && RuntimePid(row) == EvidencePid(evidence)) {
                    Dictionary<string, object> existing = row.ContainsKey("evidence") ? row["evidence"] as Dictionary<string, object> : null;
                    if (existing == null) { existing = new Dictionary<string, object>(); row["evidence"] = existing; }
                    int hitCount = 0; if (existing.ContainsKey("hitCount")) int.TryParse(Convert.ToString(existing["hitCount"]), out hitCount);
                    // Math.Max treats a missing or unparsable count as 1, so the second sighting
                    // always records 2.
                    existing["hitCount"] = Math.Max(1, hitCount) + 1; existing["lastSeenAt"] = now;
                    foreach (KeyValuePair<string, object> item in evidence) if (item.Value != null) existing[item.Key] = item.Value;
                    return;
                }
            }
            // The caller's evidence dictionary is stored as is and mutated on later hits.
            evidence["hitCount"] = 1; evidence["firstSeenAt"] = now; evidence["lastSeenAt"] = now;
            runtimeObservations.Add(new Dictionary<string, object> { { "type", type }, { "value", value }, { "evidence", evidence } });
            if (runtimeObservations.Count > 240) runtimeObservations.RemoveAt(0);
        }
    }
    private static int EvidencePid(Dictionary<string, object> evidence) { int pid = 0; if (evidence != null && evidence.ContainsKey("pid")) int.TryParse(Convert.ToString(evidence["pid"]), out pid); return pid; }
    /// <summary>
    /// Guesses a traffic phase from keywords, first match winning: download words in the process
    /// name, then in the target, then client words in the name, then any UDP target not on port 53
    /// or 443, then game words in the name, else "unknown". Example: a UDP target on port 27015
    /// from "launcher.exe" gives "client", because the name rule runs before the UDP rule.
    /// </summary>
    private static string InferObservationPhase(string type, string processName, string value) {
        string name = string.IsNullOrWhiteSpace(processName) ? "" : processName.ToLowerInvariant();
        string target = string.IsNullOrWhiteSpace(value) ? "" : value.ToLowerInvariant();
        if (Regex.IsMatch(name, @"(?:update|updater|patch|patcher|download|downloader|installer|depot|content)")) return "download";
        if (Regex.IsMatch(target, @"(?:download|update|patch|asset|cdn|depot|content)")) return "download";
        if (Regex.IsMatch(name, @"(?:webhelper|clientux|launcher|bootstrap|login|auth|browser)")) return "client";
        if (type == "udp" && !target.EndsWith(":53") && !target.EndsWith(":443")) return "match";
        if (Regex.IsMatch(name, @"(?:game|shipping|win64|destiny2|league of legends|valorant|cs2)")) return "match";
        return "unknown";
    }
    /// <summary>
    /// Same parse as EvidencePid but on a stored row; any failure counts as pid 0.
    /// </summary>
    private static int RuntimePid(Dictionary<string, object> row) { try { Dictionary<string, object> evidence = row.ContainsKey("evidence") ? row["evidence"] as Dictionary<string, object> : null; int pid = 0; if (evidence != null && evidence.ContainsKey("pid")) int.TryParse(Convert.ToString(evidence["pid"]), out pid); return pid; } catch { return 0; } }
    /// <summary>
    /// The \b before "pid" skips "parent_pid=", since '_' is a word character, so the first
    /// standalone "pid=" wins.
    /// </summary>
    private static int ExtractPid(string data) {
        Match match = Regex.Match(data ?? "", @"\bpid=(\d+)\b");
        if (!match.Success) return 0;
        int pid;
        return int.TryParse(match.Groups[1].Value, out pid) ? pid : 0;
    }
    /// <summary>
    /// An exited PID or an access failure gives "".
    /// </summary>
    private static string TryGetProcessNameByPid(int pid) {
        try { using (Process process = Process.GetProcessById(pid)) { return NormalizeProcessImageName(process.ProcessName); } }
        catch { return ""; }
    }
    /// <summary>
    /// True means drop: anything not host:port with a single colon, DNS on port 53 to three fixed
    /// public resolvers, loopback, unspecified and broadcast addresses, and IPv4 ranges that are
    /// zero-prefixed, private, shared carrier-grade, link-local, or multicast and above (first
    /// octet 224 or more). A host that is not an IP literal is kept. Example: a target starting
    /// 172.20 falls within 172.16–172.31 and is dropped.
    /// </summary>
    private static bool IsIgnoredRuntimeTarget(string value) {
        Match endpoint = Regex.Match(value, @"^([^:]+):(\d{1,5})$"); if (!endpoint.Success) return true;
        string host = endpoint.Groups[1].Value; string port = endpoint.Groups[2].Value;
        if (port == "53" && (host == "1.1.1.1" || host == "8.8.8.8" || host == "8.8.4.4")) return true;
        if (host.StartsWith("127.") || host == "0.0.0.0" || host == "255.255.255.255") return true;
        IPAddress address; if (!IPAddress.TryParse(host, out address)) return false; byte[] bytes = address.GetAddressBytes(); if (bytes.Length != 4) return false; if (bytes[0] == 10 || bytes[0] == 0 || bytes[0] == 127 || bytes[0] >= 224) return true; if (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127) return true; if (bytes[0] == 169 && bytes[1] == 254) return true; if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true; if (bytes[0] == 192 && bytes[1] == 168) return true; return false;
    }
    /// <summary>
    /// Null or blank gives "". Example: " C:\Tools\Game.EXE " gives "game.exe", and "game" gives
    /// "game.exe".
    /// </summary>
    private static string NormalizeProcessImageName(string value) {
        string name = Path.GetFileName((value ?? "").Trim()).ToLowerInvariant(); if (string.IsNullOrWhiteSpace(name)) return ""; return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
    }
    /// <summary>
    /// Null or empty input returns an empty list without enumerating processes.
    /// </summary>
    private static List<int> ResolveRunningProcessIds(List<string> processNames) {
        List<int> pids = new List<int>(); if (processNames == null || processNames.Count == 0) return pids;
        HashSet<string> names = new HashSet<string>(processNames, StringComparer.OrdinalIgnoreCase);
        foreach (Process process in Process.GetProcesses()) { try { string name = NormalizeProcessImageName(process.ProcessName); if (names.Contains(name) && !pids.Contains(process.Id)) pids.Add(process.Id); } catch { } finally { try { process.Dispose(); } catch { } } }
        return pids;
    }
    /// <summary>
    /// Takes the raw value's bytes in memory order, which yields the right octet order on
    /// little-endian hardware.
    /// </summary>
    private static string Address(uint address) { return new IPAddress(BitConverter.GetBytes(address)).ToString(); }
    /// <summary>
    /// High byte first. Example: bytes 0x01 and 0xBB give 256 + 187 = 443.
    /// </summary>
    private static int Port(byte high, byte low) { return (high << 8) + low; }
    private static List<string> ValidateRelayTargets(IEnumerable values, bool defaultWildcard) {
        List<string> targets = new List<string>(); if (values != null) foreach (object item in values) { string value = Convert.ToString(item).Trim().ToLowerInvariant(); bool hostPort = Regex.IsMatch(value, "^(tcp@|udp@)?[a-z0-9.-]+:[0-9]{1,5}$"); bool cidr = Regex.IsMatch(value, "^cidr@(?:[0-9]{1,3}\\.){3}[0-9]{1,3}/(?:[0-9]|[12][0-9]|3[0-2])$"); bool domain = Regex.IsMatch(value, "^domain@(?:\\*\\.)?[a-z0-9-]+(?:\\.[a-z0-9-]+)+$"); if (value.Length > 256 || (!hostPort && !cidr && !domain && value != "any@*")) return null; if (!targets.Contains(value)) targets.Add(value); } if (defaultWildcard && targets.Count == 0) targets.Add("any@*"); return targets.Count <= 2048 ? targets : null;
    }
    /// <summary>
    /// Sends new rate limits to the running core without restarting it. The lower-cased revision
    /// must be 16 hex characters; the ten speed lines follow a header "AX_SPEED_POLICY_UPDATE
    /// revision count" on the open stdin, and the call waits up to 3 s for the answer. Returns ""
    /// on success, the core's error code on a failure line, or a local code for a missing core, a
    /// write error or a timeout.
    /// </summary>
    private string UpdateSpeedPolicy(Dictionary<string, object> speedPolicy, string revision) {
        revision = (revision ?? "").Trim().ToLowerInvariant();
        if (!Regex.IsMatch(revision, "^[0-9a-f]{16}$")) return "AX_SPEED_POLICY_REVISION_INVALID";
        List<string> lines;
        try { lines = BuildSpeedPolicy(speedPolicy); } catch (Exception ex) { Log("speed policy build failed: " + ex.Message); return "AX_SPEED_POLICY_INVALID"; }
        // Reset before the pending revision is published under the lock, so an answer arriving
        // right after the write is not lost.
        corePolicyUpdated.Reset();
        lock (coreLock) {
            if (coreProcess == null || coreProcess.HasExited) return "AX_PROCESS_CORE_NOT_RUNNING";
            pendingSpeedPolicyRevision = revision; speedPolicyUpdateError = "";
            try { WriteUtf8Input(coreProcess, "AX_SPEED_POLICY_UPDATE " + revision + " " + lines.Count + "\n" + string.Join("\n", lines) + "\n", false); }
            catch (Exception ex) { pendingSpeedPolicyRevision = ""; Log("speed policy write failed: " + ex.Message); return "AX_SPEED_POLICY_WRITE_FAILED"; }
        }
        // The pending revision is cleared only if it still equals this one; a late answer is then
        // ignored by CoreOutput.
        if (!corePolicyUpdated.WaitOne(3000)) {
            lock (coreLock) { if (pendingSpeedPolicyRevision == revision) pendingSpeedPolicyRevision = ""; }
            return "AX_SPEED_POLICY_UPDATE_TIMEOUT";
        }
        // Set by CoreOutput, CoreExited or StopProcessRelay before they signalled the event.
        lock (coreLock) return speedPolicyUpdateError;
    }
    /// <summary>
    /// Handles each core stdout line on a background thread: first it completes a waiting speed
    /// update when the line answers the pending revision, then logs the redacted line, passes it to
    /// TrackRuntimeObservation, stores any line starting with '{' as redacted stats, and sets
    /// coreReady on a "WFP_READY" or "PACKET_CAPTURE_READY" prefix. Example:
    /// "AX_SPEED_POLICY_FAILED revision=0123456789abcdef error=LIMIT_BAD" for the pending revision
    /// sets the error to "LIMIT_BAD" and releases the waiter.
    /// </summary>
    private void CoreOutput(object sender, DataReceivedEventArgs eventArgs) { string data = eventArgs.Data; if (string.IsNullOrWhiteSpace(data)) return; Match updated = Regex.Match(data, "^AX_SPEED_POLICY_UPDATED revision=([0-9a-f]{16})$", RegexOptions.IgnoreCase); Match failed = Regex.Match(data, "^AX_SPEED_POLICY_FAILED revision=([0-9a-f]{16}) error=([A-Z0-9_]+)$", RegexOptions.IgnoreCase); if (updated.Success || failed.Success) { string revision = (updated.Success ? updated.Groups[1].Value : failed.Groups[1].Value).ToLowerInvariant(); lock (coreLock) { if (pendingSpeedPolicyRevision == revision) { speedPolicyUpdateError = failed.Success ? failed.Groups[2].Value : ""; pendingSpeedPolicyRevision = ""; corePolicyUpdated.Set(); } } } Log("core: " + PublicRuntimeText(data)); TrackRuntimeObservation(data); if (data.StartsWith("{")) { lock (coreLock) latestCoreStats = PublicRuntimeText(data); } if (data.StartsWith("WFP_READY") || data.StartsWith("PACKET_CAPTURE_READY")) coreReady.Set(); }
    /// <summary>
    /// Stderr lines are logged and tracked the same way; before readiness, a line containing
    /// "FAILED" or "_MISSING" becomes the trimmed start error and ends the wait in
    /// StartProcessRelay, while after readiness such lines are only logged.
    /// </summary>
    private void CoreError(object sender, DataReceivedEventArgs eventArgs) { string data = eventArgs.Data; if (string.IsNullOrWhiteSpace(data)) return; Log("core error: " + PublicRuntimeText(data)); TrackRuntimeObservation(data); if (!coreReady.WaitOne(0) && (data.Contains("FAILED") || data.Contains("_MISSING"))) { coreStartError = data.Trim(); coreReady.Set(); } }
    /// <summary>
    /// An exit not requested through StopProcessRelay replaces the stats with an error object
    /// naming the exit code (-1 if unreadable) and, before readiness, also becomes the start error.
    /// Any pending speed update is released with a not-running error so UpdateSpeedPolicy does not
    /// wait out its timeout. Example: exit code 3 gives stats
    /// {"type":"error","reason":"AX_PROCESS_CORE_EXITED_3"}.
    /// </summary>
    private void CoreExited(object sender, EventArgs eventArgs) { int code = -1; try { code = ((Process)sender).ExitCode; } catch { } bool intentional; lock (coreLock) { intentional = coreStopRequested; if (!intentional) latestCoreStats = "{\"type\":\"error\",\"reason\":\"AX_PROCESS_CORE_EXITED_" + code + "\"}"; if (!string.IsNullOrEmpty(pendingSpeedPolicyRevision)) { speedPolicyUpdateError = "AX_PROCESS_CORE_NOT_RUNNING"; pendingSpeedPolicyRevision = ""; corePolicyUpdated.Set(); } } Log(intentional ? "process core stopped" : "process core exited unexpectedly code=" + code); if (!intentional && !coreReady.WaitOne(0)) { coreStartError = "AX_PROCESS_CORE_EXITED_" + code; coreReady.Set(); } }
    private bool IsProcessRelayRunning() { lock (coreLock) return coreProcess != null && !coreProcess.HasExited; }
    /// <summary>
    /// Adds the configured name count and the number of running processes with those names to the
    /// stored stats; stats that are not a parsable JSON object are returned unchanged. Process
    /// enumeration runs outside the lock.
    /// </summary>
    private string ReadCoreStats() { string stats; List<string> names; lock (coreLock) { stats = latestCoreStats; names = new List<string>(observedProcessNames); } try { Dictionary<string, object> values = json.DeserializeObject(stats) as Dictionary<string, object>; if (values == null) return stats; values["configured_process_count"] = names.Count; values["running_target_processes"] = ResolveRunningProcessIds(names).Count; return json.Serialize(values); } catch { return stats; } }
    /// <summary>
    /// The session ID appears only while the core is alive, and it is set only after a successful
    /// start.
    /// </summary>
    private string ReadSessionStatus() { lock (coreLock) { bool running = coreProcess != null && !coreProcess.HasExited; return json.Serialize(new Dictionary<string, object> { { "running", running }, { "session_id", running ? currentCoreSessionId : "" } }); } }
    /// <summary>
    /// Signals the event whose name was sent to the core, then closes this handle; with no name, or
    /// if the event cannot be opened or created, nothing happens.
    /// </summary>
    private void SignalCoreStop() { if (string.IsNullOrEmpty(coreStopEventName)) return; IntPtr handle = CreateEvent(IntPtr.Zero, true, false, coreStopEventName); if (handle == IntPtr.Zero) return; try { SetEvent(handle); } finally { CloseHandle(handle); } }
    /// <summary>
    /// Stops the current session and can be called when nothing runs. It zeroes the heartbeat so
    /// the watchdog goes idle, detaches the process and clears session state under the lock,
    /// signals the stop event, allows 8 s for a graceful exit before killing and waiting 3 s more,
    /// then clears the event name, removes the firewall rule and restores saved DNS. Waiting
    /// happens outside the lock, so CoreExited can take it meanwhile.
    /// </summary>
    private void StopProcessRelay() {
        Interlocked.Exchange(ref lastClientHeartbeatUtcTicks, 0);
        // coreStopRequested is set before the process is detached so CoreExited treats the coming
        // exit as intentional; a waiting speed update is released with a not-running error.
        Process current; lock (coreLock) { coreStopRequested = true; current = coreProcess; coreProcess = null; currentCoreSessionId = ""; if (!string.IsNullOrEmpty(pendingSpeedPolicyRevision)) { speedPolicyUpdateError = "AX_PROCESS_CORE_NOT_RUNNING"; pendingSpeedPolicyRevision = ""; corePolicyUpdated.Set(); } observedProcessNames = new List<string>(); observedProcessIds = new List<int>(); runtimeObservations = new List<Dictionary<string, object>>(); }
        SignalCoreStop();
        // Errors while waiting or killing are logged, and the Process object is disposed in every
        // case.
        if (current != null) { try { if (!current.HasExited && !current.WaitForExit(8000)) { Log("process core graceful exit timed out; forcing exit"); current.Kill(); if (!current.WaitForExit(3000)) Log("process core forced exit was not confirmed"); } if (current.HasExited) Log("process core exit confirmed"); } catch (Exception ex) { Log("stop process core: " + ex.Message); } finally { current.Dispose(); } }
        coreStopEventName = "";
        RestoreHttp3Fallback();
        RestoreDnsOverride();
    }
    /// <summary>
    /// Each backup line is "base64 adapter name|DHCP flag|base64 comma-separated servers"; lines
    /// with fewer than three fields are skipped and a bad base64 field decodes to "". The file is
    /// deleted after all lines are tried, then the DNS cache flushed; failures are logged, not
    /// thrown.
    /// </summary>
    private void RestoreDnsOverride() {
        if (!File.Exists(DnsBackupPath)) return;
        try {
            string netsh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");
            if (File.Exists(DnsBackupPath)) {
                // Flag "1" or an empty server list returns the adapter to DHCP; otherwise the
                // first server becomes the static primary and the rest are added at index 2, 3 and
                // so on. Example: servers "A,B,C" give A as primary, B at index 2 and C at index
                // 3.
                foreach (string row in File.ReadAllLines(DnsBackupPath, Encoding.UTF8)) { if (string.IsNullOrWhiteSpace(row)) continue; string[] parts = row.Split('|'); if (parts.Length < 3) continue; string name = Decode(parts[0]); bool dhcp = parts[1] == "1"; List<string> dns = new List<string>(Decode(parts[2]).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)); if (dhcp || dns.Count == 0) Run(netsh, "interface ipv4 set dnsservers name=" + Quote(name) + " source=dhcp", 8000); else { Run(netsh, "interface ipv4 set dnsservers name=" + Quote(name) + " static " + dns[0] + " primary validate=no", 8000); for (int i = 1; i < dns.Count; i++) Run(netsh, "interface ipv4 add dnsservers name=" + Quote(name) + " " + dns[i] + " index=" + (i + 1) + " validate=no", 8000); } }
                try { File.Delete(DnsBackupPath); } catch { }
            }
            FlushDnsCache();
            Log("dns override restored");
        } catch (Exception ex) { Log("dns restore failed: " + ex.Message); }
    }
    /// <summary>
    /// The result of the flush is ignored; the call is limited to 8 s.
    /// </summary>
    private static void FlushDnsCache() {
        string ipconfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "ipconfig.exe");
        Run(ipconfig, "/flushdns", 8000);
    }
    private const string Http3FallbackRuleName = "AX Accelerator HTTP3 Fallback";
    /// <summary>
    /// Deletes every firewall rule with this display name; netsh's exit code is not checked, so a
    /// missing rule raises no error here.
    /// </summary>
    private void RestoreHttp3Fallback() {
        try { string netsh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"); Run(netsh, "advfirewall firewall delete rule name=" + Quote(Http3FallbackRuleName), 8000); }
        catch (Exception ex) { Log("http3 fallback restore failed: " + ex.Message); }
    }
    /// <summary>
    /// Inverse of Decode: UTF-8 text to base64.
    /// </summary>
    private static string Encode(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? "")); }
    private static string Decode(string value) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? "")); } catch { return ""; } }
    /// <summary>
    /// Returns "" for a null dictionary or missing key; Convert.ToString turns a stored null into
    /// "".
    /// </summary>
    private static string Value(Dictionary<string, object> values, string key) { return values != null && values.ContainsKey(key) ? Convert.ToString(values[key]) : ""; }
    /// <summary>
    /// Returns the value itself when it is already a string-keyed dictionary, null for null, and
    /// otherwise tries a serialize-and-parse round trip so other object shapes become a dictionary,
    /// returning null if that fails.
    /// </summary>
    private static Dictionary<string, object> AsDictionary(object value) {
        Dictionary<string, object> direct = value as Dictionary<string, object>;
        if (direct != null) return direct;
        if (value == null) return null;
        try {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Deserialize<Dictionary<string, object>>(serializer.Serialize(value));
        } catch { return null; }
    }
    /// <summary>
    /// Every pipe reply has this shape; data is a plain string, so stats and observations arrive as
    /// JSON text inside the JSON reply.
    /// </summary>
    private string Response(bool success, string error, string data) { return json.Serialize(new Dictionary<string, object> { { "success", success }, { "error", error }, { "data", data } }); }
    /// <summary>
    /// Wraps a value in double quotes for a command line, escaping embedded quotes with a
    /// backslash.
    /// </summary>
    private static string Quote(string value) { return "\"" + value.Replace("\"", "\\\"") + "\""; }
    /// <summary>
    /// ExitCode -1 marks a missing executable and -2 a timeout.
    /// </summary>
    private sealed class ProcessResult { public int ExitCode; public string Output = ""; }
    private sealed class PassiveProcessEntry { public int ProcessId; public int ParentProcessId; public string Name = ""; }
    private static ProcessResult Run(string fileName, string arguments, int timeout) { return RunWithInput(fileName, arguments, null, timeout); }
    /// <summary>
    /// Runs a system tool hidden, optionally writing input to stdin. Both output streams are read
    /// to their end before the timed wait, and the result joins stderr then stdout, trimmed. A
    /// missing executable returns -1 with "RUNTIME_MISSING" without starting anything; an exceeded
    /// wait kills the process and returns -2 with "TIMEOUT".
    /// </summary>
    private static ProcessResult RunWithInput(string fileName, string arguments, string input, int timeout) { if (!File.Exists(fileName)) return new ProcessResult { ExitCode = -1, Output = "RUNTIME_MISSING" }; ProcessStartInfo start = new ProcessStartInfo { FileName = fileName, Arguments = arguments, WorkingDirectory = Path.GetDirectoryName(fileName), UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = input != null, RedirectStandardOutput = true, RedirectStandardError = true }; using (Process process = Process.Start(start)) { if (input != null) WriteUtf8Input(process, input); string output = process.StandardOutput.ReadToEnd(); string error = process.StandardError.ReadToEnd(); if (!process.WaitForExit(timeout)) { try { process.Kill(); } catch { } return new ProcessResult { ExitCode = -2, Output = "TIMEOUT" }; } return new ProcessResult { ExitCode = process.ExitCode, Output = (error + Environment.NewLine + output).Trim() }; } }
    /// <summary>
    /// Writes UTF-8 without a byte order mark straight to the base stream, so the child's first
    /// line carries no BOM; stdin is closed unless closeInput is false, which the core calls use to
    /// keep it open for later messages.
    /// </summary>
    private static void WriteUtf8Input(Process process, string input, bool closeInput = true) { byte[] bytes = new UTF8Encoding(false).GetBytes(input ?? ""); process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length); process.StandardInput.BaseStream.Flush(); if (closeInput) process.StandardInput.Close(); }
    /// <summary>
    /// Runs sc.exe from the system folder with a 30 s limit and logs arguments, exit code and
    /// output folded onto one line with " | "; the log text is redacted like any other.
    /// </summary>
    private static ProcessResult RunScDetailed(string arguments) { ProcessResult result = Run(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"), arguments, 30000); Log("sc " + arguments + " exit=" + result.ExitCode + (string.IsNullOrWhiteSpace(result.Output) ? "" : " output=" + result.Output.Replace(Environment.NewLine, " | "))); return result; }
    private static int RunSc(string arguments) { return RunScDetailed(arguments).ExitCode; }
    /// <summary>
    /// Waits up to 15 s for Running; a timeout or any controller error gives false.
    /// </summary>
    private static bool WaitForServiceRunning(string serviceName) {
        try { using (ServiceController controller = new ServiceController(serviceName)) { controller.Refresh(); if (controller.Status != ServiceControllerStatus.Running) controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15)); controller.Refresh(); return controller.Status == ServiceControllerStatus.Running; } }
        catch { return false; }
    }
    /// <summary>
    /// Polls sc query every 250 ms until presence matches shouldExist, counting exit code 0 as
    /// present; at least one query always runs.
    /// </summary>
    private static bool WaitForServiceRegistration(string serviceName, bool shouldExist, int timeoutMs) {
        Stopwatch timer = Stopwatch.StartNew();
        do { bool exists = RunSc("query " + serviceName) == 0; if (exists == shouldExist) return true; Thread.Sleep(250); } while (timer.ElapsedMilliseconds < timeoutMs);
        return false;
    }
    /// <summary>
    /// Registers the driver as a demand-start kernel service pointing at the bundled file. When
    /// creation reports 1072 the old registration is still being removed, so it waits up to 10 s
    /// for it to vanish and tries once more. Exit codes 0 and 1073 are accepted, then the service
    /// must appear within 5 s.
    /// </summary>
    private static bool CreateDriverServiceFallback(string driverPath) {
        int create = RunSc("create netfilter2 type= kernel start= demand error= normal binPath= " + Quote(driverPath) + " DisplayName= \"AX Process Network Driver\"");
        if (create == 1072) { Log("driver service is marked for deletion; waiting for SCM cleanup"); if (!WaitForServiceRegistration(DriverServiceName, false, 10000)) return false; create = RunSc("create netfilter2 type= kernel start= demand error= normal binPath= " + Quote(driverPath) + " DisplayName= \"AX Process Network Driver\""); }
        if (create != 0 && create != 1073) return false;
        // Reuses the 5000 ms watchdog interval constant as the registration wait.
        return WaitForServiceRegistration(DriverServiceName, true, ClientHeartbeatWatchdogIntervalMs);
    }
    /// <summary>
    /// Checks the bundled files, creates the service when sc query returns 1060 (logged as absent),
    /// fails on any other query error, then always rewrites the binary path and start settings and
    /// confirms with a final query.
    /// </summary>
    private static bool ConfigureDriverRuntime() {
        string driverPath = Path.Combine(CoreRoot, DriverFileName);
        if (!File.Exists(driverPath) || !File.Exists(Path.Combine(CoreRoot, "nfapi.dll"))) return false;
        int query = RunSc("query netfilter2");
        if (query == 1060) { Log("driver service is absent; registering the AX runtime driver path"); if (!CreateDriverServiceFallback(driverPath)) return false; }
        else if (query != 0) { Log("driver service query failed code=" + query); return false; }
        int configured = RunSc("config netfilter2 type= kernel binPath= " + Quote(driverPath) + " start= demand error= normal");
        if (configured != 0) Log("driver runtime configure failed code=" + configured);
        if (configured != 0) return false;
        return RunSc("query netfilter2") == 0;
    }
    /// <summary>
    /// Exit codes 0 and 1056 from sc start both count as started; the service must then reach
    /// Running within 15 s. Returns "" or an error code.
    /// </summary>
    private static string EnsureDriverRunning() {
        if (!ConfigureDriverRuntime()) return "WFP_DRIVER_REGISTER_FAILED";
        int status = RunSc("start netfilter2");
        if (status != 0 && status != 1056) { Log("driver runtime start failed code=" + status); return "WFP_DRIVER_START_FAILED"; }
        if (!WaitForServiceRunning(DriverServiceName)) { Log("driver runtime start timed out"); return "WFP_DRIVER_START_TIMEOUT"; }
        Log("driver runtime ready start=demand");
        return "";
    }
    /// <summary>
    /// Waits up to 20 s for Stopped; errors, including a service that does not exist, are ignored.
    /// </summary>
    private static void WaitForServiceStop(string serviceName) { try { using (ServiceController controller = new ServiceController(serviceName)) { controller.Refresh(); if (controller.Status != ServiceControllerStatus.Stopped) controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20)); } } catch { } }
    /// <summary>
    /// Stops the driver service without deleting it, stops and deletes three other named services
    /// and their driver files, and kills every process with either of two image names, waiting up
    /// to 3 s each.
    /// </summary>
    private static void RemoveLegacyComponents() {
        RunSc("stop netfilter2"); foreach (string name in new[] { "sockfilter", "AXNetDrv", "AXproxy" }) { RunSc("stop " + name); RunSc("delete " + name); }
        foreach (string file in new[] { "sockfilter.sys", "AXNetDrv.sys", "AXproxy.sys" }) DeleteLegacyDriverFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", file));
        foreach (string process in new[] { "AXNetworkCore", "AXRelayClient" }) { foreach (Process item in Process.GetProcessesByName(process)) { try { item.Kill(); item.WaitForExit(3000); } catch { } finally { item.Dispose(); } } }
    }
    /// <summary>
    /// Clears attributes and retries deletion up to 20 times, 250 ms apart; if the file still
    /// exists, the path goes to MoveFileEx with no destination and flag 0x4.
    /// </summary>
    private static void DeleteLegacyDriverFile(string path) {
        if (!File.Exists(path)) return;
        for (int attempt = 0; attempt < 20 && File.Exists(path); attempt++) { try { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); } catch { Thread.Sleep(250); } }
        if (File.Exists(path)) MoveFileEx(path, null, 0x00000004);
    }
    /// <summary>
    /// Registers or updates this executable as a demand-start service after stopping it and waiting
    /// up to 20 s, then sets description and security descriptor and confirms it exists. Returns
    /// the failing sc exit code, 1060 if the final query fails, or 0, which Main uses as the
    /// process exit code.
    /// </summary>
    private static int InstallService() {
        string executable = Assembly.GetExecutingAssembly().Location;
        RunSc("stop AXAcceleratorService");
        WaitForServiceStop("AXAcceleratorService");
        int query = RunSc("query AXAcceleratorService");
        int create = query == 0 ? RunSc("config AXAcceleratorService binPath= " + Quote(executable) + " start= demand DisplayName= \"AX Accelerator Service\"") : RunSc("create AXAcceleratorService binPath= " + Quote(executable) + " start= demand DisplayName= \"AX Accelerator Service\"");
        if (create != 0) return create;
        RunSc("description AXAcceleratorService \"AX acceleration service\"");
        // The SDDL grants local system, built-in administrators and authenticated users different
        // sets of rights over the service; a failure here returns sc's exit code.
        create = RunSc("sdset AXAcceleratorService D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCRPWPLOCRRC;;;AU)");
        if (create != 0) return create;
        int verify = RunSc("query AXAcceleratorService");
        if (verify != 0) return 1060;
        Log("local service installation verified start=demand");
        return 0;
    }
    /// <summary>
    /// Polls up to 80 times at 250 ms (about 20 s) for sc query to return 1060; if the service is
    /// still listed it returns 1072.
    /// </summary>
    private static int RemoveServiceAndWait() {
        RunSc("stop AXAcceleratorService");
        WaitForServiceStop("AXAcceleratorService");
        RunSc("delete AXAcceleratorService");
        for (int attempt = 0; attempt < 80; attempt++) { if (RunSc("query AXAcceleratorService") == 1060) return 0; Thread.Sleep(250); }
        return 1072;
    }
    /// <summary>
    /// With false, used by --prepare-update, both services are only stopped and 0 returned; with
    /// true, RemoveLegacyComponents runs before the service is deleted.
    /// </summary>
    private static int UninstallService(bool deleteService) { if (!deleteService) { RunSc("stop AXAcceleratorService"); RunSc("stop netfilter2"); return 0; } RemoveLegacyComponents(); return RemoveServiceAndWait(); }
    /// <summary>
    /// A recognized switch runs an install step and exits with its code; otherwise the process runs
    /// as the service under the service control manager.
    /// </summary>
    public static void Main(string[] args) { if (args.Length > 0 && args[0] == "--install") Environment.Exit(InstallService()); if (args.Length > 0 && args[0] == "--uninstall") Environment.Exit(UninstallService(true)); if (args.Length > 0 && args[0] == "--prepare-update") Environment.Exit(UninstallService(false)); ServiceBase.Run(new AXAcceleratorService()); }
    [DllImport("iphlpapi.dll", SetLastError = true)] private static extern uint GetExtendedTcpTable(IntPtr tcpTable, ref int size, bool order, int ipVersion, int tableClass, uint reserved);
    /// <summary>
    /// Overload taking the TcpTableClass enum, which both table readers call.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)] private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, TcpTableClass tableClass, uint reserved);
    /// <summary>
    /// Takes a row built from the owner-PID table in CloseExistingTargetTcpConnections.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)] private static extern uint SetTcpEntry(ref MIB_TCPROW row);
    /// <summary>
    /// Owner-PID TCP row with each port as four bytes; the first two hold the port high byte first,
    /// which Port combines.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct MibTcpRowOwnerPid { public uint State; public uint LocalAddress; public byte LocalPort1; public byte LocalPort2; public byte LocalPort3; public byte LocalPort4; public uint RemoteAddress; public byte RemotePort1; public byte RemotePort2; public byte RemotePort3; public byte RemotePort4; public uint OwningPid; }
    /// <summary>
    /// Five-field row accepted by SetTcpEntry; State selects the change applied to the connection.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct MIB_TCPROW { public uint State; public uint LocalAddress; public uint LocalPort; public uint RemoteAddress; public uint RemotePort; }
    /// <summary>
    /// Same layout as MibTcpRowOwnerPid but with ports as whole uints, so they copy unchanged into
    /// MIB_TCPROW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct MIB_TCPROW_OWNER_PID { public uint State; public uint LocalAddress; public uint LocalPort; public uint RemoteAddress; public uint RemotePort; public uint OwningPid; }
    private enum TcpTableClass : int { OwnerPidAll = 5 }
}
