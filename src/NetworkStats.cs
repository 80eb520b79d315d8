using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using UnityEngine;

namespace ValPerfMonitor;

// Who is sending what to the server, and at what cost.
//
// The object phases we already have (ZDOMan/Rpc/Instantiate/Destroy) say which part of the *game*
// is busy, but stop at the connection: nothing tells a modder that *their* mod is the one that
// floods the server with per-tick RPCs.
//
// ZRpc knows neither the name nor the owner of an RPC. It sends and hands over a 32-bit hash of
// the name, and the methods are keyed by that same hash (StringExtensionMethods.GetStableHashCode).
// So the name is recovered from known names and from the code, and the owner from the handler:
// RegisterRPC stores the real delegate under the hash, and once per RPC we look up the method of
// that delegate and ask which assembly it is declared in.
//
//  - Outgoing routed RPCs go through ZRoutedRpc.InvokeRoutedRPC(..., methodName, ...), so hooking
//    it counts them by name; their bytes are counted in RouteRPC, once per peer they go to.
//  - Outgoing peer RPCs all go through ZRpc.Invoke(string, params object[]); their size is read
//    from ZRpc's m_pkg after the call.
//  - Incoming is read where the handler is found: HandleRoutedRPC(data) for routed calls, and
//    HandlePackage (hash first) for peer calls. Both the name and the wire size are known there.
//
// Counting happens only while Recording is set, on the main thread. The panel and the downloads
// ask for snapshots (entries/top/summary/interval CSV). The per-interval counts feed the interval
// rows and are reset after each write.
internal sealed class NetworkStats
{
    private static NetworkStats _instance;

    public bool Attached;
    public bool Recording;

    /// <summary>
    /// These hold sums of SampleConnection's readings, not averages. The exports divide them by the
    /// sample count.
    /// </summary>
    public double IvOutBytesSec;
    public double IvInBytesSec;
    public double IvPing;
    public int IvSamples;
    public double TotOutBytesSec;
    public double TotInBytesSec;
    public double TotPing;
    public int TotSamples;
    /// <summary>
    /// The peer count from the most recent sample.
    /// </summary>
    public int Peers;

    public const string IntervalHeader = "time,session_s,kind,name,owner,sent_per_s,sent_kb_per_s,handled_per_s,received_kb_per_s\n";

    // -------------------- From the game, with nothing but the game present --------------------

    // Hash -> method name. Built once: the RPCs the game and its network code register are under
    // a hash of a name that is compiled into Valheim, so it is stable across runs.
    private static Dictionary<int, string> _hints;
    private static readonly string[] KnownNames =
    {
        "ZDOData","RoutedRPC","PeerInfo","ClientHandshake","ServerHandshake","NetTime","PlayerList",
        "AdminList","HistoricalPlayerList","ServerSyncedPlayerData","Disconnect","Error","Kicked",
        "RemotePrint","SavePlayerProfile","CharacterID","PlayerID","RPC_ValidatedSimulationDistance",
        "RPC_RequestValidSimulationDistance","RPC_PeerRealtimeMultiplaying","ServerSync VersionCheck",
        "DestroyZDO","RequestZDO"
    };

    // -------------------- Naming, with the code to hand --------------------

    // Hash -> (method name, owner), recovered from the CIL of the loaded DLLs. A name an RPC is
    // registered or sent under is usually an ldstr somewhere in the code that uses it.
    // GetStableHashCode has no seed and no salt, so these are the very numbers on the wire.
    // Entries whose name starts with "#" are the ones no known name matched.
    private static readonly Dictionary<int, (string name, string owner)> _codeNames = new();
    /// <summary>
    /// Read and written only in NameFromCode, on the main thread, so it takes no lock.
    /// </summary>
    private static readonly HashSet<int> _codeTried = new();
    private static float _codeScanAt = -10000f;
    /// <summary>
    /// Cleared by the background thread and read on the main thread.
    /// </summary>
    private static volatile bool _codeScanRunning;
    private const float CodeScanGapSeconds = 600f;

    /// <summary>Names and owners for entries that lack them, from the string literals in the
    /// game's DLL and the mods' DLLs. Known results are applied at once; unknown hashes are
    /// looked up by a background scan, at most once each and at most every
    /// <see cref="CodeScanGapSeconds"/>. <see cref="_registry"/> can be null in the tests.</summary>
    public void NameFromCode(float now)
    {
        // Hash 0 is the ping entry, which is always named and owned, so it is never looked up.
        var unnamed = Entries.Where(e => e.Hash != 0 && (e.Name.StartsWith("#") || string.IsNullOrEmpty(e.Owner))).ToList();
        if (unnamed.Count == 0) return;
        var wanted = new HashSet<int>();
        // _codeNames is locked because the scan thread writes to it.
        lock (_codeNames)
            foreach (var e in unnamed)
                if (_codeNames.TryGetValue(e.Hash, out var known))
                {
                    // Only the missing parts are filled in. A name from a hint or from a by-name
                    // send is kept.
                    if (e.Name.StartsWith("#")) e.Name = known.name;
                    if (string.IsNullOrEmpty(e.Owner)) e.Owner = known.owner;
                }
                else if (!_codeTried.Contains(e.Hash)) wanted.Add(e.Hash);
        // _codeScanAt starts at -10000, so the first call is never held back. For example, at now
        // = 0 the gap is 10000 s, which is at least 600.
        if (wanted.Count == 0 || _codeScanRunning || now - _codeScanAt < CodeScanGapSeconds) return;
        _codeScanAt = now;
        // Hashes are marked as tried before the scan, so one that no DLL names is never looked up
        // again in this process.
        _codeTried.UnionWith(wanted);
        // Counted before the thread starts, because ScanCode removes every hash it finds from
        // wanted.
        var looking = wanted.Count;
        _codeScanRunning = true;
        // The list of DLLs and their owners is built here, on the main thread; only the reading
        // of the DLLs happens in the background.
        var files = CodeFiles();
        var log = _log;
        // _codeScanRunning stays true until the scan ends, so no second scan starts on the same entries.
        new Thread(() =>
        {
            try
            {
                var (named, unreadable, firstError) = ScanCode(files, wanted);
                log.LogInfo($"Network message names: {named} of {looking} unnamed or ownerless messages found in the code of {files.Count} DLLs"
                    + (unreadable > 0 ? $"; {unreadable} DLLs could not be read ({firstError})." : "."));
            }
            catch (Exception e)
            {
                log.LogWarning($"Network message names: the code scan failed ({e.GetType().Name}: {e.Message}); messages keep their numbers.");
            }
            finally { _codeScanRunning = false; }
        })
        { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "ValPerfMonitor names" }.Start();
    }

    /// <summary>Main thread: Valheim, and every DLL in the plugin folder, once each, named by the mod.</summary>
    private List<(string file, string owner)> CodeFiles()
    {
        var folder = Path.GetFullPath(Paths.PluginPath);
        var files = new List<(string file, string owner)>();
        var game = typeof(ZNet).Assembly;
        // Valheim comes first. ScanCode removes a hash at its first match, so a literal in the
        // game's DLL claims the name and the "Valheim" owner before any mod that uses the same
        // string.
        foreach (var a in new[] { game }.Concat(AppDomain.CurrentDomain.GetAssemblies().Where(x => x != game)))
            try
            {
                var path = a.IsDynamic ? null : a.Location;
                // Dynamic assemblies have no file. Paths are compared without case, so the same
                // file is read only once.
                if (string.IsNullOrEmpty(path) || files.Any(f => string.Equals(f.file, path, StringComparison.OrdinalIgnoreCase))) continue;
                if (a == game) files.Add((path, "Valheim"));
                else if (Path.GetFullPath(path).StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                {
                    var name = a.GetName().Name; // resolved here, on the main thread, not in ScanCode
                    // If the registry is absent or throws, the owner is the assembly's simple
                    // name.
                    try { if (_registry != null) name = _registry.Resolve(a, null).Name; } catch { }
                    files.Add((path, name));
                }
            }
            catch { }
        return files;
    }

    /// <summary>A background thread. No Unity, no shared state but <see cref="_codeNames"/>;
    /// every method body is walked for its string literals, and a match is filed under the
    /// owner of the DLL it was found in.</summary>
    private static (int named, int unreadable, string firstError) ScanCode(List<(string file, string owner)> files, HashSet<int> wanted)
    {
        var named = 0;
        var unreadable = 0;
        var firstError = "";
        foreach (var (file, owner) in files)
        {
            // Stops reading DLLs once every wanted hash has been named.
            if (wanted.Count == 0) break;
            try
            {
                using var module = ModuleDefinition.ReadModule(file, new ReaderParameters { ReadSymbols = false });
                foreach (var type in module.GetTypes())
                    foreach (var m in type.Methods)
                        if (m.HasBody)
                            foreach (var i in m.Body.Instructions)
                                if (i.OpCode.Code == Code.Ldstr)
                                    if (i.Operand is string s && s.Length is > 0 and <= 100)
                                    {
                                        var h = s.GetStableHashCode();
                                        // Only the first literal with this hash is filed. Later
                                        // DLLs can't overwrite it, because the hash is no longer
                                        // wanted.
                                        if (wanted.Remove(h))
                                        {
                                            lock (_codeNames) _codeNames[h] = (s, owner);
                                            named++;
                                        }
                                    }
            }
            catch (Exception e)
            {
                // Every unreadable DLL is counted, but only the first one's error is reported.
                if (unreadable++ == 0) firstError = Path.GetFileName(file) + ": " + e.GetType().Name + ": " + e.Message;
            }
        }
        return (named, unreadable, firstError);
    }

    /// <summary>Call once per process (the methods must not be patched twice).</summary>
    public void Attach(Harmony harmony)
    {
        if (Attached) return;
        Attached = true;
        var n = 0;
        // Outgoing, routed: one hook covers every sender (all in-game sends go via InvokeRoutedRPC).
        n += Patch(harmony, AccessTools.Method(typeof(ZRoutedRpc), nameof(ZRoutedRpc.InvokeRoutedRPC),
            new[] { typeof(long), typeof(ZDOID), typeof(string), typeof(object[]) }), nameof(RoutedSendPrefix), null);
        // Outgoing bytes, routed: the package size times the peers it goes to.
        n += Patch(harmony, AccessTools.Method(typeof(ZRoutedRpc), "RouteRPC"), nameof(RouteRpcPrefix), null);
        // Incoming, routed: every routed message, once.
        n += Patch(harmony, AccessTools.Method(typeof(ZRoutedRpc), nameof(ZRoutedRpc.HandleRoutedRPC)), nameof(RoutedHandlePrefix), null);
        // Outgoing, peer: every send by method name.
        n += Patch(harmony, AccessTools.Method(typeof(ZRpc), nameof(ZRpc.Invoke), new[] { typeof(string), typeof(object[]) }),
            nameof(PeerSendPrefix), nameof(PeerSendPostfix));
        // Incoming, peer: the handler is found in HandlePackage, hash first.
        n += Patch(harmony, AccessTools.Method(typeof(ZRpc), "HandlePackage"), nameof(PeerHandlePrefix), null);
        // Each hook that is missing leaves its kind of message or byte count at zero.
        if (n < 5) _log.LogWarning($"Network tracking: only {n} of 5 hooks attached (the game's network code changed); some messages are not counted.");
    }

    /// <summary>Hooks for the join window: handled counts only, no send hooks, counted into the
    /// instance created with <c>join</c> set.</summary>
    public void AttachJoin(Harmony harmony)
    {
        var n = 0;
        n += Patch(harmony, AccessTools.Method(typeof(ZRoutedRpc), nameof(ZRoutedRpc.HandleRoutedRPC)), nameof(JoinRoutedHandlePrefix), null);
        n += Patch(harmony, AccessTools.Method(typeof(ZRpc), "HandlePackage"), nameof(JoinPeerHandlePrefix), null);
        if (n < 2) _log.LogDebug($"Join traffic: only {n} of 2 hooks attached.");
    }
    private static bool OnMainThread => Thread.CurrentThread.ManagedThreadId == Probe.MainThreadId;
    /// <summary>
    /// The join hooks count without checking Recording. They only need a join instance and the main
    /// thread.
    /// </summary>
    private static void JoinRoutedHandlePrefix(ZRoutedRpc __instance, ZRoutedRpc.RoutedRPCData data)
    { if (_join != null && data != null && OnMainThread) _join.CountRoutedHandled(__instance, data); }
    private static void JoinPeerHandlePrefix(ZRpc __instance, ZPackage package)
    { if (_join != null && package != null && OnMainThread) _join.CountPeerHandled(__instance, package); }

    /// <summary>Kilobytes received in peer messages since the last reset.</summary>
    public double PeerReceivedKb
    {
        // A total since the last ResetCapture. IntervalRows does not clear it.
        get { var b = 0L; foreach (var e in _peer.Values) b += e.RecvBytes; return b / 1024.0; }
    }

    private int Patch(Harmony harmony, MethodBase target, string prefix, string postfix)
    {
        // The method was not found under this name or signature, so it counts as not attached.
        if (target == null) return 0;
        try
        {
            // Already patched by this Harmony instance with one of our methods: counts as attached.
            var info = Harmony.GetPatchInfo(target);
            // A prefix or postfix of ours from the same Harmony id is already there, so the method
            // is not patched twice.
            if (info != null && info.Prefixes.Concat(info.Postfixes).Any(x => x.owner == harmony.Id && x.PatchMethod?.DeclaringType == typeof(NetworkStats))) return 1;
            harmony.Patch(target,
                prefix == null ? null : new HarmonyMethod(typeof(NetworkStats), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(NetworkStats), postfix));
            return 1;
        }
        catch (Exception e) { _log.LogDebug($"Network hook on {target.Name} failed: {e.Message}"); return 0; }
    }

    // Only count while a capture is recording, and only on the main thread.
    private static bool Active => _instance != null && _instance.Recording && Thread.CurrentThread.ManagedThreadId == Probe.MainThreadId;

    private static void RoutedSendPrefix(string methodName)
    {
        if (!Active || methodName == null) return;
        var e = _instance.RoutedByName(methodName);
        e.SentCalls++; e.IvSentCalls++;
    }

    private static void RouteRpcPrefix(ZRoutedRpc __instance, ZRoutedRpc.RoutedRPCData rpcData)
    {
        if (!Active || rpcData == null) return;
        // If the m_peers field could not be found, no routed bytes are counted.
        var peers = RoutedPeers != null ? RoutedPeers(__instance) : null;
        var p = peers == null ? 0 : peers.Count;
        // With no peers nothing is sent, and no entry is created.
        if (p == 0) return;
        // Size per peer times the number of peers. For example, a 200-byte broadcast with 4 peers
        // counts 800 bytes, and a targeted call of the same size counts 200.
        if (rpcData.m_targetPeerID != 0) p = 1; // a targeted call goes to one peer
        var bytes = (long)(rpcData.m_parameters?.Size() ?? 0) * p;
        var e = _instance.Routed(rpcData.m_methodHash);
        e.SentBytes += bytes; e.IvSentBytes += bytes;
    }

    private static void RoutedHandlePrefix(ZRoutedRpc __instance, ZRoutedRpc.RoutedRPCData data)
    {
        if (!Active || data == null) return;
        _instance.CountRoutedHandled(__instance, data);
    }
    private void CountRoutedHandled(ZRoutedRpc rpc, ZRoutedRpc.RoutedRPCData data)
    {
        var e = Routed(data.m_methodHash);
        var bytes = (long)(data.m_parameters?.Size() ?? 0);
        e.RecvCalls++; e.IvRecvCalls++;
        e.RecvBytes += bytes; e.IvRecvBytes += bytes;
        if (!e.OwnerTried) ResolveRouted(e, rpc, data);
    }

    /// <summary>
    /// Decided before the call, so the postfix counts only the sends that started while recording
    /// and connected.
    /// </summary>
    private static void PeerSendPrefix(ZRpc __instance, out bool __state)
        => __state = Active && __instance.IsConnected();

    private static void PeerSendPostfix(ZRpc __instance, string method, bool __state)
    {
        // RpcPkg is null when the m_pkg field could not be found. Then no peer sends are counted.
        if (!__state || method == null || RpcPkg == null) return; // __state: true only when recording, connected and on the main thread
        var e = _instance.PeerByName(method);
        // Size of what is actually on the wire: ZRpc has already packed the arguments and added
        // the hash in front of them.
        var bytes = (long)(RpcPkg(__instance)?.Size() ?? 0);
        e.SentCalls++; e.IvSentCalls++;
        e.SentBytes += bytes; e.IvSentBytes += bytes;
        if (!e.OwnerTried) _instance.ResolvePeer(e, __instance);
    }

    private static void PeerHandlePrefix(ZRpc __instance, ZPackage package)
    {
        if (!Active || package == null) return;
        _instance.CountPeerHandled(__instance, package);
    }
    private void CountPeerHandled(ZRpc rpc, ZPackage package)
    {
        int hash;
        // The hash is read and the position is put back in the finally block, which runs before
        // the early return too, so HandlePackage still reads from where it started. A package too
        // short to hold a hash is not counted at all.
        var start = package.GetPos();
        try { hash = package.ReadInt(); }
        catch { return; }
        finally { package.SetPos(start); }
        var e = Peer(hash);
        // This is the whole package, hash included, not just the arguments.
        long bytes = package.Size();
        e.RecvCalls++; e.IvRecvCalls++;
        e.RecvBytes += bytes; e.IvRecvBytes += bytes;
        if (!e.OwnerTried) ResolvePeer(e, rpc);
    }

    // -------------------- Lookup --------------------

    private static readonly AccessTools.FieldRef<ZRpc, ZPackage> RpcPkg = Safe(() => AccessTools.FieldRefAccess<ZRpc, ZPackage>("m_pkg"));
    private static readonly FieldInfo RpcFunctions = AccessTools.Field(typeof(ZRpc), "m_functions");
    // Hash -> handler of a routed message, as RegisterRPC stores it.
    private static readonly FieldInfo RoutedFunctions = AccessTools.Field(typeof(ZRoutedRpc), "m_functions");
    // Hash -> handler registered on a network object, for routed messages sent to that object.
    private static readonly FieldInfo ViewFunctions = AccessTools.Field(typeof(ZNetView), "m_functions");
    private static readonly AccessTools.FieldRef<ZRoutedRpc, List<ZNetPeer>> RoutedPeers
        = Safe(() => AccessTools.FieldRefAccess<ZRoutedRpc, List<ZNetPeer>>("m_peers"));

    private static T Safe<T>(Func<T> f) where T : class { try { return f(); } catch { return null; } }

    private readonly ModRegistry _registry;
    private readonly ManualLogSource _log;
    public NetworkStats(ModRegistry registry, ManualLogSource log, bool join = false)
    {
        _registry = registry; _log = log;
        // Each constructor call replaces the static it sets, so the hooks count into the instance
        // created last of each kind.
        if (join) _join = this; else _instance = this;
    }
    /// <summary>The instance the join hooks count into (hooks are process-wide).</summary>
    private static NetworkStats _join;

    /// <summary>Entries keyed by hash; the by-name maps point at the same entries, so a message
    /// counted by name and by hash is one row.</summary>
    private readonly Dictionary<int, Entry> _routed = new();
    private readonly Dictionary<string, Entry> _routedByName = new();
    private readonly Dictionary<int, Entry> _peer = new();
    private readonly Dictionary<string, Entry> _peerByName = new();

    internal sealed class Entry
    {
        public string Kind, Name, Owner;
        public int Hash;
        public bool OwnerTried;
        public long SentCalls, SentBytes, RecvCalls, RecvBytes;
        public long IvSentCalls, IvSentBytes, IvRecvCalls, IvRecvBytes;
    }

    /// <summary>The known name for a hash, or null if this hash means nothing known.</summary>
    private string Hint(int hash)
    {
        // Built once per process by whichever instance calls first. Plugins that load later are
        // not added. If _registry is null, the catch leaves only KnownNames.
        if (_hints == null)
        {
            _hints = new();
            foreach (var n in KnownNames) _hints[n.GetStableHashCode()] = n;
            // The names plugins use with ServerSync: "<plugin guid or name> ConfigSync".
            try
            {
                foreach (var p in _registry.Visible.Where(m => m.IsPlugin))
                    foreach (var g in new[] { p.Guid, p.Name })
                        if (!string.IsNullOrEmpty(g)) _hints[(g + " ConfigSync").GetStableHashCode()] = g + " ConfigSync";
            }
            catch { }
        }
        if (_hints.TryGetValue(hash, out var name)) return name;
        // This can run while a scan is still writing.
        lock (_codeNames) return _codeNames.TryGetValue(hash, out var codeName) ? codeName.name : null;
    }

    private Entry Routed(int hash)
    {
        if (!_routed.TryGetValue(hash, out var e)) { e = new Entry { Kind = "routed", Hash = hash, Name = Hint(hash) ?? "#" + hash, Owner = "" }; _routed[hash] = e; }
        return e;
    }
    // Interned by name, so a message that is also sent by hash is one row with both counts.
    private Entry RoutedByName(string name)
    {
        // Repeat sends skip hashing the name.
        if (_routedByName.TryGetValue(name, out var e)) return e;
        e = Routed(name.GetStableHashCode());
        // Only the "#<hash>" placeholder is replaced by the sent name.
        if (e.Name.StartsWith("#")) e.Name = name;
        _routedByName[name] = e;
        return e;
    }
    private Entry Peer(int hash)
    {
        // Hash 0 is named "(ping)" and owned by "Valheim" without any lookup.
        if (!_peer.TryGetValue(hash, out var e)) { e = new Entry { Kind = "peer", Hash = hash, Name = hash == 0 ? "(ping)" : Hint(hash) ?? "#" + hash, Owner = hash == 0 ? "Valheim" : "" }; _peer[hash] = e; }
        return e;
    }
    private Entry PeerByName(string name)
    {
        if (_peerByName.TryGetValue(name, out var e)) return e;
        e = Peer(name.GetStableHashCode());
        // Only the "#<hash>" placeholder is replaced by the sent name.
        if (e.Name.StartsWith("#")) e.Name = name;
        _peerByName[name] = e;
        return e;
    }

    // Owner of a routed message: the handler in ZRoutedRpc's table, or, for a message sent to a
    // network object, the handler registered on that object's view.
    private void ResolveRouted(Entry e, ZRoutedRpc rpc, ZRoutedRpc.RoutedRPCData data)
    {
        e.OwnerTried = true;
        try
        {
            object holder = null;
            // A call with no target object uses ZRoutedRpc's own table.
            if (data.m_targetZDO.IsNone()) holder = Handler(RoutedFunctions, rpc, e.Hash);
            else
            {
                var zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
                var view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                if (view != null) holder = Handler(ViewFunctions, view, e.Hash);
                else e.OwnerTried = false; // the object is not there yet; tried again on the next call
            }
            // No handler under this hash: the owner stays empty.
            if (holder != null) e.Owner = OwnerOf(holder);
        }
        catch { }
    }

    private void ResolvePeer(Entry e, ZRpc rpc)
    {
        e.OwnerTried = true;
        try { var h = Handler(RpcFunctions, rpc, e.Hash); if (h != null) e.Owner = OwnerOf(h); }
        catch { }
    }

    // The handler stored under the hash in the given table, or null.
    private static object Handler(FieldInfo table, object o, int hash)
    {
        if (table == null || o == null || !(table.GetValue(o) is IDictionary d) || !d.Contains(hash)) return null;
        return d[hash];
    }

    // The holder keeps the registered delegate in m_action; the assembly that declares the
    // delegate's method is the owner. Valheim's own handlers say "Valheim".
    private string OwnerOf(object holder)
    {
        var f = holder.GetType().GetField("m_action", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // The holder has no m_action delegate, or the delegate has no method: the owner stays "".
        if (!(f?.GetValue(holder) is Delegate d) || d.Method == null) return "";
        var asm = d.Method.DeclaringType?.Assembly;
        if (asm == null) return "";
        // Handlers declared in the game's assembly are reported as "Valheim".
        if (asm == typeof(ZNet).Assembly) return "Valheim";
        return _registry.Resolve(asm, null).Name;
    }

    // -------------------- Snapshots for CSV export --------------------

    public IEnumerable<Entry> Entries => _routed.Values.Concat(_peer.Values);

    /// <summary>Clears all message counts and connection samples.</summary>
    public void ResetCapture()
    {
        // Entries are kept with their names and owners, and only the counts are zeroed. Owners
        // already tried are not looked up again.
        foreach (var e in Entries) e.SentCalls = e.SentBytes = e.RecvCalls = e.RecvBytes = e.IvSentCalls = e.IvSentBytes = e.IvRecvCalls = e.IvRecvBytes = 0L;
        IvOutBytesSec = IvInBytesSec = IvPing = 0d; IvSamples = 0;
        TotOutBytesSec = TotInBytesSec = TotPing = 0d; TotSamples = 0;
    }
    public void SampleConnection()
    {
        try
        {
            var zn = ZNet.instance;
            if (zn == null) return;
            zn.GetNetStats(out _, out _, out int ping, out float outPs, out float inPs);
            Peers = zn.GetPeerConnections();
            IvOutBytesSec += outPs; IvInBytesSec += inPs; IvPing += ping; IvSamples++;
            TotOutBytesSec += outPs; TotInBytesSec += inPs; TotPing += ping; TotSamples++;
        }
        catch { }
    }

    /// <summary>The interval's counts as per-second CSV rows in the columns of
    /// <see cref="IntervalHeader"/>; <paramref name="prefix"/> supplies the time columns. One
    /// connection row carries the average KB/s sent and received, then one row per message,
    /// busiest first. The interval's counts are reset afterwards.</summary>
    public string IntervalRows(string prefix, double seconds)
    {
        var sb = new StringBuilder();
        // Keeps the per-second division finite for a zero or negative interval. For 0 s, 50 calls
        // become 50000.00 per second.
        var s = Math.Max(0.001, seconds);
        if (IvSamples > 0)
            sb.Append(prefix).Append("connection,(all traffic),,,")
              .Append(Csv.F(IvOutBytesSec / IvSamples / 1024.0, "0.00")).Append(",,")
              .Append(Csv.F(IvInBytesSec / IvSamples / 1024.0, "0.00")).Append('\n');
        foreach (var e in Entries.Where(x => x.IvSentCalls + x.IvRecvCalls > 0).OrderByDescending(x => x.IvSentCalls + x.IvRecvCalls))
            sb.Append(prefix).Append(e.Kind).Append(',').Append(Csv.Q(e.Name)).Append(',').Append(Csv.Q(e.Owner)).Append(',')
              .Append(Csv.F(e.IvSentCalls / s, "0.00")).Append(',').Append(Csv.F(e.IvSentBytes / s / 1024.0, "0.000")).Append(',')
              .Append(Csv.F(e.IvRecvCalls / s, "0.00")).Append(',').Append(Csv.F(e.IvRecvBytes / s / 1024.0, "0.000")).Append('\n');
        // The counts are cleared after the rows are built, so a second call for the same interval
        // gets only the connection row, if any.
        foreach (var e in Entries) e.IvSentCalls = e.IvSentBytes = e.IvRecvCalls = e.IvRecvBytes = 0;
        IvOutBytesSec = IvInBytesSec = IvPing = 0; IvSamples = 0;
        return sb.ToString();
    }

    /// <summary>The session so far, ranked like the panel. Totals, not per-second: the per-second
    /// version of this is <see cref="IntervalRows"/>, and it resets itself.</summary>
    public string SummaryCsv(double seconds)
    {
        var s = Math.Max(0.001, seconds);
        var sb = new StringBuilder();
        sb.Append("kind,name,owner,sent,sent_per_s,sent_kb,handled,handled_per_s,received_kb\n");
        if (TotSamples > 0)
            sb.Append("connection,(all traffic; average KB/s),,,,")
              .Append(Csv.F(TotOutBytesSec / TotSamples / 1024.0, "0.00")).Append(",,,")
              .Append(Csv.F(TotInBytesSec / TotSamples / 1024.0, "0.00")).Append('\n');
        foreach (var e in Top(int.MaxValue))
            sb.Append(e.Kind).Append(',').Append(Csv.Q(e.Name)).Append(',').Append(Csv.Q(e.Owner)).Append(',')
              .Append(e.SentCalls).Append(',').Append(Csv.F(e.SentCalls / s, "0.00")).Append(',').Append(Csv.F(e.SentBytes / 1024.0, "0.0")).Append(',')
              .Append(e.RecvCalls).Append(',').Append(Csv.F(e.RecvCalls / s, "0.00")).Append(',').Append(Csv.F(e.RecvBytes / 1024.0, "0.0")).Append('\n');
        return sb.ToString();
    }

    /// <summary>Busiest first: that is the same list the panel draws (send + handle).</summary>
    public IEnumerable<Entry> Top(int n)
        => Entries.Where(x => x.SentCalls + x.RecvCalls > 0)
            .OrderByDescending(x => x.SentCalls + x.RecvCalls).ThenBy(x => x.Name).Take(n);
}
