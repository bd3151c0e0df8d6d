/*
 * Checks how the scene is built and updated. f.Build sends the product tree, and each
 * EUpdateSceneMode passed to UpdateScene is judged by the browser calls it leaves behind. The
 * fixture supplies an assembly root with part occurrences 101 and 102, GDT occurrence 200 and
 * overlay text box 300. Updates that look these up by id rely on a build having run first, which
 * is why most tests start with f.Build. The tests cover mesh packing with shared materials, cached
 * node types and tool ids, deleting and undeleting, color rebuilds, adding charms, GDTs and views,
 * and the rebuild entry points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Hud;
using Selmevex.Core.Framework.Utility.Math;
using Xunit;
using static SceneGraphRenderer.Tests.Fixture;

namespace SceneGraphRenderer.Tests
{
    public class SceneTests
    {
        private readonly Fixture f = new Fixture();

        [Fact]
        public void BuildSceneWritesTheTreeSharedMaterialsGdtsAndTextBoxes()
        {
            f.Build();

            // A full build sends six calls in this fixed order; later tests skip this prefix by
            // count.
            Assert.Equal(new[] { "needsRebuild", "setIsTestMode", "buildScene", "buildBoxCrossSectionTool", "gc.getAllNodeTypes", "refreshOverlayTextBoxes" }, f.Functions());
            var scene = Json(f.Args("buildScene")[0]);
            var root = Json(scene["root"]);
            Assert.Equal((int)SGNodeType.Assembly, root["type"]);
            var children = List(root["children"]).Select(Json).ToList();
            Assert.Equal(new object[] { 101, 102 }, children.Select(child => child["id"]));
            Assert.Equal((int)SGNodeType.Part, children[1]["type"]);
            // Found, three faces, then pid, material entry, three vertices: the red faces 1 and 3
            // share entry 0, the blue face 2 has entry 1.
            var mesh = Doubles(children[0]["mesh"]);
            // Each face block is twelve numbers long: pid, entry, the 3, then nine more. Face 2
            // therefore starts at index 2+12=14 and face 3 at 26.
            Assert.Equal(new double[] { 1, 3, 1, 0, 3 }, mesh.Take(5));
            Assert.Equal(new double[] { 2, 1 }, mesh.Skip(14).Take(2));
            Assert.Equal(new double[] { 3, 0 }, mesh.Skip(26).Take(2));
            // Entry 1 is blue, rgb 0,0,1,1. There are only two entries because faces of the same
            // color share one.
            Assert.Equal(new double[] { 0, 0, 1, 1 }, Doubles(Json(List(scene["materials"])[1])["rgb"]));
            Assert.Equal(2, List(scene["materials"]).Count);
            // GDTs and text boxes are written into the scene and also registered, so the id
            // lookups afterwards return the very same instances.
            Assert.Equal(30, Json(List(scene["gdts"]).Single())["gdtId"]);
            Assert.Equal("Note", Json(List(scene["overlayTextBoxes"]).Single())["richText"]);
            Assert.Same(f.GdtOccurrence, f.Target.GetGdtOccurrenceById(200));
            Assert.Same(f.TextBox, f.Target.GetOverlayTextBoxOccurrenceById(300));

            // The tool ids are allocated once, and the node types are cached.
            f.Build();
            // Over both builds only one buildBoxCrossSectionTool call is recorded, carrying seven
            // consecutive ids starting at 1000.
            Assert.Equal(new object[] { 1000, 1001, 1002, 1003, 1004, 1005, 1006 }, f.Calls("buildBoxCrossSectionTool").Single().Args);
            // Highlighting needs the node type of 101. It comes from the list read during the
            // build, so no getNodeType call goes to the browser.
            f.Target.HighlightObject(101, EHighlightMode.kON, EHighlightStyle.kSELECTION, f.Product);
            Assert.Empty(f.Calls("getNodeType"));
        }

        [Fact]
        public void ClearSceneEmptiesTheLookUpsAndReArmsTheTool()
        {
            f.Build();
            // ClearScene raises SceneCleared and empties the GDT lookup.
            f.Target.ClearScene();

            Assert.Equal(new[] { "SceneCleared" }, f.Events);
            Assert.Null(f.Target.GetGdtOccurrenceById(200));
            // The next build sends the tool again, with ids continuing from 1007, so cleared ids
            // are not handed out twice.
            f.Build();
            Assert.Equal(1007, f.Args("buildBoxCrossSectionTool")[0]);
        }

        [Fact]
        public void BuildSceneSendsNothingMoreUnlessTheBrowserNeedsIt()
        {
            // When the browser answers needsRebuild with false, BuildScene stops after that single
            // question.
            f.Answer("needsRebuild", false);
            f.Target.BuildScene(f.Document);
            Assert.Equal(new[] { "needsRebuild" }, f.Functions());

            // Without a root only the node types are read again.
            f.Product.RootOccurrence = null;
            f.Product.OverlayTextBoxes.Clear();
            f.Build();
            // Skipping the first needsRebuild and the second build's own needsRebuild leaves only
            // test mode and the node types; no scene, tool or text-box refresh is sent.
            Assert.Equal(new[] { "setIsTestMode", "gc.getAllNodeTypes" }, f.Functions().Skip(2));
        }

        [Fact]
        public void UpdateOccurrenceDeletesAndUndeletesPartsAndGdts()
        {
            f.Build();
            // Occurrence 101 is marked deleted, so updating it sends deleteOccurrence. Updating
            // 100, which is not marked, sends undeleteOccurrence.
            f.First.IsDeleted = true;
            f.Target.UpdateScene(null, 101, f.Document, EUpdateSceneMode.kUpdateOccurrence);
            Assert.Equal(101, f.Args("deleteOccurrence")[0]);
            f.Target.UpdateScene(null, 100, f.Document, EUpdateSceneMode.kUpdateOccurrence);
            Assert.Equal(100, f.Args("undeleteOccurrence")[0]);

            // A deleted GDT's faces are highlighted again, in every occurrence of the part.
            f.GdtOccurrence.IsDeleted = true;
            f.Target.UpdateScene(null, 200, f.Document, EUpdateSceneMode.kUpdateOccurrence);
            Assert.Equal(200, f.Args("deleteOccurrence")[0]);
            var faces = f.Args("highlightMultipleFaces");
            // Faces go out as occurrence-face pairs, face 2 in 101 and face 2 in 102, one pair for
            // each occurrence of the part.
            Assert.Equal(new[] { 101, 2, 102, 2 }, Ints(faces[0]));
            Assert.Equal(new object[] { 101, 1 }, faces.Skip(1));
            // No rebuildGdt is sent for a GDT that is deleted.
            Assert.Empty(f.Calls("rebuildGdt"));

            f.GdtOccurrence.IsDeleted = false;
            f.Recipe.Annotations[200] = new Annotation3d();
            // Undeleting also rebuilds the GDT from the recipe's annotation for id 200, with isNew
            // false, unlike an add.
            f.Target.UpdateScene(null, 200, f.Document, EUpdateSceneMode.kUpdateOccurrence);
            Assert.Equal(200, f.Args("undeleteOccurrence")[0]);
            Assert.Equal(false, Json(f.Args("rebuildGdt")[0])["isNew"]);
        }

        [Fact]
        public void UpdateOccurrenceOfAnUnknownIdGoesThroughGdtsOrRebuildsPartMeshes()
        {
            f.Build();
            // With the node type Unknown, id 20 is treated as the part rather than a scene node.
            // One rebuildPartMesh call then covers both of its occurrences with modify true and
            // the two shared materials.
            f.Answer("getNodeType", (int)SGNodeType.Unknown);
            f.Target.UpdateScene(null, 20, f.Document, EUpdateSceneMode.kUpdateOccurrence);
            var rebuild = Json(f.Args("rebuildPartMesh")[0]);
            Assert.Equal(true, rebuild["modify"]);
            Assert.Equal(new object[] { 101, 102 }, List(rebuild["parts"]).Select(part => Json(part)["id"]));
            Assert.Equal(2, List(rebuild["materials"]).Count);

            // A GDT that the owner defines is updated through each occurrence's GDT occurrence.
            f.Assembly.Gdts.Add(f.Gdt);
            f.Root.GdtOccurrences.Add(f.GdtOccurrence);
            // Here owner 10 and GDT 30 lead to GDT occurrence 200, which is undeleted. No second
            // mesh rebuild follows.
            f.Target.UpdateScene(10, 30, f.Document, EUpdateSceneMode.kUpdateOccurrence);
            Assert.Equal(200, f.Args("undeleteOccurrence")[0]);
            Assert.Single(f.Calls("rebuildPartMesh"));
        }

        [Fact]
        public void UpdateColorsRebuildsOrRefreshesPartColors()
        {
            f.Build();
            f.Target.UpdateScene(null, 101, f.Document, EUpdateSceneMode.kUpdateColors);
            // The array holds occurrence 101 and a 1, then one RGBA per face: red, blue, red,
            // matching the three faces' materials.
            Assert.Equal(new double[] { 101, 1, 1, 0, 0, 1, 0, 0, 1, 1, 1, 0, 0, 1 }, Doubles(f.Args("rebuildPartColors")[0]));

            f.First.OverrideColor = new Color4f(0, 1, 0, 1);
            // With an override color the part takes a single color, so refreshPartColors sends
            // 101, 1 and only the green RGBA instead of per-face colors.
            f.Target.UpdateScene(null, 101, f.Document, EUpdateSceneMode.kUpdateColors);
            Assert.Equal(new double[] { 101, 1, 0, 1, 0, 1 }, Doubles(f.Args("refreshPartColors")[0]));

            // One block a body; a part component goes through its occurrences.
            f.Part.Bodies.AddRange(new[] { new CadEntity() { Id = 21 }, new CadEntity() { Id = 22 } });
            f.Answer("getNodeType", (int)SGNodeType.Unknown);
            f.Target.UpdateScene(null, 20, f.Document, EUpdateSceneMode.kUpdateColorsAndFaces);
            // Part 20 gets one rebuildPartColors call per occurrence, 101 and then 102.
            Assert.Equal(new[] { 101.0, 102 }, f.Calls("rebuildPartColors").Skip(1).Select(call => Doubles(call.Args[0])[0]));
            // The last array holds 27 numbers against 14 for a single block, because the two added
            // bodies contribute blocks of their own.
            Assert.Equal(27, Doubles(f.Args("rebuildPartColors")[0]).Length);
        }

        [Fact]
        public void AddOccurrenceRebuildsAddCharmsChildrenOrTheScene()
        {
            f.Build();
            // Occurrence 103 comes from action 7, which the recipe maps to AddCharmCmdArgs.
            var added = new CadPartOccurrence(103, f.Part) { Mesh = f.Mesh, Instance = new CadInstance() { ActionId = 7 } };
            f.Root.Children.Add(added);
            f.Recipe.CommandArgs[7] = new AddCharmCmdArgs();
            f.Target.UpdateScene(null, 103, f.Document, EUpdateSceneMode.kAddOccurrence);
            var rebuild = Json(f.Args("rebuildPartMesh")[0]);
            Assert.Equal(false, rebuild["modify"]);
            Assert.Equal(103, Json(List(rebuild["parts"]).Single())["id"]);
            // The add therefore rebuilds only that one mesh, with modify false, then refreshes the
            // text boxes and redraws; the first six calls come from the build.
            Assert.Equal(new[] { "rebuildPartMesh", "refreshOverlayTextBoxes", "redraw" }, f.Functions().Skip(6));

            f.Recipe.CommandArgs.Clear();
            f.Answer("needsRebuild", false);
            // Without a charm command the add falls back to a scene build, which ends after
            // needsRebuild answers false.
            f.Target.UpdateScene(null, 103, f.Document, EUpdateSceneMode.kAddOccurrence);
            Assert.Equal("needsRebuild", f.Functions().Last());

            var gdt = new CadGdtOccurrence() { Id = 201, Gdt = f.Gdt, IsAnnotation3D = true };
            f.Product.GdtAnnotations.Add(gdt);
            f.Recipe.Annotations[201] = new Annotation3d();
            // A GDT annotation that has recipe data is rebuilt with isNew true and raises
            // AddedAnnotation.
            f.Target.UpdateScene(null, 201, f.Document, EUpdateSceneMode.kAddOccurrence);
            Assert.Equal(true, Json(f.Args("rebuildGdt")[0])["isNew"]);
            Assert.Equal(new[] { "AddedAnnotation" }, f.Events);

            var count = f.Browser.Calls.Count;
            f.Product.Views.Add(new CadViewOccurrence() { Id = 400 });
            // Adding a view occurrence sends nothing to the browser, while an id that matches
            // nothing throws ApplicationException.
            f.Target.UpdateScene(null, 400, f.Document, EUpdateSceneMode.kAddOccurrence);
            Assert.Equal(count, f.Browser.Calls.Count);
            Assert.Throws<ApplicationException>(() => f.Target.UpdateScene(null, 999, f.Document, EUpdateSceneMode.kAddOccurrence));
        }

        [Fact]
        public void RemoveTransformViewColorsAndFlashingGoToTheBrowser()
        {
            // Removal needs no build; the id goes straight to the browser.
            f.Target.UpdateScene(null, 101, f.Document, EUpdateSceneMode.kRemoveOccurrence);
            Assert.Equal(101, f.Args("removeOccurrenceFromScene")[0]);

            var moved = new Matrix4x4();
            // The sixteen numbers are an identity with 5 at index 12, and they reach
            // setTransformMatrix in the same order.
            moved.Set(new Matrix4x4(new List<double>() { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 5, 0, 0, 1 }));
            f.Second.Instance = new CadInstance() { Transform = moved };
            f.Target.UpdateScene(null, 102, f.Document, EUpdateSceneMode.kUpdateTransform);
            Assert.Equal(5, Doubles(f.Args("setTransformMatrix")[1])[12]);

            f.First.OverrideColorToDisplay = new Color4f(1, 0, 0, 1);
            f.First.QueryViewOverrideOpacity = 0.5f;
            // The display override color goes out with strength 1, and the opacity goes out for
            // occurrence 101.
            f.Target.UpdateScene(null, 101, f.Document, EUpdateSceneMode.kUpdateViewColors);
            Assert.Equal(new double[] { 1, 0, 0, 1 }, Doubles(Json(f.Args("setViewColorAndStrength")[1])["rgb"]));
            Assert.Equal(1f, f.Args("setViewColorAndStrength")[2]);
            Assert.Equal(new object[] { 101, 0.5f }, f.Args("setViewOpacity"));
            // Occurrence 102 has no override, so after the four earlier calls only clearViewColor
            // and clearViewOpacity are sent.
            f.Target.UpdateScene(null, 102, f.Document, EUpdateSceneMode.kUpdateViewColors);
            Assert.Equal(new[] { "clearViewColor", "clearViewOpacity" }, f.Functions().Skip(4));

            f.First.ViewFlashing = true;
            // Flashing sends the occurrence id inside a list, together with its flag.
            f.Target.ModifyFlashingStateInScene(f.Document, 101);
            Assert.Equal(new List<int>() { 101 }, f.Args("setMultiFlashing")[0]);
            Assert.Equal(true, f.Args("setMultiFlashing")[1]);
        }

        [Fact]
        public void RebuildsRegisterAndWriteGdtsSupplementalGeometryAndTextBoxes()
        {
            var annotation = new Annotation3d() { TextLocation = new Vector3d(1, 2, 3) };
            // RebuildGdt registers the occurrence for lookup by id and writes the annotation's
            // text location into the JSON.
            f.Target.RebuildGdt(f.GdtOccurrence, new Annotation3dEditData(annotation, true));
            Assert.Same(f.GdtOccurrence, f.Target.GetGdtOccurrenceById(200));
            Assert.Equal(new double[] { 1, 2, 3 }, Doubles(Json(f.Args("rebuildGdt")[0])["textLocation"]));

            var other = new CadGdtOccurrence() { Id = 201, Gdt = f.Gdt };
            // Null edit data is accepted. Both GDTs go out in one rebuildMultipleGdt call in list
            // order, and both are registered.
            f.Target.RebuildMultipleGdt(new List<Tuple<ICadGdtOccurrence, Annotation3dEditData>>() { Tuple.Create<ICadGdtOccurrence, Annotation3dEditData>(f.GdtOccurrence, null), Tuple.Create<ICadGdtOccurrence, Annotation3dEditData>(other, null) });
            Assert.Equal(new object[] { 200, 201 }, f.Args("rebuildMultipleGdt").Select(gdt => Json(gdt)["id"]));
            Assert.Same(other, f.Target.GetGdtOccurrenceById(201));

            var node = new CadSupplementalGeometryOccurrence() { Id = 61, SupplementalGeometry = new CadSupplementalGeometry() { Id = 60 } };
            f.Target.RebuildSupplementalGeometry(node);
            // The JSON carries definition id 60 under definitionId, separate from occurrence id
            // 61.
            Assert.Equal(60, Json(f.Args("rebuildSupplementalGeometry")[0])["definitionId"]);

            // The text box is registered under 300, and width 80 reaches the JSON as a float.
            f.Target.RebuildOverlayTextBox(f.TextBox, new OverlayTextBoxData() { occurrenceId = 300, richText = "Hi", width = 80 });
            Assert.Same(f.TextBox, f.Target.GetOverlayTextBoxOccurrenceById(300));
            Assert.Equal(80f, Json(f.Args("rebuildOverlayTextBox")[0])["width"]);
        }

        [Fact]
        public void SupplementalGeometryUpdatesRebuildOrDelete()
        {
            var node = new CadSupplementalGeometryOccurrence() { Id = 61, SupplementalGeometry = new CadSupplementalGeometry() { Id = 60 } };
            f.First.SupplementalGeometryNodes.Add(node);
            f.Answer("getNodeType", (int)SGNodeType.SupplementalGeometry);
            // With the node type SupplementalGeometry, id 61 is found under occurrence 101 and
            // rebuilt. Once it is marked deleted, the same update deletes it instead.
            f.Target.UpdateScene(null, 61, f.Document, EUpdateSceneMode.kUpdateOccurrence);
            Assert.Equal(61, Json(f.Args("rebuildSupplementalGeometry")[0])["id"]);
            node.IsDeleted = true;
            f.Target.UpdateScene(null, 61, f.Document, EUpdateSceneMode.kUpdateOccurrence);
            Assert.Equal(61, f.Args("deleteOccurrence")[0]);
        }
    }
}
