/*
 * Starts the add-in inside Revit. OnStartup hooks an assembly resolver and launches licence and
 * update work in the background. It then requires legal acceptance, builds a ribbon tab of command
 * buttons and subscribes to document opening. Each button names a command class in this assembly
 * by string, and every button in the Propagate, Batch and Schedules panels also names
 * LicenseAvailability, so Revit disables them while LicenseGate.CanUse is false. Once all panels
 * exist, each button on the tab gets F1 help whose anchor is looked up in HelpAnchors by the
 * button's internal name. OnShutdown removes the document-opened handler.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using RenvaRix.Core;
using RenvaRix.Licensing;
using RenvaRix.Legal;
using RenvaRix.Updates;

namespace RenvaRix.Revit
{
    /// <summary>
    /// Registers the RenvaRix ribbon tab on Revit startup.
    /// </summary>
    [Regeneration(RegenerationOption.Manual)]
    public class RebarApplication : IExternalApplication
    {
        /// <summary>
        /// Prefix for every command class string, e.g. RenvaRix.Revit.Commands.BeamRebarCommand;
        /// the full string must match a class in the assembly at asmPath, because Revit loads the
        /// command by that name when the button is clicked.
        /// </summary>
        private const string AssemblyNs = "RenvaRix.Revit";
        /// <summary>
        /// Full name of the LicenseAvailability class; Revit creates it from this string for each
        /// button that sets AvailabilityClassName, so renaming or moving that class affects all
        /// licence-gated buttons.
        /// </summary>
        private const string LicAvail   = "RenvaRix.Revit.LicenseAvailability";

        /// <summary>
        /// Set once the AssemblyResolve handler is attached, so calling HookAssemblyResolver again
        /// does not add a second handler.
        /// </summary>
        private static bool _resolverHooked;
        /// <summary>
        /// Set in the finally block after the developer-mode dialog is attempted, whether it showed
        /// or threw, so the notice is tried at most once per process.
        /// </summary>
        private static bool _devNoticeShown;

        /// <summary>Tab is named "RenvaRix", or "RenvaRix [DEV]" in developer mode.</summary>
        private static readonly string TabName = DevMode.IsEnabled ? "RenvaRix [DEV]" : "RenvaRix";

        /// <summary>Base URL for every Help (F1) link; per-command anchors are appended to it.</summary>
        private const string HelpBaseUrl = "https://docs.example/documentation/";

        /// <summary>Ribbon button name → documentation anchor.</summary>
        private static readonly Dictionary<string, string> HelpAnchors =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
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

        /// <summary>The UI application passed to OnStartup.</summary>
        internal static UIControlledApplication? UiApp { get; private set; }

        /// <summary>
        /// Resolves RenvaRix assemblies from the plugin folder when they
        /// have not already been loaded.
        /// </summary>
        internal static void HookAssemblyResolver()
        {
            if (_resolverHooked) return;
            _resolverHooked = true;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveZaldedorAssembly;
        }

        /// <summary>
        /// Raised for any assembly load the runtime could not satisfy on its own; returning null
        /// hands the request on, so this handler answers only for RenvaRix assemblies.
        /// </summary>
        private static System.Reflection.Assembly? ResolveZaldedorAssembly(object? sender, ResolveEventArgs args)
        {
            try
            {
                // args.Name is a display name such as "RenvaRix.Core, Version=...,
                // Culture=neutral"; AssemblyName reduces it to "RenvaRix.Core", so version and
                // public key play no part in the match.
                string simple = new System.Reflection.AssemblyName(args.Name).Name ?? string.Empty;
                // Names without the RenvaRix prefix, compared ignoring case, return null at once
                // and are left to Revit's normal resolution.
                if (string.IsNullOrEmpty(simple) ||
                    !simple.StartsWith("RenvaRix", StringComparison.OrdinalIgnoreCase))
                    return null;

                // Already loaded by something upstream.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (string.Equals(a.GetName().Name, simple, StringComparison.OrdinalIgnoreCase))
                        return a;

                // Look next to the assembly that defined RebarApplication.
                string dir = System.IO.Path.GetDirectoryName(typeof(RebarApplication).Assembly.Location)
                             ?? string.Empty;
                // Example: a request for RenvaRix.Core probes <plugin folder>\RenvaRix.Core.dll,
                // the folder holding this add-in's own DLL.
                string candidate = System.IO.Path.Combine(dir, simple + ".dll");
                // LoadFrom binds to that exact file; when the file is absent the handler returns
                // null and the original load fails in the usual way.
                return System.IO.File.Exists(candidate)
                    ? System.Reflection.Assembly.LoadFrom(candidate)
                    : null;
            }
            catch
            {
                // A malformed name or a load error is reported as unresolved rather than letting
                // an exception escape the event handler.
                return null;
            }
        }

        /// <summary>
        /// Order matters here: the resolver comes first, the background tasks start before the
        /// legal prompt that may wait on the user, and the tab is created before any panel is added
        /// to it. Any exception in these steps is logged, shown to the user and turned into
        /// Result.Failed.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // Hooked before the background tasks and gates below, so the other RenvaRix
                // assemblies they reference can be found in the plugin folder.
                HookAssemblyResolver();

                // Evaluate the licence state on a background thread.
                System.Threading.Tasks.Task.Run(() => LicenseGate.Evaluate());

                // Prime the update cache on a background thread.
                System.Threading.Tasks.Task.Run(() => UpdatesService.PrimeCacheFromWeb());

                // Set before the legal check, so UiApp is available even when startup is cancelled
                // below; the two background tasks are already running by then and are never
                // awaited.
                UiApp = application;

                // LegalGate is given Revit's main window handle; a false result returns Cancelled
                // before the tab, settings defaults and DocumentOpened handler are set up, so the
                // add-in shows no ribbon.
                if (!LegalGate.EnsureAccepted(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle))
                {
                    Logger.Info("RenvaRix startup cancelled — user declined legal terms.");
                    return Result.Cancelled;
                }

                ShowDevModeNoticeIfApplicable();

                // BuildRibbon and WireContextualHelp look up panels by TabName, so the tab has to
                // exist before either runs.
                application.CreateRibbonTab(TabName);

                BuildRibbon(application);

                // Seed the project-wide default settings.
                try { Core.Codes.ActiveSettings.LoadDefaults(); } catch { }

                // Subscribed only after the ribbon and defaults are in place; documents opened
                // from then on have their stored settings loaded by OnDocumentOpened.
                application.ControlledApplication.DocumentOpened += OnDocumentOpened;

                // Logged only after every earlier step succeeded, so this line in the log marks a
                // completed startup; the version comes from the running Revit.
                Logger.Info("RenvaRix Add-In started. Version: " +
                            application.ControlledApplication.VersionNumber +
                            " [build: engines-30jun-a(betop+clips+footclamp+startercat+groupwarn) + licensing+updates+installer 03jul-merge]");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Both log files receive the full exception, including its stack trace, while the
                // dialog shows only ex.Message.
                Logger.Error("OnStartup failed", ex);
                TaskDialog.Show("RenvaRix — Startup Error", ex.Message);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Undoes the subscription made in OnStartup; any exception from the removal is ignored
            // so shutdown still logs and returns Succeeded.
            try { application.ControlledApplication.DocumentOpened -= OnDocumentOpened; }
            catch { }

            Logger.Info("RenvaRix Add-In shut down.");
            return Result.Succeeded;
        }

        /// <summary>
        /// Lists what developer mode bypasses and where the setting came from (DevMode.Source); a
        /// failure to display it is logged as a warning and does not stop startup.
        /// </summary>
        private static void ShowDevModeNoticeIfApplicable()
        {
            if (_devNoticeShown) return;
            // Outside developer mode nothing is shown and _devNoticeShown stays false.
            if (!DevMode.IsEnabled) return;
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
                        "Source: " + DevMode.Source + "\n\n" +
                        "To run as a real user would, edit dev.config in the project root " +
                        "and set DeveloperMode=false, then rebuild and relaunch.",
                    CommonButtons = TaskDialogCommonButtons.Close,
                    DefaultButton = TaskDialogResult.Close,
                    TitleAutoPrefix = false,
                };
                // TaskDialog.Show is modal, so startup waits here until the user closes the
                // notice.
                dlg.Show();
            }
            catch (Exception ex)
            {
                Logger.Warn("DevMode notice dialog failed: " + ex.Message);
            }
            finally
            {
                _devNoticeShown = true;
            }
        }

        /// <summary>
        /// Loads the settings stored in a freshly opened document into
        /// ActiveSettingsStore.
        /// </summary>
        private static void OnDocumentOpened(object? sender, Autodesk.Revit.DB.Events.DocumentOpenedEventArgs e)
        {
            try
            {
                // A load failure for one document is logged as a warning and swallowed, so the
                // document still opens normally in Revit.
                Codes.ActiveSettingsStore.Load(e.Document);
            }
            catch (Exception ex)
            {
                Logger.Warn("OnDocumentOpened — settings hydrate failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Panels are created in a fixed order: Propagate, Batch, Schedules, Settings, Help, and
        /// Dev Tools only in developer mode. The first PushButtonData argument is the internal
        /// name, which is also the HelpAnchors key. The second is the label, where \n splits it
        /// over two lines.
        /// </summary>
        private static void BuildRibbon(UIControlledApplication app)
        {
            // Every button points at this assembly's file, the same one HookAssemblyResolver uses
            // as its probing folder.
            string asmPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

            // ── Propagator panel ──────────────────────────────────────────
            var propPanel = app.CreateRibbonPanel(TabName, "Propagate");

            // LicAvail makes Revit ask LicenseAvailability whether this button is enabled, which
            // returns LicenseGate.CanUse; the same gating is set on each button through the
            // Schedules panel.
            var foundationBtn = new PushButtonData(
                "PropagateFoundation", "Foundation\nRebar",
                asmPath,
                $"{AssemblyNs}.Commands.FoundationRebarCommand")
            {
                AvailabilityClassName = LicAvail,
                Image = LoadImage("foundation_16.png"),
                LargeImage = LoadImage("foundation_32.png"),
                ToolTip = "Propagate SANS-compliant reinforcement for a selected foundation.",
                LongDescription =
                    "Supports pad footings, strip footings, and pile caps. " +
                    "Applies SANS 51992-1 Cl. 9.8 foundation detailing rules.",
            };
            // AddItem turns the data into a live button; buttons appear on the panel in the order
            // of these calls.
            propPanel.AddItem(foundationBtn);

            var columnBtn = new PushButtonData(
                "PropagateColumn", "Column\nRebar",
                asmPath,
                $"{AssemblyNs}.Commands.ColumnRebarCommand")
            {
                AvailabilityClassName = LicAvail,
                Image = LoadImage("column_16.png"),
                LargeImage = LoadImage("column_32.png"),
                ToolTip = "Propagate reinforcement for a selected column.",
            };
            propPanel.AddItem(columnBtn);

            var wallBtn = new PushButtonData(
                "PropagateWall", "Wall\nRebar",
                asmPath,
                $"{AssemblyNs}.Commands.WallRebarCommand")
            {
                AvailabilityClassName = LicAvail,
                Image = LoadImage("wall_16.png"),
                LargeImage = LoadImage("wall_32.png"),
                ToolTip = "Propagate reinforcement for a selected structural wall.",
            };
            propPanel.AddItem(wallBtn);

            var beamBtn = new PushButtonData(
                "PropagateBeam", "Beam\nRebar",
                asmPath,
                $"{AssemblyNs}.Commands.BeamRebarCommand")
            {
                AvailabilityClassName = LicAvail,
                Image = LoadImage("beam_16.png"),
                LargeImage = LoadImage("beam_32.png"),
                ToolTip = "Propagate reinforcement for a selected beam.",
                LongDescription = "Applies SANS 51992-1 Cl. 9.2 beam detailing rules. Select one or more structural framing elements.",
            };
            propPanel.AddItem(beamBtn);

            // The tooltip marks this command as not yet released, yet the button is added,
            // licence-gated and given help like the others.
            var multiSpanBtn = new PushButtonData(
                "MultiSpanBeam", "Multi-span\nBeams",
                asmPath,
                $"{AssemblyNs}.Commands.MultiSpanBeamCommand")
            {
                AvailabilityClassName = LicAvail,
                Image = LoadImage("beam_soon_16.png"),
                LargeImage = LoadImage("beam_soon_32.png"),
                ToolTip = "Detail continuous beams running over three or more supports. (Under construction — released in a future version.)",
                LongDescription = "Auto-splits a beam over 3+ supports into individual spans and details each span's hogging/sagging steel and laps.",
            };
            propPanel.AddItem(multiSpanBtn);

            // LoadImage returns null for a missing file, so ?? falls back to the slab icons when
            // the punching images are absent; if both are missing the button has no icon.
            var punchingBtn = new PushButtonData(
                "PunchingShear", "Punching\nShear",
                asmPath,
                $"{AssemblyNs}.Commands.PunchingShearCommand")
            {
                AvailabilityClassName = LicAvail,
                Image = LoadImage("punching_soon_16.png") ?? LoadImage("slab_soon_16.png"),
                LargeImage = LoadImage("punching_soon_32.png") ?? LoadImage("slab_soon_32.png"),
                ToolTip = "Calculate punching shear at a slab-column interface.",
                LongDescription = "Pre-fills span and column dimensions from a selected slab. Computes capacity and required shear reinforcement per SANS 51992-1 Cl. 6.4.",
            };
            propPanel.AddItem(punchingBtn);

            var slabBtn = new PushButtonData(
                "PropagateSlab", "Slab\nRebar",
                asmPath,
                $"{AssemblyNs}.Commands.SlabRebarCommand")
            {
                AvailabilityClassName = LicAvail,
                Image = LoadImage("slab_soon_16.png"),
                LargeImage = LoadImage("slab_soon_32.png"),
                ToolTip = "Propagate reinforcement for a selected floor/slab. (Under construction — released in future version.)",
            };
            propPanel.AddItem(slabBtn);

            // ── Batch panel ───────────────────────────────────────────────
            var batchPanel = app.CreateRibbonPanel(TabName, "Batch");

            var nominalBtn = new PushButtonData(
                "BatchNominal", "Nominal\nPropagation",
                asmPath,
                $"{AssemblyNs}.Commands.BatchNominalCommand")
            {
                AvailabilityClassName = LicAvail,
                Image = LoadImage("batch_16.png"),
                LargeImage = LoadImage("batch_32.png"),
                ToolTip = "Apply nominal SANS code-minimum reinforcement to multiple elements.",
                LongDescription = "Select multiple elements. The engine applies As,min per SANS 51992-1 to all selected elements simultaneously.",
            };
            batchPanel.AddItem(nominalBtn);

            var filterBtn = new PushButtonData(
                "BatchFilter", "Batch\nby Filter",
                asmPath,
                $"{AssemblyNs}.Commands.BatchFilterCommand")
            {
                AvailabilityClassName = LicAvail,
                Image = LoadImage("filter_16.png"),
                LargeImage = LoadImage("filter_32.png"),
                ToolTip = "Filter elements by level/type and batch-propagate nominal rebar.",
            };
            batchPanel.AddItem(filterBtn);

            // ── Schedules panel ───────────────────────────────────────────
            var schedPanel = app.CreateRibbonPanel(TabName, "Schedules");

            var bbsBtn = new PushButtonData(
                "GenerateBBS", "Generate\nBBS",
                asmPath,
                $"{AssemblyNs}.Commands.GenerateBBSCommand")
            {
                AvailabilityClassName = LicAvail,
                Image = LoadImage("bbs_16.png"),
                LargeImage = LoadImage("bbs_32.png"),
                ToolTip = "Generate SANS 10144 bar bending schedules: Revit ViewSchedule + branded Excel file.",
            };
            schedPanel.AddItem(bbsBtn);

            var densityBtn = new PushButtonData(
                "RebarDensity", "Density\n(kg/m³ + pct)",
                asmPath,
                $"{AssemblyNs}.Commands.RebarDensityCommand")
            {
                AvailabilityClassName = LicAvail,
                Image = LoadImage("bbs_16.png"),
                LargeImage = LoadImage("bbs_32.png"),
                ToolTip =
                    "Click any structural element to see its reinforcement density " +
                    "in kg/m³ and the As/Ac percentage. Shows \"No reinforcement present\" " +
                    "if the element has no rebar yet. Same numbers that appear at the " +
                    "bottom of each propagation success popup.",
            };
            schedPanel.AddItem(densityBtn);

            // ── Settings + License panel ──────────────────────────────────
            var settPanel = app.CreateRibbonPanel(TabName, "Settings");

            // Settings, Help and Dev Tools buttons set no AvailabilityClassName, so they stay
            // clickable when LicenseGate.CanUse is false, which keeps licence activation and
            // support reachable without a valid licence.
            var settingsBtn = new PushButtonData(
                "ProjectDefaults", "Project\nDefaults",
                asmPath,
                $"{AssemblyNs}.Commands.SettingsCommand")
            {
                Image = LoadImage("settings_16.png"),
                LargeImage = LoadImage("settings_32.png"),
                ToolTip = "Configure default concrete class, rebar grade, and cover.",
            };
            settPanel.AddItem(settingsBtn);

            var licenseBtn = new PushButtonData(
                "ManageLicense", "Manage\nLicense",
                asmPath,
                $"{AssemblyNs}.Commands.LicenseCommand")
            {
                Image = LoadImage("license_16.png"),
                LargeImage = LoadImage("license_32.png"),
                ToolTip = "Activate, renew, or transfer your RenvaRix license.",
            };
            settPanel.AddItem(licenseBtn);

            // Manual update check (always available).
            var updatesBtn = new PushButtonData(
                "CheckUpdates", "Check\nUpdates",
                asmPath,
                $"{AssemblyNs}.Commands.CheckUpdatesCommand")
            {
                Image = LoadImage("updates_16.png") ?? LoadImage("settings_16.png"),
                LargeImage = LoadImage("updates_32.png") ?? LoadImage("settings_32.png"),
                ToolTip = "Check the RenvaRix update server for a newer version of the add-in. " +
                          "Once the update backend is live, updates will be downloaded in the " +
                          "background and applied next time Revit restarts.",
            };
            settPanel.AddItem(updatesBtn);

            // Calculation audit trail.
            var calcLogBtn = new PushButtonData(
                "CalcAudit", "Calc\nAudit",
                asmPath,
                $"{AssemblyNs}.Commands.CalcAuditCommand")
            {
                Image = LoadImage("settings_16.png"),
                LargeImage = LoadImage("settings_32.png"),
                ToolTip = "Show the calculation audit trail for the most recent propagation. " +
                          "Lists every formula, clause and input used to drive each rebar " +
                          "dimension. Useful for code-check submissions, peer reviews and " +
                          "verification against the design code.",
            };
            settPanel.AddItem(calcLogBtn);

            // ── Help panel (AboutLegal + ReportIssue) ────────────────────
            var helpPanel = app.CreateRibbonPanel(TabName, "Help");

            var aboutBtn = new PushButtonData(
                "AboutLegal", "About",
                asmPath,
                $"{AssemblyNs}.Commands.AboutCommand")
            {
                Image = LoadImage("tab_16.png") ?? LoadImage("settings_16.png"),
                LargeImage = LoadImage("tab_32.png") ?? LoadImage("settings_32.png"),
                ToolTip = "View the RenvaRix Disclaimer, EULA and Privacy Policy.",
                LongDescription =
                    "Opens the legal documents that govern your use of RenvaRix. " +
                    "You accepted these on first launch; the documents remain " +
                    "available here for reference at any time.",
            };
            helpPanel.AddItem(aboutBtn);

            var reportBtn = new PushButtonData(
                "ReportIssue", "Report\nIssue",
                asmPath,
                $"{AssemblyNs}.Commands.ReportIssueCommand")
            {
                Image = LoadImage("report_16.png") ?? LoadImage("settings_16.png"),
                LargeImage = LoadImage("report_32.png") ?? LoadImage("settings_32.png"),
                ToolTip =
                    "Something not reinforcing correctly? Select the element, click here, " +
                    "and RenvaRix will package the diagnostics and open a pre-filled " +
                    "support email with everything attached — just add a note and send.",
                LongDescription =
                    "Collects the add-in logs (and any host/element details for the element " +
                    "you select), then opens a ready-to-send email to RenvaRix support with " +
                    "the files already attached. No element selected? It still gathers the logs. " +
                    "If your mail program can't be opened automatically, the files are placed in " +
                    "a folder and the support address is copied to your clipboard.",
            };
            helpPanel.AddItem(reportBtn);

            // ── Dev Tools panel (DevMode only) ───────────────────────────
            if (Core.DevMode.IsEnabled)
            {
                // Dev Tools buttons have no HelpAnchors entries, so F1 on them opens the generic
                // documentation page.
                var devPanel = app.CreateRibbonPanel(TabName, "Dev Tools");

                // Builds a slim rebar seed project from the active model.
                var seedBtn = new PushButtonData(
                    "BuildSeed", "Build\nRebar Seed",
                    asmPath,
                    $"{AssemblyNs}.Commands.BuildSeedCommand")
                {
                    Image = LoadImage("seed_16.png") ?? LoadImage("settings_16.png"),
                    LargeImage = LoadImage("seed_32.png") ?? LoadImage("settings_32.png"),
                    ToolTip = "Build a slim rebar seed (.rvt) from the active model — bar types, hook types and shapes only.",
                    LongDescription =
                        "Copies only the RebarBarType / RebarHookType / RebarShape definitions from " +
                        "the active model into a fresh, empty project and saves RenvaRix_Seed_<ver>.rvt " +
                        "next to it. Run in your OLDEST supported Revit (2024) and rename the output to " +
                        "RenvaRix_Seed.rvt for a universal seed that serves every version. DevMode-only.",
                };
                devPanel.AddItem(seedBtn);

                var diagBtn = new PushButtonData(
                    "DiagnosticDump", "Diagnostic\nDump",
                    asmPath,
                    $"{AssemblyNs}.Commands.DiagnosticDumpCommand")
                {
                    Image = LoadImage("settings_16.png"),
                    LargeImage = LoadImage("settings_32.png"),
                    ToolTip = "Dump all RebarShape, RebarHookType, RebarBarType info to C:\\Temp "
                            + "for troubleshooting. Selection is optional — select any host "
                            + "element (beam, column, slab, wall, foundation) first to also "
                            + "include host details and existing rebar. DevMode-only; customers "
                            + "use Help ▸ Report Issue.",
                };
                devPanel.AddItem(diagBtn);

                // Per-bar inspector: select rebar / host element, dump
                // full bar properties (shape, hooks, dims, curves, position).
                var inspectBtn = new PushButtonData(
                    "InspectRebar", "Inspect\nRebar",
                    asmPath,
                    $"{AssemblyNs}.Commands.RebarInspectorCommand")
                {
                    Image = LoadImage("settings_16.png"),
                    LargeImage = LoadImage("settings_32.png"),
                    ToolTip = "Select rebar (or a host element) and dump full per-bar properties — shape, "
                            + "style, hooks, dimensions, curves, position — to C:\\Temp. DevMode-only; "
                            + "customers use Help ▸ Report Issue.",
                };
                devPanel.AddItem(inspectBtn);
            }

            // Wire F1 contextual help on every button of the tab.
            WireContextualHelp(app);
        }

        /// <summary>
        /// Attach F1 contextual help to every RenvaRix button so pressing F1 over a
        /// button opens its documentation — per-command where an anchor is mapped
        /// (<see cref="HelpAnchors"/>), otherwise the generic documentation page.
        /// Iterating GetRibbonPanels/GetItems covers every button on the tab.
        /// </summary>
        private static void WireContextualHelp(UIControlledApplication app)
        {
            try
            {
                // GetRibbonPanels(TabName) returns only this tab's panels, so buttons belonging to
                // other add-ins are untouched; calling it after the Dev Tools panel exists lets
                // those buttons receive help as well.
                foreach (var panel in app.GetRibbonPanels(TabName))
                {
                    foreach (var item in panel.GetItems())
                    {
                        try
                        {
                            // The map ignores case: "PropagateBeam" gives HelpBaseUrl +
                            // "#beam-rebar", while "DiagnosticDump", which has no entry, gives
                            // HelpBaseUrl alone.
                            string url = HelpAnchors.TryGetValue(item.Name, out var anchor)
                                ? HelpBaseUrl + "#" + anchor
                                : HelpBaseUrl;
                            item.SetContextualHelp(
                                new ContextualHelp(ContextualHelpType.Url, url));
                        }
                        catch { /* one button failing shouldn't break the rest */ }
                    }
                }
            }
            catch { /* if RibbonPanels enumeration fails we silently skip help wiring */ }
        }

        /// <summary>Loads an icon file from the Resources/Images folder next to the assembly.</summary>
        private static System.Windows.Media.Imaging.BitmapImage? LoadImage(string fileName)
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location)!;
                // Example: "beam_16.png" resolves to <assembly
                // folder>\Resources\Images\beam_16.png; the _16 and _32 files feed Image and
                // LargeImage respectively.
                string path = System.IO.Path.Combine(dir, "Resources", "Images", fileName);
                // A missing file yields null, which callers combine with ?? to try a second icon.
                if (!System.IO.File.Exists(path)) return null;

                var img = new System.Windows.Media.Imaging.BitmapImage();
                // UriSource must be set between BeginInit and EndInit, and EndInit starts loading
                // the file; a decode or path error falls to the catch and returns null, so the
                // button is created without an icon instead of failing startup.
                img.BeginInit();
                img.UriSource = new Uri(path, UriKind.Absolute);
                img.EndInit();
                return img;
            }
            catch { return null; }
        }
    }
}
