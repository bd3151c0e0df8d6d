/*
 * Checks the host side of a scene-graph renderer that forwards its calls to a browser. Each test
 * drives f.Target and then inspects one of three things: the function names and arguments the
 * fixture's RecordingBrowser recorded, the events raised, or the values decoded from answers set
 * up in advance. The tests cover defaults replayed to a replaced browser, the focus call before
 * text-style setters, events held back during image capture, decoding of query answers, root-node
 * caching and material equality. xUnit makes a new class instance for each test, so every test
 * starts from its own Fixture with no recorded calls or answers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Xunit;
using static SceneGraphRenderer.Tests.Fixture;

namespace SceneGraphRenderer.Tests
{
    public class HostTests
    {
        private readonly Fixture f = new Fixture();

        [Fact]
        public void TheFirstDefaultsAreSentAgainToAReplacedBrowser()
        {
            // With the browser not ready, none of the setters below may reach it, as the empty
            // Calls after the loop shows, yet their values still have to be kept for later.
            f.Browser.Ready = false;
            var label = new List<Vector3d>() { new Vector3d(1, 2, 3) };
            // The loop runs twice, Red then Blue. The replayed calls carry only the Red values:
            // 255 is Color.Red.R and "Red2" is Color.Red.Name plus axis 2. So the second pass does
            // not replace what the first pass stored.
            foreach (var color in new[] { Color.Red, Color.Blue })
            {
                f.Target.SetSelectionColor(color);
                f.Target.SetAssociationColor(color);
                f.Target.SetQueryColor(color);
                f.Target.SetCrossSectionCapColor(color);
                f.Target.SetPlacementWidgetSize(color.R);
                for (var axis = 0; axis < 3; axis++)
                {
                    // Red passes a one-point label list and Blue passes an empty one, so a single
                    // point in the replayed call proves it came from the first pass.
                    f.Target.CompassAxisLabel(color == Color.Red ? label : new List<Vector3d>(), color.Name + axis, axis);
                }
            }
            Assert.Empty(f.Browser.Calls);

            // Replacing the browser process with one on port 9000 gives a new browser. The stored
            // defaults are sent to it in setter order, with one compassAxisLabel per axis.
            f.Target.BrowserExternalProcessReplaceInstance(new TestBrowserExternalProcessManager.BrowserExternalProcessPort() { Port = 9000 });
            var fresh = (RecordingBrowser)f.Target.GetBrowser();
            Assert.Equal(new[] { "setSelectionColor", "setAssociationColor", "setQueryColor", "setCrossSectionCapColor", "setPlacementWidgetSize", "compassAxisLabel", "compassAxisLabel", "compassAxisLabel" }, fresh.Calls.Select(call => call.Function));
            // The four colors travel as JSON objects whose rgb entry holds components in the 0..1
            // range, here red with alpha 1.
            Assert.All(fresh.Calls.Take(4), call => Assert.Equal(new double[] { 1, 0, 0, 1 }, Doubles(Json(call.Args[0])["rgb"])));
            Assert.Equal(255, fresh.Calls[4].Args[0]);
            // The third label call starts with the axis index 2 and then 1, and its third argument
            // is an array holding one point as doubles.
            Assert.Equal(new object[] { 2, 1 }, fresh.Calls[7].Args.Take(2));
            Assert.Equal(new[] { 1.0, 2, 3 }, ((double[][])fresh.Calls[7].Args[2]).Single());
            Assert.Equal("Red2", fresh.Calls[7].Args[3]);
        }

        [Fact]
        public void TextStyleSettersFocusTheRendererFirst()
        {
            var t = f.Target;
            var setters = new Dictionary<string, Action>()
            {
                { "setRichTextStyleFont", () => t.SetRichTextStyleFont("Arial") },
                { "setRichTextStyleFontSize", () => t.SetRichTextStyleFontSize("12") },
                { "setRichTextStyleColor", () => t.SetRichTextStyleColor("#ff0000") },
                { "setRichTextStyleBold", () => t.SetRichTextStyleBold(true) },
                { "setRichTextStyleItalic", () => t.SetRichTextStyleItalic(false) },
                { "setRichTextStyleAlignment", () => t.SetRichTextStyleAlignment("center") },
                { "setTextBoxStyleBoxType", () => t.SetTextBoxStyleBoxType("rectangle") },
                { "setTextBoxStyleLeaderLineType", () => t.SetTextBoxStyleLeaderLineType("arrow") },
                { "setTextBoxStyleBorderWidth", () => t.SetTextBoxStyleBorderWidth("2") },
                { "setTextBoxStyleBorderColor", () => t.SetTextBoxStyleBorderColor("#000000") },
                { "setTextBoxStyleBackgroundColor", () => t.SetTextBoxStyleBackgroundColor("#ffffff") }
            };
            // After each setter, the last two recorded functions must be FocusRenderer followed by
            // that setter, so the focus is always sent right before the style change.
            foreach (var setter in setters)
            {
                setter.Value();
                Assert.Equal(new[] { "FocusRenderer", setter.Key }, f.Functions().Skip(f.Browser.Calls.Count - 2));
            }
            // The alignment string is passed through unchanged as the only argument.
            Assert.Equal(new object[] { "center" }, f.Args("setRichTextStyleAlignment"));
        }

        [Fact]
        public void ImageCaptureMutesTheEventsUntilRestoredAndDecodesThePng()
        {
            // Nine parameters go in and eight arguments come out: the flag and size first, black
            // as an rgb JSON at index 4, and the last three options as plain numbers and a flag.
            f.Target.PrepareSceneGraphStateForImageCapture(true, 640, 480, ERenderMode.kIMAGE, Color.White, Color.Black, RenderMode.kOPAQUE, true, ReducedPointFont.kLARGE);
            var args = f.Args("prepareSceneGraphStateForImageCapture");
            Assert.Equal(new object[] { true, 640, 480 }, args.Take(3));
            Assert.Equal(new double[] { 0, 0, 0, 1 }, Doubles(Json(args[4])["rgb"]));
            Assert.Equal(new object[] { 1, true, 1 }, args.Skip(5));
            // Between prepare and restore, the calls that would mark the cross-section box and
            // placements dirty raise no events.
            f.Target.ShowCrossSectionTool();
            f.Target.FirePlacementDirty();
            Assert.Empty(f.Events);
            // After restore the same two calls raise their events again, in call order.
            f.Target.RestoreSceneGraphStateAfterImageCapture();
            f.Target.ShowCrossSectionTool();
            f.Target.FirePlacementDirty();
            Assert.Equal(new[] { "BoxCrossSectionDirty", "PlacementDirty" }, f.Events);

            // A 3x2 PNG with one red pixel is given as the captureImage answer in a data URL.
            // CaptureImage has to strip the prefix, base64-decode the data and load the PNG for
            // the size and pixel to match.
            using (var picture = new Bitmap(3, 2))
            using (var png = new MemoryStream())
            {
                picture.SetPixel(1, 1, Color.Red);
                picture.Save(png, ImageFormat.Png);
                f.Answer("captureImage", "data:image/png;base64," + Convert.ToBase64String(png.ToArray()));
            }
            var image = f.Target.CaptureImage();
            Assert.Equal(new Size(3, 2), image.Size);
            Assert.Equal(Color.Red.ToArgb(), image.GetPixel(1, 1).ToArgb());
        }

        [Fact]
        public void QueriesReadTheBrowsersAnswers()
        {
            // The getBBox answer is flat, min xyz then max xyz, so the six numbers give a max Z of
            // 3. An empty id list with a two-number answer gives null instead of a box.
            f.AnswerList("getBBox", 0, 0, 0, 1, 2, 3);
            Assert.Equal(3, f.Target.GetBBox(new List<int>() { 101 }).Max.Z);
            f.AnswerList("getBBox", 1, 2);
            Assert.Null(f.Target.GetBBox(new List<int>()));

            // Color components come back as floats in R, G, B, A order, kept in the 0..1 range.
            f.AnswerList("getColorOfFirstFaceOnPartOccurrence", 0.5, 0.25, 0, 1);
            var color = f.Target.GetColorOfFirstFaceOnPartOccurrence(101);
            Assert.Equal(new[] { 0.5f, 0.25f, 0, 1 }, new[] { color.R, color.G, color.B, color.A });

            // The answer pairs id 7 with distance 2.75, and the trailing 9 has no partner, so only
            // one entry results. The entry for key 1 that was passed in is gone, so the dictionary
            // is emptied before filling.
            f.AnswerList("pickObjects", 7, 2.75, 9);
            var distances = new Dictionary<int, float>() { { 1, 1 } };
            f.Target.PickObjects(new Vector3d(0, 0, 0), 10, distances);
            Assert.Equal(new Dictionary<int, float>() { { 7, 2.75f } }, distances);
            // The search radius goes out as a float named maxDistance inside a JSON object.
            Assert.Equal(10f, Json(f.Args("pickObjects")[0])["maxDistance"]);

            // SyncRendererForTest sends nothing until test mode is on. After SetIsTestMode(true)
            // it sends once, and the next build passes the flag on through setIsTestMode.
            f.Target.SyncRendererForTest();
            Assert.Empty(f.Calls("syncRendererForTest"));
            f.Target.SetIsTestMode(true);
            f.Target.SyncRendererForTest();
            Assert.Single(f.Calls("syncRendererForTest"));
            f.Build();
            Assert.Equal(true, f.Args("setIsTestMode")[0]);
        }

        [Fact]
        public void OnlyAFoundRootNodeIsCachedUntilTheSceneIsCleared()
        {
            // Only a true answer is cached. The first false leads to a second call, which returns
            // true; after that the false answer is never read, so exactly two calls are made.
            f.Answer("hasRootNode", false);
            Assert.False(f.Target.HasRootNode());
            f.Answer("hasRootNode", true);
            Assert.True(f.Target.HasRootNode());
            f.Answer("hasRootNode", false);
            Assert.True(f.Target.HasRootNode());
            Assert.Equal(2, f.Calls("hasRootNode").Count);
            // ClearScene drops the cached root. With the browser not ready afterwards, the true
            // answer is not read and the result is false.
            f.Target.ClearScene();
            Assert.False(f.Target.HasRootNode());
            f.Browser.Ready = false;
            f.Answer("hasRootNode", true);
            Assert.False(f.Target.HasRootNode());
        }

        [Fact]
        public void MaterialsAreEqualWithinAThousandthAndOnTheSameSides()
        {
            // Color components are compared within a tolerance. 0.5009 is 0.0009 away from 0.5 and
            // counts as equal, while 0.502 is 0.002 away and does not. The two-sided flag has to
            // match as well.
            var material = new Material(new Color4f(0.5, 0.2, 0.1, 1), false);
            Assert.Equal(material, new Material(new Color4f(0.5009, 0.2, 0.1, 1), false));
            Assert.NotEqual(material, new Material(new Color4f(0.502, 0.2, 0.1, 1), false));
            Assert.NotEqual(material, new Material(new Color4f(0.5, 0.2, 0.1, 1), true));
            // Materials that count as equal also hash alike, so the set keeps only one of them.
            Assert.Single(new HashSet<Material>() { material, new Material(new Color4f(0.5009, 0.2, 0.1, 1), false) });
        }
    }
}
