using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RenvaRix.Core.Codes;

namespace RenvaRix.Revit.Codes
{
    /// <summary>
    /// Per-document persistence for RenvaRix's <see cref="ActiveSettings"/>. Each
    /// Revit document gets exactly one <see cref="DataStorage"/> element stamped
    /// with our <see cref="SchemaName"/> entity, carrying the active design code.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Why DataStorage and not ExtensibleStorage on a model element?</b> We
    /// don't need attribution per-element — the setting belongs to the document,
    /// not to any individual beam or column. A single <see cref="DataStorage"/>
    /// instance carries the schema with zero impact on any other category's
    /// schedule, visibility filter, or export.
    /// </para>
    /// <para>
    /// The schema GUID is stable; the field set is append-only.
    /// </para>
    /// </remarks>
    public static class ActiveSettingsStore
    {
        private static readonly Guid SchemaGuid = new Guid("8C3A2F71-4E5B-4D9C-9A77-1F8E2BC5A3D6");
        private const string SchemaName = "RenvaRix_ProjectSettings";
        private const string FieldDesignCode = "DesignCode";

        private static Schema _schema;

        /// <summary>
        /// Discovers or registers our schema. The <see cref="Schema.Lookup(Guid)"/>
        /// call makes this safe to invoke every time — an already registered schema
        /// is reused, and the result is cached.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            // The cache survives across documents because schemas are registered per session, not
            // per document.
            if (_schema != null) return _schema;
            _schema = Schema.Lookup(SchemaGuid);
            if (_schema != null) return _schema;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            // Public read/write access.
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(FieldDesignCode, typeof(string));
            // Once finished, this GUID is bound to this field set for the session. New fields must
            // be appended, never renamed or removed.
            _schema = builder.Finish();
            return _schema;
        }

        /// <summary>
        /// Reads persisted settings for <paramref name="doc"/> and pushes them into
        /// <see cref="ActiveSettings"/>. Silently no-ops on docs without a store
        /// entity (first-run docs are seeded lazily on the first <see cref="Save"/>).
        /// </summary>
        public static void Load(Document doc)
        {
            if (doc == null) return;
            try
            {
                // Cleanup runs its own transaction and catches its own failures, so a failed
                // cleanup never blocks loading.
                CleanupLegacyRebarAddinData(doc);
                var schema = GetOrCreateSchema();
                var storage = FindStorage(doc);
                // With no store, ActiveSettings keeps whatever value it already held; it is not
                // reset to a default.
                if (storage == null) return;
                var entity = storage.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return;

                var codeStr = entity.Get<string>(FieldDesignCode);
                if (!string.IsNullOrEmpty(codeStr) &&
                    Enum.TryParse<DesignCodeId>(codeStr, out var code))
                {
                    // Coerce stale stub persistence back to the supported default.
                    if (code == DesignCodeId.IS456Amended || code == DesignCodeId.ACI318M19)
                    {
                        Logger.Warn($"ActiveSettingsStore.Load: doc={doc.Title} stored stub code {code}; " +
                                    $"coercing to {DesignCodeId.IS456} (stub providers are not selectable).");
                        code = DesignCodeId.IS456;
                    }
                    ActiveSettings.DesignCode = code;
                    Logger.Info($"ActiveSettingsStore.Load: doc={doc.Title} → DesignCode={code}");
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves ActiveSettings exactly as it was before the call.
                Logger.Warn($"ActiveSettingsStore.Load failed for {doc?.Title}: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the given <paramref name="code"/> to the document's persistent
        /// store inside its own transaction, creating the storage element if needed.
        /// </summary>
        public static void Save(Document doc, DesignCodeId code)
        {
            if (doc == null) return;
            try
            {
                var schema = GetOrCreateSchema();

                using (var tx = new Transaction(doc, "RenvaRix — Save project settings"))
                {
                    tx.Start();
                    // Creating the element must happen inside the open transaction. Lookup goes by
                    // schema entity rather than by name, so a document whose first Save failed
                    // gets a fresh element on the next Save.
                    var storage = FindStorage(doc) ?? DataStorage.Create(doc);
                    // Set the signature Element.Name so the storage can be identified.
                    if (storage.Name != DataStorageName)
                    {
                        // A rename failure is swallowed on purpose. FindStorage matches on the
                        // schema entity, not on the name, so the settings still save and are found
                        // again.
                        try { storage.Name = DataStorageName; } catch { }
                    }
                    // A new entity replaces any existing entity of this schema on the element as a
                    // whole. Every field must therefore be set here, or its stored value is lost.
                    var entity = new Entity(schema);
                    // Stored as the enum member name. Renaming a DesignCodeId member makes older
                    // documents fail TryParse in Load, which then leaves the setting unchanged.
                    entity.Set(FieldDesignCode, code.ToString());
                    storage.SetEntity(entity);
                    tx.Commit();
                }
                Logger.Info($"ActiveSettingsStore.Save: doc={doc.Title} ← DesignCode={code}");
            }
            catch (Exception ex)
            {
                Logger.Warn($"ActiveSettingsStore.Save failed for {doc?.Title}: {ex.Message}");
            }
        }

        /// <summary>
        /// Signature name applied to our DataStorage elements.
        /// </summary>
        private const string DataStorageName = "RenvaRix_Settings";

        /// <summary>
        /// Locates our storage carrier on <paramref name="doc"/>. Returns null if
        /// none exists — the caller decides whether to pre-create.
        /// </summary>
        private static DataStorage FindStorage(Document doc)
        {
            var schema = GetOrCreateSchema();
            // If several elements carry the schema, only the first one the collector yields is
            // read or written.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>()
                .FirstOrDefault(ds =>
                {
                    try
                    {
                        // GetEntity can throw on some elements; those count as non-matches rather
                        // than aborting the search.
                        var entity = ds.GetEntity(schema);
                        return entity != null && entity.IsValid();
                    }
                    catch { return false; }
                });
        }


        /// <summary>
        /// Removes DataStorage elements left behind by the retired RD3D Rebar Addin so
        /// a project progressively converges to the current RenvaRix storage
        /// contract. Runs when settings are loaded for a document.
        /// </summary>
        private static void CleanupLegacyRebarAddinData(Document doc)
        {
            try
            {
                // Transactions cannot start on read-only documents, and family documents are left
                // alone.
                if (doc.IsReadOnly || doc.IsFamilyDocument) return;

                var legacySchemas = new System.Collections.Generic.List<Schema>();
                foreach (var schema in Schema.ListSchemas())
                {
                    // Guards StartsWith against a schema with no name.
                    var schemaName = schema.SchemaName ?? string.Empty;
                    if (schemaName.StartsWith("RD3D_RebarAddin", StringComparison.OrdinalIgnoreCase) ||
                        schemaName.StartsWith("RD3DRebarAddin", StringComparison.OrdinalIgnoreCase) ||
                        schemaName.StartsWith("struksol_rebar", StringComparison.OrdinalIgnoreCase))
                    {
                        legacySchemas.Add(schema);
                    }
                }

                // Skips the collector scan when no legacy schema is registered in this session.
                if (legacySchemas.Count == 0) return;

                var storageIds = new System.Collections.Generic.List<ElementId>();
                foreach (var storage in new FilteredElementCollector(doc)
                    .OfClass(typeof(DataStorage))
                    .Cast<DataStorage>())
                {
                    foreach (var schema in legacySchemas)
                    {
                        try
                        {
                            var entity = storage.GetEntity(schema);
                            if (entity != null && entity.IsValid())
                            {
                                storageIds.Add(storage.Id);
                                // Stops after the first matching schema, so a storage holding
                                // several legacy entities is listed only once.
                                break;
                            }
                        }
                        catch
                        {
                            // Ignore malformed third-party storage entries.
                        }
                    }
                }

                if (storageIds.Count == 0) return;

                using (var tx = new Transaction(doc, "RenvaRix — Remove legacy RD3D data"))
                {
                    tx.Start();
                    // Deletes whole elements, including any other entities they carry.
                    doc.Delete(storageIds);
                    tx.Commit();
                }

                Logger.Info("ActiveSettingsStore.CleanupLegacy: removed " +
                    $"{storageIds.Count} legacy DataStorage(s) from {doc.Title}");
            }
            catch (Exception ex)
            {
                Logger.Warn($"ActiveSettingsStore.CleanupLegacy failed for {doc?.Title}: {ex.Message}");
            }
        }
    }
}
