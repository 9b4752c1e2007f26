// INodeRegistry implementation — hot-reload DLL scanner.
// Scans a directory for assemblies containing INode types,
// loads them, and provides the factory pattern for execution.

using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using Aperture.Core;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Runtime;

/// <summary>
/// Thread-safe registry for loadable node types.
/// Supports nodes from any hot-reloadable source — the main RhinoMCP DLL,
/// future standalone node DLLs, or loose assemblies in a protected directory.
/// Uses collectible AssemblyLoadContexts for per-DLL isolation and true unloading.
/// </summary>
/// <remarks>
/// Node libraries are discovered by CONTENT, not by name. A managed assembly
/// with no <c>NodeGraph.*.dll</c> file name is still a node library if it
/// carries any Aperture node type. See <see cref="NodeAssemblyProbe" /> for the rule.
/// </remarks>
public sealed class NodeRegistry : INodeRegistry, IDisposable
{
    private FileSystemWatcher? _watcher;
    private string? _watchedDirectory;
    private string? _stagingDirectory;
    private Timer? _debounceTimer;
    private FileSystemWatcher? _stagingWatcher;

    private readonly object _lock = new();
    /// <summary>
    /// Type ids compare case-insensitively. The dllKey-keyed maps (_contexts, _dllTypeIds,
    /// _dllPaths, _lazyDlls) use the default ordinal comparer, so dllKeys differing only in case
    /// are distinct there.
    /// </summary>
    private readonly Dictionary<string, Func<INode>> _factories = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, NodeComponentDescriptor> _descriptors = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AssemblyLoadContext> _contexts = new();
    private readonly Dictionary<string, HashSet<string>> _dllTypeIds = new();
    private readonly Dictionary<string, string> _dllPaths = new();
    private readonly Dictionary<string, string> _typeIdToDll = new(StringComparer.OrdinalIgnoreCase);

    // DLLs whose descriptors were registered from cache only — their full
    // assemblies have not been loaded into an AssemblyLoadContext yet. The
    // factory for each of these typeIds materializes the DLL on first call.
    // Key is the dllKey used in _contexts/_dllTypeIds (basename or full path).
    private readonly HashSet<string> _lazyDlls = new();

    // Module-supplied node library directories scanned on top of the host's
    // watched directory — see LoadNodeDirectory. Kept so a module reload can
    // withdraw its directory's types before re-scanning it.
    private readonly HashSet<string> _extraNodeDirs = new(StringComparer.OrdinalIgnoreCase);

    // Debounce: accumulate pending reloads and flush after a quiet period
    private readonly Dictionary<string, DateTime> _pendingReloads = new();
    /// <summary>
    /// Kept separate from _lock so file events only contend with the flush, never with registry
    /// lookups.
    /// </summary>
    private readonly object _reloadLock = new();

    // Single-owner ledger: type id -> the provider that claimed it.
    private readonly Dictionary<string, string> _provisionOwner = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _provisionConflicts = new();

    /// <summary>The directory scanned by <see cref="LoadFromDirectory"/>.</summary>
    public string? WatchedDirectory => _watchedDirectory;

    /// <summary>The staging directory whose DLLs are keyed by file name.</summary>
    public string? StagingDirectory => _stagingDirectory;

    // --- INodeRegistry ---

    public event EventHandler<RegistryChangedEventArgs>? RegistryChanged;

    /// <summary>
    /// Register a factory delegate for a statically-known node type.
    /// Used for built-in nodes compiled into the host DLL.
    /// </summary>
    public void Register(string typeId, Func<INode> factory)
    {
        // Bypasses the ownership ledger and the descriptor map, and raises no RegistryChanged; an
        // existing factory is overwritten.
        lock (_lock) { _factories[typeId] = factory; }
    }

    /// <summary>Try to create a node instance by type ID.</summary>
    public bool TryCreate(string typeId, out INode? node)
    {
        Func<INode>? factory;
        lock (_lock)
        {
            // The factory is invoked outside the lock. Lazy factories take _lock themselves in
            // MaterializeAndCreate, and node constructors may be slow.
            _factories.TryGetValue(typeId, out factory);
        }

        if (factory is not null)
        {
            try { node = factory(); }

            // MissingMethodException / incompatible-type throwables mean the
            // node's reference contract does not fit the loaded host: a
            // node bundle compiled against a different Core/RhinoCommon build.
            // Surface ONE precise diagnostic instead of letting the throwable
            // detonate deep inside an activation or a swing thunk.
            catch (Exception ex) when (HostMismatch.IsStaleHost(ex))
            {
                DiagLog.Error(
                    $"[NodeGraph] Cannot construct '{typeId}'. {HostMismatch.Describe(ex)}");
                node = null;
                return false;
            }
            return true;
        }

        // Lazy-load Grasshopper nodes on first request
        if (typeId.StartsWith("gh.", StringComparison.OrdinalIgnoreCase) && !_ghNodesAttempted)
        {
            lock (_lock)
            {
                if (!_ghNodesAttempted)
                {
                    _ghNodesAttempted = true;
                    TryLoadGHNodes();
                }

                if (_factories.TryGetValue(typeId, out factory))
                {
                    // Invoked under the lock and without the HostMismatch filter used above, so a
                    // constructor exception propagates to the caller.
                    node = factory();

                    return true;
                }
            }
        }

        node = null;
        return false;
    }

    /// <summary>All registered type IDs.</summary>
    public IReadOnlyCollection<string> RegisteredTypeIds
    {
        // A copied list, so callers can enumerate while registrations change.
        get { lock (_lock) { return _factories.Keys.ToList(); } }
    }

    /// <summary>All registered node descriptors (from INode instances + attributes).</summary>
    public IReadOnlyCollection<NodeComponentDescriptor> AllDescriptors
    {
        get { lock (_lock) { return _descriptors.Values.ToList(); } }
    }

    /// <summary>Get the source DLL key (file name or full path) for a given type ID, or null if not found.</summary>
    public string? GetDllForTypeId(string typeId)
    {
        lock (_lock)
        {
            _typeIdToDll.TryGetValue(typeId, out var dllPath);
            return dllPath;
        }
    }

    /// <summary>Try to retrieve the metadata descriptor for a node type.</summary>
    public bool TryGetDescriptor(string typeId, out NodeComponentDescriptor descriptor)
    {
        lock (_lock)
        {
            return _descriptors.TryGetValue(typeId, out descriptor!);
        }
    }

    /// <summary>
    /// The kind of a node type, from its descriptor. Unknown types resolve
    /// to <see cref="NodeKind.Wake"/>.
    /// </summary>
    public NodeKind GetKind(string typeId)
    {
        // A null or empty id resolves to Wake without a lookup.
        if (string.IsNullOrEmpty(typeId)) return NodeKind.Wake;
        lock (_lock)
        {
            return _descriptors.TryGetValue(typeId, out var d) && d is not null
                ? d.Kind
                : NodeKind.Wake;
        }
    }

    public Action<string>? LogHandler { get; set; }

    private void Log(string msg) => LogHandler?.Invoke(msg);

    // --- IDisposable ---

    public void Dispose()
    {
        _debounceTimer?.Dispose();
        _watcher?.Dispose();
        _stagingWatcher?.Dispose();

        lock (_lock)
        {
            foreach (var ctx in _contexts.Values)
            {
                try { ctx.Unload(); } catch { /* best effort */ }
            }

            _contexts.Clear();
            _factories.Clear();
            _descriptors.Clear();
            _dllTypeIds.Clear();
            _dllPaths.Clear();
            _typeIdToDll.Clear();
            _lazyDlls.Clear();
        }
    }

    // --- Descriptor building ---
    // Single source of truth: built from INode properties + NodeComponentAttribute.

    private static NodeComponentDescriptor BuildDescriptor(Type type, INode sample, string packageId)
    {
        var attr = type.GetCustomAttribute<NodeComponentAttribute>();

        // NodeComponentAttribute overrides auto-derived values
        var category = attr?.Category ?? DeriveCategory(sample.NodeTypeId);
        var subcategory = attr?.Subcategory ?? "";
        var description = attr?.Description ?? "";
        var icon = ResolveIcon(attr?.Icon ?? "");

        // An attribute Kind of Wake is treated as unset and the id prefix decides. Example: Kind =
        // Wake with id "core.form.box" gives Form.
        var kind = attr?.Kind is { } k && attr.Kind != NodeKind.Wake ? k : DeriveKind(sample.NodeTypeId);

        return new NodeComponentDescriptor(
            TypeId: sample.NodeTypeId,
            DisplayName: sample.DisplayName,
            Category: category,
            Subcategory: subcategory,
            Description: description,
            IconDataUri: icon,
            PackageId: packageId,
            Inputs: PortIdGenerator.Stamp(sample.Inputs, sample.NodeTypeId, "in"),
            Outputs: PortIdGenerator.Stamp(sample.Outputs, sample.NodeTypeId, "out"),
            RequiredEntitlement: attr?.RequiredEntitlement,
            SourcePath: null,
            Kind: kind);
    }

    /// <summary>
    /// These StartsWith calls use the default culture-sensitive, case-sensitive comparison.
    /// </summary>
    private static string DeriveCategory(string typeId) => typeId switch
    {
        _ when typeId.StartsWith("core.form.") => "Form",
        _ when typeId.StartsWith("core.primitive.") => "Primitives",
        _ when typeId.StartsWith("core.construct.") => "Geometry",
        _ when typeId.StartsWith("core.transform.") => "Transform",
        _ when typeId.StartsWith("core.math.") => "Math",
        _ when typeId.StartsWith("core.list.") => "Lists",
        _ when typeId.StartsWith("core.logic.") => "Logic",
        _ => "Other",
    };

    /// <summary>
    /// Order matters: the exact "core.form.style" arm must precede the "core.form." prefix, or
    /// Style would map to Form.
    /// </summary>
    private static NodeKind DeriveKind(string typeId) => typeId switch
    {
        "core.subnetwork" => NodeKind.Subnetwork,
        _ when typeId.StartsWith("shadow.model.") => NodeKind.Model,
        _ when typeId.StartsWith("shadow.analysis.") => NodeKind.Analysis,
        _ when typeId.StartsWith("shadow.capture.") => NodeKind.Capture,
        _ when typeId.StartsWith("shadow.capability.") => NodeKind.Wake,
        "core.form.style" => NodeKind.Style,
        _ when typeId.StartsWith("core.form.") => NodeKind.Form,
        _ when typeId.StartsWith("core.license.") => NodeKind.License,
        _ => NodeKind.Wake,
    };

    private static string ResolveIcon(string icon)
    {
        if (string.IsNullOrWhiteSpace(icon)) return "";
        if (icon.TrimStart().StartsWith("<svg", StringComparison.OrdinalIgnoreCase))
            return "data:image/svg+xml;utf8," + System.Web.HttpUtility.UrlEncode(icon).Replace("+", "%20");
        return "";
    }

    private static string ReadPackageId(string dllPath)
    {
        var dir = Path.GetDirectoryName(dllPath)!;
        var jsonPath = Path.Combine(dir, "nodegraph-package.json");
        // No package file gives the core id. A file that is unreadable or has no "id" string gives
        // "unknown". The regex takes the first "id" string anywhere in the text.
        if (!File.Exists(jsonPath)) return "rhinomcp.nodes.core";

        try
        {
            var text = File.ReadAllText(jsonPath);

            var match = System.Text.RegularExpressions.Regex.Match(text, "\"id\"\\s*:\\s*\"([^\"]+)\"");
            return match.Success ? match.Groups[1].Value : "unknown";
        }
        catch { return "unknown"; }
    }

    // --- Core scan ---

    /// <summary>
    /// Scan a DLL, detect INode types, build descriptors, register them.
    /// <para>
    /// <paramref name="isInitial"/> — true during startup scan (quieter logging),
    /// false during hot-reload (noisier, for debugging).
    /// </para>
    /// </summary>
    private List<NodeComponentDescriptor> LoadDllLocked(string dllPath, bool isInitial)
    {
        // Verify first, then apply, so a DLL that fails scanning registers nothing.
        return ScanDllLocked(dllPath, isInitial, out var staged)
            ? ApplyStagedLocked(staged!, isInitial)
            : new List<NodeComponentDescriptor>();
    }

    /// <summary>
    /// Scan and VERIFY a DLL without touching the live registry: load it into
    /// a fresh context and instantiate every node type and provider.
    /// Returns false — having disposed the context — on any failure, so an
    /// edit that does not compile is rejected whole and the previously loaded
    /// version keeps running.
    /// </summary>
    private bool ScanDllLocked(string dllPath, bool isInitial, out StagedDll? staged)
    {
        staged = null;
        var dllKey = DllKeyFor(dllPath);

        NodeAssemblyContext? ctx = null;
        try
        {
            ctx = new NodeAssemblyContext(dllPath, _watchedDirectory);

            // Load via stream — avoids locking the DLL file
            Assembly assembly;
            // Reading the bytes into memory leaves no handle on the file, so it can be overwritten
            // while loaded.
            using (var stream = new MemoryStream(File.ReadAllBytes(dllPath)))
            {
                assembly = ctx.LoadFromStream(stream);
            }

            var packageId = ReadPackageId(dllPath);

            // ---- VERIFY ONLY — nothing below touches a live registry ------
            //
            // Every node type and provider this DLL declares is instantiated
            // NOW; ApplyStagedLocked registers only what was staged here.
            // 1. Direct INode types — instantiate for the real TypeId (no
            //    probe instance smuggled into the registry), keep the
            //    parameterless factory for repeated creation.

            var staged_ = new StagedDll
            {
                DllKey = dllKey,
                DllPath = dllPath,
                Context = ctx,
            };

            // Only public types are considered.
            foreach (var type in assembly.GetExportedTypes())
            {
                if (type.IsAbstract || !typeof(INode).IsAssignableFrom(type))
                {
                    continue;
                }

                INode node;
                try
                {
                    // One throwing constructor rejects the whole DLL, not just that type.
                    node = (INode)Activator.CreateInstance(type)!;
                }
                catch (Exception ex)
                {
                    Log($"[NodeGraph]   Could not instantiate {type.Name}: {ex.Message}");
                    TryUnload(ctx);
                    return false;
                }

                // Each factory call builds a fresh instance; the sample above is used only for its
                // id and descriptor.
                var capturedType = type;
                staged_.Nodes.Add((
                    node.NodeTypeId,
                    () => (INode)Activator.CreateInstance(capturedType)!,
                    BuildDescriptor(type, node, packageId)));
            }

            // 2. INodeProvider types (e.g. FormTemplateNodeProvider)

            foreach (var type in assembly.GetExportedTypes())
            {
                if (type.IsAbstract || !typeof(INodeProvider).IsAssignableFrom(type))
                {
                    continue;
                }

                INodeProvider provider;
                try
                {
                    provider = (INodeProvider)Activator.CreateInstance(type)!;
                }
                catch (Exception ex)
                {
                    Log($"[NodeGraph]   Could not instantiate provider {type.Name}: {ex.Message}");
                    TryUnload(ctx);
                    return false;
                }

                // A throwing GetNodes is not caught per provider; the outer catch rejects the DLL
                // and unloads the context.
                foreach (var reg in provider.GetNodes())
                {
                    staged_.Nodes.Add((reg.TypeId, reg.Factory, reg.Descriptor));
                }
            }

            if (staged_.Nodes.Count == 0)
            {
                Log($"[NodeGraph]   {dllKey}: no INode types found");
                ctx.Unload();
                return false;
            }

            staged = staged_;
            return true;
        }
        catch (ReflectionTypeLoadException typeEx)
        {
            Log($"[NodeGraph] Failed to load types from {dllKey}: {typeEx.Message}");
            // LoaderExceptions may contain null entries.
            foreach (var loaderEx in typeEx.LoaderExceptions ?? Array.Empty<Exception?>())
            {
                Log($"[NodeGraph]   Loader: {loaderEx?.Message}");
            }

            TryUnload(ctx);
            return false;
        }
        catch (Exception ex)
        {
            Log($"[NodeGraph] Failed to load nodes from {dllKey}: {ex.Message}");
            TryUnload(ctx);
            return false;
        }
    }

    private static void TryUnload(AssemblyLoadContext? ctx)
    {
        if (ctx is null) return;
        try { ctx.Unload(); } catch { /* best effort */ }
    }

    // --- GH Node lazy-loading ---

    // Guards for the one-time GHNodes load.
    private bool _ghNodesAttempted;
    private bool _ghNodesLoaded;

    /// <summary>
    /// Attempt to load the GHNodes DLL on first gh.* request, through the
    /// same staged path as the normal scan.
    /// Called once — guarded by _ghNodesAttempted.
    /// </summary>
    private void TryLoadGHNodes()
    {
        // _ghNodesAttempted is already set by the caller, so a missing directory or DLL is not
        // retried on later gh.* requests.
        if (_watchedDirectory is null) return;

        var ghDllPath = Path.Combine(_watchedDirectory, "Aperture.NodeGraph.GHNodes.dll");
        if (!File.Exists(ghDllPath))
        {
            return;
        }

        Log("[NodeGraph] Lazy-loading GHNodes DLL for gh.* node types...");
        try
        {
            LoadDllLocked(ghDllPath, isInitial: true);
            // LoadDllLocked reports failure by returning an empty list, not by throwing, so this
            // flag is set even when nothing registered.
            _ghNodesLoaded = true;
        }
        catch (Exception ex)
        {
            Log($"[NodeGraph] GHNodes lazy-load failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Load GHNodes under the registry lock. Discovery ordering and a
    /// caller-triggered GH load can race; two callers reaching the scan at
    /// once duplicate every gh.* registration and corrupt the tallies.
    /// </summary>
    public void LoadGHNodes()
    {
        lock (_lock)
        {
            // Runs under the same lock as TryLoadGHNodes' caller, so the two load paths cannot
            // both scan.
            if (_ghNodesLoaded) return;
            if (_watchedDirectory is null)
            {
                throw new InvalidOperationException("LoadGHNodes called before LoadFromDirectory — no watched directory.");
            }

            var ghDll = Path.Combine(_watchedDirectory, "Aperture.NodeGraph.GHNodes.dll");
            if (!File.Exists(ghDll))
            {
                Log("[NodeGraph] LoadGHNodes: GHNodes DLL not present — skipping.");
                // An absent DLL counts as handled, so later calls return at once.
                _ghNodesLoaded = true;
                _ghNodesAttempted = true;
                return;
            }

            LoadDllLocked(ghDll, isInitial: true);
            _ghNodesLoaded = true;
            _ghNodesAttempted = true;
        }
    }

    // --- Directory scanner ---

    /// <summary>
    /// Verify-and-stage result for one node DLL: every type it declared,
    /// instantiated and ready to register, plus the context that will own it.
    /// Used by the hot reload so a rejected DLL leaves the old version live.
    /// </summary>
    private sealed class StagedDll
    {
        public required string DllKey { get; init; }
        public required string DllPath { get; init; }
        public required AssemblyLoadContext Context { get; init; }

        /// <summary>
        /// TypeIds may repeat across direct types and providers. The same owner re-claims, so the
        /// last one applied wins.
        /// </summary>
        public List<(string TypeId, Func<INode> Factory, NodeComponentDescriptor Descriptor)> Nodes { get; }
            = new();
    }

    public void LoadFromDirectory(string directory)
    {
        _watchedDirectory = directory;
        Log($"[NodeGraph] Scanning for node DLLs in: {directory}");

        var scanSw = Stopwatch.StartNew();
        // GHNodes is excluded here and loaded only through LoadGHNodes or a gh.* request.
        var dllFiles = ProbeDirectory(directory, out var refusedKeys);

        scanSw.Stop();
        Log($"[NodeGraph] Found {dllFiles.Count} node DLL(s): {string.Join(", ", dllFiles.Select(Path.GetFileName))}"
            + (refusedKeys.Count > 0 ? $" — {refusedKeys.Count} refused" : ""));
        Log($"[TIME]   Node-assembly probe scan: {scanSw.ElapsedMilliseconds}ms");

        // Skip GHNodes on startup — it references Grasshopper.dll which prints
        // a splash screen if loaded without Grasshopper running.
        // Loaded lazily when toggled in the UI or during hot-reload.
        Log("[NodeGraph] GHNodes DLL deferred — will load when Grasshopper is ready (via toggle or hot-reload)");

        // Descriptor cache: skip LoadContext + reflection for unchanged DLLs.
        var loadSw = Stopwatch.StartNew();
        var cache = NodeDescriptorCache.Load();
        loadSw.Stop();
        Log($"[TIME]   NodeDescriptorCache.Load: {loadSw.ElapsedMilliseconds}ms ({cache.Count} entries)");

        int cached = 0, eager = 0;
        var totalSw = Stopwatch.StartNew();
        lock (_lock)
        {
            foreach (var dllPath in dllFiles)
            {
                var info = new FileInfo(dllPath);
                var dllKey = DllKeyFor(dllPath);

                // A fresh cache entry registers descriptors lazily; the assembly loads on first
                // instantiation.
                if (cache.TryGetValue(dllKey, out var entry) && NodeDescriptorCache.IsFresh(entry, info))
                {
                    RegisterLazyDllLocked(dllPath, entry.Descriptors);
                    cached++;
                    Log($"[TIME]   LoadDll {dllKey} (lazy from cache): 0ms");
                    continue;
                }

                var dllSw = Stopwatch.StartNew();
                var descriptors = LoadDllLocked(dllPath, isInitial: true);
                dllSw.Stop();
                eager++;
                Log($"[TIME]   LoadDll {dllKey} (eager): {dllSw.ElapsedMilliseconds}ms");

                // An empty result is not cached, so that DLL is rescanned on the next startup.
                if (descriptors.Count > 0)
                {
                    cache[dllKey] = NodeDescriptorCache.FromCompiled(info, descriptors);
                }
            }
        }

        // Drop cache entries of refused DLLs.
        var pruned = refusedKeys.Count(cache.Remove);
        if (eager > 0 || pruned > 0)
        {
            NodeDescriptorCache.Save(cache);
        }
        totalSw.Stop();
        Log($"[TIME] NodeRegistry: scanned {dllFiles.Count} DLL(s) in {totalSw.ElapsedMilliseconds}ms ({cached} cached, {eager} loaded)");

        InstallHotReloadWatchers(directory);

        List<string> added;

        lock (_lock)
        {
            // Lists every factory key, including built-ins added earlier through Register.
            added = _factories.Keys.ToList();
        }

        if (added.Count > 0)
        {
            RegistryChanged?.Invoke(
                this, new RegistryChangedEventArgs { Added = added });
        }
    }

    /// <summary>
    /// Register descriptors from cache without loading the DLL into an
    /// AssemblyLoadContext. The factory delegate defers context creation
    /// until a node of a typeId from this DLL is first instantiated.
    /// </summary>
    private void RegisterLazyDllLocked(
        string dllPath,
        List<NodeComponentDescriptor> descriptors)
    {
        var dllKey = DllKeyFor(dllPath);

        _dllPaths[dllKey] = dllPath;
        _lazyDlls.Add(dllKey);

        var typeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var d in descriptors)
        {
            var typeId = d.TypeId;
            var dllKeyLocal = dllKey;

            // Claimed under the same dllKey the eager load uses, so materializing later re-claims
            // without conflict.
            if (!TryClaimLocked(typeId, dllKey)) continue;

            _factories[typeId] = () => MaterializeAndCreate(dllKeyLocal, typeId);
            _descriptors[typeId] = d;
            _typeIdToDll[typeId] = dllKey;
            typeIds.Add(typeId);
        }

        _dllTypeIds[dllKey] = typeIds;
    }

    /// <summary>
    /// Materialize a lazy-cached DLL — load its assembly into a new
    /// AssemblyLoadContext, rebuild factories — then instantiate the node.
    /// Called outside the registry lock; takes it internally for the build.
    /// </summary>
    private INode MaterializeAndCreate(string dllKey, string typeId)
    {
        Func<INode>? factory;

        lock (_lock)
        {
            // Tried once: the key leaves _lazyDlls even when the path is unknown or the load
            // fails, and later calls fall through to the check below and throw.
            if (_lazyDlls.Contains(dllKey))
            {
                if (_dllPaths.TryGetValue(dllKey, out var dllPath))
                {
                    var sw = Stopwatch.StartNew();
                    // ApplyStagedLocked overwrites this DLL's lazy factories with the loaded ones
                    // under the same owner.
                    LoadDllLocked(dllPath, isInitial: false);
                    sw.Stop();
                    Log($"[NodeGraph] Lazy-materialized {dllKey} ({sw.ElapsedMilliseconds}ms) on first instantiation of {typeId}");
                }

                _lazyDlls.Remove(dllKey);
            }

            _factories.TryGetValue(typeId, out factory);

            // Without a live context, or when the loaded version did not
            // register this type, the factory is still the lazy one.
            if (!_contexts.ContainsKey(dllKey)
                || !_dllTypeIds.TryGetValue(dllKey, out var liveIds)
                || !liveIds.Contains(typeId))
            {
                factory = null;
            }
        }

        if (factory is null)
        {
            throw new InvalidOperationException(
                $"Lazy materialization of {dllKey} did not produce factory for {typeId}");
        }

        // The loaded factory runs outside the lock.
        return factory();
    }

    /// <summary>
    /// The registry key of a DLL: its file name when it lives in the watched
    /// or staging directory, otherwise its full path.
    /// </summary>
    private string DllKeyFor(string dllPath)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(dllPath));
        if (dir is null)
        {
            return Path.GetFileName(dllPath);
        }

        // Example: Aperture.NodeGraph.X.dll in the watched directory and in staging share the key
        // "Aperture.NodeGraph.X.dll", so the staged copy replaces the watched one on reload.
        // Anything elsewhere is keyed by its full path.
        if (SameDir(dir, _watchedDirectory) || SameDir(dir, _stagingDirectory))
        {
            return Path.GetFileName(dllPath);
        }

        return Path.GetFullPath(dllPath);
    }

    private static bool SameDir(string left, string? right)
    {
        if (string.IsNullOrEmpty(right)) return false;
        try
        {
            // Case-insensitive, with trailing separators trimmed, so "C:\a\" and "C:\a" match.
            return string.Equals(
                Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Scan a module-supplied node library directory on top of the watched
    /// one. A directory already loaded is skipped; see <see cref="UnloadNodeDirectory"/>.
    /// </summary>
    public void LoadNodeDirectory(string directory)
    {
        if (!Directory.Exists(directory)) return;

        lock (_lock)
        {
            // Recorded before scanning, so a second call for the same directory returns even if
            // the first found nothing.
            if (!_extraNodeDirs.Add(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)))
            {
                return;
            }
        }

        var sw = Stopwatch.StartNew();
        var dllFiles = ProbeDirectory(directory, out var refusedKeys);
        if (dllFiles.Count == 0 && refusedKeys.Count == 0)
        {
            Log($"[NodeGraph] Module lib/ has no node DLLs: {directory}");
            return;
        }

        var cache = NodeDescriptorCache.Load();
        var added = new List<string>();
        int eager = 0;
        lock (_lock)
        {
            foreach (var dllPath in dllFiles)
            {
                var info = new FileInfo(dllPath);
                var dllKey = DllKeyFor(dllPath);

                if (cache.TryGetValue(dllKey, out var entry) && NodeDescriptorCache.IsFresh(entry, info))
                {
                    RegisterLazyDllLocked(dllPath, entry.Descriptors);
                }
                else
                {
                    var descriptors = LoadDllLocked(dllPath, isInitial: true);
                    eager++;
                    if (descriptors.Count > 0)
                    {
                        cache[dllKey] = NodeDescriptorCache.FromCompiled(info, descriptors);
                    }
                }

                // Only types this DLL actually claimed are reported; refused ones are absent from
                // _dllTypeIds.
                if (_dllTypeIds.TryGetValue(dllKey, out var typeIds))
                {
                    added.AddRange(typeIds);
                }
            }
        }

        var pruned = refusedKeys.Count(cache.Remove);
        if (eager > 0 || pruned > 0)
        {
            NodeDescriptorCache.Save(cache);
        }
        sw.Stop();
        Log($"[NodeGraph] Module node DLLs: {dllFiles.Count} loaded from {directory} in {sw.ElapsedMilliseconds}ms"
            + (refusedKeys.Count > 0 ? $" — {refusedKeys.Count} refused" : ""));

        if (added.Count > 0)
        {
            RegistryChanged?.Invoke(this, new RegistryChangedEventArgs { Added = added });
        }
    }

    /// <summary>
    /// Withdraw every type contributed by a directory loaded through
    /// <see cref="LoadNodeDirectory"/>. No-op for a directory not loaded.
    /// </summary>
    public void UnloadNodeDirectory(string directory)
    {
        var canon = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        var removed = new List<string>();

        lock (_lock)
        {
            if (!_extraNodeDirs.Remove(canon))
            {
                return;
            }

            var dllKeys = _dllTypeIds.Keys
                .Where(key => Path.IsPathRooted(key) && SameDir(Path.GetDirectoryName(key) ?? "", canon))
                .ToList();
            foreach (var dllKey in dllKeys)
            {
                removed.AddRange(WithdrawDllLocked(dllKey));
            }
        }

        if (removed.Count > 0)
        {
            Log($"[NodeGraph] Module node DLLs withdrawn from {directory} — {removed.Count} type(s)");
            RegistryChanged?.Invoke(this, new RegistryChangedEventArgs { Removed = removed });
        }
    }

    /// <summary>The module node library directories currently loaded.</summary>
    public IReadOnlyCollection<string> LoadedNodeDirectories
    {
        get { lock (_lock) { return _extraNodeDirs.ToArray(); } }
    }

    /// <summary>
    /// The node assemblies in a directory, GHNodes excluded. Incompatible
    /// node assemblies are refused loudly and reported by key.
    /// </summary>
    private List<string> ProbeDirectory(string directory, out List<string> refusedKeys)
    {
        var dllFiles = new List<string>();
        refusedKeys = new List<string>();

        foreach (var dllPath in Directory.GetFiles(directory, "*.dll"))
        {
            // Filtered by name before probing.
            if (Path.GetFileName(dllPath).Contains("GHNodes", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var verdict = NodeAssemblyProbe.Read(dllPath);
            // Non-node assemblies are skipped silently. Incompatible ones are reported by key so
            // their cache entries can be pruned.
            if (!verdict.IsNodeAssembly)
            {
                continue;
            }

            if (verdict.Kind == NodeAssemblyProbe.Kind.Incompatible)
            {
                DiagLog.Error($"[NodeGraph] REFUSED {Path.GetFileName(dllPath)} — {verdict.Reason}");
                refusedKeys.Add(DllKeyFor(dllPath));
            }
            else
            {
                dllFiles.Add(dllPath);
            }
        }

        return dllFiles;
    }

    // --- Hot-reload ---


    // ---- Node-type provision: single-owner ledger ----
    //
    // ONE type id has EXACTLY ONE provider at any moment. Every registration
    // path (assembly contexts, script nodes) claims through here. A second
    // claimant is REFUSED, reported, and leaves the winner serving.
    //

    /// <summary>Types held by a different provider than the one that claimed.</summary>
    public IReadOnlyList<string> ProvisionConflicts
    {
        get { lock (_lock) { return _provisionConflicts.ToArray(); } }
    }

    private bool TryClaimLocked(string typeId, string owner)
    {
        // Re-claiming by the same owner (case-insensitive) succeeds; reloads and lazy
        // materialization depend on this.
        if (!_provisionOwner.TryGetValue(typeId, out var held) ||
            string.Equals(held, owner, StringComparison.OrdinalIgnoreCase))
        {
            _provisionOwner[typeId] = owner;
            return true;
        }
        // Each conflicting id is listed once, however often it is refused.
        if (!_provisionConflicts.Contains(typeId, StringComparer.OrdinalIgnoreCase))
        {
            _provisionConflicts.Add(typeId);
        }

        // Failure must be LOUD.
        Log(
            $"[NodeGraph] PROVISION CONFLICT: '{typeId}' is provided by '{held}'; " +
            $"'{owner}' also declares it and is being IGNORED. Two modules cannot provide " +
            "one node type — remove or rename one of them.");
        return false;
    }

    private void ReleaseClaimLocked(string typeId)
    {
        _provisionOwner.Remove(typeId);
        // Releasing clears the conflict entry too. The refused provider gains the type only on its
        // next load.
        _provisionConflicts.RemoveAll(c => string.Equals(c, typeId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Fold a verified assembly into the live registry by claims: each
    /// declaration either claims its type id (factory live) or is refused
    /// with a loud diagnostic and serves nothing. A context whose every
    /// declaration was refused is unloaded at once; a context that served
    /// at least one lives on.
    /// </summary>
    private List<NodeComponentDescriptor> ApplyStagedLocked(StagedDll staged, bool isInitial)
    {
        var registered = new List<NodeComponentDescriptor>();
        var typeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (typeId, factory, descriptor) in staged.Nodes)
        {
            // Refused ids stay out of typeIds, so withdrawing this DLL never removes another
            // provider's types.
            if (!TryClaimLocked(typeId, staged.DllKey)) continue;

            _factories[typeId] = factory;
            _descriptors[typeId] = descriptor;
            _typeIdToDll[typeId] = staged.DllKey;
            typeIds.Add(typeId);
            registered.Add(descriptor);
            Log(isInitial
                ? $"[NodeGraph]   Registered: {typeId}"
                : $"[NodeGraph]   Reloaded: {typeId}");
        }

        if (registered.Count == 0)
        {
            // Every declaration of this context is a name taken by another
            // provider — unload it now and serve exactly what we provided.
            Log($"[NodeGraph]   {staged.DllKey}: every declared type was already provided elsewhere.");
            // A fully refused context is never recorded in _contexts, so it is unloaded here or
            // never.
            try { staged.Context.Unload(); } catch { /* best effort */ }
            return registered;
        }

        // On reload, WithdrawDllLocked has already unloaded the previous context under this key.
        _contexts[staged.DllKey] = staged.Context;
        _dllTypeIds[staged.DllKey] = typeIds;
        _dllPaths[staged.DllKey] = staged.DllPath;

        return registered;
    }

    /// <summary>
    /// Remove everything a DLL contributed: unregister its types, RELEASE
    /// their claims (conflict rosters follow), and unload its context.
    /// No-op if the key is unknown.
    /// </summary>
    private List<string> WithdrawDllLocked(string dllKey)
    {
        var removedTypeIds = new List<string>();

        if (_dllTypeIds.TryGetValue(dllKey, out var typeIds))
        {
            foreach (var typeId in typeIds)
            {
                _factories.Remove(typeId);
                _descriptors.Remove(typeId);
                _typeIdToDll.Remove(typeId);
                // Releasing the claim lets a later load under any owner take the id.
                ReleaseClaimLocked(typeId);
                removedTypeIds.Add(typeId);
            }

            _dllTypeIds.Remove(dllKey);
        }

        // Unregister lazy-cached descriptors (DLL still on disk; will
        // re-register with a fresh load context on next reload or scan).
        _lazyDlls.Remove(dllKey);

        if (_contexts.TryGetValue(dllKey, out var ctx))
        {
            try { ctx.Unload(); } catch { /* best effort */ }
            _contexts.Remove(dllKey);
        }

        return removedTypeIds;
    }

    /// <summary>Register a script-based node definition.</summary>
    /// <remarks>
    /// Claims under ownership — a conflicting script node is refused with a
    /// diagnostic instead of clobbering the provider already serving the type.
    /// </remarks>
    /// <returns>false when the type id is held by another provider.</returns>
    public bool RegisterScriptNode(string typeId, Func<INode> factory, NodeComponentDescriptor descriptor, string owner = "script")
    {
        lock (_lock)
        {
            // Scripts default to the shared owner "script", so they replace one another without
            // conflict but not an assembly's type.
            if (!TryClaimLocked(typeId, owner))
            {
                return false;
            }

            // Script nodes get no _typeIdToDll entry, so GetDllForTypeId returns null for them.
            _factories[typeId] = factory;
            _descriptors[typeId] = descriptor;
        }

        RegistryChanged?.Invoke(this, new RegistryChangedEventArgs { Added = new[] { typeId } });
        return true;
    }

    /// <summary>Unregister a node type.</summary>
    public void UnregisterNode(string typeId)
    {
        lock (_lock)
        {
            _factories.Remove(typeId);
            _descriptors.Remove(typeId);
            ReleaseClaimLocked(typeId);
        }

        // Raised even when typeId was not registered.
        RegistryChanged?.Invoke(this, new RegistryChangedEventArgs { Removed = new[] { typeId } });
    }

    // --- Hot-reload watchers ---
    //
    // The product build does not install node DLL watchers.

    private void InstallHotReloadWatchers(string directory)
    {
        Log("[NodeGraph] Product build — node DLL watchers not installed.");
    }

    private void InstallWatcher(string directory)
    {
        _watcher = new FileSystemWatcher(directory, "Aperture.NodeGraph.*.dll")
        {
            NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };
        _watcher.Changed += OnDllChanged;
        _watcher.Created += OnDllChanged;
    }

    private void InstallStagingWatcher(string stagingDir)
    {
        Log($"[NodeGraph] Watching staging directory: {stagingDir}");
        _stagingDirectory = stagingDir;

        _stagingWatcher = new FileSystemWatcher(stagingDir, "Aperture.NodeGraph.*.dll")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };
        _stagingWatcher.Changed += OnStagedDllChanged;
        _stagingWatcher.Created += OnStagedDllChanged;
    }

    private void OnStagedDllChanged(object sender, FileSystemEventArgs e)
    {
        Log($"[NodeGraph] Staged DLL changed: {Path.GetFileName(e.FullPath)} — hot-reloading...");
        OnDllChanged(sender, e); // Reuse the same debounce logic
    }

    /// <summary>
    /// Scan the staging directory for Aperture.NodeGraph.*.dll files that are newer
    /// than <paramref name="sinceUtc"/> and queue them for hot-reload.
    /// Called after an install_package to ensure DLL updates are picked up
    /// even when the FileSystemWatcher misses the event (OneDrive, sync tools, etc.).
    /// </summary>
    public void ScanStaging(string stagingDir, DateTime sinceUtc)
    {
        if (!Directory.Exists(stagingDir)) return;

        _stagingDirectory = stagingDir;

        var dlls = Directory.GetFiles(stagingDir, "Aperture.NodeGraph.*.dll");
        int queued = 0;

        foreach (var dll in dlls)
        {
            // Equal timestamps count as unchanged and are skipped.
            var mtime = File.GetLastWriteTimeUtc(dll);

            // Skip files older than sinceUtc (no change to reload)
            if (mtime <= sinceUtc) continue;

            Log($"[NodeGraph] ScanStaging: found newer DLL {Path.GetFileName(dll)} (written {mtime:HH:mm:ss} UTC) — queuing reload");
            // Routed through the same debounce as watcher events.
            OnDllChanged(this, new FileSystemEventArgs(WatcherChangeTypes.Changed, stagingDir, Path.GetFileName(dll)));
            queued++;
        }

        if (queued == 0)
        {
            Log($"[NodeGraph] ScanStaging: no DLLs newer than {sinceUtc:HH:mm:ss} UTC in {stagingDir}");
        }
    }

    /// <summary>
    /// Keyed by full path, so repeated events for one file collapse into one reload.
    /// </summary>
    private void OnDllChanged(object sender, FileSystemEventArgs e)
    {
        // Queue the change under normal concurrency — no lock on whole handler.
        lock (_reloadLock)
        {
            _pendingReloads[e.FullPath] = DateTime.UtcNow;
        }

        // (Re)start the debounce timer — fires 300ms after the last event.
        _debounceTimer?.Dispose();
        // Each event replaces the timer, so the flush fires 300ms after the last event of a burst.
        _debounceTimer = new Timer(
            _ => FlushPendingReloads(),
            null,
            300,
            Timeout.Infinite);
    }

    private void FlushPendingReloads()
    {
        List<string> pending;

        lock (_reloadLock)
        {
            // Snapshot and clear together; events during the flush start a fresh batch.
            pending = _pendingReloads.Keys.ToList();
            _pendingReloads.Clear();
        }

        foreach (var dllPath in pending)
        {
            try
            {
                // Each DLL is isolated; one failed reload does not stop the rest.
                ReloadDll(dllPath);
            }
            catch (Exception ex)
            {
                Log($"[NodeGraph] Hot-reload failed for {Path.GetFileName(dllPath)}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Hot-reload a single DLL. Unloads the old version and loads the new one.
    /// </summary>
    /// <returns>
    /// <b>false</b> when the new version does not compile or does not scan:
    /// the previously loaded version stays registered and the failure is
    /// logged loudly. A node edit is never paid for by the node.
    /// </returns>
    public bool ReloadDll(string dllPath)
    {
        var dllKey = DllKeyFor(dllPath);
        Log($"[NodeGraph] Hot-reloading: {dllKey} from {dllPath}");

        var removedTypeIds = new List<string>();
        var addedTypeIds = new List<string>();
        var updatedTypeIds = new List<string>();

        List<NodeComponentDescriptor> newDescriptors;

        lock (_lock)
        {
            // Stage FIRST. A DLL that declares but fails alone — a node whose
            // construction throws, a type that cannot load — is rejected
            // here: the previously good version is NEVER unloaded, so its
            // factories, descriptors and wires all survive the bad edit.
            if (!ScanDllLocked(dllPath, false, out var staged) || staged is null)
            {
                Log(
                    $"[NodeGraph] Hot-reload ABORTED for {dllKey} — scan failed; keeping the " +
                    "previously loaded version. Fix the build and save again.");
                return false;
            }

            // New version verified — only now retire the old one.
            removedTypeIds.AddRange(WithdrawDllLocked(dllKey));

            newDescriptors = ApplyStagedLocked(staged, false);
        }

        // Classify: newly added vs updated (existed before reload).
        foreach (var desc in newDescriptors)
        {
            // Example: old {a, b}, new {b, c} gives added c, updated b, and a left in removed.
            if (removedTypeIds.Contains(desc.TypeId))
            {
                // Was previously registered — count as updated.
                removedTypeIds.Remove(desc.TypeId);
                updatedTypeIds.Add(desc.TypeId);
            }
            else
            {
                addedTypeIds.Add(desc.TypeId);
            }
        }

        // New version is live — persist its descriptors so the next startup
        // registers it from cache.
        if (newDescriptors.Count > 0)
        {
            try
            {
                var dllFile = new FileInfo(dllPath);
                var cache = NodeDescriptorCache.Load();
                cache[dllKey] = NodeDescriptorCache.FromCompiled(dllFile, newDescriptors);
                NodeDescriptorCache.Save(cache);
            }
            catch { /* cache is best-effort; a miss only re-costs the next cold start */ }
        }

        // No event when the DLL registered nothing before or after.
        if (addedTypeIds.Count == 0 && removedTypeIds.Count == 0 && updatedTypeIds.Count == 0)
        {
            return true;
        }

        Log($"[NodeGraph] Hot-reload complete: +{addedTypeIds.Count} added, -{removedTypeIds.Count} removed, ~{updatedTypeIds.Count} updated");

        RegistryChanged?.Invoke(this, new RegistryChangedEventArgs
        {
            Added = addedTypeIds,
            Removed = removedTypeIds,
            Updated = updatedTypeIds,
        });

        return true;
    }
}
