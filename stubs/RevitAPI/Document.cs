// Stand-in for Revit (Autodesk.Revit.DB): a Document is an in-memory set of elements, read from and
// written to a small JSON file (see README). Not Revit: only the members the add-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private List<Element> _elements = new List<Element>();
        private long _nextId = 1;
        internal object OpenTransaction;
        internal readonly Dictionary<string, JsonNode> Parameters = new Dictionary<string, JsonNode>();
        internal readonly List<string> TypeNames = new List<string>();

        /// <summary>
        /// Only these twelve categories, each with its graphics style, exist in a new document
        /// here, unlike Revit, where a document holds the full set of built-in categories.
        /// </summary>
        private static readonly (BuiltInCategory Id, string Name, CategoryType Type)[] BuiltIns =
        {
            (BuiltInCategory.OST_Walls, "Walls", CategoryType.Model),
            (BuiltInCategory.OST_Windows, "Windows", CategoryType.Model),
            (BuiltInCategory.OST_Doors, "Doors", CategoryType.Model),
            (BuiltInCategory.OST_Lines, "Lines", CategoryType.Model),
            (BuiltInCategory.OST_Furniture, "Furniture", CategoryType.Model),
            (BuiltInCategory.OST_GenericModel, "Generic Models", CategoryType.Model),
            (BuiltInCategory.OST_DetailComponents, "Detail Items", CategoryType.Model),
            (BuiltInCategory.OST_GenericAnnotation, "Generic Annotations", CategoryType.Annotation),
            (BuiltInCategory.OST_Dimensions, "Dimensions", CategoryType.Annotation),
            (BuiltInCategory.OST_TitleBlocks, "Title Blocks", CategoryType.Annotation),
            (BuiltInCategory.OST_TextNotes, "Text Notes", CategoryType.Annotation),
            (BuiltInCategory.OST_LegendComponents, "Legend Components", CategoryType.Annotation),
        };

        internal Document(Application application, bool isFamily)
        {
            Application = application;
            IsFamilyDocument = isFamily;
            foreach (var (id, name, type) in BuiltIns)
            {
                var cat = new Category { Name = name, Id = new ElementId(id), CategoryType = type, Doc = this };
                Settings.Categories.Items.Add(cat);
                cat.StyleId = Add(new GraphicsStyle { Name = name, CategoryValue = (long)id }, false).Id.Value;
            }
            if (!isFamily)
                Add(new ViewFamilyType { Name = "Drafting View", Family = ViewFamily.Drafting }, false);
            FamilyManager = new FamilyManager(this);
        }

        public Application Application { get; }
        public string Title { get; private set; } = "Project1";
        public string PathName { get; private set; } = "";
        public bool IsFamilyDocument { get; }
        public bool IsWorkshared { get; private set; }
        public bool IsModifiable => OpenTransaction != null;
        public Settings Settings { get; } = new Settings();
        public Family OwnerFamily { get; private set; }
        public FamilyManager FamilyManager { get; }
        internal bool IsClosed { get; private set; }

        internal IEnumerable<Element> All => _elements;
        internal IEnumerable<Element> OwnedBy(long viewId) => _elements.Where(e => e.OwnerView == viewId);

        public Element GetElement(ElementId id) => id == null ? null : _elements.FirstOrDefault(e => e.Id.Value == id.Value);

        /// <summary>
        /// Only the listed elements and the elements owned by a listed view are removed, unlike
        /// Revit, where deleting a family or a type also removes its types and instances.
        /// </summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            EnsureModifiable();
            var gone = _elements.Where(e => elementIds.Contains(e.Id) || elementIds.Contains(e.OwnerViewId)).ToList();
            foreach (var e in gone) _elements.Remove(e);
            return gone.Select(e => e.Id).ToList();
        }

        /// <summary>
        /// This only checks that a transaction is open, unlike Revit, which recomputes the model,
        /// so the call changes no element.
        /// </summary>
        public void Regenerate() => EnsureModifiable();

        /// <summary>
        /// The family document gets only the loaded family's type names, so its Parameters start
        /// empty, unlike Revit, which opens the family with its parameters and geometry.
        /// </summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (IsModifiable) throw new InvalidOperationException("EditFamily is not allowed while a transaction is open.");
            if (!loadedFamily.IsEditable) throw new ArgumentException("The family is not editable.");
            var fam = new Document(Application, true) { Title = loadedFamily.Name };
            fam.OwnerFamily = new Family { Doc = fam, Name = loadedFamily.Name, CategoryValue = loadedFamily.CategoryValue };
            fam.TypeNames.AddRange(loadedFamily.GetFamilySymbolIds().Select(id => GetElement(id).Name));
            return fam;
        }

        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            EnsureModifiable();
            family = null;
            var source = Read(filename, Application);
            if (!source.IsFamilyDocument) throw new ArgumentException("The file is not a family.");
            string name = Path.GetFileNameWithoutExtension(filename);
            var existing = _elements.OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (existing != null)
            {
                // OnFamilyFound is always told the family is not in use, even with instances
                // placed, and its overwrite answer is ignored. Existing types keep their values
                // and only missing type names are added, unlike Revit, which overwrites parameter
                // values when asked.
                bool overwrite = false;
                if (familyLoadOptions == null || !familyLoadOptions.OnFamilyFound(false, out overwrite)) return false;
            }
            var loaded = existing ?? (Family)Add(new Family { Name = name, CategoryValue = source.OwnerFamily.CategoryValue });
            foreach (var t in source.TypeNames.Where(t => _elements.OfType<FamilySymbol>().All(s => s.FamilyId != loaded.Id.Value || s.Name != t)))
                Add(new FamilySymbol { Name = t, FamilyId = loaded.Id.Value, CategoryValue = loaded.CategoryValue });
            family = loaded;
            return true;
        }

        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (IsModifiable) throw new InvalidOperationException("SaveAs is not allowed while a transaction is open.");
            if (File.Exists(filepath) && !(options?.OverwriteExistingFile ?? false))
                throw new InvalidOperationException("The file already exists: " + filepath);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filepath)));
            File.WriteAllText(filepath, Write().ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            PathName = filepath;
            Title = Path.GetFileNameWithoutExtension(filepath);
        }

        /// <summary>
        /// saveModified is ignored and nothing is written, unlike Revit, which saves the changes
        /// when it is true; here the document is only marked closed and stays readable.
        /// </summary>
        public bool Close(bool saveModified)
        {
            IsClosed = true;
            return true;
        }

        // --- model changes ---------------------------------------------------------------------

        internal void EnsureModifiable()
        {
            if (!IsModifiable) throw new InvalidOperationException("Attempt to modify the model outside of a transaction.");
        }

        internal Element Add(Element e, bool check = true)
        {
            if (check) EnsureModifiable();
            e.Doc = this;
            e.Id = new ElementId(_nextId++);
            _elements.Add(e);
            return e;
        }

        internal (List<Element>, long) Snapshot() => (_elements.ToList(), _nextId);
        internal void Restore((List<Element> Elements, long NextId) s) { _elements = s.Elements; _nextId = s.NextId; }

        internal string UniqueViewName(string name)
        {
            string cand = name;
            for (int i = 2; _elements.OfType<View>().Any(v => string.Equals(v.Name, cand, StringComparison.OrdinalIgnoreCase)); i++)
                cand = name + " " + i;
            return cand;
        }

        /// <summary>Finds or creates the category that stands for the source's category here.</summary>
        internal long MapCategory(Document source, long value, bool check = true)
        {
            if (value < 0) return value;
            var cat = source.Settings.Categories.Find(value);
            if (cat?.Parent == null) return -1;
            var parent = Settings.Categories[cat.Parent.BuiltInCategory];
            return (parent.SubCategories[cat.Name] ?? AddSubCategory(parent, cat.Name, check)).Id.Value;
        }

        internal Category AddSubCategory(Category parent, string name, bool check = true)
        {
            var style = Add(new GraphicsStyle { Name = name }, check);
            var sub = new Category { Name = name, Id = style.Id, CategoryType = parent.CategoryType, Parent = parent, Doc = this, StyleId = style.Id.Value };
            style.CategoryValue = sub.Id.Value;
            parent.Subs.Items.Add(sub);
            return sub;
        }

        /// <summary>Clones an element of another document (or view) into this one with a new id.</summary>
        internal Element CopyIn(Element e, long ownerView)
        {
            if (e is GraphicsStyle && e.CategoryValue > 0)
                return GetElement(new ElementId(MapCategory(e.Doc, e.CategoryValue)));
            var c = e.Clone();
            c.Doc = null;
            c.OwnerView = ownerView;
            c.CategoryValue = MapCategory(e.Doc, e.CategoryValue);
            if (c is View v) v.Name = UniqueViewName(e.Name);
            if (c is FamilySymbol s)
            {
                var fam = ((FamilySymbol)e).Family;
                s.Active = false;
                s.FamilyId = (_elements.OfType<Family>().FirstOrDefault(f => f.Name == fam.Name)
                    ?? Add(new Family { Name = fam.Name, CategoryValue = fam.CategoryValue, Editable = fam.Editable })).Id.Value;
            }
            if (c is FamilyInstance fi && ((FamilyInstance)e).Symbol is FamilySymbol sym)
                fi.SymbolId = (_elements.OfType<FamilySymbol>().FirstOrDefault(x => sym.SameType(x)) ?? CopyIn(sym, -1)).Id.Value;
            Add(c);
            if (e is Family)
                foreach (var id in ((Family)e).GetFamilySymbolIds()) CopyIn(e.Doc.GetElement(id), -1);
            if (e is View)
                foreach (var owned in e.Doc.OwnedBy(e.Id.Value).ToList()) CopyIn(owned, c.Id.Value);
            return c;
        }

        // --- the file format ---------------------------------------------------------------------

        internal static Document Read(string path, Application app)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("The file does not exist.", path);
            var root = JsonNode.Parse(File.ReadAllText(path)).AsObject();
            var doc = new Document(app, (bool?)root["family"] ?? false)
            {
                PathName = path,
                Title = Path.GetFileNameWithoutExtension(path),
                IsWorkshared = (bool?)root["workshared"] ?? false,
            };
            if (doc.IsFamilyDocument)
            {
                doc.OwnerFamily = new Family { Doc = doc, Name = doc.Title, CategoryValue = Bic(root["category"]) };
                doc.TypeNames.AddRange(((JsonArray)root["types"] ?? new JsonArray()).Select(t => (string)t));
                foreach (var p in (JsonObject)root["parameters"] ?? new JsonObject()) doc.Parameters[p.Key] = p.Value?.DeepClone();
            }
            foreach (JsonObject n in (JsonArray)root["elements"] ?? new JsonArray()) doc.Load(n);
            return doc;
        }

        private static long Bic(JsonNode n) => n == null ? -1 : (long)Enum.Parse<BuiltInCategory>((string)n);

        private Element Named<T>(JsonNode n) where T : Element => _elements.OfType<T>().FirstOrDefault(e => e.Name == (string)n);

        private void Load(JsonObject n)
        {
            string name = (string)n["name"] ?? "";
            Element e;
            switch ((string)n["class"])
            {
                case "Material": e = new Material(); break;
                case "FillPatternElement": e = new FillPatternElement(); break;
                case "TextNoteType": e = new TextNoteType(); break;
                case "DimensionType": e = new DimensionType(); break;
                case "Family": e = new Family { Editable = (bool?)n["editable"] ?? true }; break;
                case "FamilySymbol":
                    var fam = (Family)Named<Family>(n["family"]);
                    e = new FamilySymbol { FamilyId = fam.Id.Value, CategoryValue = fam.CategoryValue };
                    break;
                case "FamilyInstance":
                    var sym = _elements.OfType<FamilySymbol>().First(s => s.FamilyName == (string)n["family"] && s.Name == (string)n["type"]);
                    e = new FamilyInstance { SymbolId = sym.Id.Value, CategoryValue = sym.CategoryValue };
                    break;
                case "ViewFamilyType": e = new ViewFamilyType { Family = Enum.Parse<ViewFamily>((string)n["viewFamily"]) }; break;
                case "View":
                    e = new View { Type = Enum.Parse<ViewType>((string)n["viewType"]), Template = (bool?)n["template"] ?? false, ScaleValue = (int?)n["scale"] ?? 100 };
                    break;
                case "ViewSheet": e = new ViewSheet { Type = ViewType.DrawingSheet, SheetNumber = (string)n["number"] ?? "" }; break;
                case "GraphicsStyle":
                    AddSubCategory(Settings.Categories[(BuiltInCategory)Bic(n["category"])], name, false);
                    return;
                case "Element": e = new Element(); break;
                default: throw new InvalidDataException("Unknown element class: " + (string)n["class"]);
            }
            if (n["category"] != null) e.CategoryValue = Bic(n["category"]);
            if (n["view"] != null) e.OwnerView = Named<View>(n["view"]).Id.Value;
            Add(e, false).Name = name;
        }

        private JsonObject Write()
        {
            var root = new JsonObject { ["family"] = IsFamilyDocument };
            if (IsFamilyDocument)
            {
                root["category"] = ((BuiltInCategory)OwnerFamily.CategoryValue).ToString();
                root["types"] = new JsonArray(TypeNames.Select(t => (JsonNode)t).ToArray());
                root["parameters"] = new JsonObject(Parameters.Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));
            }
            var list = new JsonArray();
            foreach (var c in Settings.Categories.Items)
                foreach (var s in c.Subs.Items)
                    list.Add(new JsonObject { ["class"] = "GraphicsStyle", ["name"] = s.Name, ["category"] = c.BuiltInCategory.ToString() });
            foreach (var e in _elements.Where(e => !(e is GraphicsStyle) && !(e is ViewFamilyType t && t.Name == "Drafting View")))
            {
                var o = new JsonObject { ["class"] = e.GetType().Name, ["name"] = e.Name };
                if (e.CategoryValue < -1 && !(e is FamilySymbol) && !(e is FamilyInstance)) o["category"] = ((BuiltInCategory)e.CategoryValue).ToString();
                if (e.ViewSpecific) o["view"] = GetElement(e.OwnerViewId).Name;
                switch (e)
                {
                    case Family f: o["editable"] = f.Editable; break;
                    case FamilySymbol s: o["family"] = s.FamilyName; break;
                    case FamilyInstance i: o["family"] = i.Symbol.FamilyName; o["type"] = i.Symbol.Name; break;
                    case ViewFamilyType t: o["viewFamily"] = t.ViewFamily.ToString(); break;
                    case ViewSheet s: o["class"] = "ViewSheet"; o["number"] = s.SheetNumber; break;
                    case View v: o["class"] = "View"; o["viewType"] = v.ViewType.ToString(); o["template"] = v.IsTemplate; o["scale"] = v.Scale; break;
                }
                list.Add(o);
            }
            root["elements"] = list;
            return root;
        }
    }
}
