/*
 * Checks the camera, visibility, clipping, placement, render-mode and annotation-plane calls. Each
 * test drives f.Target and then checks the arguments the fixture's browser recorded or the values
 * decoded from answers set up in advance. Some tests check the defaults returned when the browser
 * is not ready, how set and clear calls pair up, and which calls raise dirty events. AssertVector
 * rounds to six places so that normalized results compare exactly.
 */
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Xunit;
using static SceneGraphRenderer.Tests.Fixture;

namespace SceneGraphRenderer.Tests
{
    public class ViewTests
    {
        private readonly Fixture f = new Fixture();

        /// <summary>
        /// Rounds each coordinate to six decimals before comparing, so a result such as
        /// 0.9/sqrt(0.86) matches an expected value rounded the same way.
        /// </summary>
        private static void AssertVector(double x, double y, double z, Vector3d vector)
        {
            Assert.Equal(new[] { x, y, z }, new[] { vector.X, vector.Y, vector.Z }.Select(value => System.Math.Round(value, 6)));
        }

        [Fact]
        public void VisibilityIsSetAndItsFlagsReadBack()
        {
            // The answer holds id-flag pairs: 5,1, then 6,0 and 6,1. Both ids end up hidden, so
            // for id 6 the later pair decides.
            f.AnswerList("getObjectVisibilityFlags", 5, 1, 6, 0, 6, 1);
            var flags = f.Target.HideThenShowObjects(new List<int>() { 5 }, new List<int>() { 6 }, true, EHideShowMode.kSHOW);
            var calls = f.Calls("setMultipleObjectVisibility");
            Assert.Equal(new[] { 5 }, Ints(calls[0].Args[0]));
            // The hide list goes first with 200 and true, and the show list second with 0 and
            // true.
            Assert.Equal(new object[] { 200, true }, calls[0].Args.Skip(1));
            Assert.Equal(new[] { 6 }, Ints(calls[1].Args[0]));
            Assert.Equal(new object[] { 0, true }, calls[1].Args.Skip(1));
            Assert.Equal(new Dictionary<int, EHideFlag>() { { 5, EHideFlag.kHIDDEN }, { 6, EHideFlag.kHIDDEN } }, flags);

            // The returned dictionary comes from the browser's answer, which still lists ids 5 and
            // 6, not from the single id passed in, so its count is 2.
            Assert.Equal(2, f.Target.SetObjectVisibility(new List<int>() { 7 }, EHideShowMode.kHIDE, false).Count);
            Assert.Equal(new object[] { 1, false }, f.Args("setMultipleObjectVisibility").Skip(1));
            // The single-id form sends setObjectVisibility with the id, 1 for hide, and the flag.
            f.Target.SetObjectVisibility(7, EHideShowMode.kHIDE, true);
            Assert.Equal(new object[] { 7, 1, true }, f.Args("setObjectVisibility"));
        }

        [Fact]
        public void VisibilityQueriesAskTheBrowser()
        {
            f.Answer("isObjectHidden", true);
            Assert.True(f.Target.IsObjectHidden(7));
            f.Answer("allObjectsHaveVisibilityState", true);
            Assert.True(f.Target.AllObjectsHaveVisibilityState(new List<int>() { 7, 8 }, false));
            Assert.Equal(new[] { 7, 8 }, Ints(f.Args("allObjectsHaveVisibilityState")[0]));
            f.AnswerList("getVisibleOccurrenceIds", 101, 102);
            var visible = new List<int>() { 1 };
            // GetVisibleOccurrenceIds appends to the caller's list rather than clearing it, so the
            // existing 1 stays in front.
            f.Target.GetVisibleOccurrenceIds(visible);
            Assert.Equal(new[] { 1, 101, 102 }, visible);
        }

        [Fact]
        public void TheCameraIsSetFromSettingsAndNamedViews()
        {
            var settings = new CameraSettings() { Projection = EViewProjectionMode.kORTHOGRAPHIC, FieldOfView = 45, Position = new Vector3d(1, 2, 3), UpVector = new Vector3d(0, 1, 0), ViewDirection = new Vector3d(0, 0, -1), ClipX = 0.25, ClipY = 0.5, WindowSize = 10, TargetDistance = 5 };
            f.Target.SetCameraWithSettings(settings);
            // The arguments run: position, up, direction, window size, orthographic flag, target
            // distance, field of view, the clip pair, then two flags, true and false here. A
            // redraw follows the camera call.
            var args = f.Args("setCamera");
            Assert.Equal(new double[] { 1, 2, 3 }, Doubles(args[0]));
            Assert.Equal(new double[] { 0, 0, -1 }, Doubles(args[2]));
            Assert.Equal(new object[] { 10f, true, 5f, 45f }, args.Skip(3).Take(4));
            Assert.Equal(new double[] { 0.25, 0.5 }, Doubles(args[7]));
            Assert.Equal(new object[] { true, false }, args.Skip(8));
            Assert.Equal("redraw", f.Functions().Last());
            Assert.Equal(EViewProjectionMode.kORTHOGRAPHIC, f.Target.GetCameraProjectionMode());

            f.Target.SetCameraDirect(settings);
            // SetCameraDirect differs only in setting the tenth argument to true.
            Assert.Equal(true, f.Args("setCamera")[9]);
            // A named view sets a perspective camera, so the orthographic flag is false, and the
            // false passed in arrives as the ninth argument.
            f.Target.SetCameraWithView(new NamedView() { Position = settings.Position, UpVector = settings.UpVector, ViewDirection = settings.ViewDirection }, false);
            Assert.Equal(new object[] { false, false }, f.Args("setCamera").Skip(8));
            Assert.Equal(false, f.Args("setCamera")[4]);
            Assert.Equal(EViewProjectionMode.kPERSPECTIVE, f.Target.GetCameraProjectionMode());

            // The mode is sent as a bool, true for orthographic, and the getter returns the last
            // mode that was set.
            f.Target.SetCameraProjectionMode(EViewProjectionMode.kORTHOGRAPHIC);
            Assert.Equal(true, f.Args("setCameraProjectionMode")[0]);
            Assert.Equal(EViewProjectionMode.kORTHOGRAPHIC, f.Target.GetCameraProjectionMode());
        }

        [Fact]
        public void TheCameraIsReadBackOrFallsBackWhenTheBrowserIsNotReady()
        {
            f.AnswerList("getCameraPosition", 1, 2, 3);
            f.AnswerList("getCameraUpVector", 0, 0, 1);
            f.AnswerList("getCameraViewDirection", 1, 0, 0);
            f.Answer("getCameraWindowSize", 2.5);
            f.Answer("getCameraFieldOfView", 30);
            f.Answer("getCameraTargetDistance", 7);
            // With the browser ready, each getter reads its own answer.
            AssertVector(1, 2, 3, f.Target.GetCameraPosition());
            AssertVector(0, 0, 1, f.Target.GetCameraUpVector());
            AssertVector(1, 0, 0, f.Target.GetCameraViewDirection());
            Assert.Equal(new[] { 2.5f, 30, 7 }, new[] { f.Target.GetCameraWindowSize(), f.Target.GetCameraFieldOfView(), f.Target.GetCameraTargetDistance() });

            // When the browser is not ready, the getters return defaults instead: the origin, up
            // +Y, direction -Z, window size 1, field of view 0 and target distance 1.
            f.Browser.Ready = false;
            AssertVector(0, 0, 0, f.Target.GetCameraPosition());
            AssertVector(0, 1, 0, f.Target.GetCameraUpVector());
            AssertVector(0, 0, -1, f.Target.GetCameraViewDirection());
            Assert.Equal(new[] { 1f, 0, 1 }, new[] { f.Target.GetCameraWindowSize(), f.Target.GetCameraFieldOfView(), f.Target.GetCameraTargetDistance() });
        }

        [Fact]
        public void ClippingPlanesAreSentAndReadBack()
        {
            f.Target.SetClippingPlanes(new List<Plane3d>() { new Plane3d(new Vector3d(1, 2, 3), new Vector3d(0, 0, 1)) });
            // Each plane goes out as JSON with point p and normal n.
            var plane = Json(List(f.Args("setClippingPlanes")[0]).Single());
            Assert.Equal(new double[] { 1, 2, 3 }, Doubles(plane["p"]));
            Assert.Equal(new double[] { 0, 0, 1 }, Doubles(plane["n"]));
            // An empty list still sends a call with an empty list, but null sends nothing, leaving
            // two calls in all.
            f.Target.SetClippingPlanes(new List<Plane3d>());
            Assert.Empty(List(f.Args("setClippingPlanes")[0]));
            f.Target.SetClippingPlanes(null);
            Assert.Equal(2, f.Calls("setClippingPlanes").Count);

            // The answer begins with the plane count 2, followed by six numbers per plane, point
            // then normal, so the second plane has point 4,5,6 and normal 1,0,0.
            f.AnswerList("getClippingPlanes", 2, 0, 0, 0, 0, 0, 1, 4, 5, 6, 1, 0, 0);
            var planes = f.Target.GetClippingPlanes();
            AssertVector(4, 5, 6, planes[1].PointOnPlane);
            AssertVector(1, 0, 0, planes[1].NormalVector);
        }

        [Fact]
        public void BoxClippingPlaneInfoComesBackWhole()
        {
            var info = new BoxClippingPlaneInfo() { primaryClippingPlane = 2, margin = 0.5f, disabledClippingOccurrenceIds = new List<int>() { 101, 102 } };
            // Slots 3, 4 and 5 are used for different fields so that a packing error in any one of
            // them would show up on read-back.
            info.enabled[3] = true;
            info.v2[4].Set(new Vector3d(1, 2, 3));
            info.placement[5].Set(new Matrix4x4(new List<double>() { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 7, 8, 9, 1 }));
            f.Target.SetBoxClippingPlaneInfo(info);
            var args = f.Args("setBoxClippingPlaneInfo");
            // The three sent arguments are echoed back as the answer, the first two as they are
            // and the third flattened to numbers. Every field has to survive this round trip.
            f.Answer("getBoxClippingPlaneInfo", new List<object>() { args[0], args[1] }.Concat(Doubles(args[2]).Cast<object>()).ToList());

            var back = f.Target.GetBoxClippingPlaneInfo();
            Assert.Equal(2, back.primaryClippingPlane);
            Assert.Equal(0.5f, back.margin);
            Assert.Equal(new[] { false, false, false, true, false, false }, back.enabled);
            AssertVector(1, 2, 3, back.v2[4]);
            Assert.Equal(info.placement[5].ToDoubles(), back.placement[5].ToDoubles());
            Assert.Equal(new[] { 101, 102 }, back.disabledClippingOccurrenceIds);
        }

        [Fact]
        public void BoxClippingIsClearedOnlyAfterASet()
        {
            // A clear is sent only while a set is outstanding. The first clear comes before any
            // set, the third repeats the second, and ClearScene drops the pending set, so only one
            // clear call is made.
            f.Target.ClearBoxClippingPlaneInfo();
            f.Target.SetBoxClippingPlaneInfo(new BoxClippingPlaneInfo());
            f.Target.ClearBoxClippingPlaneInfo();
            f.Target.ClearBoxClippingPlaneInfo();
            f.Target.SetBoxClippingPlaneInfo(new BoxClippingPlaneInfo());
            f.Target.ClearScene();
            f.Target.ClearBoxClippingPlaneInfo();
            Assert.Single(f.Calls("clearBoxClippingPlaneInfo"));
        }

        [Fact]
        public void CrossSectionToolCallsMarkTheBoxDirty()
        {
            f.Target.ShowCrossSectionTool();
            f.Target.HideCrossSectionTool();
            f.Target.ResetCrossSectionBoundingBox();
            f.Target.SetCurrentlySelectedClippingPlaneAsPrimary();
            f.Target.SetBoxCrossSectionMargin(0.5f);
            f.Target.SetClippingPlaneEnabled(2, true);
            f.Target.DisableClippingForSelectedOccurrences(new[] { 101, 102 });
            f.Target.EnableClippingForSelectedOccurrences(new[] { 103 });
            // Each of the eight tool calls raises exactly one BoxCrossSectionDirty.
            Assert.Equal(8, f.Events.Count(name => name == "BoxCrossSectionDirty"));
            // Each id array begins with its count: 2 then 101 and 102, and 1 then 103.
            Assert.Equal(new double[] { 2, 101, 102 }, Doubles(f.Args("disableClippingForSelectedOccurrences")[0]));
            Assert.Equal(new double[] { 1, 103 }, Doubles(f.Args("enableClippingForSelectedOccurrences")[0]));
            Assert.Equal(new object[] { 2, true }, f.Args("setClippingPlaneEnabled"));

            float x, y;
            // The answer is a flag followed by the two values. A false answer sets both out values
            // to -1.
            f.AnswerList("hasXYClips", true, 0.25, 0.75);
            Assert.True(f.Target.HasXYClips(out x, out y));
            Assert.Equal(new[] { 0.25f, 0.75f }, new[] { x, y });
            f.AnswerList("hasXYClips", false);
            Assert.False(f.Target.HasXYClips(out x, out y));
            Assert.Equal(new[] { -1f, -1f }, new[] { x, y });
        }

        [Fact]
        public void PlacementsAreMadeRigidReadBackAndReset()
        {
            var scaled = new List<double>() { 2, 0, 0, 0, 0, 3, 0, 0, 0, 0, 4, 0, 5, 6, 7, 1 };
            var rigid = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 5, 6, 7, 1 };
            f.Target.SetPlacements(new List<int>() { 101 }, new List<Matrix4x4>() { new Matrix4x4(scaled) });
            // The placement is made rigid: the diagonal scales 2, 3 and 4 become 1, while the
            // translation 5, 6, 7 is kept.
            Assert.Equal(rigid, ((IEnumerable<List<double>>)f.Args("setPlacements")[1]).Single());
            f.Target.SetCoordinateSystems(new List<int>() { 101 }, new List<Matrix4x4>() { new Matrix4x4(scaled) });
            Assert.Equal(rigid, ((List<List<double>>)f.Args("setCoordinateSystems")[1]).Single());
            // Setting placements and coordinate systems together raises a single PlacementDirty.
            Assert.Equal(new[] { "PlacementDirty" }, f.Events);

            f.Answer("getPlacements", new List<object>() { scaled.Cast<object>().ToList() });
            // Reading placements back does not make them rigid; the scaled values return as they
            // were given.
            Assert.Equal(scaled, f.Target.GetPlacements(new List<int>() { 101 }).Single().ToDoubles());

            f.Target.ResetPlacement(true, 101, true);
            Assert.Equal(new object[] { 101, true }, f.Args("resetPlacement"));
            f.Target.ResetPlacementMultiple(false, new List<int>() { 101, 102 }, false);
            Assert.Equal(new[] { 101, 102 }, Ints(f.Args("resetPlacementMultiple")[0]));
            // Only one of the two resets adds a PlacementDirty, the one passed true flags, making
            // two events in all.
            Assert.Equal(2, f.Events.Count);
        }

        [Fact]
        public void RenderSettingsAndModesSetViewStyleAndTransparency()
        {
            f.Target.SetRenderSettings(new RenderSettings() { Wireframe = true, Transparent = true });
            f.Target.SetRenderMode(RenderMode.kTRANSPARENT);
            f.Target.SetRenderMode(RenderMode.kOPAQUE);
            Assert.Equal(RenderMode.kOPAQUE, f.Target.GetRenderMode());
            Assert.Equal(new[] { "setViewStyle", "setTransparencyMode", "setRenderMode", "setTransparencyMode", "setRenderMode", "setTransparencyMode" }, f.Functions());
            // The render settings send view style 1 and transparency mode 1. Each SetRenderMode
            // then sends a value (0 for transparent, 1 for opaque) followed by a transparency mode
            // (1, then 0), and the getter returns the last mode set.
            Assert.Equal(new object[] { 1, 1, 0, 1, 1, 0 }, f.Browser.Calls.Select(call => call.Args[0]));
        }

        [Fact]
        public void AnnotationPlanesFollowTheCamera()
        {
            f.AnswerList("getCameraViewDirection", 0.2, -0.9, 0.1);
            f.AnswerList("getCameraUpVector", 0.9, 0.1, 0.3);
            var annotation = new Annotation3d();
            // Each vector snaps to its largest component. The view direction's -0.9 in Y gives the
            // normal 0,1,0, opposite the view, and the up vector's 0.9 in X gives the up direction
            // 1,0,0.
            f.Target.SetToCurrentPrimaryPlane(annotation);
            AssertVector(0, 1, 0, annotation.AnnotationPlaneNormal);
            AssertVector(1, 0, 0, annotation.AnnotationPlaneUpDirection);
            AssertVector(0, 1, 0, f.Target.GetAnnotationPlaneDirection());

            // The camera plane uses the view direction negated and normalized, with length
            // sqrt(0.04+0.81+0.01)=sqrt(0.86), and the up vector normalized by
            // sqrt(0.81+0.01+0.09)=sqrt(0.91).
            f.Target.SetToCurrentCameraPlane(annotation);
            var view = System.Math.Sqrt(0.86);
            var up = System.Math.Sqrt(0.91);
            AssertVector(System.Math.Round(-0.2 / view, 6), System.Math.Round(0.9 / view, 6), System.Math.Round(-0.1 / view, 6), annotation.AnnotationPlaneNormal);
            AssertVector(System.Math.Round(0.9 / up, 6), System.Math.Round(0.1 / up, 6), System.Math.Round(0.3 / up, 6), annotation.AnnotationPlaneUpDirection);
        }

        [Fact]
        public void TheRecipesTextBoxIsFoundThroughTheSceneGdt()
        {
            f.Build();
            var annotation = new Annotation3d() { TextLocation = new Vector3d(1, 2, 3), TextBoxVertex0 = new Vector3d(4, 0, 0), TextBoxVertex1 = new Vector3d(5, 0, 0), TextBoxVertex2 = new Vector3d(6, 0, 0), TextBoxVertex3 = new Vector3d(7, 0, 0) };
            f.Recipe.Annotations[200] = annotation;
            // The lookup for GDT id 200 needs the built scene and then reads the recipe's
            // annotation. The leader anchor is the same TextLocation instance, and the four box
            // getters return vertices 0 to 3.
            Assert.Same(annotation.TextLocation, f.Target.GetAnnotation3DTextLocationLeaderLineAnchor(200));
            Assert.Equal(new[] { 4.0, 5, 6, 7 }, new[] { f.Target.GetAnnotation3DTextBox0(200), f.Target.GetAnnotation3DTextBox1(200), f.Target.GetAnnotation3DTextBox2(200), f.Target.GetAnnotation3DTextBox3(200) }.Select(vertex => vertex.X));
        }
    }
}
