using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RenvaRix.Core;
using RenvaRix.Core.Codes;

namespace RenvaRix.Revit.Commands
{
    /// <summary>
    /// "Report Issue" — bundles everything needed to chase a bug into one
    /// folder the user can hand to support.
    ///
    /// What goes into the bundle:
    ///   • Issue_Summary.txt  — plain-text summary auto-generated from the current
    ///     Revit selection: Revit version, add-in version, active design code,
    ///     element ids + types, project name, open doc, timestamp.
    ///   • RenvaRix_Debug.log + renvarix.log
    ///   • The newest RenvaRix_Diagnostic_*.txt and RenvaRix_RebarInspect_*.txt
    ///     from C:\Temp (if present).
    /// What doesn't go in:
    ///   • The .rfa family files (large, may be sensitive)
    ///   • Any user documents / project data beyond the summary text
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class ReportIssueCommand : IExternalCommand
    {
        private const string SupportEmail = "support@rebar-vendor.example";
        private const string ProductName  = "RenvaRix";

        public Result Execute(ExternalCommandData commandData,
                              ref string message,
                              ElementSet elements)
        {
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document db = uidoc?.Document;

                // Auto-include every currently-selected element so the user
                // doesn't have to remember anything. Fall back to a picker if
                // there's nothing selected — they can also click Cancel
                // here for a logs-only report.
                List<ElementId> reportedIds = new List<ElementId>();
                // With no active UI document there is no selection and no prompt. db stays null,
                // the summary skips the document lines, and the subject says "no document".
                if (uidoc != null)
                {
                    var selected = uidoc.Selection.GetElementIds();
                    if (selected != null && selected.Count > 0)
                    {
                        reportedIds.AddRange(selected);
                    }
                    else
                    {
                        TaskDialogResult pick = TaskDialog.Show(
                            "RenvaRix — Report Issue",
                            "Select the element that didn't reinforce correctly, then this report will package up the details for our support team.\n\n" +
                            "Click OK and pick the element (beam, column, slab, wall or foundation).\n\n" +
                            "Don't have a specific element? Click Cancel — we'll still collect the diagnostic logs.",
                            TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel);

                        if (pick == TaskDialogResult.Ok)
                        {
                            try
                            {
                                IList<Reference> picked = uidoc.Selection.PickObjects(
                                    ObjectType.Element,
                                    "Select the element(s) to include in the issue report, then click Finish");
                                if (picked != null)
                                    reportedIds.AddRange(picked.Select(r => r.ElementId));
                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* user cancelled — proceed with empty list */ }
                        }
                    }
                }

                // The stamp has one-second resolution, so two reports started within the same
                // second share one folder. CreateDirectory leaves an existing folder in place, and
                // the writes and copies below overwrite files already there.
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string bundleDir = Path.Combine(
                    Path.GetTempPath(),
                    $"RenvaRix_Issue_{stamp}");
                Directory.CreateDirectory(bundleDir);

                var attachments = new List<string>();

                // 1) Summary text (auto-generated)
                string summaryPath = Path.Combine(bundleDir, "Issue_Summary.txt");
                File.WriteAllText(summaryPath, BuildSummary(commandData, db, reportedIds), Encoding.UTF8);
                attachments.Add(summaryPath);

                // 2) Logs
                foreach (string logPath in CandidateLogPaths())
                {
                    // Missing logs are skipped, so a bundle may hold only the summary.
                    if (!File.Exists(logPath)) continue;
                    try
                    {
                        string dst = Path.Combine(bundleDir, Path.GetFileName(logPath));
                        // Overwrite is needed because a same-second run may already have put this
                        // file in the folder.
                        File.Copy(logPath, dst, overwrite: true);
                        attachments.Add(dst);
                    }
                    catch { /* file locked? skip silently */ }
                }

                // 3) Newest diagnostic + inspect dumps from C:\Temp (if any)
                foreach (string pattern in new[] { "RenvaRix_Diagnostic_*.txt", "RenvaRix_RebarInspect_*.txt" })
                {
                    // NewestMatch returns null when the folder is missing or cannot be listed, so
                    // each pattern contributes at most one file.
                    string newest = NewestMatch("C:\\Temp", pattern);
                    if (newest != null)
                    {
                        try
                        {
                            string dst = Path.Combine(bundleDir, Path.GetFileName(newest));
                            File.Copy(newest, dst, overwrite: true);
                            attachments.Add(dst);
                        }
                        catch { }
                    }
                }

                // 4) Compose the pre-filled email.
                string subject = $"RenvaRix — Issue Report — {(db != null ? db.Title : "no document")} — {stamp}";
                string body = BuildEmailBody(reportedIds.Count);

                // Strategy: write a single .eml file with the support inbox as
                // recipient + body + every attachment inline, then shell-open
                // it. Whatever's registered for .eml as the default mail
                // handler creates a draft with everything pre-filled (To,
                // Subject, Body, Attachments), and the user just clicks Send.
                // The support address is also copied to the clipboard for the
                // manual fallback.
                bool mailtoOpened = TryOpenMailDraft(bundleDir, subject, body, attachments, stamp);
                // The clipboard copy runs whether or not the draft opened, since both dialog texts
                // refer to it.
                TryCopyToClipboard(SupportEmail);

                TaskDialog dlg = new TaskDialog("RenvaRix — Report Issue")
                {
                    MainInstruction = mailtoOpened
                        ? "Your issue report is ready to send."
                        : "Your diagnostic files are ready.",
                    MainContent =
                        mailtoOpened
                        ? "A pre-filled email with your diagnostic files attached should have opened in your mail program — add a sentence describing what went wrong, then click Send.\n\n" +
                          "If you use web-based email (Gmail / Outlook in a browser), or the email didn't appear, open the files folder below and attach the files to a new email to " + SupportEmail + " (copied to your clipboard)."
                        : "We couldn't open your mail program automatically. Open the files folder below and attach the files to a new email to " + SupportEmail + " (copied to your clipboard).",
                    AllowCancellation = true
                };
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Open the files folder");
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Done");
                dlg.CommonButtons = TaskDialogCommonButtons.Close;

                // Only the first command link opens the folder. Done, Close and Escape all fall
                // through to Succeeded.
                if (dlg.Show() == TaskDialogResult.CommandLink1)
                {
                    // Attachments always start with the summary path, so Explorer opens with
                    // Issue_Summary.txt highlighted.
                    TryOpenFolder(bundleDir, attachments.FirstOrDefault());
                }

                // This returns Succeeded even when no draft opened, because the bundle folder is
                // still produced. With the ReadOnly transaction mode, nothing in the model
                // changes.
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Logger.Error("ReportIssueCommand failed", ex);
                // Revit shows this message to the user when the command returns Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }

        // ──────────────────────── helpers ────────────────────────

        private static string BuildSummary(ExternalCommandData cd, Document doc, List<ElementId> ids)
        {
            var sb = new StringBuilder();
            sb.AppendLine("================================================================");
            sb.AppendLine("  RenvaRix — ISSUE REPORT SUMMARY");
            sb.AppendLine($"  Generated : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine("================================================================");
            sb.AppendLine();

            // Environment
            try
            {
                Autodesk.Revit.ApplicationServices.Application rapp = cd.Application.Application;
                sb.AppendLine($"Revit version    : {rapp.VersionName} (build {rapp.VersionNumber})");
            }
            catch { }
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                sb.AppendLine($"Add-in assembly  : {asm.GetName().Name} {asm.GetName().Version}");
            }
            catch { }
            // Each environment line has its own try so that one failing lookup does not drop the
            // others.
            try { sb.AppendLine($"Developer mode   : {DevMode.IsEnabled}"); } catch { }
            try { sb.AppendLine($"Active code      : {ActiveSettings.DesignCode}"); } catch { }
            if (doc != null)
            {
                sb.AppendLine($"Document         : {doc.Title}");
                sb.AppendLine($"Path             : {SafePath(doc)}");
            }
            sb.AppendLine($"OS               : {Environment.OSVersion}");
            sb.AppendLine($"Machine          : {Environment.MachineName}");
            sb.AppendLine();

            // Reported element(s)
            sb.AppendLine("───── REPORTED ELEMENT(S) ─────");
            if (ids == null || ids.Count == 0)
            {
                sb.AppendLine("(none selected — logs only)");
            }
            else if (doc != null)
            {
                foreach (var id in ids)
                {
                    try
                    {
                        Element el = doc.GetElement(id);
                        // Ids that no longer resolve are skipped without a line.
                        if (el == null) continue;
                        string cat = el.Category != null ? el.Category.Name : "(no category)";
                        sb.AppendLine($"• {el.Name}  |  category: {cat}  |  id: {IdString(id)}");
                        string typeName = doc.GetElement(el.GetTypeId())?.Name;
                        if (!string.IsNullOrEmpty(typeName))
                            sb.AppendLine($"    type: {typeName}");
                        // A null view gives the model-space box. Elements without geometry return
                        // null and get no bbox line. Values are in Revit internal units, which are
                        // feet.
                        BoundingBoxXYZ bb = el.get_BoundingBox(null);
                        if (bb != null)
                        {
                            sb.AppendLine($"    bbox(ft): min({bb.Min.X:F2},{bb.Min.Y:F2},{bb.Min.Z:F2}) max({bb.Max.X:F2},{bb.Max.Y:F2},{bb.Max.Z:F2})");
                        }
                        // Best-effort: how many rebars are hosted by this element
                        try
                        {
                            int hostedRebars = new FilteredElementCollector(doc)
                                .OfClass(typeof(Rebar))
                                .Cast<Rebar>()
                                .Count(rb => IdString(rb.GetHostId()) == IdString(id));
                            sb.AppendLine($"    hosted rebar count: {hostedRebars}");
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        // One unreadable element is reported in place so the rest of the list is
                        // still written.
                        sb.AppendLine($"• id {IdString(id)} — could not read: {ex.Message}");
                    }
                }
            }
            sb.AppendLine();
            sb.AppendLine("───── ATTACHED LOGS ─────");
            sb.AppendLine("RenvaRix_Debug.log / renvarix.log capture the generation");
            sb.AppendLine("attempt and any exceptions. Diagnostic / Inspect dumps, if");
            sb.AppendLine("present, list the project's rebar shapes, hook types and bar");
            sb.AppendLine("types plus per-bar properties for the selection.");
            return sb.ToString();
        }

        private static string BuildEmailBody(int elementCount)
        {
            // Keep this conversational — the user fills in the blanks before sending.
            var sb = new StringBuilder();
            sb.AppendLine("Hi RenvaRix support,");
            sb.AppendLine();
            sb.AppendLine(">>> Please describe what went wrong here (what you expected vs what happened):");
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine("----------------------------------------------------------------");
            sb.AppendLine($"Element(s) reported: {elementCount}");
            sb.AppendLine("The diagnostic files are attached to this email. They contain no");
            sb.AppendLine("model geometry beyond the reported element(s) and the add-in logs.");
            sb.AppendLine();
            sb.AppendLine("Thank you,");
            return sb.ToString();
        }

        /// <summary>
        /// Best-path: produce an RFC-2822 .eml with the recipient, subject,
        /// body, and all attachments (base64-encoded inline), then Process.Start
        /// the file path. Windows shell translates .eml → the user's registered
        /// default mail handler, which opens a fully-pre-filled draft in their
        /// mail client. The user just clicks Send.
        /// </summary>
        private static bool TryOpenMailDraft(string bundleDir, string subject, string body,
                                             List<string> attachments, string stamp)
        {
            try
            {
                // The .eml is written after the attachment list is complete, so it is never in
                // that list and never attaches itself.
                string emlPath = Path.Combine(bundleDir, $"RenvaRix_Issue_{stamp}.eml");
                string eml = BuildEml(subject, body, attachments);
                File.WriteAllText(emlPath, eml, new UTF8Encoding(false)); // no BOM: strict-mode mail handlers reject it

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = emlPath,
                    UseShellExecute = true,
                };
                // UseShellExecute is set explicitly so the .eml opens through its file association
                // rather than being launched as an executable, whatever the runtime's default is.
                Process.Start(psi);
                // True only means the shell accepted the file without throwing. It does not
                // confirm that a draft appeared, so the dialog text still offers the folder route.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn($"ReportIssue: .eml shell-open failed — {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// RFC-2822 .eml with multipart/mixed: a text/plain body part + one
        /// application/octet-stream part per attachment, base64-encoded with
        /// CRLF wrapping at 76 chars (RFC 5322 / 2045 line-length limits).
        /// X-Unsent: 1 tells Outlook the message is a draft (opens in compose
        /// editor instead of immediately sending).
        /// </summary>
        private static string BuildEml(string subject, string body, List<string> attachments)
        {
            // Use a boundary that can't plausibly appear in any of the
            // attachment-binary content we're going to base64-encode (it's
            // base64 itself, so the boundary chars won't appear in it).
            string boundary = $"==RenvaRix_{Guid.NewGuid():N}";
            var sb = new StringBuilder();

            sb.Append("To: ").Append(SupportEmail).Append("\r\n");
            // Subject: encode-word if it has any non-ASCII chars.
            sb.Append("Subject: ").Append(EncodeHeader(subject)).Append("\r\n");
            sb.Append("X-Unsent: 1\r\n");
            sb.Append("Date: ").Append(DateTime.Now.ToString("r")).Append("\r\n");
            sb.Append("MIME-Version: 1.0\r\n");
            sb.Append("Content-Type: multipart/mixed; boundary=\"").Append(boundary).Append("\"\r\n");
            // This blank line ends the top-level headers. Text before the first boundary is
            // preamble, which MIME readers ignore.
            sb.Append("\r\n");
            sb.Append("This is a multi-part message in MIME format.\r\n");

            // Part 1 — text/plain body
            sb.Append("--").Append(boundary).Append("\r\n");
            sb.Append("Content-Type: text/plain; charset=utf-8\r\n");
            sb.Append("Content-Transfer-Encoding: base64\r\n");
            sb.Append("\r\n");
            // The body is base64-encoded like the attachments, so any UTF-8 text stays within the
            // wrapped line lengths.
            sb.Append(Chunk(Convert.ToBase64String(Encoding.UTF8.GetBytes(body)))).Append("\r\n");

            // Attachment parts
            foreach (string path in attachments)
            {
                // A file deleted or locked after being copied is skipped here, so the message can
                // carry fewer parts than the attachment list.
                if (!File.Exists(path)) continue;
                byte[] bytes;
                try { bytes = File.ReadAllBytes(path); }
                catch { continue; } // file locked / unreadable — skip silently
                string filename = Path.GetFileName(path);
                sb.Append("--").Append(boundary).Append("\r\n");
                sb.Append("Content-Type: application/octet-stream; name=\"").Append(filename).Append("\"\r\n");
                sb.Append("Content-Transfer-Encoding: base64\r\n");
                sb.Append("Content-Disposition: attachment; filename=\"").Append(filename).Append("\"\r\n");
                sb.Append("\r\n");
                sb.Append(Chunk(Convert.ToBase64String(bytes))).Append("\r\n");
            }

            // The closing delimiter has a trailing "--" and must come after the last part, or
            // readers treat the message as truncated.
            sb.Append("--").Append(boundary).Append("--\r\n");
            return sb.ToString();
        }

        /// <summary>base64 has no line-length limit itself, but mail handlers like to wrap at 76.</summary>
        private static string Chunk(string b64)
        {
            // This is only a capacity estimate, and StringBuilder grows past it if needed. For 200
            // base64 chars: 200 + 200/76 + 4 = 206, which matches the output of lines of 76, 76
            // and 48 plus three CRLFs.
            var sb = new StringBuilder(b64.Length + b64.Length / 76 + 4);
            for (int i = 0; i < b64.Length; i += 76)
            {
                // The last chunk takes the remainder (48 of 200 above). An empty input returns an
                // empty string, and the caller still appends its own CRLF.
                sb.Append(b64, i, Math.Min(76, b64.Length - i)).Append("\r\n");
            }
            return sb.ToString();
        }

        private static string EncodeHeader(string s)
        {
            // RFC-2047 encoded-word for any non-ASCII subject; pure ASCII goes through verbatim.
            if (s.All(c => c < 128)) return s;
            return "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) + "?=";
        }

        private static void TryOpenFolder(string dir, string selectFile)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo { UseShellExecute = true };
                if (selectFile != null && File.Exists(selectFile))
                {
                    // /select,"<file>" reveals the file in Explorer with it highlighted.
                    psi.FileName = "explorer.exe";
                    // Quotes keep paths with spaces, such as a user temp folder, as one argument.
                    psi.Arguments = $"/select,\"{selectFile}\"";
                }
                else
                {
                    psi.FileName = dir;
                }
                Process.Start(psi);
            }
            catch (Exception ex) { Logger.Warn($"ReportIssue: open-folder failed — {ex.Message}"); }
        }

        private static void TryCopyToClipboard(string text)
        {
            try { System.Windows.Clipboard.SetText(text); }
            catch (Exception ex) { Logger.Warn($"ReportIssue: clipboard copy failed — {ex.Message}"); }
        }

        private static IEnumerable<string> CandidateLogPaths()
        {
            yield return "C:\\Temp\\RenvaRix_Debug.log";
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RenvaRix", "RebarAddin", "renvarix.log");
        }

        private static string NewestMatch(string dir, string pattern)
        {
            try
            {
                if (!Directory.Exists(dir)) return null;
                return new DirectoryInfo(dir)
                    .GetFiles(pattern)
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Select(f => f.FullName)
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        private static string SafePath(Document doc)
        {
            // A document that has never been saved has an empty PathName.
            try { return string.IsNullOrEmpty(doc.PathName) ? "(unsaved)" : doc.PathName; }
            catch { return "(unavailable)"; }
        }

        /// <summary>Revit 2024 ElementId.Value is a 64-bit int; ToString covers both shapes.</summary>
        private static string IdString(ElementId id)
        {
            try
            {
                // Use reflection to handle both Id.Value (2024+) and Id.IntegerValue (2017-2023)
                var prop = typeof(ElementId).GetProperty("Value");
                // Value is looked up first. A null result gives "?", and any reflection error
                // falls through to ToString.
                if (prop != null) return prop.GetValue(id)?.ToString() ?? "?";
                prop = typeof(ElementId).GetProperty("IntegerValue");
                if (prop != null) return prop.GetValue(id)?.ToString() ?? "?";
            }
            catch { }
            return id.ToString();
        }
    }
}
