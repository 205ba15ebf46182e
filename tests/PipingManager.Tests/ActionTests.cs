using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using PipingManager.Actions;
using Xunit;
using static PipingManager.Tests.TestModel;

namespace PipingManager.Tests
{
    /// <summary>
    /// The actions that run without the window, on a small stand-in model.
    /// </summary>
    public class ActionTests
    {
        /// <summary>
        /// xUnit builds a new ActionTests instance for each Fact, so every test starts from a model
        /// of its own and no pipes or systems carry over between tests.
        /// </summary>
        private readonly TestModel _model = new TestModel();

        // A fitting whose one open connector sits at the point and faces the direction.
        private Connector OpenFittingEnd(XYZ at, XYZ direction)
        {
            // Two helper pipes meet at the point, and the union joins the end of run to the start
            // of gone. Once gone is deleted, the union's connector that faced along gone is the
            // only free one, and it points in the given direction.
            var run = _model.Pipe(at - direction, at);
            var gone = _model.Pipe(at, at + direction);
            var union = _model.Doc.Create.NewUnionFitting(Connectors(run)[1], Connectors(gone)[0]);
            // Deleting the helper pipe is what frees the union's outward connector; that connector
            // is then found through IsConnected rather than by index.
            _model.Doc.Delete(gone.Id);
            return Connectors(union).Single(c => !c.IsConnected);
        }

        [Fact]
        public void PositionChange_MovesSelection_AndCutsOnlyOutsideLinks()
        {
            var a = _model.Pipe(P(0, 0), P(10, 0));
            var b = _model.Pipe(P(10, 0), P(20, 0));
            var c = _model.Pipe(P(20, 0), P(30, 0));
            Connectors(a)[1].ConnectTo(Connectors(b)[0]);
            Connectors(b)[1].ConnectTo(Connectors(c)[0]);
            _model.System(_model.ColdWater, "CW 1", a, b, c);

            // Only a and b are selected. The link between them is internal and stays; the link
            // from b to c crosses the selection and is cut. Worked example: a's start moves from
            // (0,0) to (1,2,3) and b's end from (20,0) to (21,2,3), while c's start stays at
            // (20,0).
            var result = ActionPosition.PositionChangeElements(_model.Doc, [a.Id, b.Id], 1, 2, 3, disconnect: true);

            Assert.Equal((true, "Moved 2 elements"), result);
            Assert.True(Connectors(a)[0].Origin.IsAlmostEqualTo(P(1, 2, 3)));
            Assert.True(Connectors(b)[1].Origin.IsAlmostEqualTo(P(21, 2, 3)));
            Assert.True(Connectors(c)[0].Origin.IsAlmostEqualTo(P(20, 0)));
            Assert.True(Connectors(a)[1].IsConnected);
            Assert.False(Connectors(b)[1].IsConnected);
            Assert.False(Connectors(c)[0].IsConnected);
        }

        [Fact]
        public void PositionChange_PinnedElement_RollsBackWithMessage()
        {
            var a = _model.Pipe(P(0, 0), P(10, 0));
            a.Pinned = true;

            // The pinned check must fail the whole call: the tuple is false and the message names
            // the element's id value.
            var (ok, message) = ActionPosition.PositionChangeElements(_model.Doc, [a.Id], 1, 0, 0, disconnect: false);

            Assert.False(ok);
            Assert.Equal($"Element {a.Id.Value} is pinned and cannot be moved", message);
        }

        [Fact]
        public void ApplyColor_OverridesWholeNetwork_AndNeedsSolidDraftingFill()
        {
            var a = _model.Pipe(P(0, 0), P(10, 0));
            var b = _model.Pipe(P(10, 0), P(10, 10));
            var elbow = _model.Doc.Create.NewElbowFitting(Connectors(a)[1], Connectors(b)[0]);
            var system = _model.System(_model.ColdWater, "CW 1", a, b, elbow);
            var color = new Color(200, 10, 10);

            // No fill pattern exists yet, so the action must report failure with a non-empty
            // message instead of applying only the line color.
            var missing = ActionColor.ApplyColorToElements(_model.Doc, [system.Id], color);
            Assert.False(missing.Item1);
            Assert.False(string.IsNullOrEmpty(missing.Item2));

            // These are decoys: a hatched drafting pattern and a solid model pattern literally
            // named Solid. The assertions below need the solid drafting pattern, whose name is
            // localized, so a lookup by the English name alone would not pass.
            FillPatternElement.Create(_model.Doc, new FillPattern("Diagonal up", FillPatternTarget.Drafting, isSolidFill: false));
            FillPatternElement.Create(_model.Doc, new FillPattern("Solid", FillPatternTarget.Model));
            // A localized name, as in a non-English installation.
            var solid = FillPatternElement.Create(_model.Doc, new FillPattern("<Remplissage de solide>", FillPatternTarget.Drafting));
            // Only the system's id is passed, yet the loop below expects the line color, the solid
            // pattern and the pattern color on each pipe and on the elbow, so the overrides must
            // reach every member.
            Assert.Equal((true, "Success"), ActionColor.ApplyColorToElements(_model.Doc, [system.Id], color));
            foreach (var element in new Element[] { a, b, elbow })
            {
                var settings = _model.Doc.ActiveView.GetElementOverrides(element.Id);
                Assert.Equal(color, settings.ProjectionLineColor);
                Assert.Equal(solid.Id, settings.SurfaceForegroundPatternId);
                Assert.Equal(color, settings.SurfaceForegroundPatternColor);
                Assert.True(settings.IsSurfaceForegroundPatternVisible);
            }
        }

        [Fact]
        public void ConnectSystems_JoinsCloseCollinearEnds_AndRightAnglesWithElbow()
        {
            var a = _model.Pipe(P(0, 0), P(10, 0));
            var b = _model.Pipe(P(10.2, 0), P(20, 0));

            // The gap is 0.2, inside the 0.5 tolerance, and the pipes are collinear. No fitting is
            // added; a's end is moved onto b's start at (10.2,0) and the two connectors are linked
            // directly.
            Assert.Equal((true, "Success: 1 from 1"), ActionConnect.ConnectSystems(_model.Doc, [a.Id, b.Id], 0.5));
            Assert.True(Connectors(a)[1].Origin.IsAlmostEqualTo(P(10.2, 0)));
            Assert.Contains(Connectors(b)[0], Connectors(a)[1].AllRefs.Cast<Connector>());

            var c = _model.Pipe(P(30, 0), P(40, 0));
            var d = _model.Pipe(P(40.2, 0.2), P(40.2, 10));

            // Here c runs along X and d along Y, with the ends (40,0) and (40.2,0.2) about 0.28
            // apart. Because they are perpendicular, each end must link to the same new Elbow
            // fitting rather than to the other pipe.
            Assert.Equal((true, "Success: 1 from 1"), ActionConnect.ConnectSystems(_model.Doc, [c.Id, d.Id], 0.5));
            var elbow = Assert.IsType<FamilyInstance>(Connectors(c)[1].AllRefs.Cast<Connector>().Single().Owner);
            Assert.Equal("Elbow", elbow.Symbol.FamilyName);
            Assert.Equal(elbow, Connectors(d)[0].AllRefs.Cast<Connector>().Single().Owner);

            var flat = _model.Pipe(P(50, 0), P(60, 0));
            var riser = _model.Pipe(P(60.2, 0, 0.2), P(60.2, 0, 10));

            // This is the same right angle turned upward: flat lies in XY and riser rises in Z.
            // The two ends must still share one new fitting.
            Assert.Equal((true, "Success: 1 from 1"), ActionConnect.ConnectSystems(_model.Doc, [flat.Id, riser.Id], 0.5));
            var turn = Assert.IsType<FamilyInstance>(Connectors(flat)[1].AllRefs.Cast<Connector>().Single().Owner);
            Assert.Equal(turn, Connectors(riser)[0].AllRefs.Cast<Connector>().Single().Owner);
        }

        [Fact]
        public void ConnectSystems_BridgesFacingFittings_AndCountsOnlyJoinedPairs()
        {
            var end1 = OpenFittingEnd(P(10, 0), XYZ.BasisY);
            var end2 = OpenFittingEnd(P(10, 0.2), -XYZ.BasisY);

            // The two open fitting ends are 0.2 apart and face each other, so they can't be joined
            // directly. A new Pipe is expected to run between them, and it is counted as one
            // joined pair out of one.
            Assert.Equal((true, "Success: 1 from 1"), ActionConnect.ConnectSystems(_model.Doc, [end1.Owner.Id, end2.Owner.Id], 0.5));
            var bridge = Assert.IsType<Pipe>(end1.AllRefs.Cast<Connector>().Single().Owner);
            Assert.Equal(bridge, end2.AllRefs.Cast<Connector>().Single().Owner);

            // The fitting faces the pipe's connected end, so the pipe has no open end there to join.
            var pipe = _model.Pipe(P(9, 5), P(10, 5));
            Connectors(pipe)[1].ConnectTo(Connectors(_model.Pipe(P(10, 5), P(20, 5)))[0]);
            var end3 = OpenFittingEnd(P(10, 5.3), -XYZ.BasisY);

            // With a tolerance of 2, the pipe's free start at (9,5) is only about 1.04 from end3,
            // yet end3 faces (10,5), where the pipe is already linked. The pair is counted but not
            // joined, so the result is 0 from 1 and end3 stays open.
            Assert.Equal((true, "Success: 0 from 1"), ActionConnect.ConnectSystems(_model.Doc, [pipe.Id, end3.Owner.Id], 2));
            Assert.False(end3.IsConnected);
        }

        [Fact]
        public void ConnectParallelWithoutMoving_SplitsPipeWithTee_KeepsFarEndLink()
        {
            var main = _model.Pipe(P(0, 0), P(10, 0));
            var next = _model.Pipe(P(10, 0), P(20, 0));
            Connectors(main)[1].ConnectTo(Connectors(next)[0]);
            var branch = OpenFittingEnd(P(5, 3), -XYZ.BasisY);

            // The branch end at (5,3) faces down onto main's midpoint (5,0). The call is expected
            // to cut main there, insert a Tee and leave the far part as a new pipe.
            Assert.True(ActionConnect.ConnectParallelWithoutMoving(_model.Doc, main, branch));
            var tee = Assert.IsType<FamilyInstance>(branch.AllRefs.Cast<Connector>().Single().Owner);
            Assert.Equal("Tee", tee.Symbol.FamilyName);
            // The original main keeps its start and now ends at the tee at (5,0). The new pipe,
            // rest, runs from the tee and takes over main's old link to next, so next stays
            // connected.
            Assert.True(Connectors(main)[1].Origin.IsAlmostEqualTo(P(5, 0)));
            Assert.Equal(tee, Connectors(main)[1].AllRefs.Cast<Connector>().Single().Owner);
            var rest = Assert.IsType<Pipe>(Connectors(next)[0].AllRefs.Cast<Connector>().Single().Owner);
            Assert.NotEqual(main, rest);
            Assert.Equal(tee, Connectors(rest)[0].AllRefs.Cast<Connector>().Single().Owner);
        }

        [Fact]
        public void ConnectSystems_LeavesOtherSystemTypesAndFarEndsAlone()
        {
            var cold = _model.Pipe(P(0, 0), P(10, 0));
            var hot = _model.Pipe(P(10.2, 0), P(20, 0), _model.HotWater);
            _model.System(_model.ColdWater, "CW 1", cold);
            _model.System(_model.HotWater, "HW 1", hot);

            // The gap of 0.2 is within tolerance, but cold and hot belong to systems of different
            // types. The pair is still counted, none is joined, and cold's end stays free.
            Assert.Equal((true, "Success: 0 from 1"), ActionConnect.ConnectSystems(_model.Doc, [cold.Id, hot.Id], 0.5));
            Assert.False(Connectors(cold)[1].IsConnected);

            var far = _model.Pipe(P(11, 0, 5), P(20, 0, 5));
            var near = _model.Pipe(P(0, 0, 5), P(10, 0, 5));

            // near's end (10,0,5) and far's start (11,0,5) are 1 apart, beyond the 0.5 tolerance.
            // No pair is counted, and near must keep its end where it was.
            Assert.Equal((true, "Success: 0 from 0"), ActionConnect.ConnectSystems(_model.Doc, [near.Id, far.Id], 0.5));
            Assert.True(Connectors(near)[1].Origin.IsAlmostEqualTo(P(10, 0, 5)));
            Assert.False(Connectors(near)[1].IsConnected);
        }

        [Fact]
        public void GetSelectedViews_TakesSelectedViews_ElseEveryNamedNonTemplate()
        {
            var template = new View(_model.Doc, "Template", isTemplate: true);
            var plan = new View(_model.Doc, "Plan");
            var unnamed = new View(_model.Doc, "");
            var pipe = _model.Pipe(P(0, 0), P(10, 0));
            var data = new ExternalCommandData(new UIApplication(_model.Doc));
            var selection = data.Application.ActiveUIDocument.Selection;

            selection.SetElementIds([plan.Id, template.Id]);
            // When the selection holds views, only those are taken, and templates among them are
            // dropped, so the result is just plan.
            Assert.Equal([plan], ActionTemplateView.getSelectedViews(data));

            selection.SetElementIds([pipe.Id, template.Id]);
            // This selection holds no usable view. The fallback is every non-template view that
            // has a name, in the order shown: the model's active view, then plan. The view with an
            // empty name and the template are left out.
            Assert.Equal([_model.Doc.ActiveView, plan], ActionTemplateView.getSelectedViews(data));
        }

        [Fact]
        public void ChangeView_ClearsTemplates_SetsFine_SkipsTemplates()
        {
            var template = new View(_model.Doc, "Template", isTemplate: true);
            var withTemplate = new View(_model.Doc, "Plan") { ViewTemplateId = template.Id };
            var plain = _model.Doc.ActiveView;
            var sheet = new View(_model.Doc, "A101", viewType: ViewType.DrawingSheet);

            // One list mixes a view with a template, a sheet, a plain view and a template. The
            // sheet's detail level cannot be modified, and the test only passes if the call skips
            // it rather than letting the setter throw.
            int removed = ActionTemplateView.ChangeView(_model.Doc, [withTemplate, sheet, plain, template]);

            // The count covers only the template removed from withTemplate. That template has to
            // be cleared before Fine is set, because while it is applied CanModifyDetailLevel is
            // false and the setter would throw.
            Assert.Equal(1, removed);
            Assert.Equal(ElementId.InvalidElementId, withTemplate.ViewTemplateId);
            Assert.Equal(ViewDetailLevel.Fine, withTemplate.DetailLevel);
            Assert.Equal(ViewDetailLevel.Fine, plain.DetailLevel);
            // The template view itself is skipped, so its detail level stays at the stub's Coarse
            // default.
            Assert.NotEqual(ViewDetailLevel.Fine, template.DetailLevel);
        }

        [Fact]
        public void MergeSystems_SecondSystemTakesFirstTypeAndName()
        {
            var cold = _model.Pipe(P(0, 0), P(10, 0));
            var hot1 = _model.Pipe(P(0, 5), P(10, 5), _model.HotWater);
            var hot2 = _model.Pipe(P(10, 5), P(10, 15), _model.HotWater);
            var elbow = _model.Doc.Create.NewElbowFitting(Connectors(hot1)[1], Connectors(hot2)[0]);
            var first = _model.System(_model.ColdWater, "CW 1", cold);
            var second = _model.System(_model.HotWater, "HW 1", hot1, hot2, elbow);

            // first holds the cold pipe and second holds the two hot pipes joined by an elbow.
            // Every member of second is expected to end up with the cold water system type and the
            // system name CW 1.
            ActionType.MergeSystems(_model.Doc, first, second);

            foreach (var element in new Element[] { hot1, hot2, elbow })
                Assert.Equal(_model.ColdWater.Id, element.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId());
            Assert.Equal("CW 1", hot1.MEPSystem.Name);
            Assert.Equal("CW 1", hot2.MEPSystem.Name);
        }
    }
}
