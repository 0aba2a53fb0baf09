/*
 * Grades whether this PC can run the app and a Play plan's add-ons, and reads the hardware facts
 * that grading needs. SystemCheck.RunAsync builds one PcSpecs from a native memory query, registry
 * reads, the primary screen, the data folder's drive, two timed HTTP probes and a process scan.
 * PlanFit.For turns that snapshot into one PlanPart per component, each a list of FitLine grades
 * whose worst required line sets the part's grade. The worst part grade is the plan's verdict, and
 * the required lines at that grade are named in its reason. Unknown readings grade Slower, but a
 * missing or shared graphics adapter grades No.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using JalteTo.Core.Commentary;
using JalteTo.Core.Plans;
using Microsoft.Win32;

namespace JalteTo.App.Windows;

/// <summary>One graphics adapter: its name and maker, and video memory (dedicated unless shared).</summary>
public sealed record GpuInfo(string Name, GpuVendor Vendor, bool Shared, double DedicatedGb, double? FreeGb, bool Integrated);

/// <summary>What the Plans window found on this PC. Null means "couldn't read".</summary>
public sealed record PcSpecs(
    double? RamGb, double? RamFreeGb, int? Cores, string Cpu,
    GpuInfo? Gpu, IReadOnlyList<GpuInfo> OtherGpus,
    int? ScreenW, int? ScreenH, int? ScreenScalePct, int? SpaceW, int? SpaceH,
    int? NetMs, double? DiskFreeGb, string? WebView2, OllamaState Ollama, bool Obs);

/// <summary>One requirement line: what, what it needs, what this PC has, and the grade.</summary>
public sealed record FitLine(string What, string Needs, string Has, Fit Fit, bool Optional = false);

/// <summary>The app or one add-on, graded by its worst required line.</summary>
public sealed record PlanPart(string Name, string About, Fit Fit, IReadOnlyList<FitLine> Lines, string? Note = null);

/// <summary>A plan's parts (the app first) and the verdict for running them together.</summary>
public sealed record PlanResult(IReadOnlyList<PlanPart> Parts, Fit Overall, string Why);

/// <summary>Grades the stock app and each Play plan's add-on against <see cref="PcSpecs"/>.
/// Add-ons count on top of the app, since both run at once.</summary>
public static class PlanFit
{
    /// <summary>
    /// Any value other than Good or Slower, No included, reads as too little.
    /// </summary>
    public static string Label(Fit f) => f switch { Fit.Good => "GOOD FIT", Fit.Slower => "WILL RUN SLOWER", _ => "TOO LITTLE" };

    /// <summary>
    /// The good test is checked first, then slower, else No. Every caller here passes a slower test
    /// that good implies, so the checks never contradict.
    /// </summary>
    private static Fit Grade(bool good, bool slower) => good ? Fit.Good : slower ? Fit.Slower : Fit.No;

    /// <summary>
    /// Best is 0 and worst is 2, so MaxBy over this rank finds the worst fit.
    /// </summary>
    private static int Rank(Fit f) => f == Fit.Good ? 0 : f == Fit.Slower ? 1 : 2;

    /// <summary>
    /// An empty sequence counts as Good, so a part with no required lines passes.
    /// </summary>
    private static Fit Worst(IEnumerable<Fit> fits) => fits.DefaultIfEmpty(Fit.Good).MaxBy(Rank);

    /// <summary>
    /// Optional lines are shown but skipped here, so a missing optional tool never lowers a part's
    /// grade.
    /// </summary>
    private static Fit Worst(IEnumerable<FitLine> lines) => Worst(lines.Where(l => !l.Optional).Select(l => l.Fit));

    /// <summary>
    /// At most one decimal: 15.63 shows as "15.6 GB" and 16.0 as "16 GB".
    /// </summary>
    private static string Gb(double? v) => v is null ? "unknown" : v.Value.ToString("0.#") + " GB";

    /// <summary>
    /// Both limits get half a gigabyte of slack. With good 16, a reading of 15.6 GB is Good because
    /// 15.6 &gt;= 15.5. Unknown memory grades Slower.
    /// </summary>
    private static FitLine Ram(PcSpecs p, double good, double ok) =>
        new("Memory", $"{ok:0}–{good:0} GB", Gb(p.RamGb), p.RamGb is { } r ? Grade(r >= good - 0.5, r >= ok - 0.5) : Fit.Slower);

    /// <summary>
    /// RunAsync fills Cores from Environment.ProcessorCount, so these are logical processors. An
    /// unknown count grades Slower.
    /// </summary>
    private static FitLine Cores(PcSpecs p, int good, int ok) =>
        new("Processor", $"{ok}–{good} cores", p.Cores?.ToString() ?? "unknown", p.Cores is { } c ? Grade(c >= good, c >= ok) : Fit.Slower);

    /// <summary>
    /// Only a dedicated adapter counts. A shared or missing one shows "shared" and grades No, and
    /// the optional flag decides whether that No can lower the part.
    /// </summary>
    private static FitLine Vram(PcSpecs p, double good, double ok, bool optional) =>
        new("Graphics memory", $"{ok:0}–{good:0} GB video", p.Gpu is { Shared: false } g ? Gb(g.DedicatedGb) : "shared",
            p.Gpu is { Shared: false } d ? Grade(d.DedicatedGb >= good - 0.5, d.DedicatedGb >= ok - 0.5) : Fit.No, optional);

    /// <summary>The stock app: memory, processor, screen, internet and disk.</summary>
    public static PlanPart App(PcSpecs p)
    {
        // Screen space grades the usable work area, not the full resolution. Good needs 1600 wide
        // and 900 high, and Slower needs 1280 wide. A null height compares false, so it can't
        // reach Good.
        var lines = new List<FitLine>
        {
            Ram(p, 16, 8),
            Cores(p, 6, 4),
            new("Screen space", "1280–1600 wide", p.SpaceW is int w ? $"{w}×{p.SpaceH}" : "unknown",
                p.SpaceW is int sw ? Grade(sw >= 1600 && p.SpaceH >= 900, sw >= 1280) : Fit.Slower),
            new("Internet", "under 150–400 ms", p.NetMs is int ms ? $"{ms} ms" : "not measured",
                p.NetMs is int m ? Grade(m < 150, m < 400) : Fit.Slower),
            new("Disk", "2–40 GB free", Gb(p.DiskFreeGb), p.DiskFreeGb is { } d ? Grade(d >= 40, d >= 2) : Fit.Slower),
        };
        // The disk note appears only when free space is known and under 40 GB, because the pattern
        // doesn't match null.
        return new PlanPart("JalteTo", "The board, setups, convergence, swings, trades and reports.", Worst(lines), lines,
            p.DiskFreeGb is < 40 ? "History files grow with the board; keep room for them." : null);
    }

    /// <summary>The app plus the plan's add-on (Desk: Play-by-Play; Booth: advanced with a local
    /// language model; Floor: that plus Creator Studio streaming).</summary>
    public static PlanResult For(PlayPlan plan, PcSpecs p)
    {
        // The app is always the first part, and both the verdict and the reason read its lines.
        var app = App(p);
        var parts = new List<PlanPart> { app };
        // Every plan includes Play-by-Play. Its graphics line is optional, so without a dedicated
        // adapter this part can still grade Good on memory and cores.
        var voice = new List<FitLine> { Ram(p, 12, 8), Cores(p, 6, 4), Vram(p, 4, 2, optional: true) };
        parts.Add(new PlanPart("Play-by-Play", "Spoken commentary with natural voices on this PC.", Worst(voice), voice));
        // Booth and Floor add the language-model part, where graphics memory is required, so a
        // shared or missing adapter makes this part No. The model server not running only grades
        // Slower, and as an optional line it can't lower the part.
        if (plan is PlayPlan.Booth or PlayPlan.Floor)
        {
            var llm = new List<FitLine>
            {
                Ram(p, 16, 12), Vram(p, 8, 4, optional: false),
                new("Ollama", "installed and running", p.Ollama == OllamaState.Running ? "running" : "not running",
                    p.Ollama == OllamaState.Running ? Fit.Good : Fit.Slower, Optional: true),
            };
            parts.Add(new PlanPart("Advanced commentary", "Lines written by a local language model.", Worst(llm), llm,
                p.Ollama == OllamaState.Running ? null : "Install Ollama to write lines on this PC."));
        }
        // Only Floor adds the streaming part, which has the highest memory, core and graphics
        // needs. A missing WebView2 runtime is required and grades No, while the streaming tool's
        // running state is optional.
        if (plan == PlayPlan.Floor)
        {
            var studio = new List<FitLine>
            {
                Ram(p, 32, 16), Cores(p, 8, 6), Vram(p, 8, 6, optional: false),
                new("OBS Studio", "installed", p.Obs ? "running" : "not running", p.Obs ? Fit.Good : Fit.Slower, Optional: true),
                new("WebView2", "installed", p.WebView2 ?? "missing", p.WebView2 != null ? Fit.Good : Fit.No),
            };
            parts.Add(new PlanPart("Creator Studio", "Stream your own market show through OBS.", Worst(studio), studio));
        }
        // One weak add-on sets the plan's verdict even when the app itself fits.
        var overall = Worst(parts.Select(x => x.Fit));
        // Collects the required lines at exactly the overall grade, add-on lines before app lines,
        // and names each only once. Example: a Desk plan on a 6 GB PC with everything else
        // sufficient has both memory lines at No. The result is just ["Memory"], giving "Memory
        // falls short when everything runs together."
        var weak = parts.Skip(1).SelectMany(x => x.Lines).Concat(app.Lines).Where(l => !l.Optional && l.Fit == overall).Select(l => l.What).Distinct().ToList();
        // When the plan fits there is nothing to name. Otherwise the names are comma-joined and
        // the verb follows the grade.
        var why = overall == Fit.Good ? "Everything this plan runs fits this PC."
            : $"{string.Join(", ", weak)} {(overall == Fit.Slower ? "will slow it down" : "falls short")} when everything runs together.";
        return new PlanResult(parts, overall, why);
    }
}

/// <summary>Reads this PC's memory, processor, graphics, screen, disk, internet latency and add-on
/// tools. Nothing leaves the PC except a timed request to the quote feed and to local Ollama.</summary>
public static class SystemCheck
{
    /// <summary>
    /// Matches the Win32 MEMORYSTATUSEX layout field for field, and Sequential layout keeps that
    /// order for the native call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        /// <summary>
        /// The native call needs Length set to the struct's size first, which RunAsync does.
        /// </summary>
        public uint Length, Load;
        public ulong TotalPhys, AvailPhys, TotalPage, AvailPage, TotalVirtual, AvailVirtual, AvailExtended;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    /// <summary>
    /// Bytes per gigabyte (2^30), used for memory, disk and adapter sizes.
    /// </summary>
    private const double GB = 1024d * 1024 * 1024;

    /// <summary>
    /// Blank dataRoot measures the drive holding the app's own folder. The two network probes run
    /// one after the other, each with a five-second timeout.
    /// </summary>
    public static async Task<PcSpecs> RunAsync(string dataRoot)
    {
        double? ram = null, ramFree = null;
        var mem = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        // Off Windows, or when the call returns false, both memory values stay null.
        if (OperatingSystem.IsWindows() && GlobalMemoryStatusEx(ref mem))
        {
            ram = mem.TotalPhys / GB;
            ramFree = mem.AvailPhys / GB;
        }
        // Reads the first processor's name. A missing or non-string value gives null, which
        // becomes an empty string in the result.
        var cpu = OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string
            : null;
        var gpus = Gpus();
        // The main adapter is the dedicated one with the most memory. With only shared adapters it
        // is the first listed, and with none it is null. OtherGpus excludes the main one by
        // reference.
        var main = gpus.Where(g => !g.Shared).OrderByDescending(g => g.DedicatedGb).FirstOrDefault() ?? gpus.FirstOrDefault();

        // The display scale is the screen's pixel width over WPF's width in device-independent
        // units, rounded: 1920 over 1280 gives 150.
        var screen = System.Windows.Forms.Screen.PrimaryScreen?.Bounds;
        double dipW = SystemParameters.PrimaryScreenWidth;
        // WorkArea is the primary desktop minus the taskbar, in device-independent units, and it
        // feeds the screen-space grade.
        var work = SystemParameters.WorkArea;
        double? disk = null;
        try
        {
            // Uses the root of the data folder's drive. A bad path or an unreadable drive leaves
            // disk null.
            var root = Path.GetPathRoot(Path.GetFullPath(string.IsNullOrWhiteSpace(dataRoot) ? AppContext.BaseDirectory : dataRoot));
            if (!string.IsNullOrEmpty(root)) disk = new DriveInfo(root).AvailableFreeSpace / GB;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }

        string? webView = null;
        // Reads the installed WebView2 runtime version. A missing runtime or native library leaves
        // null, which the Floor plan grades No.
        try { webView = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (Exception ex) when (ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException or DllNotFoundException or COMException) { }

        // One client serves both probes. Its timeout surfaces as TaskCanceledException, which
        // TimeAsync reads as no answer.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var net = await TimeAsync(http, "https://financialmodelingprep.com/");
        // Ollama answers on its local port when it runs; otherwise its install folder tells the rest.
        var ollama = await TimeAsync(http, "http://localhost:11434/api/tags") is not null ? OllamaState.Running
            : File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ollama", "ollama.exe"))
                ? OllamaState.InstalledNotRunning : OllamaState.NotInstalled;
        // The streaming tool counts only when one of its 64- or 32-bit processes is running right
        // now.
        bool obs = Process.GetProcessesByName("obs64").Length + Process.GetProcessesByName("obs32").Length > 0;

        return new PcSpecs(ram, ramFree, Environment.ProcessorCount, cpu?.Trim() ?? "",
            main, gpus.Where(g => !ReferenceEquals(g, main)).ToList(),
            screen?.Width, screen?.Height, screen is { } s && dipW > 0 ? (int)Math.Round(s.Width / dipW * 100) : null,
            (int)work.Width, (int)work.Height, net, disk, webView, ollama, obs);
    }

    /// <summary>Milliseconds until any reply, or null when nothing answered.</summary>
    private static async Task<int?> TimeAsync(HttpClient http, string url)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            // ResponseHeadersRead stops the clock at the headers, so body size doesn't add to the
            // time. GetAsync doesn't throw on error statuses, so any status code counts as an
            // answer.
            using var _ = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            return (int)watch.ElapsedMilliseconds;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Unreachable hosts, refused connections and the timeout all become null.
            return null;
        }
    }

    /// <summary>Display adapters from the driver registry; under 1 GB of memory counts as shared.</summary>
    private static List<GpuInfo> Gpus()
    {
        var list = new List<GpuInfo>();
        // Returns an empty list off Windows, or below when the display class key can't be opened.
        if (!OperatingSystem.IsWindows()) return list;
        using var cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        if (cls is null) return list;
        // Only all-digit subkeys are adapter entries; other subkeys under the class are skipped.
        foreach (var sub in cls.GetSubKeyNames().Where(n => n.All(char.IsDigit)))
        {
            try
            {
                using var key = cls.OpenSubKey(sub);
                // Entries without a string description are skipped.
                if (key?.GetValue("DriverDesc") is not string name) continue;
                // The size value comes in several registry types: 64-bit number, 8- or 4-byte
                // binary, or 32-bit number. The 32-bit number is read as unsigned, so -1 becomes
                // 4294967295 bytes, about 4 GB. Any other type counts as 0, which makes the
                // adapter shared.
                double bytes = key.GetValue("HardwareInformation.qwMemorySize") switch
                {
                    long l => l, byte[] b when b.Length >= 8 => BitConverter.ToInt64(b), int i => (uint)i,
                    byte[] b when b.Length >= 4 => BitConverter.ToUInt32(b), _ => 0,
                };
                // The vendor comes from the adapter's name, tested in this order; a name matching
                // none is Other.
                var vendor = name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Nvidia
                    : name.Contains("AMD", StringComparison.OrdinalIgnoreCase) || name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Amd
                    : name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Intel : GpuVendor.Other;
                // Under 1 GB counts as shared; a 512 MB entry is 0.5 GB and shared.
                bool shared = bytes < GB;
                // Integrated covers every shared adapter and every Intel one. Free memory is
                // always left null here.
                list.Add(new GpuInfo(name, vendor, shared, bytes / GB, null, shared || vendor == GpuVendor.Intel));
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return list;
    }
}
