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
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RenvaRix.Core;
using RenvaRix.Core.Codes;

namespace RenvaRix.Revit.Commands
{
    // =====================================================================
    // REPORT ISSUE — one-click diagnostic collector for bug reports.
    //
    // Flow:
    //   1. Use the current selection, or optionally let the user pick one
    //      or more reported elements.
    //   2. Build a structured plain-text SUMMARY of the session and that
    //      selection (id, category, type, bounding box, hosted rebar).
    //   3. Copy the add-in's logs + newest diagnostic / inspector dumps into
    //      a temp bundle folder.
    //   4. Write a draft .eml to the support mailbox with the bundle files
    //      attached and open it, copy the address to the clipboard, then
    //      show a dialog offering "Open the files folder" + "Done".
    // =====================================================================
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class ReportIssueCommand : IExternalCommand
    {
        private const string SupportEmail = "support@rebar-helpdesk.example";
        private const string ProductName  = "RenvaRix";

        /// <summary>
        /// The transaction is read-only, so nothing in the model changes. Any uncaught exception is
        /// logged and returned as Failed with its message.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // ActiveUIDocument is null when no document is open. The selection then stays
                // empty and the subject reads "no document".
                UIDocument uiDoc = commandData.Application.ActiveUIDocument;
                Autodesk.Revit.DB.Document doc = uiDoc?.Document;

                // ---------------------------------------------------------
                // 1. WHICH ELEMENTS THE USER IS REPORTING
                // Prefer the current selection (they already clicked the
                // offending element — that's the natural path). If nothing is
                // selected, offer an optional pick; Cancel is fine.
                // ---------------------------------------------------------
                List<ElementId> selection = new List<ElementId>();
                if (uiDoc != null)
                {
                    var preselected = uiDoc.Selection.GetElementIds();
                    // A non-empty preselection is used as-is, with any element kinds, and no
                    // prompt is shown.
                    if (preselected != null && preselected.Count > 0)
                        selection.AddRange(preselected);
                    else
                    {
                        TaskDialogResult pick = TaskDialog.Show(
                            $"{ProductName} — Report Issue",
                            "Select the element that didn't reinforce correctly, then this report will package up the details for our support team.\n\n" +
                            "Click OK and pick the element (beam, column, slab, wall or foundation).\n\n" +
                            "Don't have a specific element? Click Cancel — we'll still collect the diagnostic logs.",
                            TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel);
                        // Cancel or closing the dialog leaves the selection empty, and the report
                        // proceeds with logs only.
                        if (pick == TaskDialogResult.Ok)
                        {
                            try
                            {
                                IList<Reference> refs = uiDoc.Selection.PickObjects(
                                    ObjectType.Element,
                                    "Select the element(s) to include in the issue report, then click Finish");
                                if (refs != null)
                                    foreach (Reference r in refs) selection.Add(r.ElementId);
                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* picking skipped */ }
                        }
                    }
                }

                // ---------------------------------------------------------
                // 2. BUILD THE BUNDLE — a temp working folder for every file
                // we'll hand off to the mail program.
                // ---------------------------------------------------------
                string stamp     = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The stamp has one-second resolution. Two reports in the same second share a
                // folder, and their files overwrite each other.
                string bundleDir = Path.Combine(Path.GetTempPath(),
                                                "RenvaRix_Issue_" + stamp);
                Directory.CreateDirectory(bundleDir);
                var attachments = new List<string>();

                // Structured summary text first (human-readable).
                string summaryPath = Path.Combine(bundleDir, "Issue_Summary.txt");
                // The summary is added first, so attachments[0] is always Issue_Summary.txt. The
                // "Open the files folder" link relies on this to select it in Explorer.
                File.WriteAllText(summaryPath, BuildSummary(commandData, doc, selection), Encoding.UTF8);
                attachments.Add(summaryPath);

                // Logs — copy whatever exists, never fail the command if one is
                // locked/missing.
                foreach (string logPath in CandidateLogPaths())
                {
                    if (!File.Exists(logPath)) continue;
                    try
                    {
                        string dest = Path.Combine(bundleDir, Path.GetFileName(logPath));
                        // The two candidate logs have different file names, so overwrite only
                        // matters when the folder is reused within the same second.
                        File.Copy(logPath, dest, overwrite: true);
                        attachments.Add(dest);
                    }
                    catch { /* ignore — best-effort collection */ }
                }

                // Newest diagnostic / inspector dump of each kind from C:\Temp.
                string[] dumpPatterns = new[]
                {
                    "RenvaRix_Diagnostic_*.txt",
                    "RenvaRix_RebarInspect_*.txt"
                };
                foreach (string pat in dumpPatterns)
                {
                    // Only the single newest file per pattern is taken, by last write time. This
                    // returns null when C:\Temp is missing, has no match or can't be read.
                    string newest = NewestMatch(@"C:\Temp", pat);
                    if (newest == null) continue;
                    try
                    {
                        string dest = Path.Combine(bundleDir, Path.GetFileName(newest));
                        File.Copy(newest, dest, overwrite: true);
                        attachments.Add(dest);
                    }
                    catch { /* ignore */ }
                }

                // ---------------------------------------------------------
                // 3. OPEN A PRE-FILLED MAIL DRAFT WITH THE BUNDLE ATTACHED.
                //   • To:      the support mailbox
                //   • Subject: active document + timestamp
                //   • Body:    a template with a blank spot for the description
                //   • Attach:  a .eml is written into the bundle and
                //              shell-executed, so the default mail client opens
                //              it as a draft with the files already attached.
                // If that fails, the dialog below points at the files folder.
                // ---------------------------------------------------------
                string mailSubject = $"{ProductName} — Issue Report — " +
                                     $"{(doc != null ? doc.Title : "no document")} — {stamp}";
                // This is the uncapped selection count, which can exceed the 20 elements listed in
                // the summary.
                string mailBody = BuildEmailBody(selection.Count);

                // True only means the .eml was written and handed to the shell. It does not
                // confirm that a compose window appeared, which is why the dialog text says
                // "should have opened".
                bool emailOpened = TryOpenMailDraft(bundleDir, mailSubject, mailBody, attachments, stamp);

                // Also leave the address on the clipboard so if the user is on
                // web-based Gmail/Outlook they can paste it straight in.
                TryCopyToClipboard(SupportEmail);

                // ---------------------------------------------------------
                // 4. FINISH — always show the bundle location so the files are
                // findable whether the email program opens or not.
                // ---------------------------------------------------------
                var dlg = new TaskDialog("RenvaRix — Report Issue")
                {
                    MainInstruction = emailOpened
                        ? "Your issue report is ready to send."
                        : "Your diagnostic files are ready.",
                    MainContent = emailOpened
                        ? "A pre-filled email with your diagnostic files attached should have opened in your mail program — add a sentence describing what went wrong, then click Send.\n\n" +
                          "If you use web-based email (Gmail / Outlook in a browser), or the email didn't appear, open the files folder below and attach the files to a new email to " + SupportEmail + " (copied to your clipboard)."
                        : "We couldn't open your mail program automatically. Open the files folder below and attach the files to a new email to " + SupportEmail + " (copied to your clipboard).",
                    AllowCancellation = true
                };
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Open the files folder");
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Done");
                dlg.CommonButtons = TaskDialogCommonButtons.Close;

                TaskDialogResult result = dlg.Show();
                if (result == TaskDialogResult.CommandLink1)
                    TryOpenFolder(bundleDir, selectFile: attachments.FirstOrDefault());

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception here aborts before the dialog. Files already copied stay in the
                // temp bundle folder.
                Logger.Error("ReportIssueCommand failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        // -----------------------------------------------------------------
        // SUMMARY TEXT — structured description of the Revit session + the
        // selected element(s). Plain text so it's scannable in a mail client
        // without opening anything. Kept deliberately small.
        // -----------------------------------------------------------------
        static string BuildSummary(ExternalCommandData cd, Autodesk.Revit.DB.Document doc,
                                   List<ElementId> ids)
        {
            var sb = new StringBuilder();
            sb.AppendLine("================================================================");
            sb.AppendLine("  RenvaRix — ISSUE REPORT SUMMARY");
            sb.AppendLine($"  Generated : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine("================================================================");
            sb.AppendLine();

            // App + version context — helps support reproduce.
            try
            {
                // Each context line has its own try, so a property that throws only omits that one
                // line.
                Application app = cd.Application.Application;
                sb.AppendLine($"Revit version    : {app.VersionName} (build {app.VersionNumber})");
            }
            catch { }
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                sb.AppendLine($"Add-in assembly  : {asm.GetName().Name} {asm.GetName().Version}");
            }
            catch { }
            try { sb.AppendLine($"Developer mode   : {DevMode.IsEnabled}"); } catch { }
            try { sb.AppendLine($"Active code      : {ActiveSettings.DesignCode}"); } catch { }

            // Document basics.
            if (doc != null)
            {
                sb.AppendLine($"Document         : {doc.Title}");
                sb.AppendLine($"Path             : {SafePath(doc)}");
            }
            sb.AppendLine($"OS               : {Environment.OSVersion}");
            sb.AppendLine($"Machine          : {Environment.MachineName}");

            sb.AppendLine();
            sb.AppendLine("───── REPORTED ELEMENT(S) ─────");
            // If ids are present but doc is null, the section header is written with nothing under
            // it.
            if (ids == null || ids.Count == 0)
            {
                sb.AppendLine("(none selected — logs only)");
            }
            else if (doc != null)
            {
                // Only the first 20 ids are described. The email body still reports the full
                // selection count.
                foreach (ElementId id in ids.Take(20))
                {
                    try
                    {
                        Element el = doc.GetElement(id);
                        if (el == null) { sb.AppendLine($"• {id} — <element missing>"); continue; }

                        string catName = el.Category != null ? el.Category.Name : "(no category)";
                        sb.AppendLine($"• {el.Name}  |  category: {catName}  |  id: {IdString(id)}");

                        // Type name (works for FamilyInstance-based elements).
                        string typeName = doc.GetElement(el.GetTypeId())?.Name;
                        if (!string.IsNullOrEmpty(typeName))
                            sb.AppendLine($"    type: {typeName}");

                        // Bounding box as a quick size sanity check.
                        BoundingBoxXYZ bb = el.get_BoundingBox(null);
                        if (bb != null)
                        {
                            sb.AppendLine($"    bbox(ft): min({bb.Min.X:F2},{bb.Min.Y:F2},{bb.Min.Z:F2}) " +
                                          $"max({bb.Max.X:F2},{bb.Max.Y:F2},{bb.Max.Z:F2})");
                        }

                        // Hosted rebar count — quick "did anything get created on this host" hint.
                        try
                        {
                            var hosted = new FilteredElementCollector(doc)
                                .OfClass(typeof(Autodesk.Revit.DB.Structure.Rebar))
                                .Cast<Autodesk.Revit.DB.Structure.Rebar>()
                                .Count(rb => IdString(rb.GetHostId()) == IdString(id));
                            sb.AppendLine($"    hosted rebar count: {hosted}");
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        // A per-element catch so one unreadable element does not drop the rest of
                        // the list.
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

        // Build the template body. The "Element(s) reported" count and the
        // diagnostic-files note are deliberately pre-answered so the engineer
        // only has to describe the problem.
        static string BuildEmailBody(int elementCount)
        {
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

        // Write a .eml draft into the bundle folder and shell-execute it.
        // A .eml is plain RFC 822 + a multipart part for each attachment; the
        // OS hands it to whatever email app owns the .eml extension (Outlook,
        // Thunderbird, Windows Mail, …) and that app opens a compose window
        // with To / Subject / Body / Attachments already filled. Returns false
        // if the file couldn't be written or opened.
        static bool TryOpenMailDraft(string bundleDir, string subject, string body,
                                     List<string> attachments, string stamp)
        {
            try
            {
                // The .eml is written into the bundle but never added to attachments, so the draft
                // does not attach itself. It shares the folder's stamp.
                string emlPath = Path.Combine(bundleDir, "RenvaRix_Issue_" + stamp + ".eml");
                // The file is written without a BOM so that its first bytes are the "To:" header.
                // A leading BOM could stop a mail client from recognising the header block.
                File.WriteAllText(emlPath, BuildEml(subject, body, attachments), new UTF8Encoding(false));
                Process.Start(new ProcessStartInfo { FileName = emlPath, UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                // The .eml may already exist in the bundle when Process.Start is what failed.
                Logger.Warn("ReportIssue: .eml shell-open failed — " + ex.Message);
                return false;
            }
        }

        // Minimal RFC 822 message with a multipart/mixed body and base64
        // attachments. X-Unsent marks it as a draft so clients open it in
        // compose mode rather than treating it as a received message.
        static string BuildEml(string subject, string body, List<string> attachments)
        {
            // Base64 output never contains '-', so no line of encoded data can start with "--" and
            // be read as this boundary. The GUID keeps the boundary unique per message.
            string boundary = "==RenvaRix_" + Guid.NewGuid().ToString("N");
            var sb = new StringBuilder();

            sb.Append("To: ").Append(SupportEmail).Append("\r\n");
            sb.Append("Subject: ").Append(EncodeHeader(subject)).Append("\r\n");
            sb.Append("X-Unsent: 1\r\n");   // Microsoft: re-open as a draft
            sb.Append("Date: ").Append(DateTime.Now.ToString("r")).Append("\r\n");
            sb.Append("MIME-Version: 1.0\r\n");
            sb.Append("Content-Type: multipart/mixed; boundary=\"").Append(boundary).Append("\"\r\n");
            sb.Append("\r\n");
            // MIME-aware clients ignore this preamble; others display it.
            sb.Append("This is a multi-part message in MIME format.\r\n");

            // text/plain body part
            sb.Append("--").Append(boundary).Append("\r\n");
            sb.Append("Content-Type: text/plain; charset=utf-8\r\n");
            sb.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            // The body is base64-encoded so its UTF-8 text and line lengths survive any 7-bit mail
            // path.
            sb.Append(Chunk(Convert.ToBase64String(Encoding.UTF8.GetBytes(body)))).Append("\r\n");

            // One part per attachment that still exists on disk.
            foreach (string path in attachments)
            {
                // Files that vanished or can't be read since they were copied are silently left
                // out, not failed on.
                if (!File.Exists(path)) continue;
                byte[] data;
                try { data = File.ReadAllBytes(path); } catch { continue; }

                string name = Path.GetFileName(path);
                sb.Append("--").Append(boundary).Append("\r\n");
                sb.Append("Content-Type: application/octet-stream; name=\"")
                  .Append(name).Append("\"\r\n");
                sb.Append("Content-Transfer-Encoding: base64\r\n");
                sb.Append("Content-Disposition: attachment; filename=\"")
                  .Append(name).Append("\"\r\n\r\n");
                sb.Append(Chunk(Convert.ToBase64String(data))).Append("\r\n");
            }

            // The closing delimiter is the boundary with a trailing "--". It ends the multipart
            // body.
            sb.Append("--").Append(boundary).Append("--\r\n");
            return sb.ToString();
        }

        // Wrap a base64 string to the 76-char RFC 2045 line limit.
        static string Chunk(string b64)
        {
            var sb = new StringBuilder(b64.Length + b64.Length / 76 + 4);
            // Every line ends in CRLF, including the last one. The caller's extra "\r\n" therefore
            // leaves a blank line before the next boundary. For example, 200 base64 chars give
            // lines of 76, 76 and 48. An empty input returns an empty string.
            for (int i = 0; i < b64.Length; i += 76)
                sb.Append(b64, i, Math.Min(76, b64.Length - i)).Append("\r\n");
            return sb.ToString();
        }

        // Plain ASCII headers pass through; anything else gets an RFC 2047 B-encode.
        static string EncodeHeader(string s)
        {
            // The subject built in Execute contains an em dash, so in practice it always takes the
            // encoded-word branch.
            if (s.All(c => c < 128)) return s;
            return "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) + "?=";
        }

        static void TryOpenFolder(string dir, string selectFile)
        {
            try
            {
                var psi = new ProcessStartInfo { UseShellExecute = true };
                if (selectFile != null && File.Exists(selectFile))
                {
                    // Open Explorer with the file selected.
                    psi.FileName  = "explorer.exe";
                    // The path is quoted so spaces survive. /select opens the parent folder with
                    // the file highlighted.
                    psi.Arguments = "/select,\"" + selectFile + "\"";
                }
                else
                {
                    // Shell-executing a directory opens it in the default file browser.
                    psi.FileName = dir;
                }
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Logger.Warn("ReportIssue: open-folder failed — " + ex.Message);
            }
        }

        static void TryCopyToClipboard(string text)
        {
            try
            {
                // Clipboard failures are only logged. The dialog text still says the address was
                // copied.
                System.Windows.Clipboard.SetText(text);
            }
            catch (Exception ex)
            {
                Logger.Warn("ReportIssue: clipboard copy failed — " + ex.Message);
            }
        }

        static IEnumerable<string> CandidateLogPaths()
        {
            // Keep this list aligned with the actual writer paths so support
            // gets the newest logs without guesswork.
            yield return @"C:\Temp\RenvaRix_Debug.log";
            // This resolves under the current user's local application data folder.
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RenvaRix", "RebarAddin", "renvarix.log");
        }

        static string NewestMatch(string dir, string pattern)
        {
            try
            {
                if (!Directory.Exists(dir)) return null;
                var di   = new DirectoryInfo(dir);
                // Ties in LastWriteTimeUtc resolve to whichever file GetFiles listed first.
                var file = di.GetFiles(pattern).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                return file?.FullName;
            }
            catch { return null; }
        }

        static string SafePath(Autodesk.Revit.DB.Document doc)
        {
            // An unsaved document has an empty PathName.
            try { return string.IsNullOrEmpty(doc.PathName) ? "(unsaved)" : doc.PathName; }
            catch { return "(unavailable)"; }
        }

        // Read the id through reflection so the same code works whether
        // ElementId exposes Value or IntegerValue.
        static string IdString(ElementId id)
        {
            try
            {
                // Value is checked first. When it exists, IntegerValue is never consulted. A null
                // value prints "?", and any reflection failure falls back to ElementId.ToString().
                PropertyInfo p = typeof(ElementId).GetProperty("Value");
                if (p != null) return p.GetValue(id)?.ToString() ?? "?";
                p = typeof(ElementId).GetProperty("IntegerValue");
                if (p != null) return p.GetValue(id)?.ToString() ?? "?";
            }
            catch { }
            return id.ToString();
        }
    }
}
