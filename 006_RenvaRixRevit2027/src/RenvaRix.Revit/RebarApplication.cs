using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace RenvaRix.Revit;

[Regeneration(RegenerationOption.Manual)]
public class RebarApplication : IExternalApplication
{
    // Ribbon tab name — tagged with [DEV] while developer mode is on
    // so testers can tell at a glance which build they're running.
    // Fixed once when the type is initialised.
    private static readonly string TabName = RenvaRix.Core.DevMode.IsEnabled ? "RenvaRix [DEV]" : "RenvaRix";
    /// <summary>
    /// Every command class name is this prefix plus ".Commands.&lt;Name&gt;". It must match the
    /// namespace of the command classes in the assembly at asmPath, or Revit cannot create the
    /// command when the button is clicked.
    /// </summary>
    private const string AssemblyNs = "RenvaRix.Revit";
    /// <summary>
    /// This is the full type name Revit resolves by reflection for AvailabilityClassName, so
    /// renaming or moving LicenseAvailability must be mirrored here. Only the rebar, batch and
    /// schedule buttons use it.
    /// </summary>
    private const string LicAvail = "RenvaRix.Revit.LicenseAvailability";
    /// <summary>
    /// Both flags are static, so they hold for the whole process, not for each application
    /// instance.
    /// </summary>
    private static bool _resolverHooked;
    private static bool _devNoticeShown;

    /// <summary>
    /// Assigned before the legal gate, so it stays set even when startup is cancelled.
    /// </summary>
    internal static UIControlledApplication? UiApp { get; private set; }

    // Install an AppDomain resolver so the host can find
    // RenvaRix.* companion assemblies. Revit's own resolver only
    // searches the host install dir + %APPDATA%\Autodesk\Revit\Addins\
    // <yr>, and fails when the host was placed by a test script (our
    // uninstall tool restores $SavedBackup, which DOES work for the
    // installer path but for any ad-hoc drop the probe misses the
    // subfolder). This resolver consults the directory the host itself
    // lives in so Licensing / Updates / UI / Legal all load from there.
    internal static void HookAssemblyResolver()
    {
        // The flag is set before subscribing, so a second call can never attach the handler twice.
        if (_resolverHooked) return;
        _resolverHooked = true;
        AppDomain.CurrentDomain.AssemblyResolve += ResolveZaldedorAssembly;
    }

    private static System.Reflection.Assembly? ResolveZaldedorAssembly(
        object? sender, ResolveEventArgs args)
    {
        try
        {
            // Parsing a malformed name throws; the outer catch turns that into a null result.
            var requested = new System.Reflection.AssemblyName(args.Name).Name;
            if (string.IsNullOrEmpty(requested)) return null;
            // This is a case-insensitive prefix test, so any RenvaRix.* simple name qualifies.
            // Version and public key in the request are ignored here and in the loaded-assembly
            // match below.
            if (!requested.StartsWith("RenvaRix", StringComparison.OrdinalIgnoreCase))
                return null;                                 // not ours, let another resolver try

            // Already loaded? Return it immediately rather than re-loading.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (string.Equals(a.GetName().Name, requested, StringComparison.OrdinalIgnoreCase))
                    return a;

            // Probe next to this host assembly.
            var hostDir = System.IO.Path.GetDirectoryName(typeof(RebarApplication).Assembly.Location) ?? string.Empty;
            // Only <host folder>\<simple name>.dll is probed, e.g. RenvaRix.Licensing resolves to
            // RenvaRix.Licensing.dll beside this assembly. Subfolders are not searched.
            var candidate = System.IO.Path.Combine(hostDir, requested + ".dll");
            if (System.IO.File.Exists(candidate))
                return System.Reflection.Assembly.LoadFrom(candidate);
        }
        catch { /* never let a resolver exception propagate to the CLR */ }
        // Null hands the request back to the CLR and to any other resolvers.
        return null;
    }

    /// <summary>
    /// Startup runs in this order: resolver, background tasks, legal gate, dev notice, tab, ribbon,
    /// default settings, document hook. The tab is created only after the gate, so a cancelled or
    /// failed start shows no ribbon.
    /// </summary>
    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            // This must come before anything below that touches a RenvaRix.* companion type
            // (licensing, updates, legal, core). Otherwise those loads can fail when the host sits
            // in an ad-hoc folder.
            HookAssemblyResolver();

            // The licence/heartbeat check runs on a background thread so a
            // slow network round-trip can never freeze Revit at launch.
            _ = Task.Run(LicenseGate.Evaluate);

            // B4 — prime the "What's new" cache off-thread right away so
            // the Check-for-Updates popup is instant on the first click of
            // a session.
            _ = Task.Run(() => RenvaRix.Updates.UpdatesService.PrimeCacheFromWeb());

            UiApp = application;
            // Both background tasks are already running at this point, so licence and update work
            // starts even if the user then declines the terms.
            if (!RenvaRix.Legal.LegalGate.EnsureAccepted(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle))
            {
                Logger.Info("RenvaRix startup cancelled — user declined legal terms.");
                // Cancelling is the only safe reaction: a half-loaded add-in
                // without accepted terms would still expose the rebar buttons.
                return Result.Cancelled;
            }
            // DevMode.ShowNoticeIfApplicable used to fire here on every Revit
            // launch. We still want the visible reminder so testers know all
            // gates are bypassed, but we only show it ONCE per session — not
            // per app instance. The class-level flag dedups in case the add-in
            // is loaded multiple times in the same Revit process.
            ShowDevModeNoticeIfApplicable();
            // The tab has to exist before BuildRibbon creates panels under TabName. Any exception
            // from here through BuildRibbon lands in the catch below and fails the whole startup.
            application.CreateRibbonTab(TabName);

            BuildRibbon(application);

            // Seed active Settings memory with built-in defaults in case no
            // document is open yet; OnDocumentOpened will rehydrate per-project.
            try { RenvaRix.Core.Codes.ActiveSettings.LoadDefaults(); } catch { /* non-fatal */ }

            // Subscribed last and unsubscribed in OnShutdown. Documents opened before this line
            // are not hydrated by the handler.
            application.ControlledApplication.DocumentOpened += OnDocumentOpened;

            Logger.Info("RenvaRix Add-In started. Version: " + application.ControlledApplication.VersionNumber
                        + " [build: engines-30jun-a(betop+clips+footclamp+startercat+groupwarn) + licensing+updates+installer 03jul-merge]");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The full exception, including the stack trace, goes to the log; the dialog shows
            // only the message.
            Logger.Error("OnStartup failed", ex);
            TaskDialog.Show("RenvaRix — Startup Error", ex.Message);
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        // Mirrors the subscription in OnStartup. A failure here is swallowed so the shutdown line
        // is still logged and Succeeded returned.
        try { application.ControlledApplication.DocumentOpened -= OnDocumentOpened; }
        catch { /* non-fatal */ }
        Logger.Info("RenvaRix Add-In shut down.");
        return Result.Succeeded;
    }

    // ── DEV MODE ──────────────────────────────────────────────────────

    // One-shot dev-notice so testers see at least one reminder per session
    // that gates are bypassed (click-wrap skipped, license check skipped,
    // update prompt suppressed). Once-per-process via _devNoticeShown.
    private static void ShowDevModeNoticeIfApplicable()
    {
        // The flag is set in finally, so a dialog that throws still counts as shown and is not
        // retried this session. When DevMode is off the method returns before the flag is touched.
        if (_devNoticeShown) return;
        if (!RenvaRix.Core.DevMode.IsEnabled) return;
        try
        {
            var dlg = new TaskDialog("RenvaRix — Developer Mode Active")
            {
                MainInstruction = "Developer Mode is ON for this Revit session.",
                MainContent =
                    "All gates that would normally block the user are bypassed:\n" +
                    "  • Legal click-wrap (Disclaimer / EULA / Privacy Policy)\n" +
                    "  • License validation\n" +
                    "  • Updates auto-prompt\n\n" +
                    "All ribbon buttons still work when clicked manually.\n\n" +
                    "Source: " + RenvaRix.Core.DevMode.Source + "\n\n" +
                    "To run as a real user would, edit dev.config in the project root and set " +
                    "DeveloperMode=false, then rebuild and relaunch.",
                CommonButtons = TaskDialogCommonButtons.Close,
                DefaultButton = TaskDialogResult.Close,
                TitleAutoPrefix = false
            };
            // The dialog is modal, so startup waits here until the tester closes it, before the
            // tab and ribbon are built.
            dlg.Show();
        }
        catch (System.Exception ex) { Logger.Warn("DevMode notice dialog failed: " + ex.Message); }
        finally { _devNoticeShown = true; }
    }

    /// <summary>
    /// Runs for every document opened in the session. A hydrate failure is only logged, so opening
    /// the document is never blocked.
    /// </summary>
    private static void OnDocumentOpened(object? sender, Autodesk.Revit.DB.Events.DocumentOpenedEventArgs e)
    {
        try
        {
            Codes.ActiveSettingsStore.Load(e.Document);
        }
        catch (Exception ex)
        {
            Logger.Warn("OnDocumentOpened — settings hydrate failed: " + ex.Message);
        }
    }

    private static void BuildRibbon(UIControlledApplication app)
    {
        // Every PushButtonData below points at this one assembly, so every command class must be
        // compiled into it.
        var asmPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

        // ── Panel 1: Element Propagation ──────────────────────────────
        var panel1 = app.CreateRibbonPanel(TabName, "Propagate");

        // The first argument is the button's internal name and also its key in HelpAnchors.
        // Renaming a button without updating that map sends F1 to the overview page instead of its
        // section.
        var btnFoundation = new PushButtonData(
            "PropagateFoundation", "Foundation\nRebar",
            asmPath, $"{AssemblyNs}.Commands.FoundationRebarCommand")
        {
            AvailabilityClassName = LicAvail
        };
        // LoadImage returns null when the file is missing, which leaves the button without that
        // image.
        btnFoundation.Image = LoadImage("foundation_16.png");
        btnFoundation.LargeImage = LoadImage("foundation_32.png");
        btnFoundation.ToolTip = "Propagate SANS-compliant reinforcement for a selected foundation.";
        btnFoundation.LongDescription = "Supports pad footings, strip footings, and pile caps. Applies SANS 51992-1 Cl. 9.8 foundation detailing rules.";
        panel1.AddItem(btnFoundation);

        var btnColumn = new PushButtonData(
            "PropagateColumn", "Column\nRebar",
            asmPath, $"{AssemblyNs}.Commands.ColumnRebarCommand")
        {
            AvailabilityClassName = LicAvail
        };
        btnColumn.Image = LoadImage("column_16.png");
        btnColumn.LargeImage = LoadImage("column_32.png");
        btnColumn.ToolTip = "Propagate reinforcement for a selected column.";
        panel1.AddItem(btnColumn);

        var btnWall = new PushButtonData(
            "PropagateWall", "Wall\nRebar",
            asmPath, $"{AssemblyNs}.Commands.WallRebarCommand")
        {
            AvailabilityClassName = LicAvail
        };
        btnWall.Image = LoadImage("wall_16.png");
        btnWall.LargeImage = LoadImage("wall_32.png");
        btnWall.ToolTip = "Propagate reinforcement for a selected structural wall.";
        panel1.AddItem(btnWall);

        var btnBeam = new PushButtonData(
            "PropagateBeam", "Beam\nRebar",
            asmPath, $"{AssemblyNs}.Commands.BeamRebarCommand")
        {
            AvailabilityClassName = LicAvail
        };
        btnBeam.Image = LoadImage("beam_16.png");
        btnBeam.LargeImage = LoadImage("beam_32.png");
        btnBeam.ToolTip = "Propagate reinforcement for a selected beam.";
        btnBeam.LongDescription = "Applies SANS 51992-1 Cl. 9.2 beam detailing rules. Select one or more structural framing elements.";
        panel1.AddItem(btnBeam);

        // Multi-span beam (continuous over ≥ 3 supports). "Soon"-labelled
        // per client direction — the tile reuses beam_soon_* art so the
        // user sees a muted tile while the command returns an explanatory
        // TaskDialog instead of running the engine.
        var btnMultiSpan = new PushButtonData(
            "MultiSpanBeam", "Multi-span\nBeams",
            asmPath, $"{AssemblyNs}.Commands.MultiSpanBeamCommand")
        {
            AvailabilityClassName = LicAvail
        };
        btnMultiSpan.Image = LoadImage("beam_soon_16.png");
        btnMultiSpan.LargeImage = LoadImage("beam_soon_32.png");
        btnMultiSpan.ToolTip = "Detail continuous beams running over three or more supports. (Under construction — released in a future version.)";
        btnMultiSpan.LongDescription = "Auto-splits a beam over 3+ supports into individual spans and details each span's hogging/sagging steel and laps.";
        panel1.AddItem(btnMultiSpan);

        // Punching shear — reuses slab_soon art for the UC-muted look so
        // it visually groups with Slab Rebar in the ribbon.
        var btnPunching = new PushButtonData(
            "PunchingShear", "Punching\nShear",
            asmPath, $"{AssemblyNs}.Commands.PunchingShearCommand")
        {
            AvailabilityClassName = LicAvail
        };
        // Falls back to the slab art when the dedicated punching image is absent.
        btnPunching.Image = LoadImage("punching_soon_16.png") ?? LoadImage("slab_soon_16.png");
        btnPunching.LargeImage = LoadImage("punching_soon_32.png") ?? LoadImage("slab_soon_32.png");
        btnPunching.ToolTip = "Calculate punching shear at a slab-column interface.";
        btnPunching.LongDescription = "Pre-fills span and column dimensions from a selected slab. Computes capacity and required shear reinforcement per SANS 51992-1 Cl. 6.4.";
        panel1.AddItem(btnPunching);

        // Slab rebar — LAST button per "Beam → Multi-span → Punching → Slab"
        // ordering so slab sits at the end of the panel.
        var btnSlab = new PushButtonData(
            "PropagateSlab", "Slab\nRebar",
            asmPath, $"{AssemblyNs}.Commands.SlabRebarCommand")
        {
            AvailabilityClassName = LicAvail
        };
        btnSlab.Image = LoadImage("slab_soon_16.png");
        btnSlab.LargeImage = LoadImage("slab_soon_32.png");
        btnSlab.ToolTip = "Propagate reinforcement for a selected floor/slab. (Under construction — released in future version.)";
        panel1.AddItem(btnSlab);

        // ── Panel 2: Batch & Scheduling ──────────────────────────────
        var panel2 = app.CreateRibbonPanel(TabName, "Batch");

        var btnBatch = new PushButtonData(
            "BatchNominal", "Nominal\nPropagation",
            asmPath, $"{AssemblyNs}.Commands.BatchNominalCommand")
        {
            AvailabilityClassName = LicAvail
        };
        btnBatch.Image = LoadImage("batch_16.png");
        btnBatch.LargeImage = LoadImage("batch_32.png");
        btnBatch.ToolTip = "Apply nominal SANS code-minimum reinforcement to multiple elements.";
        btnBatch.LongDescription = "Select multiple elements. The engine applies As,min per SANS 51992-1 to all selected elements simultaneously.";
        panel2.AddItem(btnBatch);

        // Batch by filter — filters elements by level/type and runs the
        // existing nominal batch on the result.
        var btnBatchFilter = new PushButtonData(
            "BatchFilter", "Batch\nby Filter",
            asmPath, $"{AssemblyNs}.Commands.BatchFilterCommand")
        {
            AvailabilityClassName = LicAvail
        };
        btnBatchFilter.Image = LoadImage("filter_16.png");
        btnBatchFilter.LargeImage = LoadImage("filter_32.png");
        btnBatchFilter.ToolTip = "Filter elements by level/type and batch-propagate nominal rebar.";
        panel2.AddItem(btnBatchFilter);

        // ── Panel 3: Schedules & Reports ─────────────────────────────
        var panel3 = app.CreateRibbonPanel(TabName, "Schedules");

        var btnBbs = new PushButtonData(
            "GenerateBBS", "Generate\nBBS",
            asmPath, $"{AssemblyNs}.Commands.GenerateBBSCommand")
        {
            AvailabilityClassName = LicAvail
        };
        btnBbs.Image = LoadImage("bbs_16.png");
        btnBbs.LargeImage = LoadImage("bbs_32.png");
        btnBbs.ToolTip = "Generate SANS 10144 bar bending schedules: Revit ViewSchedule + branded Excel file.";
        panel3.AddItem(btnBbs);

        // Reinforcement Density — single click on an element reports
        // kg/m³ + As/Ac percentage. Lives on Schedules & Reports because
        // that's where rebar quantification lives; bbs_16.png reused for
        // the icon since the icon family conveys "reinforcement" not the
        // specific action (Generate BBS vs Density).
        var btnDensity = new PushButtonData(
            "RebarDensity", "Density\n(kg/m³ + pct)",
            asmPath, $"{AssemblyNs}.Commands.RebarDensityCommand")
        {
            AvailabilityClassName = LicAvail
        };
        btnDensity.Image = LoadImage("bbs_16.png");
        btnDensity.LargeImage = LoadImage("bbs_32.png");
        btnDensity.ToolTip = "Click any structural element to see its reinforcement density in kg/m³ and the As/Ac percentage. Shows \"No reinforcement present\" if the element has no rebar yet. Same numbers that appear at the bottom of each propagation success popup.";
        panel3.AddItem(btnDensity);

        // ── Panel 4: Settings ────────────────────────────────────────
        // Consolidated into one "Settings" panel for the customer 1.0
        // ribbon: Project Defaults, Manage License, Check Updates, Calc
        // Audit.
        var panel4 = app.CreateRibbonPanel(TabName, "Settings");

        // The Settings and Help buttons get no AvailabilityClassName, so they stay clickable when
        // LicenseGate.CanUse is false. Manage License therefore stays reachable after expiry.
        var btnSettings = new PushButtonData(
            "ProjectDefaults", "Project\nDefaults",
            asmPath, $"{AssemblyNs}.Commands.SettingsCommand")
        {
        };
        btnSettings.Image = LoadImage("settings_16.png");
        btnSettings.LargeImage = LoadImage("settings_32.png");
        btnSettings.ToolTip = "Configure default concrete class, rebar grade, and cover.";
        panel4.AddItem(btnSettings);

        var btnLicense = new PushButtonData(
            "ManageLicense", "Manage\nLicense",
            asmPath, $"{AssemblyNs}.Commands.LicenseCommand")
        {
        };
        btnLicense.Image = LoadImage("license_16.png");
        btnLicense.LargeImage = LoadImage("license_32.png");
        btnLicense.ToolTip = "Activate, renew, or transfer your RenvaRix license.";
        panel4.AddItem(btnLicense);

        var btnUpdates = new PushButtonData(
            "CheckUpdates", "Check\nUpdates",
            asmPath, $"{AssemblyNs}.Commands.CheckUpdatesCommand")
        {
        };
        // Updates icon (upward cloud-arrow). Falls back to settings_16 if
        // the updates_*.png resources are missing so the ribbon never
        // renders a bare tile.
        btnUpdates.Image = LoadImage("updates_16.png") ?? LoadImage("settings_16.png");
        btnUpdates.LargeImage = LoadImage("updates_32.png") ?? LoadImage("settings_32.png");
        btnUpdates.ToolTip = "Check the RenvaRix update server for a newer version of the add-in. "
                             + "Once the update backend is live, updates will be downloaded in the background "
                             + "and applied next time Revit restarts.";
        panel4.AddItem(btnUpdates);

        var btnCalcAudit = new PushButtonData(
            "CalcAudit", "Calc\nAudit",
            asmPath, $"{AssemblyNs}.Commands.CalcAuditCommand")
        {
        };
        btnCalcAudit.Image = LoadImage("settings_16.png");
        btnCalcAudit.LargeImage = LoadImage("settings_32.png");
        btnCalcAudit.ToolTip = "Show the calculation audit trail for the most recent propagation. "
                              + "Lists every formula, clause and input used to drive each rebar dimension. "
                              + "Useful for code-check submissions, peer reviews and verification against the design code.";
        panel4.AddItem(btnCalcAudit);

        // ── Panel 5: Help ────────────────────────────────────────────
        // Separate panel (not folded into Settings) so the legal/about
        // button sits visually apart from the configuration commands.
        var panel5 = app.CreateRibbonPanel(TabName, "Help");

        // About tile also surfaces the legal docs (Disclaimer / EULA /
        // Privacy). Earlier versions had a dedicated "Legal" tile;
        // 2026-07 release consolidated it into About since legal is
        // only ever needed in a lightbox-style "what does this say?"
        // mode, and About covers both "version info" and "policy" in
        // one place.
        var btnLegal = new PushButtonData(
            "AboutLegal", "About",
            asmPath, $"{AssemblyNs}.Commands.AboutCommand");
        // Reuse tab icon (avoids shipping a full-text about/info icon
        // family for just this one surface).
        btnLegal.Image = LoadImage("tab_16.png") ?? LoadImage("settings_16.png");
        btnLegal.LargeImage = LoadImage("tab_32.png") ?? LoadImage("settings_32.png");
        btnLegal.ToolTip = "View the RenvaRix Disclaimer, EULA and Privacy Policy.";
        btnLegal.LongDescription = "Opens the legal documents that govern your use of RenvaRix. "
                                 + "You accepted these on first launch; the documents remain available here for reference at any time.";
        panel5.AddItem(btnLegal);

        var btnReportIssue = new PushButtonData(
            "ReportIssue", "Report\nIssue",
            asmPath, $"{AssemblyNs}.Commands.ReportIssueCommand");
        btnReportIssue.Image = LoadImage("report_16.png") ?? LoadImage("settings_16.png");
        btnReportIssue.LargeImage = LoadImage("report_32.png") ?? LoadImage("settings_32.png");
        btnReportIssue.ToolTip = "Something not reinforcing correctly? Select the element, click here, and "
                               + "RenvaRix will package the diagnostics and open a pre-filled support email "
                               + "with everything attached — just add a note and send.";
        btnReportIssue.LongDescription =
            "Collects the add-in logs (and any host/element details for the element you select), " +
            "then opens a ready-to-send email to RenvaRix support with the files already attached. " +
            "No element selected? It still gathers the logs. If your mail program can't be opened " +
            "automatically, the files are placed in a folder and the support address is copied to your clipboard.";
        panel5.AddItem(btnReportIssue);

        // DEV-ONLY developer tools panel. Shipped releases (set-release.ps1
        // flips dev.config to DeveloperMode=false) never surface these in
        // the ribbon — they're for Zaldedor's diagnostic sweep against specific
        // projects, not customer-facing functionality. DiagnosticDump used
        // to be a normal Help-panel button; with the AboutCommand release
        // and the introduction of the per-element ReportIssueCommand, the
        // diagnostic dump is now the scary broad-net variant and ships
        // behind the same DevMode gate that hides debug dialogs.
        if (RenvaRix.Core.DevMode.IsEnabled)
        {
            // Dev panel items have no HelpAnchors entries, so F1 on them opens the overview page.
            // They also carry no availability class.
            var panelDev = app.CreateRibbonPanel(TabName, "Dev Tools");

            // Build Rebar Seed — reads the active model's type-library
            // catalogues and writes a slim starter .rvt (bar types, hook
            // types, shapes only) next to the project. Implements the
            // "universal seed" pattern from Resources/Templates/Content.md:
            // generate once in Revit 2024 (lowest supported version) and
            // ship the resulting file as RenvaRix_Seed.rvt for every
            // Revit install — Autodesk's content-version compatibility
            // window plus rebar's built-in templates give us coverage from
            // 2024 through 2027 and beyond without per-version maintenance.
            var btnBuildSeed = new PushButtonData(
                "BuildSeed", "Build\nRebar Seed",
                asmPath, $"{AssemblyNs}.Commands.BuildSeedCommand");
            btnBuildSeed.Image = LoadImage("seed_16.png") ?? LoadImage("settings_16.png");
            btnBuildSeed.LargeImage = LoadImage("seed_32.png") ?? LoadImage("settings_32.png");
            btnBuildSeed.ToolTip = "Build a slim rebar seed (.rvt) from the active model — bar types, hook types and shapes only.";
            btnBuildSeed.LongDescription =
                "Copies only the RebarBarType / RebarHookType / RebarShape definitions from the active " +
                "model into a fresh, empty project and saves RenvaRix_Seed_<ver>.rvt next to it. " +
                "Run in your OLDEST supported Revit (2024) and rename the output to RenvaRix_Seed.rvt " +
                "for a universal seed that serves every version. DevMode-only.";
            panelDev.AddItem(btnBuildSeed);

            // DiagnosticDump — dump full RebarShape/HookType/BarType + host
            // element details to C:\Temp so troubleshooting works through
            // zip files or screen share. Previously visible to every user
            // in the default ribbon; now gated to DevMode builds only.
            var btnDiagDump = new PushButtonData(
                "DiagnosticDump", "Diagnostic\nDump",
                asmPath, $"{AssemblyNs}.Commands.DiagnosticDumpCommand");
            btnDiagDump.Image = LoadImage("settings_16.png");
            btnDiagDump.LargeImage = LoadImage("settings_32.png");
            btnDiagDump.ToolTip = "Dump all RebarShape, RebarHookType, RebarBarType info to C:\\Temp for troubleshooting. "
                                + "Selection is optional — select any host element (beam, column, slab, wall, foundation) "
                                + "first to also include host details and existing rebar. DevMode-only; customers use Help ▸ Report Issue.";
            panelDev.AddItem(btnDiagDump);

            // Inspect Rebar — deep, diagnostic dump of a user-selected rebar's
            // actual geometry (shape, style, hooks, bar type, each of its
            // curves, its placement). Used while building the engines to see
            // exactly what Revit did with a block of propagated rebar, and to
            // let users send Zaldedor a precise answer. DevMode-only for now.
            var btnInspectRebar = new PushButtonData(
                "InspectRebar", "Inspect\nRebar",
                asmPath, $"{AssemblyNs}.Commands.RebarInspectorCommand");
            btnInspectRebar.Image = LoadImage("settings_16.png");
            btnInspectRebar.LargeImage = LoadImage("settings_32.png");
            btnInspectRebar.ToolTip = "Select rebar (or a host element) and dump full per-bar properties — "
                                    + "shape, style, hooks, dimensions, curves, position — to C:\\Temp. "
                                    + "DevMode-only; customers use Help ▸ Report Issue.";
            panelDev.AddItem(btnInspectRebar);
        }

        // Contextual Help (F1): map each ribbon command to its anchor on the
        // user-guide page so pressing F1 over a command opens that command's
        // section directly — the same behaviour Revit's built-in tools give.
        WireContextualHelp(app);
    }

    /// <summary>
    /// Anchors are appended as "#" plus the anchor, e.g. "beam-rebar" gives this base followed by
    /// "#beam-rebar".
    /// </summary>
    private const string HelpBaseUrl =
        "https://addin-docs.example/documentation/";

    // PushButton name -> user-guide anchor (href fragment).
    private static readonly Dictionary<string, string> HelpAnchors =
        new(StringComparer.OrdinalIgnoreCase)
    {
        { "PropagateFoundation", "foundation-rebar" },
        { "PropagateColumn",     "column-rebar" },
        { "PropagateWall",       "wall-rebar" },
        { "PropagateBeam",       "beam-rebar" },
        { "MultiSpanBeam",       "multi-span-beams" },
        { "PunchingShear",       "punching-shear" },
        { "PropagateSlab",       "slab-rebar" },
        { "BatchNominal",        "batch-nominal-propagation" },
        { "BatchFilter",         "batch-by-filter" },
        { "GenerateBBS",         "bar-bending-schedule" },
        { "RebarDensity",        "reinforcement-density" },
        { "ProjectDefaults",     "project-defaults" },
        { "ManageLicense",       "licensing" },
        { "CheckUpdates",        "updates" },
        { "CalcAudit",           "calculation-audit" },
        { "AboutLegal",          "about" },
        { "ReportIssue",         "support" },
    };

    // Attach a contextual-help address to every ribbon item we just built
    // so F1 opens the user guide at the command's own section. Any item
    // without a mapped anchor falls back to the guide overview page.
    private static void WireContextualHelp(UIControlledApplication app)
    {
        try
        {
            // Only panels on this add-in's tab are touched, the dev panel included when present.
            foreach (var panel in app.GetRibbonPanels(TabName))
            {
                foreach (var item in panel.GetItems())
                {
                    // Each item has its own try block, so one item refusing contextual help does
                    // not stop the rest.
                    try
                    {
                        // The lookup is case-insensitive, and an unmapped name falls back to the
                        // base page.
                        var url = HelpAnchors.TryGetValue(item.Name, out var anchor)
                            ? HelpBaseUrl + "#" + anchor
                            : HelpBaseUrl;
                        item.SetContextualHelp(new ContextualHelp(
                            Autodesk.Revit.UI.ContextualHelpType.Url, url));
                    }
                    catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Images are read from Resources\Images beside the executing assembly. A missing file or any
    /// load error returns null, which is what lets callers chain "??" fallbacks.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage? LoadImage(string fileName)
    {
        try
        {
            var asmPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            var path = Path.Combine(Path.GetDirectoryName(asmPath)!, "Resources", "Images", fileName);
            if (!File.Exists(path)) return null;
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path, UriKind.Absolute);
            bmp.EndInit();
            return bmp;
        }
        catch { return null; }
    }
}
