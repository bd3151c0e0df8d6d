/*
 * Runs one pass through the scene graph renderer against a browser that records each call, then
 * prints what the browser was sent. Main builds a document whose root assembly holds two
 * occurrences of one part sharing a three-face mesh. It adds a GDT tied to face 2 and an overlay
 * text box, and seeds the browser's answers before creating the render target. The target then
 * gets, in this order, the recipe and event handlers, the defaults, BuildScene and a highlight on
 * the GDT occurrence. Face and Label make small geometry, and Format turns the recorded arguments
 * into readable text by expanding streams, dictionaries and lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using SceneGraphRenderer;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Hud;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Example
{
    /// <summary>
    /// Does the CAD viewer host's part on the stand-ins: builds a small document, starts the
    /// render target as the host does, builds the scene, highlights the GDT and prints every call
    /// the browser received.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // A root assembly with two occurrences of one part, whose faces use two colours.
            var red = new Color4f(1, 0, 0, 1);
            var mesh = new CadMesh();
            // Faces 1 and 3 share the red colour value and face 2 is blue. The last argument
            // shifts each triangle one unit along x, so the faces start at x 0, 1 and 2.
            mesh.Faces.Add(Face(1, red, 0));
            mesh.Faces.Add(Face(2, new Color4f(0, 0, 1, 1), 1));
            mesh.Faces.Add(Face(3, red, 2));
            var assembly = new CadAssembly() { Id = 10 };
            var part = new CadPart() { Id = 20 };
            // The occurrence constructors add each occurrence to its component's Occurrences, so
            // part 20 ends with two occurrences, 101 and 102, which use the same mesh object.
            var root = new CadAssemblyOccurrence(100, assembly);
            root.Children.Add(new CadPartOccurrence(101, part) { Mesh = mesh });
            // Starts from the sixteen values of a default matrix and sets the value at index 12 to
            // 5, so occurrence 102 carries a transform that differs from the default one on 101.
            var moved = new List<double>(new Matrix4x4().ToDoubles());
            moved[12] = 5;
            root.Children.Add(new CadPartOccurrence(102, part) { Mesh = mesh, Instance = new CadInstance() { Transform = new Matrix4x4(moved) } });

            var product = new CadProduct() { RootOccurrence = root, RootComponentForExport = assembly };
            product.Components.Add(assembly);
            product.Components.Add(part);
            var document = new CadDocument() { Id = 1, Product = product };

            // A GDT associated with face 2 of the part, and an overlay text box.
            var gdt = new CadGdt() { Id = 30 };
            // The association names face pid 2, the blue face, inside component 20, the part,
            // through the kFacet entity type; the GDT occurrence itself is owned by assembly 10.
            gdt.GdtAssociations.Add(new CadGdtAssociation() { EntityType = EntityType.kFacet, EntityId = 2, ParentId = 20 });
            product.GdtAnnotations.Add(new CadGdtOccurrence() { Id = 200, Gdt = gdt, OwnerComponentId = 10, OwnerCadDoc = document, IsAnnotation3D = true });
            product.OverlayTextBoxes.Add(new CadOverlayTextBoxOccurrence()
            {
                Id = 300,
                OwnerComponentId = 10,
                OverlayTextBox = new CadOverlayTextBox() { TextBoxBoxType = "rectangle", TextBoxLeaderLineType = "none", TextBoxBorderWidth = "1", TextBoxBorderColor = "#000000", TextBoxBackgroundColor = "#ffffff", LeaderLineEnd = new Vector3d(0, 0, 0), TextBoxWidth = 120, RichText = "Note" }
            });
            var recipe = new CadScriptDocument();
            // The recipe's annotation is keyed by 200, the GDT occurrence id, not by the GDT id
            // 30.
            recipe.Annotations.Add(200, new Annotation3d() { TextLocation = new Vector3d(1, 2, 3) });

            // The browser is up and answers for the nodes it builds.
            var browser = new RecordingBrowser() { Ready = true };
            browser.Answers["needsRebuild"] = true;
            // Flat pairs of node id and node type as an int. With Unknown = 0, Part is 1, Assembly
            // 2 and Gdt 4, so the list reads 100, 2, 101, 1, 102, 1, 200, 4.
            browser.Answers["gc.getAllNodeTypes"] = new List<object>()
            {
                100, (int)SGNodeType.Assembly, 101, (int)SGNodeType.Part, 102, (int)SGNodeType.Part, 200, (int)SGNodeType.Gdt
            };

            // The host's start: create the target, hand it the recipe, attach the events, push the
            // defaults, build the scene.
            var target = new SgRenderTarget(browser, new TestBrowserExternalProcessRenderTargetFactory());
            target.RetrieveRecipe = () => recipe;
            target.PlacementDirty += (sender, args) => Console.WriteLine("event: PlacementDirty");
            target.BoxCrossSectionDirty += (sender, args) => Console.WriteLine("event: BoxCrossSectionDirty");
            target.SceneCleared += (sender, args) => Console.WriteLine("event: SceneCleared");
            target.AddedAnnotation += (sender, args) => Console.WriteLine("event: AddedAnnotation");
            target.AddedOverlayTextBox += (sender, args) => Console.WriteLine("event: AddedOverlayTextBox");

            IRenderer renderer = target;
            renderer.SetSelectionColor(Color.Orange);
            renderer.SetAssociationColor(Color.Magenta);
            renderer.SetQueryColor(Color.Cyan);
            renderer.SetCrossSectionCapColor(Color.Gray);
            renderer.SetPlacementWidgetSize(100);
            // Each axis gets three points that start at an x equal to the axis index; for example,
            // axis 2 gives (2,0,0), (2.1,0,0) and (2,0.1,0).
            renderer.CompassAxisLabel(Label(0), "X", 0);
            renderer.CompassAxisLabel(Label(1), "Y", 1);
            renderer.CompassAxisLabel(Label(2), "Z", 2);
            renderer.SetRenderSettings(new RenderSettings());
            renderer.BuildScene(document);
            // Highlights occurrence 200, the GDT whose association names face 2 of part 20.
            renderer.HighlightObject(200, EHighlightMode.kON, EHighlightStyle.kASSOCIATION, product);

            foreach (var call in browser.Calls)
            {
                // Each recorded call prints as function(arg, arg), with every argument passed
                // through Format.
                Console.WriteLine(call.Function + "(" + string.Join(", ", call.Args.Select(Format)) + ")");
            }
        }

        private static CadFace Face(int pid, Color4f color, double x)
        {
            var face = new CadFace() { FacePid = pid, RealColor = color };
            // One triangle, so each face writes a vertex count of 3 into the mesh numbers.
            face.TriangleVertices.AddRange(new[] { new Vector3d(x, 0, 0), new Vector3d(x + 1, 0, 0), new Vector3d(x, 1, 0) });
            return face;
        }

        private static List<Vector3d> Label(int axis)
        {
            var offset = new Vector3d(axis, 0, 0);
            return new List<Vector3d>() { offset, new Vector3d(axis + 0.1, 0, 0), new Vector3d(axis, 0.1, 0) };
        }

        /// <summary>
        /// Streams print as the ints they hold, lists and dictionaries element by element.
        /// </summary>
        private static string Format(object value)
        {
            var stream = value as MemoryStream;
            if (stream != null)
            {
                var bytes = stream.ToArray();
                // Reads the bytes as consecutive 32-bit ints in the machine's byte order. Integer
                // division drops a trailing partial group, so a 10-byte stream prints two ints.
                return "<" + string.Join(" ", Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToInt32(bytes, i * 4))) + ">";
            }
            // Dictionaries are tested before the general IEnumerable case, which they also match
            // and which would print their entries instead of key: value pairs.
            var dictionary = value as IDictionary;
            if (dictionary != null)
            {
                return "{" + string.Join(", ", dictionary.Keys.Cast<object>().Select(key => key + ": " + Format(dictionary[key]))) + "}";
            }
            // Strings are enumerable as chars, so they are excluded here and print whole rather
            // than as a list of characters.
            if (value is IEnumerable && !(value is string))
            {
                return "[" + string.Join(", ", ((IEnumerable)value).Cast<object>().Select(Format)) + "]";
            }
            // The invariant culture prints decimals with a point whatever the machine's locale, so
            // 0.1 prints as 0.1.
            return value == null ? "null" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
