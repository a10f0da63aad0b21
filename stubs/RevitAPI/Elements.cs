// Stand-in for Revit (Autodesk.Revit.DB): the element types the add-in uses, held in memory.
// Not Revit: only the members the add-in calls, with Revit's signatures and plain behaviour.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_Lines = -2000051,
        OST_Furniture = -2000080,
        OST_GenericAnnotation = -2000150,
        OST_GenericModel = -2000151,
        OST_Dimensions = -2000260,
        OST_TitleBlocks = -2000280,
        OST_TextNotes = -2000300,
        OST_LegendComponents = -2000575,
        OST_DetailComponents = -2002000,
    }

    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5,
        DrawingSheet = 6, DraftingView = 10, Legend = 11, Section = 117, Detail = 118,
    }

    public enum ViewFamily { Invalid = 0, ThreeDimensional, FloorPlan, CeilingPlan, Section, Detail, Drafting, Legend, Schedule, Sheet }
    public enum ViewDuplicateOption { Duplicate = 0, WithDetailing = 1, AsDependent = 2 }
    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 3, AnalyticalModel = 4 }
    public enum GraphicsStyleType { Projection = 1, Cut = 2 }

    public class ElementId : IEquatable<ElementId>
    {
        public static ElementId InvalidElementId { get; } = new ElementId(-1L);
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory id) { Value = (long)id; }
        public long Value { get; }
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Element
    {
        internal Document Doc;
        internal long CategoryValue = -1;
        internal long OwnerView = -1;
        private string _name = "";

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document => Doc;
        public virtual string Name { get => _name; set => _name = value ?? ""; }
        public Category Category => Doc?.Settings.Categories.Find(CategoryValue);
        public bool ViewSpecific => OwnerView != -1;
        public ElementId OwnerViewId => new ElementId(OwnerView);

        /// <summary>Whether an element of the destination stands for the same type by name.</summary>
        internal virtual bool SameType(Element other) => other.GetType() == GetType() && other.Name == Name;
        internal Element Clone() => (Element)MemberwiseClone();
    }

    public class ElementType : Element
    {
        public virtual string FamilyName => "";
    }

    public class Family : Element
    {
        internal bool Editable = true;
        public Category FamilyCategory => Category;
        public bool IsEditable => Editable;
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(
            Doc.All.OfType<FamilySymbol>().Where(s => s.FamilyId == Id.Value).Select(s => s.Id));
    }

    public class FamilySymbol : ElementType
    {
        internal long FamilyId = -1;
        internal bool Active;
        public Family Family => Doc?.GetElement(new ElementId(FamilyId)) as Family;
        public override string FamilyName => Family?.Name ?? "";
        public bool IsActive => Active;
        public void Activate() { Doc.EnsureModifiable(); Active = true; }
        internal override bool SameType(Element other) => base.SameType(other) && ((FamilySymbol)other).FamilyName == FamilyName;
    }

    public class FamilyInstance : Element
    {
        internal long SymbolId = -1;
        public FamilySymbol Symbol => Doc?.GetElement(new ElementId(SymbolId)) as FamilySymbol;
    }

    public class Material : Element { }
    public class FillPatternElement : Element { }
    public class TextNoteType : ElementType { }
    public class DimensionType : ElementType { }

    public class GraphicsStyle : Element
    {
        internal GraphicsStyleType StyleType = GraphicsStyleType.Projection;
        public GraphicsStyleType GraphicsStyleType => StyleType;
        public Category GraphicsStyleCategory => Category;
        internal override bool SameType(Element other) => base.SameType(other)
            && other.Category?.Parent?.Name == Category?.Parent?.Name;
    }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamily Family;
        public ViewFamily ViewFamily => Family;
    }

    public class View : Element
    {
        internal ViewType Type;
        internal bool Template;
        internal int ScaleValue = 100;

        public ViewType ViewType => Type;
        public bool IsTemplate => Template;
        public int Scale
        {
            get => ScaleValue;
            set { if (value < 1) throw new ArgumentException("The scale must be positive."); ScaleValue = value; }
        }

        /// <summary>View names are unique in a document, as in Revit.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Doc != null && Doc.All.OfType<View>().Any(v => v != this && string.Equals(v.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException("The name \"" + value + "\" is already in use.");
                base.Name = value;
            }
        }

        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            var copy = (View)Clone();
            Doc.Add(copy);
            copy.Name = Doc.UniqueViewName(Name + " Copy 1");
            if (duplicateOption != ViewDuplicateOption.Duplicate)
                foreach (var e in Doc.OwnedBy(Id.Value)) { var c = e.Clone(); c.OwnerView = copy.Id.Value; Doc.Add(c); }
            return copy.Id;
        }

        // Views compare by identity, never as duplicate types.
        internal override bool SameType(Element other) => false;
    }

    public class ViewDrafting : View
    {
        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.Drafting)
                throw new ArgumentException("viewFamilyTypeId is not a drafting view type.");
            var v = new ViewDrafting { Type = ViewType.DraftingView };
            document.Add(v);
            v.Name = document.UniqueViewName("Drafting View 1");
            return v;
        }
    }

    public class ViewSheet : View
    {
        public string SheetNumber { get; set; } = "";
    }

    public class Category
    {
        internal readonly CategoryNameMap Subs = new CategoryNameMap();
        internal long StyleId = -1;

        public string Name { get; internal set; } = "";
        public ElementId Id { get; internal set; }
        public CategoryType CategoryType { get; internal set; }
        public Category Parent { get; internal set; }
        public CategoryNameMap SubCategories => Subs;
        public BuiltInCategory BuiltInCategory => Id.Value < 0 ? (BuiltInCategory)Id.Value : BuiltInCategory.INVALID;

        internal Document Doc;
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType)
            => graphicsStyleType == GraphicsStyleType.Projection ? Doc.GetElement(new ElementId(StyleId)) as GraphicsStyle : null;
    }

    public class CategoryNameMap : System.Collections.IEnumerable
    {
        internal readonly List<Category> Items = new List<Category>();
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public bool Contains(string key) => Items.Any(c => c.Name == key);
        public virtual Category this[string key] => Items.FirstOrDefault(c => c.Name == key);
        public System.Collections.IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class Categories : CategoryNameMap
    {
        public Category this[BuiltInCategory categoryId] => Items.FirstOrDefault(c => c.Id.Value == (long)categoryId);

        internal Category Find(long id)
        {
            foreach (var c in Items)
            {
                if (c.Id.Value == id) return c;
                var sub = c.Subs.Items.FirstOrDefault(s => s.Id.Value == id);
                if (sub != null) return sub;
            }
            return null;
        }
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class ElementSet : System.Collections.IEnumerable
    {
        private readonly List<Element> _items = new List<Element>();
        public int Size => _items.Count;
        public bool Insert(Element element) { _items.Add(element); return true; }
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class CategorySet : System.Collections.IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public bool Insert(Category item) { _items.Add(item); return true; }
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;

        public FilteredElementCollector(Document document) { _items = document.All.ToList(); }
        public FilteredElementCollector(Document document, ElementId viewId) { _items = document.OwnedBy(viewId.Value).ToList(); }

        public FilteredElementCollector OfClass(Type type) { _items = _items.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { _items = _items.Where(e => e.CategoryValue == (long)category); return this; }
        public FilteredElementCollector WhereElementIsElementType() { _items = _items.Where(e => e is ElementType); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { _items = _items.Where(e => !(e is ElementType)); return this; }
        public int GetElementCount() => _items.Count();
        public IList<Element> ToElements() => _items.ToList();
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
