/*
 * Copies a chosen set of named items from a reference Revit document into the current one and
 * reports counts for each category. Import passes each list of requested names through a resolver,
 * which returns the matching element ids of the source. Do then copies each set in its own
 * transaction, and all of these run inside one transaction group that is assimilated into a single
 * undo step. Views take a separate path through ImportViews, which rebuilds each chosen drafting,
 * detail or legend view in the destination. A view becomes a duplicated legend where possible and
 * a new drafting view otherwise. Every outcome, count and error goes into the shared
 * TemplateImportResult, and each caught failure is logged instead of rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevKit.Services
{
    /// <summary>
    /// Copies the content chosen from the reference project into the current model: library
    /// types and sheets are copied, drafting/detail/legend views are recreated in the model.
    /// Requested items that the reference project lacks are counted but not imported.
    /// </summary>
    public static class TemplateImporter
    {
        /// <summary>
        /// Each resolver runs against the source just before its Do call, and a category whose
        /// request list is empty adds no outcome entry at all.
        /// </summary>
        public static TemplateImportResult Import(Document source, Document dest, TemplateImportSelection sel, string label)
        {
            TemplateImportResult result = new TemplateImportResult();
            // An empty or whitespace label falls back to the source title, or to an empty string
            // if reading the title throws.
            result.SourceTitle = string.IsNullOrWhiteSpace(label) ? SafeTitle(source) : label;

            // Diagnostics: what does the *opened* reference actually contain? (If a reference
            // project opened without its content payload, it'll show zero views/families.)
            try
            {
                // Every View and Family of the source is counted only for the log line; a failure
                // here is logged and the import goes on.
                int views = new FilteredElementCollector(source).OfClass(typeof(View)).GetElementCount();
                int families = new FilteredElementCollector(source).OfClass(typeof(Family)).GetElementCount();
                PaneProvider.Log($"TemplateImporter: source='{result.SourceTitle}' dest='{Title(dest)}' views={views} families={families} requested={sel.TotalRequested}");
            }
            catch (Exception diagEx) { PaneProvider.Log("TemplateImporter diag failed: " + diagEx.Message); }

            // Types whose names already exist in the destination are kept from the destination
            // instead of being copied in, for every category below.
            CopyPasteOptions options = new CopyPasteOptions();
            options.SetDuplicateTypeNamesHandler(new UseDestinationTypesHandler());

            // The group name uses label as passed, even when it was blank and SourceTitle fell
            // back to the document title.
            using (TransactionGroup tg = new TransactionGroup(dest, "RevKit import: " + label))
            {
                tg.Start();

                Do(result, source, dest, options, "Materials", sel.Materials, ResolveByName<Material>(source, sel.Materials));
                Do(result, source, dest, options, "Fill patterns", sel.FillPatterns, ResolveByName<FillPatternElement>(source, sel.FillPatterns));
                Do(result, source, dest, options, "Text types", sel.TextTypes, ResolveByName<TextNoteType>(source, sel.TextTypes));
                Do(result, source, dest, options, "Dimension types", sel.DimensionTypes, ResolveByName<DimensionType>(source, sel.DimensionTypes));
                Do(result, source, dest, options, "Line styles", sel.LineStyles, ResolveGraphicsStyles(source, BuiltInCategory.OST_Lines, sel.LineStyles, true));
                // default(BuiltInCategory) is ignored because subcategories is false, so all
                // top-level model categories are searched instead.
                Do(result, source, dest, options, "Object styles", sel.ObjectStyles, ResolveGraphicsStyles(source, default(BuiltInCategory), sel.ObjectStyles, false));
                Do(result, source, dest, options, "Families", sel.Families, ResolveFamilies(source, sel.Families));
                // Title block keys are matched as "FamilyName : TypeName"; see ResolveTitleBlocks.
                Do(result, source, dest, options, "Title blocks", sel.TitleBlocks, ResolveTitleBlocks(source, sel.TitleBlocks));
                Do(result, source, dest, options, "View templates", sel.ViewTemplates, ResolveViewTemplates(source, sel.ViewTemplates));
                // Views: handled separately — legends are recreated by duplicating a legend of
                // the target project, everything else becomes a plain drafting view.
                ImportViews(result, source, dest, options, sel.Views);
                // Sheets match either by sheet number or by name.
                Do(result, source, dest, options, "Sheets", sel.Sheets, ResolveSheets(source, sel.Sheets));

                // Assimilate merges the committed inner transactions into one undo entry before
                // the result is returned.
                tg.Assimilate();
                return result;
            }
        }

        /// <summary>
        /// Copies one category's resolved ids and records its CategoryOutcome. Found is the number
        /// of resolved ids, which can exceed Requested when several source elements share a wanted
        /// name. Imported is the count that CopyElements returns, so it need not equal Found.
        /// Example: 3 materials requested and 2 resolved, and the copy returns 2 ids, so the log
        /// reads requested 3, found 2, imported 2.
        /// </summary>
        private static void Do(TemplateImportResult result, Document source, Document dest, CopyPasteOptions options,
                               string label, ICollection<string> requested, List<ElementId> ids)
        {
            // An empty request list adds no outcome and no log line.
            if (requested.Count == 0) return;

            CategoryOutcome outcome = new CategoryOutcome { Label = label, Requested = requested.Count, Found = ids.Count };
            // When nothing resolved, the outcome is still added with Found 0, Imported 0 and no
            // error text.
            if (ids.Count > 0)
            {
                try
                {
                    using (Transaction t = new Transaction(dest, "Import " + label))
                    {
                        t.Start();
                        // The identity transform keeps copied elements at their source
                        // coordinates, and options applies the destination-types handler.
                        ICollection<ElementId> copied = ElementTransformUtils.CopyElements(source, ids, dest, Transform.Identity, options);
                        t.Commit();
                        // Imported is set only after Commit succeeds; after an exception it stays
                        // 0, and the uncommitted transaction is disposed by the using block.
                        outcome.Imported = copied != null ? copied.Count : 0;
                        result.Imported += outcome.Imported;
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is kept, and Import continues with the next category.
                    outcome.Error = ex.Message;
                    PaneProvider.Log($"TemplateImporter '{label}' CopyElements failed: {ex.Message}");
                }
            }
            result.Categories.Add(outcome);
            PaneProvider.Log($"TemplateImporter '{label}': requested {outcome.Requested}, found {outcome.Found}, imported {outcome.Imported}" + (outcome.Error == null ? "" : ", error: " + outcome.Error));
        }

        /// <summary>
        /// Title gives "?" for log text when reading the title throws, while SafeTitle gives an
        /// empty string, which Import stores as SourceTitle.
        /// </summary>
        private static string Title(Document d) { try { return d.Title; } catch { return "?"; } }
        private static string SafeTitle(Document d) { try { return d.Title; } catch { return ""; } }

        // --- views --------------------------------------------------------

        private static void ImportViews(TemplateImportResult result, Document source, Document dest, CopyPasteOptions options, ICollection<string> names)
        {
            // Builds the single "Details & legends" outcome. Every path ends in one Finish call,
            // which also adds its Imported count to the result. Names compare case-insensitively.
            if (names.Count == 0) return;

            CategoryOutcome outcome = new CategoryOutcome { Label = "Details & legends", Requested = names.Count };
            HashSet<string> want = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);

            // Only non-template drafting, detail and legend views of the source are candidates, so
            // names of plans or sections never match.
            List<View> srcViews = new FilteredElementCollector(source).OfClass(typeof(View))
                .Cast<View>().Where(v => !v.IsTemplate && IsPreviewable(v.ViewType)).ToList();
            // Several source views whose names differ only in case are all chosen, so Found can
            // exceed Requested.
            List<View> chosen = srcViews.Where(v => want.Contains(v.Name)).ToList();
            outcome.Found = chosen.Count;
            if (outcome.Found == 0)
            {
                List<string> available = srcViews.Select(v => v.Name).ToList();
                PaneProvider.Log($"ImportViews 0 matched. wanted=[{string.Join(" | ", names)}] available=[{string.Join(" | ", available)}]");
                // The error text lists at most six available views; with eight available, six
                // names are followed by an ellipsis.
                outcome.Error = available.Count == 0
                    ? "the reference project opened with no drafting/detail/legend views (did it download/open correctly?)"
                    : "name not matched. The project has: " + string.Join(", ", available.Take(6)) + (available.Count > 6 ? "…" : "");
                Finish(result, outcome); return;
            }

            // The first drafting ViewFamilyType of the destination serves every fallback view.
            // Without one, no view is imported at all, not even a legend.
            ViewFamilyType draftingType = new FilteredElementCollector(dest).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
            if (draftingType == null)
            {
                outcome.Error = "no drafting view type in the project";
                Finish(result, outcome); return;
            }

            // The first legend already in the target project is reused as a duplicate template.
            View templateLegend = new FilteredElementCollector(dest).OfClass(typeof(View))
                .Cast<View>().FirstOrDefault(v => v.ViewType == ViewType.Legend && !v.IsTemplate);
            // emptySkipped counts chosen views that produced no drafting view because none of
            // their elements were copyable; ImportAsDrafting increments it by reference.
            int emptySkipped = 0;

            foreach (View src in chosen)
            {
                bool isLegend = src.ViewType == ViewType.Legend;
                bool done = false;
                // A legend goes to ImportLegend only when the destination has a legend to
                // duplicate. If ImportLegend returns false (no categorized content, or an
                // exception), the same view falls back to a drafting view.
                if (isLegend && templateLegend != null)
                    done = ImportLegend(result, source, dest, options, src, templateLegend, outcome);
                if (!done)
                    ImportAsDrafting(result, source, dest, draftingType, options, src, outcome, ref emptySkipped);
            }
            // The summary message is set only when nothing was imported, at least one view was
            // skipped as empty, and no earlier error exists; its wording depends on whether a
            // template legend was found.
            if (outcome.Imported == 0 && emptySkipped > 0 && outcome.Error == null)
                outcome.Error = templateLegend == null
                    ? "legends need at least one existing legend in the target project to copy into; other views had only model geometry"
                    : "their only content couldn't be copied between projects";
            Finish(result, outcome);
        }

        /// <summary>Recreate a legend as a genuine legend (Duplicate(Duplicate) template) and
        /// drop in a copy of its symbols/text/tags. Returns false → caller falls back.</summary>
        private static bool ImportLegend(TemplateImportResult result, Document source, Document dest, CopyPasteOptions options,
                                         View srcLegend, View templateLegend, CategoryOutcome outcome)
        {
            // Legend content keeps every non-type element that has a category, legend components
            // included, unlike the Copyable filter used for drafting fallbacks.
            List<ElementId> content = new FilteredElementCollector(source, srcLegend.Id).WhereElementIsNotElementType()
                .Where(HasCategory).Select(e => e.Id).ToList();
            // Returning false sends the legend to ImportAsDrafting, which filters out legend
            // components, so a legend holding only components ends up counted in emptySkipped.
            if (content.Count == 0) return false;

            try
            {
                using (Transaction t = new Transaction(dest, "Import legend '" + srcLegend.Name + "'"))
                {
                    t.Start();
                    // The new legend is a duplicate of the first non-template legend found in the
                    // destination.
                    ElementId newId = templateLegend.Duplicate(ViewDuplicateOption.Duplicate);
                    View newLegend = (View)dest.GetElement(newId);
                    // Duplicate(Duplicate) carries over whatever the template copy holds — clear it.
                    List<ElementId> leftover = new FilteredElementCollector(dest, newId).WhereElementIsNotElementType().Select(e => e.Id).ToList();
                    // Failures while clearing leftovers, renaming or rescaling are swallowed, so
                    // the legend is still created and keeps whatever name or scale it already had.
                    if (leftover.Count > 0) { try { dest.Delete(leftover); } catch { } }
                    try { newLegend.Name = UniqueViewName(dest, srcLegend.Name); } catch { }
                    try { if (srcLegend.Scale > 0) newLegend.Scale = srcLegend.Scale; } catch { }
                    // Regeneration runs after renaming and rescaling and before the content is
                    // copied into the new view.
                    dest.Regenerate();
                    // This view-to-view overload copies the source legend's elements into the new
                    // legend with no offset.
                    ElementTransformUtils.CopyElements(srcLegend, content, newLegend, Transform.Identity, options);
                    t.Commit();
                    // The id is recorded only after Commit; an exception anywhere in the block
                    // leaves the transaction uncommitted and returns false.
                    result.CreatedViews.Add(newId);
                    outcome.Imported++;
                    return true;
                }
            }
            catch (Exception ex)
            {
                PaneProvider.Log($"TemplateImporter legend '{srcLegend.Name}' failed: {ex.Message} — falling back to drafting view.");
                return false;
            }
        }

        /// <summary>
        /// Creates one drafting view holding the view-specific content of srcView. A view with no
        /// copyable elements creates nothing and increments emptySkipped. An exception is logged,
        /// but only the first error message reaches outcome.Error, so later failures appear only in
        /// the log.
        /// </summary>
        private static void ImportAsDrafting(TemplateImportResult result, Document source, Document dest, ViewFamilyType draftingType,
                                             CopyPasteOptions options, View srcView, CategoryOutcome outcome, ref int emptySkipped)
        {
            List<ElementId> content = new FilteredElementCollector(source, srcView.Id).WhereElementIsNotElementType()
                .Where(Copyable).Select(e => e.Id).ToList();

            if (content.Count == 0)
            {
                emptySkipped++;   // pure legend components etc. — nothing to show
                PaneProvider.Log($"TemplateImporter view '{srcView.Name}': no copyable content (likely legend components).");
                return;
            }

            try
            {
                using (Transaction t = new Transaction(dest, "Import view '" + srcView.Name + "'"))
                {
                    t.Start();
                    ViewDrafting view = ViewDrafting.Create(dest, draftingType.Id);
                    // A failed rename leaves the default drafting view name, and a source scale of
                    // 0 or less keeps the default scale.
                    try { view.Name = UniqueViewName(dest, srcView.Name); } catch { }
                    try { if (srcView.Scale > 0) view.Scale = srcView.Scale; } catch { }
                    dest.Regenerate();
                    ElementTransformUtils.CopyElements(srcView, content, view, Transform.Identity, options);
                    t.Commit();
                    result.CreatedViews.Add(view.Id);
                    outcome.Imported++;
                }
            }
            catch (Exception ex)
            {
                PaneProvider.Log($"TemplateImporter view '{srcView.Name}' failed: {ex.Message}");
                if (outcome.Error == null) outcome.Error = ex.Message;
            }
        }

        /// <summary>
        /// Filters legend content; a category lookup that throws counts as having no category.
        /// </summary>
        private static bool HasCategory(Element e) { try { return e.Category != null; } catch { return false; } }

        private static bool IsPreviewable(ViewType vt)
        {
            // Drafting, detail and legend views are the only view types ImportViews considers; all
            // others are ignored.
            return vt == ViewType.DraftingView || vt == ViewType.Detail || vt == ViewType.Legend;
        }

        private static bool Copyable(Element e)
        {
            // Project content = view-specific elements that belong to a Revit category
            // (lines, symbols, text, dimensions). Model elements and view annotation boxes don't copy.
            try
            {
                // Elements that are not view-specific are rejected, so model geometry visible in a
                // detail view never becomes drafting content.
                if (!e.ViewSpecific) return false;
                if (e.Category == null) return false;
                // Legend components are excluded by their category id, so a view-specific legend
                // component never becomes drafting content.
                if (e.Category.Id.Value == (long)BuiltInCategory.OST_LegendComponents) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns baseName when it is free, otherwise the first free "baseName (n)" with n from 2
        /// to 999, compared case-insensitively. Example: with "Typical Wall" and "Typical Wall (2)"
        /// taken, the result is "Typical Wall (3)". If all 998 suffixes are taken, four hex
        /// characters of a new GUID are appended instead.
        /// </summary>
        private static string UniqueViewName(Document doc, string baseName)
        {
            // The set is built at call time inside the open transaction, so the default name of
            // the view just created is among the taken names.
            HashSet<string> taken = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(baseName)) return baseName;
            for (int i = 2; i < 1000; i++)
            {
                string cand = $"{baseName} ({i})";
                if (!taken.Contains(cand)) return cand;
            }
            return baseName + " " + Guid.NewGuid().ToString("N").Substring(0, 4);
        }

        private static void Finish(TemplateImportResult result, CategoryOutcome outcome)
        {
            // Only ImportViews uses Finish; Do updates result.Imported and Categories inline and
            // writes a matching log line.
            result.Imported += outcome.Imported;
            result.Categories.Add(outcome);
            PaneProvider.Log($"TemplateImporter 'Details & legends': requested {outcome.Requested}, found {outcome.Found}, imported {outcome.Imported}" + (outcome.Error == null ? "" : ", error: " + outcome.Error));
        }

        // --- resolvers: pick the wanted instances out of the reference project --------------

        private static List<ElementId> ResolveByName<T>(Document doc, ICollection<string> names) where T : Element
        {
            // Every element of type T whose name is in the set is returned, so several elements
            // sharing a name yield several ids.
            return Safe(names, want => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<Element>().Where(e => want.Contains(e.Name)).Select(e => e.Id).ToList());
        }

        private static List<ElementId> ResolveFamilies(Document doc, ICollection<string> names)
        {
            // Family elements are matched by their family name, not by type name.
            return Safe(names, want => new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Where(f => want.Contains(f.Name)).Select(f => f.Id).ToList());
        }

        private static List<ElementId> ResolveTitleBlocks(Document doc, ICollection<string> combinedNames)
        {
            // A title block type is matched by its combined key; a family "Sheet A" with a type
            // "Standard" matches the key "Sheet A : Standard".
            return Safe(combinedNames, want => new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().Cast<ElementType>().Where(t => want.Contains(t.FamilyName + " : " + t.Name)).Select(t => t.Id).ToList());
        }

        private static List<ElementId> ResolveViewTemplates(Document doc, ICollection<string> names)
        {
            // Only view templates are matched, even when a normal view has the same name.
            return Safe(names, want => new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>().Where(v => v.IsTemplate && want.Contains(v.Name)).Select(v => v.Id).ToList());
        }

        private static List<ElementId> ResolveSheets(Document doc, ICollection<string> keys)
        {
            // A key matches either a sheet number or a sheet name, so one key can select two
            // different sheets.
            return Safe(keys, want => new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => want.Contains(s.SheetNumber) || want.Contains(s.Name)).Select(s => s.Id).ToList());
        }

        /// <summary>Resolve line styles / object styles (graphics styles of categories) by name.</summary>
        private static List<ElementId> ResolveGraphicsStyles(Document doc, BuiltInCategory parent, ICollection<string> names, bool subcategories)
        {
            List<ElementId> ids = new List<ElementId>();
            // Mirrors Safe: an empty list returns at once, and names compare case-insensitively.
            if (names.Count == 0) return ids;
            HashSet<string> want = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            try
            {
                IEnumerable<Category> cats;
                if (subcategories)
                {
                    // With subcategories true, the children of parent are searched (the line
                    // styles, for OST_Lines); a missing parent category gives no matches.
                    Category parentCat = doc.Settings.Categories[parent];
                    cats = parentCat == null || parentCat.SubCategories == null ? Enumerable.Empty<Category>() : parentCat.SubCategories.Cast<Category>();
                }
                else
                {
                    // With subcategories false, parent is ignored and only top-level model
                    // categories are searched.
                    cats = doc.Settings.Categories.Cast<Category>().Where(c => c.CategoryType == CategoryType.Model);
                }
                foreach (Category c in cats.Where(c => want.Contains(c.Name)))
                {
                    // Each matched category contributes its projection graphics style; a null or
                    // invalid style is skipped without a log entry.
                    GraphicsStyle gs = c.GetGraphicsStyle(GraphicsStyleType.Projection);
                    if (gs != null && gs.Id != ElementId.InvalidElementId) ids.Add(gs.Id);
                }
            }
            catch (Exception ex) { PaneProvider.Log("ResolveGraphicsStyles failed: " + ex.Message); }
            // If an exception occurs, it is logged and the ids collected before it are still
            // returned.
            return ids;
        }

        /// <summary>Run a resolver, but never let a failure take the whole import down.</summary>
        private static List<ElementId> Safe(ICollection<string> names, Func<HashSet<string>, List<ElementId>> resolve)
        {
            // An empty name list skips the resolver entirely; an exception returns an empty list,
            // which Do records as Found 0.
            if (names.Count == 0) return new List<ElementId>();
            try { return resolve(new HashSet<string>(names, StringComparer.OrdinalIgnoreCase)); }
            catch (Exception ex) { PaneProvider.Log("TemplateImporter resolve failed: " + ex.Message); return new List<ElementId>(); }
        }

        /// <summary>Keep the current project's definitions for type names that already exist here.</summary>
        private class UseDestinationTypesHandler : IDuplicateTypeNamesHandler
        {
            /// <summary>
            /// CopyElements calls this when copied types collide by name with types in the
            /// destination; the destination's types are kept, and the copied elements refer to
            /// them.
            /// </summary>
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args) => DuplicateTypeAction.UseDestinationTypes;
        }
    }
}
