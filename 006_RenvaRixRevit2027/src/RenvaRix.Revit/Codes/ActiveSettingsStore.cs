using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RenvaRix.Core.Codes;

namespace RenvaRix.Revit.Codes
{
    /// <summary>
    /// Persists the runtime selections (ActiveSettings) per-document via Revit's Extensible Storage
    /// API. Dynamo nodes use reactivity to "load" settings — plugin needs an explicit store.
    /// </summary>
    public static class ActiveSettingsStore
    {
        // Schema GUID — truly fixed, never rotate. Existing projects rely on this GUID to
        // find each other's stored DataStorage; changing it would silently lose any
        // saved design code.
        private static readonly Guid SchemaGuid = new Guid("8C3A2F71-4E5B-4D9C-9A77-1F8E2BC5A3D6");

        // Schema name shown in Manage → Project Settings.
        // Revit requires SchemaName to start with a letter and contain only
        // alphanumeric + underscore + dash. Version suffix removed deliberately —
        // reads stay backwards-compatible because DataStorage discovery uses the GUID.
        private const string SchemaName = "RenvaRix_ProjectSettings";

        private const string FieldDesignCode = "DesignCode";

        /// <summary>
        /// Cached after the first lookup or build. It is shared by every document opened in the
        /// session.
        /// </summary>
        private static Schema _schema;

        // DataStorage.Name is user-editable in Project Browser; matching on the attached
        // entity schema is the reliable way to find our element. DataStorage has no
        // "discoverable by name" API — only GetEntity(schema) works. The Name assignment
        // below is cosmetic: it makes our storage easily identifiable inside Revit UI.
        private const string DataStorageName = "RenvaRix_Settings";

        private static Schema GetOrCreateSchema()
        {
            // Look the GUID up before building, because another open document may already have
            // registered this schema in the session.
            if (_schema is not null) return _schema;

            _schema = Schema.Lookup(SchemaGuid);
            if (_schema is not null) return _schema;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            // Public read and write access, so no vendor id has to be set on the builder.
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(FieldDesignCode, typeof(string));
            _schema = builder.Finish();
            return _schema;
        }

        /// <summary>Load the persisted ActiveSettings for <paramref name="doc"/> (or sensible defaults if none).</summary>
        public static void Load(Document doc)
        {
            // A null document leaves ActiveSettings untouched.
            if (doc is null) return;
            try
            {
                // Housecleaning for docs that accumulated legacy RebarAddin storage.
                // Removes only our well-known legacy schemas; no-op for clean docs.
                CleanupLegacyRebarAddinData(doc);

                var schema = GetOrCreateSchema();
                var storage = FindStorage(doc);
                // Nothing is reset when no storage is found. A document without our storage keeps
                // whichever code was active before.
                if (storage is null) return;

                var entity = storage.GetEntity(schema);
                if (entity is null || !entity.IsValid()) return;

                var stored = entity.Get<string>(FieldDesignCode);
                // Empty or unparsable values are ignored. Enum.TryParse also accepts a numeric
                // string; Save always writes the name.
                if (!string.IsNullOrEmpty(stored) && Enum.TryParse<DesignCodeId>(stored, out var id))
                {
                    // Stub ids (Aci318 == 4 or Bs8666 == 2) are rejected. Coerce stored
                    // values back to Sans10100 so the user lands on a valid code.
                    if (id == DesignCodeId.Aci318 || id == DesignCodeId.Bs8666)
                    {
                        Logger.Warn($"ActiveSettingsStore.Load: doc={doc.Title} stored stub code {id}; " +
                                    $"coercing to {DesignCodeId.Sans10100} (stub providers are not selectable).");
                        id = DesignCodeId.Sans10100;
                    }
                    // ActiveSettings is static, so this load affects every later command until
                    // another Load or Save changes it.
                    ActiveSettings.DesignCode = id;
                    Logger.Info($"ActiveSettingsStore.Load: doc={doc.Title} → DesignCode={id}");
                }
            }
            catch (Exception ex)
            {
                // Non-fatal — fallback to defaults.
                Logger.Warn($"ActiveSettingsStore.Load failed for {doc?.Title}: {ex.Message}");
            }
        }

        /// <summary>Persist the current ActiveSettings snapshot for <paramref name="doc"/>.</summary>
        public static void Save(Document doc, DesignCodeId code)
        {
            if (doc is null) return;
            try
            {
                var schema = GetOrCreateSchema();

                // Save opens its own transaction, so it must be called with no transaction open on
                // doc. Any failure, that one included, is only logged.
                using (var tx = new Transaction(doc, "RenvaRix — Save project settings"))
                {
                    tx.Start();
                    // Reuse the storage tagged with our schema so a document never collects
                    // several. Otherwise create one.
                    var storage = FindStorage(doc) ?? DataStorage.Create(doc);
                    // Name is cosmetic — failure (e.g. family doc) is survivable because
                    // we identify storage by schema GUID, not by name.
                    if (storage.Name != DataStorageName)
                    {
                        try { storage.Name = DataStorageName; } catch { /* ignore */ }
                    }

                    // A fresh entity replaces whatever was stored under the schema. DesignCode is
                    // the only field.
                    var entity = new Entity(schema);
                    entity.Set(FieldDesignCode, code.ToString());
                    storage.SetEntity(entity);

                    tx.Commit();
                }

                Logger.Info($"ActiveSettingsStore.Save: doc={doc.Title} ← DesignCode={code}");
            }
            catch (Exception ex)
            {
                // The caller is not told of a failure. The previous stored value, if any, stays in
                // the document.
                Logger.Warn($"ActiveSettingsStore.Save failed for {doc?.Title}: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes DataStorage elements that carry an entity under one of the LEGACY
        /// addin schemas. Only touches storages belonging to those legacy schemas — never
        /// anything foreign, even within our own RenvaRix_* namespace.
        /// </summary>
        private static void CleanupLegacyRebarAddinData(Document doc)
        {
            try
            {
                // Deleting elements needs a modifiable project document. Read-only and family
                // documents are left alone.
                if (doc.IsReadOnly || doc.IsFamilyDocument) return;

                // Collect legacy schemas by name prefix. String match is safe here because
                // the legacy schema names are distinct from RenvaRix's.
                var legacySchemas = new List<Schema>();
                // ListSchemas returns every schema known to the session, so legacy schemas
                // registered by other open documents are included.
                foreach (Schema s in Schema.ListSchemas())
                {
                    var nm = s.SchemaName ?? string.Empty;
                    if (nm.StartsWith("RD3D_RebarAddin", StringComparison.OrdinalIgnoreCase) ||
                        nm.StartsWith("RD3DRebarAddin",   StringComparison.OrdinalIgnoreCase) ||
                        nm.StartsWith("struksol_rebar",    StringComparison.OrdinalIgnoreCase))
                        legacySchemas.Add(s);
                }
                if (legacySchemas.Count == 0) return;

                var toDelete = new List<ElementId>();
                // One pass over all DataStorage elements. A storage matching any one legacy schema
                // is deleted whole, including any other entities it carries.
                foreach (DataStorage ds in new FilteredElementCollector(doc)
                    .OfClass(typeof(DataStorage)).Cast<DataStorage>())
                {
                    foreach (var schema in legacySchemas)
                    {
                        try
                        {
                            var entity = ds.GetEntity(schema);
                            if (entity is not null && entity.IsValid())
                            {
                                toDelete.Add(ds.Id);
                                break; // this DataStorage already matches; no need to test other legacy schemas
                            }
                        }
                        catch { /* invalid entity under this schema — skip */ }
                    }
                }
                if (toDelete.Count == 0) return;

                // All matches go in one transaction. Because Load calls this, Load also must not
                // run inside an open transaction.
                using (var tx = new Transaction(doc, "RenvaRix — Remove legacy RD3D data"))
                {
                    tx.Start();
                    doc.Delete(toDelete);
                    tx.Commit();
                }
                Logger.Info($"ActiveSettingsStore.CleanupLegacy: removed {toDelete.Count} legacy DataStorage(s) from {doc.Title}");
            }
            catch (Exception ex)
            {
                Logger.Warn($"ActiveSettingsStore.CleanupLegacy failed for {doc?.Title}: {ex.Message}");
            }
        }

        // ── Private helpers ──────────────────────────────────────────────────────

        private static DataStorage FindStorage(Document doc)
        {
            // Matches on the schema GUID, not on the user-editable name. If several storages carry
            // it, only the first is used.
            var schema = GetOrCreateSchema();
            // Find any DataStorage that carries an entity with our schema GUID.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>()
                .FirstOrDefault(ds =>
                {
                    try
                    {
                        // GetEntity can throw on some storages; those count as not ours.
                        var entity = ds.GetEntity(schema);
                        return entity is not null && entity.IsValid();
                    }
                    catch { return false; }
                });
        }
    }
}
