/*
 * Drives the service class, loaded by name from its assembly, in two ways. Handle builds a new
 * instance through its non-public constructor for each request line, calls HandleRequest and
 * parses the JSON reply, whose success, error and data fields the tests compare. Call invokes
 * private static methods by name for the rules behind policy building, relay targets, log
 * redaction and trimming, endpoint parsing and name normalization. Only the static type and
 * serializer are shared between tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The service's pipe commands through HandleRequest, and the private rules that start, stats and
/// rule-observations rest on, reached by reflection.
/// </summary>
public class ServiceRequestTests {
    /// <summary>
    /// Passing true makes GetType throw when the type is absent, so a missing class fails when the
    /// test class is first used.
    /// </summary>
    private static readonly Type Service = Assembly.Load("AXAcceleratorService").GetType("AXAcceleratorService", true);
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Single-quoted JSON, which JavaScriptSerializer accepts; the 24-character password is kept by
    /// the policy builder, while a route whose password is "short" is dropped.
    /// </summary>
    private const string Transport = "{'protocol':'ax-tunnel-v1','endpoint':'relay.example:443','password':'abcdefghijklmnopqrstuvwx'}";

    private static Dictionary<string, object> Handle(string line) {
        // A new instance per request means no session state carries from one request to the next.
        object service = Activator.CreateInstance(Service, true);
        string reply = (string)Service.GetMethod("HandleRequest", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { line });
        return Json.Deserialize<Dictionary<string, object>>(reply);
    }

    private static void AssertReply(string line, bool success, string error, string data) {
        Dictionary<string, object> reply = Handle(line);
        Assert.Equal(success, reply["success"]);
        Assert.Equal(error, reply["error"]);
        Assert.Equal(data, reply["data"]);
    }

    private static object Call(string name, params object[] args) {
        // GetMethod looks up by name only, so these names must not be overloaded.
        return Service.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    private static Dictionary<string, object> Object(string json) { return Json.Deserialize<Dictionary<string, object>>(json); }

    private static List<string> Policy(string speedPolicy, string trafficRules, string dynamicGameRoutes) {
        // The two rule lists are deserialized as ArrayList and the policy as a dictionary,
        // matching the parameter types BuildTrafficPolicy is invoked with.
        return (List<string>)Call("BuildTrafficPolicy", Object(speedPolicy), Json.Deserialize<ArrayList>(trafficRules), Json.Deserialize<ArrayList>(dynamicGameRoutes));
    }

    [Fact]
    public void PingAnswersAlive() { AssertReply("{\"command\":\"ping\"}", true, "", "alive"); }

    [Theory]
    [InlineData("heartbeat")]
    [InlineData("runtime-status")]
    [InlineData("observe")]
    public void StatusCommandsReportAnIdleRelay(string command) { AssertReply("{\"command\":\"" + command + "\"}", true, "", "ax-relay-idle"); }

    [Fact]
    public void SessionStatusIsNotRunningWithoutASession() { AssertReply("{\"command\":\"session-status\"}", true, "", "{\"running\":false,\"session_id\":\"\"}"); }

    [Fact]
    public void StatsGiveZeroedCountersAndNoConfiguredProcesses() {
        // The data field is itself a JSON string, so it is parsed a second time.
        Dictionary<string, object> stats = Object((string)Handle("{\"command\":\"stats\"}")["data"]);
        foreach (string counter in new[] { "upload_bytes", "download_bytes", "upload_bps", "download_bps", "configured_process_count", "running_target_processes" }) Assert.Equal(0, stats[counter]);
    }

    [Fact]
    public void StopAnswersStopped() { AssertReply("{\"command\":\"stop\",\"reason\":\"user\"}", true, "", "stopped"); }

    [Fact]
    public void UnknownCommandIsRefused() { AssertReply("{\"command\":\"reboot\"}", false, "UNKNOWN_COMMAND", ""); }

    [Fact]
    public void ALineThatIsNotJsonFailsWithAnError() {
        // Only a non-empty error is required, since its text is not fixed.
        Dictionary<string, object> reply = Handle("not json");
        Assert.Equal(false, reply["success"]);
        Assert.NotEqual("", reply["error"]);
    }

    [Fact]
    public void StartNeedsTheTunnelProtocolAndTheCore() {
        // A non-tunnel protocol gives AX_TRANSPORT_INVALID; a valid transport with a process name
        // gives AX_PROCESS_CORE_MISSING.
        AssertReply("{'command':'start','transport':{'protocol':'socks5'}}", false, "AX_TRANSPORT_INVALID", "");
        AssertReply("{'command':'start','transport':" + Transport + ",'processNames':['game.exe']}", false, "AX_PROCESS_CORE_MISSING", "");
    }

    [Fact]
    public void SpeedPolicyUpdateNeedsARevisionAndARunningCore() {
        // "not-hex" is refused as a revision, while 16 hex digits pass and the request then fails
        // because no core is running.
        AssertReply("{'command':'update-speed-policy','revision':'not-hex','speedPolicy':{}}", false, "AX_SPEED_POLICY_REVISION_INVALID", "");
        AssertReply("{'command':'update-speed-policy','revision':'0123456789ABCDEF','speedPolicy':{}}", false, "AX_PROCESS_CORE_NOT_RUNNING", "");
    }

    [Fact]
    public void TrafficPolicyStartsWithTheHeaderAndSpeedLinesWithDedicatedCopyingLoad() {
        // Worked example: upload_bps given as the string '500' becomes 500, 10.9 becomes 10,
        // classes or directions left out become 0, and the dedicated lines repeat load's 30 and
        // 40.
        List<string> lines = Policy("{'total':{'download_bps':1000,'upload_bps':'500'},'classes':{'game':{'download_bps':10.9},'load':{'download_bps':30,'upload_bps':40}}}", "[]", "[]");
        Assert.Equal(new[] { "# AX traffic policy v1", "total_download_bps=1000", "total_upload_bps=500", "game_download_bps=10", "game_upload_bps=0", "download_download_bps=0", "download_upload_bps=0", "load_download_bps=30", "load_upload_bps=40", "dedicated_download_bps=30", "dedicated_upload_bps=40" }, lines);
    }

    [Fact]
    public void TrafficRulesWithAnUnknownClassOrASeparatorAreSkipped() {
        // ' Game ' is trimmed and lowercased and so are type and value; 'vip' is not a known
        // class, and a value containing '|', the field separator, drops its rule.
        List<string> lines = Policy("{}", "[{'traffic_class':' Game ','type':'Domain','value':'Example.COM'},{'traffic_class':'vip','type':'domain','value':'a.example'},{'traffic_class':'direct','type':'ip','value':'203.0.113.5|x'}]", "[]");
        Assert.Equal(new[] { "rule=game|domain|example.com" }, lines.Where(line => line.StartsWith("rule=")));
    }

    [Fact]
    public void DynamicRoutesNeedAnIndexFromFourToElevenAndAValidTransport() {
        // Index 4 is kept, 3 and 12 lie outside four to eleven, and 11 fails on its short
        // password; within route 4 only the UDP rule appears, lowercased.
        string routes = "[{'route_index':4,'transport':" + Transport + ",'rules':[{'type':'UDP','value':'203.0.113.5:3074'},{'type':'domain','value':'a.example'}]},"
            + "{'route_index':3,'transport':" + Transport + "},{'route_index':12,'transport':" + Transport + "},"
            + "{'route_index':11,'transport':{'protocol':'ax-tunnel-v1','endpoint':'relay.example:443','password':'short'}}]";
        List<string> lines = Policy("{}", "[]", routes);
        Assert.Equal(new[] { "#AX_DYNAMIC_GAME_ROUTE=4|relay.example:443|abcdefghijklmnopqrstuvwx", "#AX_DYNAMIC_GAME_RULE=4|udp|203.0.113.5:3074" }, lines.Where(line => line.StartsWith("#AX_DYNAMIC")));
    }

    [Fact]
    public void RelayTargetsDefaultToAnyAndOneMalformedEntryRejectsTheList() {
        // With an empty list and true, the single entry any@* is returned.
        Assert.Equal(new[] { "any@*" }, (List<string>)Call("ValidateRelayTargets", new ArrayList(), true));
        // Entries are trimmed and lowercased, and the fourth duplicates the first after that and
        // is dropped while order is kept.
        Assert.Equal(new[] { "udp@host.example:53", "cidr@10.0.0.0/8", "domain@*.cdn.example" }, (List<string>)Call("ValidateRelayTargets", new ArrayList { " UDP@Host.example:53", "cidr@10.0.0.0/8", "domain@*.cdn.example", "udp@host.example:53" }, true));
        // "relay.example" has no kind@ prefix, so the whole list gives null rather than a
        // shortened list.
        Assert.Null(Call("ValidateRelayTargets", new ArrayList { "tcp@relay.example:443", "relay.example" }, false));
    }

    [Fact]
    public void LogTextHasSecretsEndpointsAndBearerTokensRedacted() {
        // Values after token= and Bearer, and the endpoint after relay_endpoint:, are replaced,
        // while the surrounding words and punctuation stay.
        Assert.Equal("login token=[redacted], relay_endpoint: [network-redacted] header Bearer [redacted] done", Call("PublicLogText", "login token=abc123, relay_endpoint: 203.0.113.5:443 header Bearer eyJ.a-b_c done"));
    }

    [Fact]
    public void ALargeLogIsCutToItsLastMebibyteFromALineStart() {
        string path = Path.GetTempFileName();
        StringBuilder log = new StringBuilder();
        // Each entry is exactly 20 characters, 6 + 7 digits + 7, and 471860 of them make about
        // nine mebibytes.
        for (int index = 0; index < 9 * 1024 * 1024 / 20 + 1; index++) log.Append("entry ").Append(index.ToString("D7")).Append(" xxxxx\n");
        File.WriteAllText(path, log.ToString());
        Call("ScrubLogFile", path);
        string kept = File.ReadAllText(path);
        Assert.True(kept.Length < 1024 * 1024);
        // 1024*1024/20 = 52428 whole lines, 1048560 characters, fit under one mebibyte, so the cut
        // falls on a line start and keeps no partial line.
        Assert.Equal(1024 * 1024 / 20, kept.Split('\n').Length - 1);
        Assert.All(kept.TrimEnd('\n').Split('\n'), line => Assert.Matches("^entry [0-9]{7} xxxxx$", line));
        // The newest entry survives the cut.
        Assert.EndsWith(log.ToString().Substring(log.Length - 20), kept);
    }

    [Fact]
    public void ASmallLogWithASecretIsRewrittenRedacted() {
        string path = Path.GetTempFileName();
        // A small file is rewritten in place with only the password value replaced.
        File.WriteAllText(path, "2026-08-01T00:00:00 sign-in password=hunter2\n");
        Call("ScrubLogFile", path);
        Assert.Equal("2026-08-01T00:00:00 sign-in password=[redacted]\n", File.ReadAllText(path));
    }

    /// <summary>
    /// Parsing needs a literal address and an in-range port: no port, a host name, or port 70000
    /// fail, and a bracketed IPv6 address parses.
    /// </summary>
    [Theory]
    [InlineData("203.0.113.5", false, false)]
    [InlineData("game.example:443", false, false)]
    [InlineData("203.0.113.5:70000", false, false)]
    [InlineData("[2001:db8::1]:443", true, true)]
    [InlineData("8.8.8.8:53", true, true)]
    [InlineData("127.0.0.1:18080", true, true)]
    [InlineData("100.100.0.1:5000", true, true)]
    [InlineData("172.32.0.1:80", true, false)]
    public void RuntimeEndpointsMustBeLiteralAndPublic(string value, bool parses, bool ignored) {
        // The second and third elements receive the out values through reflection; the third is
        // the port.
        object[] args = { value, null, 0 };
        Assert.Equal(parses, Call("TryParseRuntimeEndpoint", args));
        // The port is the text after the last colon, so "[2001:db8::1]:443" gives 443.
        if (parses) Assert.Equal(value.Substring(value.LastIndexOf(':') + 1), args[2].ToString());
        if (parses) Assert.Equal(ignored, Call("IsIgnoredRuntimeTarget", value));
    }

    [Theory]
    [InlineData(" Foo ", "foo.exe")]
    [InlineData("/games/Game.EXE", "game.exe")]
    [InlineData("  ", "")]
    public void ProcessImageNamesAreLowercaseExeFileNames(string value, string expected) { Assert.Equal(expected, Call("NormalizeProcessImageName", value)); }

    [Theory]
    [InlineData(" GAME ", "game")]
    [InlineData("dedicated", "dedicated")]
    [InlineData("download", "download")]
    [InlineData("client", "load")]
    [InlineData("vip", "")]
    public void RouteClassesMapOntoTheFourCoreClasses(string lineType, string expected) { Assert.Equal(expected, Call("NormalizeRouteClass", lineType)); }

    [Theory]
    [InlineData("udp", "gameupdater.exe", "203.0.113.5:3074", "download")]
    [InlineData("tcp", "foo.exe", "cdn.example:443", "download")]
    [InlineData("tcp", "launcher.exe", "203.0.113.5:443", "client")]
    [InlineData("udp", "foo.exe", "203.0.113.5:3074", "match")]
    [InlineData("udp", "foo.exe", "203.0.113.5:443", "unknown")]
    [InlineData("tcp", "foo-win64-shipping.exe", "203.0.113.5:443", "match")]
    public void ObservationPhasesFollowNameTargetAndProtocol(string type, string processName, string value, string expected) { Assert.Equal(expected, Call("InferObservationPhase", type, processName, value)); }
}
