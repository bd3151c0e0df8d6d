/*
 * Builds a small CAD host in memory and an SgRenderTarget over a RecordingBrowser, so that tests
 * can script browser answers and then inspect the calls the target made. Tests register answers by
 * function name with Answer or AnswerList before acting, because the browser replies from those
 * answers while the target runs. They then read the recorded calls through Calls, Args and
 * Functions, and decode stream or list arguments with Ints and Doubles. The target's events append
 * their names to Events, so a test can check which events fired and in what order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Hud;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.Utility.Math;
using Xunit;

// The render settings and mode are static in SgRenderTarget.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SceneGraphRenderer.Tests
{
    /// <summary>
    /// The host's part: a root assembly (100) with two occurrences (101, 102) of one part (20)
    /// whose faces 1 and 3 are red and 2 blue, a GDT occurrence (200) on face 2, an overlay text
    /// box (300) owned by another component, a recipe, and the target on a ready browser.
    /// </summary>
    public class Fixture
    {
        public readonly RecordingBrowser Browser = new RecordingBrowser() { Ready = true };
        public readonly CadScriptDocument Recipe = new CadScriptDocument();
        /// <summary>
        /// Id 10 is the OwnerComponentId of the GDT occurrence and the ParentId of supplemental
        /// geometry in the highlight tests.
        /// </summary>
        public readonly CadAssembly Assembly = new CadAssembly() { Id = 10 };
        /// <summary>
        /// Id 20 is the ParentId of every part-level association and the owner of the overlay text
        /// box.
        /// </summary>
        public readonly CadPart Part = new CadPart() { Id = 20 };
        /// <summary>
        /// Both part occurrences share this single mesh, so faces 1 to 3 exist under 101 and under
        /// 102 alike.
        /// </summary>
        public readonly CadMesh Mesh = new CadMesh();
        public readonly CadAssemblyOccurrence Root;
        public readonly CadPartOccurrence First;
        public readonly CadPartOccurrence Second;
        public readonly CadGdt Gdt = new CadGdt() { Id = 30 };
        public readonly CadGdtOccurrence GdtOccurrence;
        public readonly CadOverlayTextBoxOccurrence TextBox;
        public readonly CadProduct Product;
        public readonly CadDocument Document;
        public readonly SgRenderTarget Target;
        public readonly List<string> Events = new List<string>();

        public Fixture()
        {
            // Faces 1 and 3 hold the same Color4f instance, while face 2 has its own blue one.
            var red = new Color4f(1, 0, 0, 1);
            this.Mesh.Faces.Add(Face(1, red));
            this.Mesh.Faces.Add(Face(2, new Color4f(0, 0, 1, 1)));
            this.Mesh.Faces.Add(Face(3, red));
            this.Root = new CadAssemblyOccurrence(100, this.Assembly);
            this.First = new CadPartOccurrence(101, this.Part) { Mesh = this.Mesh };
            this.Second = new CadPartOccurrence(102, this.Part) { Mesh = this.Mesh };
            this.Root.Children.Add(this.First);
            this.Root.Children.Add(this.Second);
            this.Product = new CadProduct() { RootOccurrence = this.Root, RootComponentForExport = this.Assembly };
            this.Product.Components.AddRange(new CadComponent[] { this.Assembly, this.Part });
            this.Document = new CadDocument() { Id = 1, Product = this.Product };
            // No breadcrumb is set, so this association pins no occurrence; HighlightTests expects
            // it to yield face 2 under both 101 and 102.
            this.Gdt.GdtAssociations.Add(new CadGdtAssociation() { EntityType = EntityType.kFacet, EntityId = 2, ParentId = 20 });
            // The GDT occurrence id 200 is the value the highlight tests pass, and also the id
            // NodeTypes reports as a GDT node.
            this.GdtOccurrence = new CadGdtOccurrence() { Id = 200, Gdt = this.Gdt, OwnerComponentId = 10, OwnerCadDoc = this.Document };
            this.Product.GdtAnnotations.Add(this.GdtOccurrence);
            // HasLeaderLineStart stays false and LeaderLineStart null; only the end point (1, 2,
            // 3) and the rich text are set.
            this.TextBox = new CadOverlayTextBoxOccurrence() { Id = 300, OwnerComponentId = 20, OverlayTextBox = new CadOverlayTextBox() { RichText = "Note", LeaderLineEnd = new Vector3d(1, 2, 3) } };
            this.Product.OverlayTextBoxes.Add(this.TextBox);

            // The factory answers a browser-process replacement by handing the target a fresh
            // RecordingBrowser that is already Ready, not this Browser.
            this.Target = new SgRenderTarget(this.Browser, new TestBrowserExternalProcessRenderTargetFactory());
            // Tests fill Recipe.Annotations and Recipe.CommandArgs, and the target reaches them
            // through this delegate.
            this.Target.RetrieveRecipe = () => this.Recipe;
            // Each handler only records the event name, so Events keeps the firing order.
            this.Target.PlacementDirty += (sender, args) => this.Events.Add("PlacementDirty");
            this.Target.BoxCrossSectionDirty += (sender, args) => this.Events.Add("BoxCrossSectionDirty");
            this.Target.SceneCleared += (sender, args) => this.Events.Add("SceneCleared");
            this.Target.AddedAnnotation += (sender, args) => this.Events.Add("AddedAnnotation");
            this.Target.AddedOverlayTextBox += (sender, args) => this.Events.Add("AddedOverlayTextBox");
        }

        /// <summary>
        /// Every face is the same single triangle at (0,0,0), (1,0,0) and (0,1,0); only the pid and
        /// the color differ.
        /// </summary>
        public static CadFace Face(int pid, Color4f color)
        {
            var face = new CadFace() { FacePid = pid, RealColor = color };
            face.TriangleVertices.AddRange(new[] { new Vector3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0) });
            return face;
        }

        /// <summary>
        /// Builds the scene as the host does, the browser answering for the nodes it builds.
        /// </summary>
        public void Build()
        {
            // Both answers must exist before BuildScene runs; a test that rebuilds by hand
            // registers them again, as DeletedUnregisteredOrEmptyGdtsAddNothing does.
            this.Answer("needsRebuild", true);
            this.Answer("gc.getAllNodeTypes", this.NodeTypes());
            this.Target.BuildScene(this.Document);
        }

        public List<object> NodeTypes()
        {
            // This is a flat list of pairs, each an id followed by its SGNodeType as an int: 100
            // is an assembly, 101 and 102 are parts, and 200 is a GDT. Text box 300 is absent from
            // it.
            return new List<object>() { 100, (int)SGNodeType.Assembly, 101, (int)SGNodeType.Part, 102, (int)SGNodeType.Part, 200, (int)SGNodeType.Gdt };
        }

        public void Answer(string function, object answer)
        {
            // A later answer for the same function replaces the earlier one.
            this.Browser.Answers[function] = answer;
        }

        public void AnswerList(string function, params object[] values)
        {
            // Wraps the values in a List<object>, the same shape that NodeTypes produces.
            this.Browser.Answers[function] = values.ToList();
        }

        public List<BrowserCall> Calls(string function)
        {
            // Keeps only the calls to one function, in the order they were recorded.
            return this.Browser.Calls.Where(call => call.Function == function).ToList();
        }

        public object[] Args(string function)
        {
            // Returns the arguments of the most recent such call; Last throws
            // InvalidOperationException if the function was never called.
            return this.Calls(function).Last().Args;
        }

        public string[] Functions()
        {
            // Lists the names of all recorded calls in order, repeats included.
            return this.Browser.Calls.Select(call => call.Function).ToArray();
        }

        public static int[] Ints(object stream)
        {
            // The argument must be a MemoryStream of packed 32-bit ints, read in platform byte
            // order. Integer division drops any leftover bytes, so a 10-byte stream gives 2 ints.
            var bytes = ((MemoryStream)stream).ToArray();
            return Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToInt32(bytes, i * 4)).ToArray();
        }

        public static double[] Doubles(object list)
        {
            // Boxed ints and doubles both convert, so a list holding 1 and 2.5 gives {1.0, 2.5}.
            return ((IEnumerable)list).Cast<object>().Select(Convert.ToDouble).ToArray();
        }

        public static Dictionary<string, object> Json(object value)
        {
            // Any other runtime type throws InvalidCastException.
            return (Dictionary<string, object>)value;
        }

        public static List<object> List(object value)
        {
            return (List<object>)value;
        }
    }
}
