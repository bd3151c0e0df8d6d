/*
 * Checks what SgRenderTarget sends to the browser when GDTs, faces and arbitrary ids are
 * highlighted, by decoding the int streams and the trailing mode and style arguments of the
 * recorded calls. Each test gets its own Fixture, because xUnit constructs the class once per
 * test. Associate appends associations to the fixture's GDT 30, alongside the face-2 association
 * it already holds unless a test clears it. Highlight always uses kON and kQUERY, so mode and
 * style arrive as 1 and 2.
 */
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Documents;
using Xunit;
using static SceneGraphRenderer.Tests.Fixture;

namespace SceneGraphRenderer.Tests
{
    public class HighlightTests
    {
        private readonly Fixture f = new Fixture();

        /// <summary>
        /// The entity type is taken as an int so that tests can pass raw bits that EntityType does
        /// not define, such as 0x20000, 0x2, 0x100 and 0x200.
        /// </summary>
        private CadGdtAssociation Associate(int entityType, int entityId, int parentId, params int[] breadcrumb)
        {
            var association = new CadGdtAssociation() { EntityType = (EntityType)entityType, EntityId = entityId, ParentId = parentId, OccurrenceBreadcrumb = breadcrumb };
            f.Gdt.GdtAssociations.Add(association);
            return association;
        }

        private void Highlight(params int[] ids)
        {
            f.Target.HighlightMultipleObjects(ids.ToList(), EHighlightMode.kON, EHighlightStyle.kQUERY, f.Product);
        }

        [Fact]
        public void AGdtsAssociationsGoToTheFaceEdgeAndGroupStreams()
        {
            f.Build();
            f.Part.Entities.AddRange(new[] { new CadEntity() { Id = 50 }, new CadEntity() { Id = 51 } });
            var definition = new CadSupplementalGeometry() { Id = 60 };
            f.Assembly.Entities.Add(definition);
            f.Root.SupplementalGeometryNodes.Add(new CadSupplementalGeometryOccurrence() { Id = 61, SupplementalGeometry = definition });
            f.Part.Bodies.Add(new CadEntity() { Id = 22 });
            // The trailing arguments form the breadcrumb: 100 then 102 pins face 3 to occurrence
            // 102 only.
            Associate((int)EntityType.kFacet, 3, 20, 100, 102);
            Associate(0x20000, 50, 20);
            Associate(0x20000, 50, 20, 100, 101);
            Associate(0x2, 51, 20);
            Associate(0x100, 30, 0);
            Associate(0x200, 60, 10);
            Associate((int)EntityType.kBody, 22, 20);

            // The first groups call carries the GDT 200 itself with kON (1) and kQUERY (2). The
            // second carries its associated entities in kASSOCIATION (1) style, in association
            // order: curve 51, GDT occurrence 200 for GDT id 30, supplemental occurrence 61 for
            // definition 60, and body 22 as its part occurrences 101 and 102.
            Assert.Equal(0, f.Target.HighlightObject(200, EHighlightMode.kON, EHighlightStyle.kQUERY, f.Product));

            var groups = f.Calls("highlightMultipleGroups");
            Assert.Equal(new object[] { 1, 2 }, groups[0].Args.Skip(1));
            Assert.Equal(new[] { 200 }, Ints(groups[0].Args[0]));
            Assert.Equal(new[] { 51, 200, 61, 101, 102 }, Ints(groups[1].Args[0]));
            Assert.Equal(new object[] { 1, 1 }, groups[1].Args.Skip(1));
            // Traced as pairs: face 2 with no breadcrumb gives 101,2 and 102,2, and the pinned
            // face 3 gives 102,3.
            Assert.Equal(new[] { 101, 2, 102, 2, 102, 3 }, Ints(f.Args("highlightMultipleFaces")[0]));
            // Edge 50 with no breadcrumb gives 101,50 and 102,50; the copy pinned by 100 and 101
            // adds another 101,50 rather than being merged.
            Assert.Equal(new[] { 101, 50, 102, 50, 101, 50 }, Ints(f.Args("highlightMultipleEdges")[0]));
        }

        [Fact]
        public void TheCurveMaskIsTestedBeforeTheExactTypes()
        {
            f.Build();
            f.Gdt.GdtAssociations.Clear();
            f.Part.Entities.Add(new CadEntity() { Id = 50 });
            // 0x400 lies inside the curve mask 0x410340A, so this value counts as a curve despite
            // its edge bit and goes to the groups stream.
            Associate(0x20000 | 0x400, 50, 20);
            Highlight(200);
            Assert.Empty(f.Calls("highlightMultipleEdges"));
            // Args reads the last groups call, the one holding the associated entities.
            Assert.Equal(new[] { 50 }, Ints(f.Args("highlightMultipleGroups")[0]));
        }

        [Fact]
        public void DeletedUnregisteredOrEmptyGdtsAddNothing()
        {
            f.Build();
            // First pass: the GDT is deleted while the scene still has its occurrences.
            f.GdtOccurrence.IsDeleted = true;
            Highlight(200);
            f.Target.ClearScene();
            f.Answer("gc.getAllNodeTypes", f.NodeTypes());
            f.Answer("needsRebuild", true);
            // Second pass: the scene is rebuilt with no root occurrence, then the GDT is restored.
            f.Product.RootOccurrence = null;
            f.Target.BuildScene(f.Document);
            f.GdtOccurrence.IsDeleted = false;
            Highlight(200);
            // Neither pass produces face or edge calls despite the face-2 association; at least
            // one groups call is still made.
            Assert.Equal(new[] { "highlightMultipleGroups" }, f.Functions().Where(name => name.StartsWith("highlight")).Distinct());

            var count = f.Browser.Calls.Count;
            Highlight();
            // An empty list and a null list each return 0 and add no browser call.
            Assert.Equal(0, f.Target.HighlightMultipleObjects(null, EHighlightMode.kON, EHighlightStyle.kQUERY, f.Product));
            Assert.Equal(count, f.Browser.Calls.Count);
        }

        [Fact]
        public void AGdtRebuiltTwiceIsListedOnceForItsGdtId()
        {
            f.Build();
            // A second build of the same GDT occurrence must not register it twice.
            f.Target.RebuildGdt(f.GdtOccurrence, null);
            f.Gdt.GdtAssociations.Clear();
            Associate(0x100, 30, 0);
            Highlight(200);
            // Index 1 is the call for associated entities; the stream holds 200 once.
            Assert.Equal(new[] { 200 }, Ints(f.Calls("highlightMultipleGroups")[1].Args[0]));
        }

        [Fact]
        public void OnlyKnownNodeTypesAreCached()
        {
            // Without Build, the target must query the browser for id 500.
            f.Answer("getNodeType", (int)SGNodeType.Unknown);
            Highlight(500);
            Highlight(500);
            f.Answer("getNodeType", (int)SGNodeType.Part);
            Highlight(500);
            Highlight(500);
            // Traced: both Unknown answers are queried (2 calls), the first Part answer is queried
            // (3), and the last highlight is served from the cache.
            Assert.Equal(3, f.Calls("getNodeType").Count);
        }

        [Fact]
        public void FacesAreHighlightedAsPairsOrOneByOne()
        {
            // The list alternates occurrence id and face pid.
            f.Target.HighlightMultipleFaces(new List<int>() { 101, 2, 102, 3 }, EHighlightMode.kOFF, EHighlightStyle.kASSOCIATION);
            Assert.Equal(new[] { 101, 2, 102, 3 }, Ints(f.Args("highlightMultipleFaces")[0]));
            // kOFF is 0 and kASSOCIATION is 1.
            Assert.Equal(new object[] { 0, 1 }, f.Args("highlightMultipleFaces").Skip(1));
            f.Target.HighlightFace(101, 2, EHighlightMode.kON, EHighlightStyle.kQUERY);
            // A single face goes out as occurrence, pid, mode kON (1) and style kQUERY (2).
            Assert.Equal(new object[] { 101, 2, 1, 2 }, f.Args("highlightFace"));
        }
    }
}
