/*
 * Turns a CAD document, or parts of it, into nested dictionaries and lists, with each mesh
 * flattened into numbers through JsNumberArrayWriter. The three registries arrive through the
 * constructor and are filled as a side effect. WriteScene clears them, walks the occurrence tree
 * recursively through WriteNode, then writes GDTs and overlay text boxes through the same public
 * methods used for single rebuilds, so both paths register what they write. Materials are
 * collected in a map from material to index while meshes are written, and are emitted afterwards
 * as a table ordered by index, one table per WriteScene or WriteRebuildPartMesh call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Hud;
using Selmevex.Core.Framework.Utility.Math;

namespace SceneGraphRenderer
{
    /// <summary>
    /// Writes what the browser builds the scene graph from, as JSON-like dictionaries and lists,
    /// and registers every GDT and overlay text box occurrence it writes in the dictionaries that
    /// SgRenderTarget looks them up in.
    /// </summary>
    public class SgSceneWriter
    {
        /// <summary>
        /// Held by reference, not copied: WriteScene and the rebuild methods change the caller's
        /// dictionaries directly.
        /// </summary>
        private readonly Dictionary<int, ICadGdtOccurrence> gdtOccurrences;
        private readonly Dictionary<int, List<ICadGdtOccurrence>> gdtIdToGdtOccurrences;
        private readonly Dictionary<int, ICadOverlayTextBoxOccurrence> overlayTextBoxOccurrences;

        public SgSceneWriter(Dictionary<int, ICadGdtOccurrence> gdtOccurrences, Dictionary<int, List<ICadGdtOccurrence>> gdtIdToGdtOccurrences, Dictionary<int, ICadOverlayTextBoxOccurrence> overlayTextBoxOccurrences)
        {
            this.gdtOccurrences = gdtOccurrences;
            this.gdtIdToGdtOccurrences = gdtIdToGdtOccurrences;
            this.overlayTextBoxOccurrences = overlayTextBoxOccurrences;
        }

        /// <summary>
        /// The whole scene: the occurrence tree from the root, the product's GDTs and overlay text
        /// boxes, and one material table that every face of the tree names its entry in.
        /// </summary>
        public Dictionary<String, object> WriteScene(ICadDocument cadDocument)
        {
            // Clearing first drops registrations for GDT and text box occurrences that the product
            // no longer lists. It has to come before the writes below, which register again.
            this.gdtOccurrences.Clear();
            this.gdtIdToGdtOccurrences.Clear();
            this.overlayTextBoxOccurrences.Clear();

            var product = cadDocument.GetProduct();
            // One map for the whole tree, so occurrences sharing a mesh name the same entries and
            // the table lists each material once.
            var materials = new Dictionary<Material, int>();
            var scene = new Dictionary<String, object>();
            scene.Add("id", cadDocument.Id);
            scene.Add("root", this.WriteNode(product.RootOccurrence, materials));
            // No edit data is passed here, so these GDT entries carry no text location, text box
            // or plane fields.
            scene.Add("gdts", product.GdtAnnotations.Select(occurrence => (object)this.WriteRebuildGdt(occurrence, null)).ToList());
            scene.Add("overlayTextBoxes", product.OverlayTextBoxes.Select(occurrence => (object)this.WriteRebuildOverlayTextBox(occurrence, ToOverlayTextBoxData(occurrence))).ToList());
            // Added last because WriteNode fills the map while the root is written; a table built
            // before that would miss entries.
            scene.Add("materials", WriteMaterials(materials));
            return scene;
        }

        private Dictionary<String, object> WriteNode(ICadComponentOccurrence occurrence, Dictionary<Material, int> materials)
        {
            var node = new Dictionary<String, object>();
            node.Add("id", occurrence.Id);
            var children = new List<object>();
            // Any occurrence that is not a part occurrence is treated as an assembly, and the cast
            // below throws InvalidCastException for any other kind. Part nodes keep an empty
            // children list.
            var partOccurrence = occurrence as ICadPartOccurrence;
            if (partOccurrence != null)
            {
                node.Add("type", (int)SGNodeType.Part);
                node.Add("mesh", this.WriteMesh(partOccurrence, materials));
            }
            else
            {
                node.Add("type", (int)SGNodeType.Assembly);
                foreach (var child in ((ICadAssemblyOccurrence)occurrence).Children)
                {
                    children.Add(this.WriteNode(child, materials));
                }
            }
            // Deleted occurrences are still written, with the flag set, rather than left out.
            node.Add("deleted", occurrence.IsDeleted);
            node.Add("transform", WriteTransform(occurrence));
            node.Add("children", children);
            node.Add("supplementalGeometry", occurrence.SupplementalGeometryNodes.Select(feature => (object)this.WriteRebuildSupplementalGeometry(feature)).ToList());
            return node;
        }

        /// <summary>
        /// The flag goes through as given: true for a rebuild of occurrences already in the
        /// scene, false for new ones.
        /// </summary>
        public Dictionary<String, object> WriteRebuildPartMesh(List<ICadPartOccurrence> parts, bool modify)
        {
            // A fresh map per call, so entries start again at 0 and refer only to the materials
            // table returned with these parts.
            var materials = new Dictionary<Material, int>();
            var list = new List<object>();
            foreach (var part in parts)
            {
                var json = new Dictionary<String, object>();
                json.Add("id", part.Id);
                json.Add("transform", WriteTransform(part));
                json.Add("mesh", this.WriteMesh(part, materials));
                list.Add(json);
            }
            return new Dictionary<String, object>()
            {
                {"modify", modify},
                {"parts", list},
                {"materials", WriteMaterials(materials)}
            };
        }

        /// <summary>
        /// Mesh blocks in the layout of SgRenderTarget.RebuildPartColors: one block for a part
        /// with no bodies, else one per body, each a found flag, then the face count and each
        /// face: pid, material entry, vertex count and the triangle vertices.
        /// </summary>
        private List<double> WriteMesh(ICadPartOccurrence partOccurrence, Dictionary<Material, int> materials)
        {
            var writer = new JsNumberArrayWriter();
            // A part with no bodies still gets one block: BodiesCount 0 gives 1 block and 3 gives
            // 3. Every block writes the occurrence's sharable mesh again, so its faces repeat once
            // per block.
            var blocks = Math.Max(1, partOccurrence.ReferencedPart.BodiesCount);
            for (var i = 0; i < blocks; i++)
            {
                var mesh = partOccurrence.GetSharableMesh();
                // A missing mesh writes only the 0 flag for that block. As a worked size, three
                // one-triangle faces give 1 flag + 1 count + 3 × (pid, material, vertex count, 9
                // coordinates) = 38 numbers.
                writer.WriteBoolean(mesh != null);
                if (mesh != null)
                {
                    var faces = mesh.GetFaces().ToList();
                    writer.WriteInt(faces.Count);
                    foreach (var face in faces)
                    {
                        writer.WriteInt(face.FacePid);
                        // The material pairs the face colour with the mesh's DoubleSided flag, so
                        // the same colour on meshes with different flags gets different entries.
                        writer.WriteInt(MaterialEntry(materials, new Material(face.RealColor, mesh.DoubleSided)));
                        writer.WriteInt(face.TriangleVertices.Count);
                        foreach (var vertex in face.TriangleVertices)
                        {
                            writer.WriteVector3d(vertex);
                        }
                    }
                }
            }
            return new List<double>(writer.GetNumberArray());
        }

        /// <summary>
        /// Equal materials share one entry; a new one takes the next index.
        /// </summary>
        private static int MaterialEntry(Dictionary<Material, int> materials, Material material)
        {
            int entry;
            if (!materials.TryGetValue(material, out entry))
            {
                // Entries are never removed, so Count hands out 0, 1, 2 in order of first
                // appearance. Red, blue, red faces give 0, 1, 0 when the two red Materials compare
                // equal.
                entry = materials.Count;
                materials.Add(material, entry);
            }
            return entry;
        }

        private static List<object> WriteMaterials(Dictionary<Material, int> materials)
        {
            // Ordering by index makes each material's position in the list equal to the entry the
            // faces wrote.
            return materials.OrderBy(material => material.Value).Select(material => (object)new Dictionary<String, object>()
            {
                {"rgb", new List<double>() { material.Key.color.R, material.Key.color.G, material.Key.color.B, material.Key.color.A }},
                {"doubleSided", material.Key.doubleSided}
            }).ToList();
        }

        private static List<double> WriteTransform(ICadComponentOccurrence occurrence)
        {
            // Null when the occurrence has no instance, which gives the node a null transform.
            return occurrence.Instance != null ? new List<double>(occurrence.Instance.Transform.ToDoubles()) : null;
        }

        private static List<double> ToDoubleList(Vector3d vector)
        {
            // A null vector gives null rather than three numbers.
            return vector != null ? new List<double>() { vector.X, vector.Y, vector.Z } : null;
        }

        /// <summary>
        /// Registers the occurrence under its id and, once, in the list for its GDT id; a rebuilt
        /// occurrence replaces the one registered before it.
        /// </summary>
        public Dictionary<String, object> WriteRebuildGdt(ICadGdtOccurrence occurrence, Annotation3dEditData annotation3dEditData)
        {
            this.gdtOccurrences[occurrence.Id] = occurrence;
            List<ICadGdtOccurrence> occurrences;
            if (!this.gdtIdToGdtOccurrences.TryGetValue(occurrence.Gdt.Id, out occurrences))
            {
                occurrences = new List<ICadGdtOccurrence>();
                this.gdtIdToGdtOccurrences.Add(occurrence.Gdt.Id, occurrences);
            }
            // Removing by occurrence id before adding keeps one entry per occurrence in the list,
            // and a rebuilt occurrence moves to the end of it.
            occurrences.RemoveAll(registered => registered.Id == occurrence.Id);
            occurrences.Add(occurrence);

            var json = new Dictionary<String, object>();
            json.Add("id", occurrence.Id);
            json.Add("gdtId", occurrence.Gdt.Id);
            json.Add("ownerComponentId", occurrence.OwnerComponentId);
            json.Add("deleted", occurrence.IsDeleted);
            // Edit data adds the annotation's geometry. The four text box corners go in vertex
            // order 0 to 3, each as three numbers or null.
            if (annotation3dEditData != null)
            {
                var annotation = annotation3dEditData.Annotation;
                json.Add("textLocation", ToDoubleList(annotation.TextLocation));
                json.Add("textBox", new List<object>()
                {
                    ToDoubleList(annotation.TextBoxVertex0),
                    ToDoubleList(annotation.TextBoxVertex1),
                    ToDoubleList(annotation.TextBoxVertex2),
                    ToDoubleList(annotation.TextBoxVertex3)
                });
                json.Add("planeNormal", ToDoubleList(annotation.AnnotationPlaneNormal));
                json.Add("planeUpDirection", ToDoubleList(annotation.AnnotationPlaneUpDirection));
                json.Add("isNew", annotation3dEditData.IsNew);
            }
            return json;
        }

        public Dictionary<String, object> WriteRebuildSupplementalGeometry(ICadSupplementalGeometryOccurrence occurrence)
        {
            return new Dictionary<String, object>()
            {
                {"id", occurrence.Id},
                {"definitionId", occurrence.SupplementalGeometry.Id},
                {"deleted", occurrence.IsDeleted}
            };
        }

        /// <summary>
        /// Fields are copied under other names: HasLeaderLineStart becomes
        /// hasLeaderLine3dAnchorPoint and LeaderLineStart becomes leaderLine3dAnchorPoint.
        /// </summary>
        private static OverlayTextBoxData ToOverlayTextBoxData(ICadOverlayTextBoxOccurrence occurrence)
        {
            var textBox = occurrence.OverlayTextBox;
            return new OverlayTextBoxData()
            {
                occurrenceId = occurrence.Id,
                textBoxBoxType = textBox.TextBoxBoxType,
                textBoxLeaderLineType = textBox.TextBoxLeaderLineType,
                textBoxBorderWidth = textBox.TextBoxBorderWidth,
                textBoxBorderColor = textBox.TextBoxBorderColor,
                textBoxBackgroundColor = textBox.TextBoxBackgroundColor,
                hasLeaderLine3dAnchorPoint = textBox.HasLeaderLineStart,
                leaderLine3dAnchorPoint = textBox.LeaderLineStart,
                end = textBox.LeaderLineEnd,
                width = textBox.TextBoxWidth,
                richText = textBox.RichText
            };
        }

        public Dictionary<String, object> WriteRebuildOverlayTextBox(ICadOverlayTextBoxOccurrence occurrence, OverlayTextBoxData data)
        {
            // Registration uses the occurrence's id, but the written occurrenceId and every other
            // field come from data. WriteScene builds that data from the same occurrence, so there
            // the two agree.
            this.overlayTextBoxOccurrences[occurrence.Id] = occurrence;
            return new Dictionary<String, object>()
            {
                {"occurrenceId", data.occurrenceId},
                {"boxType", data.textBoxBoxType},
                {"leaderLineType", data.textBoxLeaderLineType},
                {"borderWidth", data.textBoxBorderWidth},
                {"borderColor", data.textBoxBorderColor},
                {"backgroundColor", data.textBoxBackgroundColor},
                {"hasLeaderLine3dAnchorPoint", data.hasLeaderLine3dAnchorPoint},
                {"leaderLine3dAnchorPoint", ToDoubleList(data.leaderLine3dAnchorPoint)},
                {"end", ToDoubleList(data.end)},
                {"width", data.width},
                {"richText", data.richText}
            };
        }
    }
}
