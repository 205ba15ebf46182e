/*
 * Builds one small piping model in the TestModel document: five pipes, an elbow, four systems, an
 * extra and an unused system type, and a lower level. It then caches the model's elements the way
 * the query window does. Each test passes that cache to one query class. Its Load method builds a
 * dropdown list that starts with "<unselected>", labels each used value with its element count,
 * and sorts the entries. Its QueryFilter method narrows the cache to the elements that match one
 * value. Every count and order asserted below follows from the fixture built in the constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using PipingManager.QueryHelpers;
using Xunit;
using static PipingManager.Tests.TestModel;

namespace PipingManager.Tests
{
    /// <summary>
    /// The cache items and the query lists and filters, on six pipe-related elements cached the
    /// way the query window caches them.
    /// </summary>
    public class QueryTests
    {
        private readonly TestModel _m = new TestModel();
        private readonly Level _low;
        private readonly PipeType _copper;
        private readonly PipingSystemType _chilled;
        private readonly PipingSystemType _unused;
        private readonly Pipe _a, _b, _c, _d, _e;
        private readonly FamilyInstance _elbow;
        private readonly PipingSystem _hot, _cold, _aux, _empty;
        /// <summary>
        /// xUnit constructs the class once per test, so every test reads a freshly built model and
        /// cache.
        /// </summary>
        private readonly List<ElementCacheItem> _items;

        public QueryTests()
        {
            // It is created after Ground and Upper, so it gets the third name, but it sorts first
            // by elevation.
            _low = Level.Create(_m.Doc, -5); // "Level 3", below the others
            _copper = new PipeType(_m.Doc, "Copper");
            _chilled = new PipingSystemType(_m.Doc, "Chilled Water");
            _unused = new PipingSystemType(_m.Doc, "Sanitary");

            _a = _m.Pipe(P(0, 0), P(10, 0));
            // This is the largest diameter in the model, and together with the elbow it gives the
            // "(2)" entry for 1/3 in the diameter list.
            _a.Diameter = 1.0 / 3;
            _a.ChangeTypeId(_copper.Id);
            _b = _m.Pipe(P(10, 0), P(10, 10));
            // The only element with diameter 1/6, so that list entry counts one.
            _b.Diameter = 1.0 / 6;
            // The smaller connector first: the fitting's diameter is its largest connector's.
            _elbow = _m.Doc.Create.NewElbowFitting(Connectors(_b)[0], Connectors(_a)[1]);
            // _c and _d keep the model's default pipe diameter, and together they give the "(2)"
            // entry for 1/12.
            _c = _m.Pipe(P(0, 0, 10), P(10, 0, 10), _m.HotWater, _m.Upper);
            // The only chilled-water element, placed on the low level.
            _d = _m.Pipe(P(0, 0, -5), P(10, 0, -5), _chilled, _low);
            // Created with an invalid level id, so _e has no level and the level list counts only
            // five elements: 1 + 3 + 1. It joins no system but still counts under Domestic Hot
            // Water, next to _c.
            _e = Pipe.Create(_m.Doc, _m.HotWater.Id, _m.PipeType.Id, ElementId.InvalidElementId, P(0, 5), P(10, 5));
            // A zero diameter keeps _e in the cache but drops it from the diameter list.
            _e.Diameter = 0;

            _hot = _m.System(_m.HotWater, "Hot", _c);
            _cold = _m.System(_m.ColdWater, "Cold", _a, _b, _elbow);
            _aux = PipingSystem.Create(_m.Doc, _m.HotWater.Id, "Aux");
            var second = new ConnectorSet();
            // Only _c's second connector is added, which is enough to make _c a member of Aux as
            // well.
            second.Insert(Connectors(_c)[1]);
            _aux.Add(second); // _c is now in Hot and Aux
            // A system with no members, used to show that unused systems are left out of the name
            // list.
            _empty = PipingSystem.Create(_m.Doc, _m.ColdWater.Id, "Empty");

            var collector = new FilteredElementCollector(_m.Doc).WhereElementIsNotElementType();
            // QueryFilterAll narrows the collector in place, so the Select that follows sees only
            // pipe-related elements.
            CategoryQuery.QueryFilterAll(collector);
            _items = collector.Select(e => new ElementCacheItem(e)).ToList();
        }

        /// <summary>
        /// Comparing id arrays checks order as well as membership, so the cache keeps the
        /// collector's creation order.
        /// </summary>
        private static long[] Ids(IEnumerable<ElementCacheItem> items) => items.Select(i => i.Id.Value).ToArray();
        private static long[] Ids(params Element[] elements) => elements.Select(e => e.Id.Value).ToArray();
        /// <summary>
        /// Single also asserts that the element was cached exactly once.
        /// </summary>
        private ElementCacheItem Item(Element e) => _items.Single(i => i.Id == e.Id);

        [Fact]
        public void ElementCacheItem_ReadsPipeAndFitting()
        {
            var pipe = Item(_a);
            Assert.Equal((long)BuiltInCategory.OST_PipeCurves, pipe.CategoryId.Value);
            Assert.Equal("Pipes", pipe.CategoryName);
            Assert.Equal(_m.Ground.Id, pipe.LevelId);
            Assert.Equal(1.0 / 3, pipe.Diameter, 9);
            Assert.Equal(_copper.Id, pipe.TypeId);
            Assert.Equal(_m.ColdWater.Id, pipe.SystemTypeId);
            Assert.Equal("Cold", pipe.SystemName);

            var fitting = Item(_elbow);
            Assert.Equal((long)BuiltInCategory.OST_PipeFitting, fitting.CategoryId.Value);
            Assert.Equal("Pipe Fittings", fitting.CategoryName);
            Assert.Equal(_m.Ground.Id, fitting.LevelId);
            // The elbow has no diameter parameter, so the cache item takes 1/3 from its largest
            // connector, the one on _a, rather than 1/6 from _b.
            Assert.Null(_elbow.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM));
            Assert.Equal(1.0 / 3, fitting.Diameter, 9);
            Assert.Equal(_elbow.Symbol.Id, fitting.TypeId);
            Assert.Equal(_m.ColdWater.Id, fitting.SystemTypeId);
            Assert.Equal("Cold", fitting.SystemName);
        }

        [Fact]
        public void QueryFilterAll_KeepsOnlyPipeRelatedInstances()
        {
            // Levels, the view and the piping systems are instances too, but not pipe-related.
            Assert.Equal(Ids(_a, _b, _elbow, _c, _d, _e), Ids(_items));
        }

        [Fact]
        public void Categories_ByName_PipeRelatedOnly_FilterByCategory()
        {
            // A level element is appended to show that LoadCategories skips categories that are
            // not pipe-related, even when they are present in the items.
            var withLevel = _items.Append(new ElementCacheItem(_m.Ground));
            var list = CategoryQuery.LoadCategories(_m.Doc, withLevel);

            Assert.Equal(new[] { "<unselected>", "Pipe Fittings (1)", "Pipes (5)" }, list.Select(x => x.Name));
            Assert.Null(list[0].Category);
            Assert.Equal(BuiltInCategory.OST_PipeFitting, list[1].Category.BuiltInCategory);
            Assert.Equal(BuiltInCategory.OST_PipeCurves, list[2].Category.BuiltInCategory);

            var fittings = CategoryQuery.QueryFilter(_items, new ElementId(BuiltInCategory.OST_PipeFitting));
            Assert.Equal(Ids(_elbow), Ids(fittings));
        }

        [Fact]
        public void Levels_ByElevation_SkipNoLevel_FilterByLevel()
        {
            var list = LevelQuery.LoadLevels(_m.Doc, _items);

            // The list is ordered by elevation, so the -5 level comes before Level 1, and _e,
            // which has no level, is counted nowhere.
            Assert.Equal(new[] { "<unselected>", "Level 3 (1)", "Level 1 (3)", "Level 2 (1)" }, list.Select(x => x.Name));
            Assert.Equal(new[] { null, _low.Id, _m.Ground.Id, _m.Upper.Id }, list.Select(x => x.Value));

            // A new ElementId with the same value is passed, so the filter must compare ids by
            // value.
            Assert.Equal(Ids(_c), Ids(LevelQuery.QueryFilter(_items, new ElementId(_m.Upper.Id.Value))));
        }

        [Fact]
        public void Diameters_ByValue_SkipNonPositive_FilterByDiameter()
        {
            var list = DiameterQuery.LoadDiameters(_m.Doc, _items);

            Assert.Equal("<unselected>", list[0].Name);
            Assert.Equal(new double?[] { null, 1.0 / 12, 1.0 / 6, 1.0 / 3 }, list.Select(x => x.Value));
            // Only the trailing count is checked, taken from the last "(", because the formatted
            // diameter text before it is not asserted.
            Assert.Equal(new[] { "(2)", "(1)", "(2)" }, list.Skip(1).Select(x => x.Name.Substring(x.Name.LastIndexOf('('))));

            Assert.Equal(Ids(_a, _elbow), Ids(DiameterQuery.QueryFilter(_items, 1.0 / 3)));
        }

        [Fact]
        public void Types_ByLabel_UsedOnly_FilterByType()
        {
            var list = TypeQuery.LoadTypes(_m.Doc, _items);

            // Labels read "family or type group: type name" and are sorted as text. Copper counts
            // only _a, and Standard counts the other four pipes.
            Assert.Equal(new[] { "<unselected>", "Elbow: Standard (1)", "Pipe Types: Copper (1)", "Pipe Types: Standard (4)" },
                list.Select(x => x.Name));
            Assert.Equal(new[] { null, _elbow.Symbol.Id, _copper.Id, _m.PipeType.Id }, list.Select(x => x.Value));

            Assert.Equal(Ids(_a), Ids(TypeQuery.QueryFilter(_items, new ElementId(_copper.Id.Value))));
        }

        [Fact]
        public void SystemTypes_ByLabel_UsedOnly_FilterBySystemType()
        {
            var list = PipeSystemTypeQuery.LoadSystemTypes(_m.Doc, _items);

            Assert.Equal(new[] { "<unselected>", "Chilled Water (1)", "Domestic Cold Water (3)", "Domestic Hot Water (2)" },
                list.Select(x => x.Name));
            Assert.Equal(new[] { null, _chilled.Id, _m.ColdWater.Id, _m.HotWater.Id }, list.Select(x => x.Value));
            // Sanitary exists in the document, but no cached element uses it, so it gets no entry.
            Assert.DoesNotContain(list, x => x.Value == _unused.Id);

            Assert.Equal(Ids(_c, _e), Ids(PipeSystemTypeQuery.QueryFilter(_items, new ElementId(_m.HotWater.Id.Value))));
        }

        [Fact]
        public void SystemNames_SplitOnCommas_UsedOnly_FilterBySystem()
        {
            // A member of two systems reports both names joined by ", ", and the name list splits
            // them on commas again.
            Assert.Equal("Hot, Aux", Item(_c).SystemName);
            var list = PipeSystemNameQuery.LoadSystemNames(_m.Doc, _items);

            // _c counts under both of its systems; Empty has no member and is left out.
            Assert.Equal(new[] { "<unselected>", "Aux (1)", "Cold (3)", "Hot (1)" }, list.Select(x => x.Name));
            Assert.Equal(new[] { null, _aux.Id, _cold.Id, _hot.Id }, list.Select(x => x.Value));

            Assert.Equal(Ids(_c), Ids(PipeSystemNameQuery.QueryFilter(_items, _m.Doc, _aux.Id)));
            Assert.Equal(Ids(_a, _b, _elbow), Ids(PipeSystemNameQuery.QueryFilter(_items, _m.Doc, _cold.Id)));
            // An invalid id returns the whole cache unfiltered, and so does a null id on the next
            // line.
            Assert.Equal(Ids(_items), Ids(PipeSystemNameQuery.QueryFilter(_items, _m.Doc, ElementId.InvalidElementId)));
            Assert.Equal(Ids(_items), Ids(PipeSystemNameQuery.QueryFilter(_items, _m.Doc, null)));

            _empty.Name = string.Empty; // an unnamed system filters nothing out either
            Assert.Equal(Ids(_items), Ids(PipeSystemNameQuery.QueryFilter(_items, _m.Doc, _empty.Id)));
        }
    }
}
