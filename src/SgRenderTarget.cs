/*
 * Drives a browser-hosted scene graph from the CAD document model: most calls become a named
 * JavaScript call or query on an IBrowserRenderer, with arguments packed as lists, dictionaries,
 * number arrays or little-endian int streams. BuildScene sends the whole scene only when the
 * browser reports that the document needs a rebuild, then caches node types. Later incremental
 * updates, routed through UpdateScene and its modify, add and remove helpers, use that cache to
 * choose a path. The first value given to each color, widget-size and compass-label setter is
 * kept, so InitBrowser can replay those values onto a replacement browser process. GDT and overlay
 * text box lookups share their dictionaries with the SgSceneWriter, and ClearScene empties them
 * together with the cached flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.Hud;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;

namespace SceneGraphRenderer
{
    /// <summary>
    /// Implements both the renderer interface and the test-browser render target. The constructor
    /// registers the instance with TestBrowserExternalProcessManager, so that manager can later
    /// hand it a replacement process port.
    /// </summary>
    public class SgRenderTarget : IRenderer, ITestBrowserExternalProcessRenderTarget
    {
        /// <summary>
        /// Product of the last document passed to BuildScene. RefreshStaleRootOccurrences reads it,
        /// and it stays null until BuildScene is first called.
        /// </summary>
        private ICadProduct product;

        private IBrowserRenderer browser;

        /// <summary>
        /// Used only by BrowserExternalProcessReplaceInstance to swap the browser process behind
        /// this target.
        /// </summary>
        private readonly ITestBrowserExternalProcessRenderTargetFactory renderTargetFactory;
        /// <summary>
        /// Created in the constructor over the same three dictionary instances this class reads, so
        /// both sides see one set of entries and ClearScene empties them for both.
        /// </summary>
        private readonly SgSceneWriter sceneWriter;
        /// <summary>
        /// Forwarded to the browser at the start of each rebuild in BuildScene, and checked by
        /// SyncRendererForTest.
        /// </summary>
        private bool isTestMode;
        /// <summary>
        /// Set when box clipping info is sent. It lets ClearBoxClippingPlaneInfo skip the browser
        /// call when nothing has been sent since the last clear.
        /// </summary>
        private bool hasBoxClippingPlaneInfo;

        /// <summary>
        /// Caches only a true answer from the browser's hasRootNode query; a false answer is asked
        /// again next time, and ClearScene resets the flag.
        /// </summary>
        private bool hasRootNode = false;

        /// <summary>
        /// Supplies the script document returned by Recipe(). It must be assigned before any path
        /// that calls Recipe runs, such as GDT rebuilds, add-charm adds and the annotation getters.
        /// </summary>
        public CadScriptRetriever RetrieveRecipe;

        /// <summary>
        /// Rebuilds the id-to-node-type cache from one browser query that returns a flat list of
        /// alternating id and type values; for example [12, a, 13, b] yields 12→a and 13→b. Each
        /// element is unboxed with a direct cast, so the reply must hold boxed integers. The list
        /// must have an even length, and an id that appears twice throws on Add.
        /// </summary>
        private void CacheNodeTypes()
        {
            nodeTypes.Clear();
            var result = (List<object>)browser.JavascriptQuery("gc.getAllNodeTypes");
            for (var i = 0; i < result.Count; i+=2)
            {
                nodeTypes.Add((int)result[i], (SGNodeType)result[i+1]);
            }
        }


        /// <summary>
        /// Returns a writer over a growable memory stream. The size is only the initial capacity,
        /// and callers send writer.BaseStream straight to the browser once their values are
        /// written.
        /// </summary>
        public static BinaryWriter GetBinaryWriter(int defaultSize = 1024)
        {
            return new BinaryWriter(new MemoryStream(defaultSize));
        }

        /// <summary>
        /// Packs each int as four little-endian bytes, so a list of 3 ids becomes a 12-byte stream,
        /// and the capacity is sized exactly for that. The writer is not disposed, so the returned
        /// stream stays open for the browser call that consumes it.
        /// </summary>
        public static MemoryStream ToMemoryStream( List<int> list)
        {
            var mem = new MemoryStream(list.Count * 4);
            var bw = new BinaryWriter(mem);

            foreach (var i in list)
                bw.Write(i);
            return mem;
        }

        /// <summary>
        /// Answers from the cache first and otherwise asks the browser. Only known types are
        /// cached, so an id the browser reports as Unknown is queried again on every later call.
        /// </summary>
        private SGNodeType GetNodeType(int nodeId)
        {
            if (nodeTypes.TryGetValue(nodeId, out var nodeType))
            {
                return nodeType;
            }

            var queriedType = (SGNodeType)browser.JavascriptQuery("getNodeType", nodeId);

            if (queriedType != SGNodeType.Unknown)
            {
                nodeTypes.Add(nodeId, queriedType);
            }

            return queriedType;
        }

        /// <summary>
        /// Each flag stays true until the matching setter runs for the first time. That first value
        /// becomes the default that InitBrowser replays, and later calls do not overwrite it.
        /// </summary>
        private bool defaultSelectionColorInit = true;
        private bool defaultAssociationColorInit = true;
        private bool defaultQueryColorInit = true;
        private bool defaultCrossSectionCapColorInit = true;
        private bool defaultPlacementWidgetSizeInit = true;

        /// <summary>
        /// Same first-call capture for the three compass axis labels, selected by axisId 0, 1 and 2
        /// in CompassAxisLabel.
        /// </summary>
        private bool defaultCompassAxisLabelTriangleDataXInit = true;
        private bool defaultCompassAxisLabelTriangleDataYInit = true;
        private bool defaultCompassAxisLabelTriangleDataZInit = true;

        /// <summary>
        /// Defaults captured by the first setter calls. If a setter has never run, InitBrowser
        /// sends the field's default value instead, such as an empty Color or a size of 0.
        /// </summary>
        private Color defaultSelectionColor;
        private Color defaultAssociationColor;
        private Color defaultQueryColor;
        private Color defaultCrossSectionCapColor;
        private int defaultPlacementWidgetSize;

        private List<Vector3d> defaultCompassAxisLabelTriangleDataX;
        private string defaultCompassAxisLabelX;

        private List<Vector3d> defaultCompassAxisLabelTriangleDataY;
        private string defaultCompassAxisLabelY;

        private List<Vector3d> defaultCompassAxisLabelTriangleDataZ;
        private string defaultCompassAxisLabelZ;

        /// <summary>
        /// Scene lookups shared with sceneWriter. They map occurrence id to GDT occurrence, GDT id
        /// to all of its occurrences, and occurrence id to overlay text box.
        /// HighlightMultipleObjects resolves GDT-to-GDT associations through the second map.
        /// </summary>
        private Dictionary<int, ICadGdtOccurrence> gdtOccurrenceSceneDictionary = new Dictionary<int, ICadGdtOccurrence>();
        private Dictionary<int, List<ICadGdtOccurrence>> gdtIdToGdtOccurrencesDictionary = new Dictionary<int, List<ICadGdtOccurrence>>();
        private Dictionary<int, ICadOverlayTextBoxOccurrence> overlayTextBoxOccurrenceSceneDictionary = new Dictionary<int, ICadOverlayTextBoxOccurrence>();
        /// <summary>
        /// Gates both PlacementDirty and BoxCrossSectionDirty. It is cleared while the scene is
        /// prepared for image capture and set again on restore, so neither event is raised in
        /// between.
        /// </summary>
        private bool firePlacementDirtyEventEnabled = true;
        /// <summary>
        /// Stays true until BuildBoxCrossSectionTool has allocated ids and built the tool.
        /// ClearScene sets it back, so the next build creates the tool again with fresh ids.
        /// </summary>
        private bool buildBoxCrossSectionTool = true;

        private EViewProjectionMode viewProjectionMode;

        /// <summary>
        /// These fields are static, so every SgRenderTarget instance shares the last render
        /// settings and mode. SetRenderMode reads renderSettings.Transparent in the transparent
        /// case.
        /// </summary>
        private static RenderSettings renderSettings;
        private static RenderMode renderMode;


        /// <summary>
        /// Ids allocated from the document for the box tool node and its six planes. They stay zero
        /// until the first build.
        /// </summary>
        private int boxCrossSectionToolNodeId = 0;
        private int boxCrossSectionPlaneXPosId = 0;
        private int boxCrossSectionPlaneXNegId = 0;
        private int boxCrossSectionPlaneYPosId = 0;
        private int boxCrossSectionPlaneYNegId = 0;
        private int boxCrossSectionPlaneZPosId = 0;
        private int boxCrossSectionPlaneZNegId = 0;

        /// <summary>
        /// Cache behind GetNodeType, refilled in full by CacheNodeTypes after each rebuild.
        /// </summary>
        private Dictionary<int, SGNodeType> nodeTypes = new Dictionary<int, SGNodeType>();


        /// <summary>
        /// Stores the browser and the factory, builds the scene writer over this instance's
        /// dictionaries, and registers this target with the external process manager on every
        /// construction.
        /// </summary>
        public SgRenderTarget(IBrowserRenderer browser, ITestBrowserExternalProcessRenderTargetFactory renderTargetFactory)
        {
            this.browser = browser;

            this.renderTargetFactory = renderTargetFactory;
            sceneWriter = new SgSceneWriter(gdtOccurrenceSceneDictionary, gdtIdToGdtOccurrencesDictionary, overlayTextBoxOccurrenceSceneDictionary);
            TestBrowserExternalProcessManager.SetTestBrowserExternalProcessRenderTarget(this);
        }

        /// <summary>
        /// Replaces the browser used by every later call. Cached node types, root-node state and
        /// captured defaults are left as they are.
        /// </summary>
        public void SetBrowser(IBrowserRenderer browser)
        {
            this.browser = browser;
        }

        public object GetBrowser()
        {
            return this.browser;
        }

        /// <summary>
        /// After the factory handles the new port, InitBrowser sends the captured colors, widget
        /// size and compass labels again to whichever browser is now current.
        /// </summary>
        public void BrowserExternalProcessReplaceInstance(TestBrowserExternalProcessManager.BrowserExternalProcessPort port)
        {
            renderTargetFactory.BrowserExternalProcessReplaceInstance(port, this);
            InitBrowser();
        }

        public void FocusRenderer()
        {
            browser.FocusRenderer();
        }

        public bool IsTestMode()
        {
            return this.isTestMode;
        }

        public void SetIsTestMode(bool isTestMode)
        {
            this.isTestMode = isTestMode;
        }

        /// <summary>
        /// Readiness is asked of the browser on every call; nothing here caches it.
        /// </summary>
        private bool BrowserIsReady()
        {
            return browser.BrowserIsReady();
        }

        /// <summary>
        /// Replays the stored defaults through the ordinary setters, each of which skips its
        /// browser call when the browser is not ready. For a setter that has already been called
        /// once, the replay leaves the stored default unchanged, because its init flag is already
        /// false.
        /// </summary>
        public void InitBrowser()
        {
            this.SetSelectionColor(defaultSelectionColor);
            this.SetAssociationColor(defaultAssociationColor);
            this.SetQueryColor(defaultQueryColor);
            this.SetCrossSectionCapColor(defaultCrossSectionCapColor);
            this.SetPlacementWidgetSize(defaultPlacementWidgetSize);
            this.CompassAxisLabel(defaultCompassAxisLabelTriangleDataX, defaultCompassAxisLabelX, 0);
            this.CompassAxisLabel(defaultCompassAxisLabelTriangleDataY, defaultCompassAxisLabelY, 1);
            this.CompassAxisLabel(defaultCompassAxisLabelTriangleDataZ, defaultCompassAxisLabelZ, 2);
        }

        /// <summary>
        /// Records the product, then does nothing more unless the browser's needsRebuild query for
        /// this document id comes back true. Node types are cached only after buildScene, so the
        /// newly built nodes are included, and the annotation refresh check runs last.
        /// </summary>
        public void BuildScene(ICadDocument cadDocument)
        {
            this.product = cadDocument.GetProduct();
            if (Convert.ToBoolean(browser.JavascriptQuery("needsRebuild", cadDocument.Id)))
            {
                // Send the main scene data to the browser to build the scene

                // Set the test mode before we build the scene
                browser.Javascript("setIsTestMode", this.isTestMode);

                // Without a root occurrence, neither the scene nor the box tool is sent, but the
                // node-type cache is still rebuilt from whatever the browser holds.
                if (cadDocument.GetProduct().RootOccurrence != null)
                {
                    browser.Javascript("buildScene", this.sceneWriter.WriteScene(cadDocument));
                    // The box tool is sent after the scene and only once per clear cycle; see
                    // BuildBoxCrossSectionTool.
                    this.BuildBoxCrossSectionTool(cadDocument);
                }

                CacheNodeTypes();
                RefreshStaleRootOccurrences();
            }
        }

        /// <summary>
        /// Asks the browser to refresh overlay text boxes, and separately GDT annotations, when any
        /// one of them is owned by a component other than the product's root component for export.
        /// Each loop stops at the first such owner, so each refresh is sent at most once per call.
        /// With no product, or no export root, nothing is sent.
        /// </summary>
        private void RefreshStaleRootOccurrences()
        {
            if (this.product != null && this.product.RootComponentForExport != null)
            {
                var rootOccId = this.product.RootComponentForExport.Id;
                foreach (var occ in this.product.OverlayTextBoxes)
                {
                    if (occ.OwnerComponentId != rootOccId)
                    {
                        browser.Javascript("refreshOverlayTextBoxes");
                        break;
                    }

                }
                foreach (var occ in this.product.GdtAnnotations)
                {
                    if (occ.OwnerComponentId != rootOccId)
                    {
                        browser.Javascript("refreshGdtAnnotations");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the string-keyed dictionaries that are passed to the browser as JSON-like
        /// objects. AddJsonField uses Add, so a repeated field name throws ArgumentException.
        /// </summary>
        private Dictionary<String, object> MakeJsonObject()
        {
            return new Dictionary<String, object>();
        }

        private void AddJsonField(Dictionary<String, object> json, String name, object value)
        {
            json.Add(name, value);
        }

        /// <summary>
        /// There are three overloads. A vector becomes [X, Y, Z]. A browser result must be a
        /// List&lt;object&gt; of numbers, and null becomes an empty list. An array is copied into a
        /// new list.
        /// </summary>
        private List<double> ToDoubleList(Vector3d vect)
        {
            var list = new List<double>()
            {
                vect.X,vect.Y,vect.Z
            };
            return list;
        }

        private List<double> ToDoubleList(object result)
        {
            if (result == null)
                return new List<double>(0);

            return ((List<object>)result).ConvertAll( x => Convert.ToDouble(x));
        }
        private List<double> ToDoubleList(double[] array)
        {
            return new List<double>(array);
        }

        private List<int> ToIntList(object result)
        {
            if (result == null)
                return new List<int>(0);

            return ((List<object>)result).ConvertAll(x => Convert.ToInt32(x));
        }


        /// <summary>
        /// Allocates seven ids (the tool node, then the six planes in field order) and sends them
        /// in that same order, because the browser call takes them by position. The flag makes this
        /// run once until ClearScene resets it, so repeated rebuilds keep the same tool and ids.
        /// </summary>
        private void BuildBoxCrossSectionTool(ICadDocument cadDocument)
        {
            if (buildBoxCrossSectionTool)
            {
                boxCrossSectionToolNodeId           = cadDocument.AllocateNewId();
                boxCrossSectionPlaneXPosId          = cadDocument.AllocateNewId();
                boxCrossSectionPlaneXNegId          = cadDocument.AllocateNewId();
                boxCrossSectionPlaneYPosId          = cadDocument.AllocateNewId();
                boxCrossSectionPlaneYNegId          = cadDocument.AllocateNewId();
                boxCrossSectionPlaneZPosId          = cadDocument.AllocateNewId();
                boxCrossSectionPlaneZNegId          = cadDocument.AllocateNewId();

                browser.Javascript("buildBoxCrossSectionTool",
                                    boxCrossSectionToolNodeId,
                                    boxCrossSectionPlaneXPosId,
                                    boxCrossSectionPlaneXNegId,
                                    boxCrossSectionPlaneYPosId,
                                    boxCrossSectionPlaneYNegId,
                                    boxCrossSectionPlaneZPosId,
                                    boxCrossSectionPlaneZNegId);

                buildBoxCrossSectionTool = false;
            }
        }

        /// <summary>
        /// Serializes one GDT occurrence with its edit data, which is null when there is no 3D
        /// annotation, and sends it as a single rebuild.
        /// </summary>
        public void RebuildGdt(ICadGdtOccurrence gdtOccurrence, Annotation3dEditData annotation3dEditData)
        {
            browser.Javascript("rebuildGdt", this.sceneWriter.WriteRebuildGdt(gdtOccurrence, annotation3dEditData));

        }

        /// <summary>
        /// Serializes every pair first and sends them all as one array in a single browser call; an
        /// empty list sends an empty array.
        /// </summary>
        public void RebuildMultipleGdt(List<Tuple<ICadGdtOccurrence, Annotation3dEditData>> gdts)
        {
            var jsArgs = gdts.Select(item => this.sceneWriter.WriteRebuildGdt(item.Item1, item.Item2)).ToArray();
            browser.Javascript("rebuildMultipleGdt", jsArgs);
        }

        public void RebuildSupplementalGeometry(ICadSupplementalGeometryOccurrence sgOccurrence)
        {
            browser.Javascript("rebuildSupplementalGeometry", this.sceneWriter.WriteRebuildSupplementalGeometry(sgOccurrence));
        }

        public void RebuildOverlayTextBox(ICadOverlayTextBoxOccurrence overlayTextOccurrence, OverlayTextBoxData overlayTextBoxData)
        {
            browser.Javascript("rebuildOverlayTextBox", this.sceneWriter.WriteRebuildOverlayTextBox(overlayTextOccurrence, overlayTextBoxData));
        }

        /// <summary>
        /// Suspend and resume are separate browser calls. Nothing here counts or pairs them, so
        /// each suspend needs a matching resume from the caller.
        /// </summary>
        public void SuspendRedraw()
        {
            browser.Javascript("suspendRedraw");
        }

        public void ResumeRedraw()
        {
            browser.Javascript("resumeRedraw");
        }

        /// <summary>
        /// Chooses its update from the cached node type of entityId. Parts and assemblies toggle
        /// their deleted state; GDT occurrences are toggled and, while live, rebuilt; supplemental
        /// geometry is deleted or rebuilt; bodies are ignored. Any other id is treated first as a
        /// GDT id under ownerId, and otherwise as an entity whose scene part occurrences get their
        /// meshes rebuilt.
        /// </summary>
        public void ModifyOccurrenceInScene(ICadDocument cadDocument, int? ownerId, int entityId)
        {
            var product = cadDocument.GetProduct();
           var  type = this.GetNodeType(entityId);
            if (type == SGNodeType.Part)
            {
                // The model's deleted flag decides which of the two browser calls is sent,
                // whatever state the scene currently shows.
                if (product.OccurrenceById(entityId).IsDeleted)
                    browser.Javascript("deleteOccurrence", entityId);
                else
                    browser.Javascript("undeleteOccurrence", entityId);
            }
            else if (type == SGNodeType.Assembly)
            {
                if (product.OccurrenceById(entityId).IsDeleted)
                    browser.Javascript("deleteOccurrence", entityId);
                else
                    browser.Javascript("undeleteOccurrence", entityId);
            }
            else if (type == SGNodeType.Gdt)
            {
                // The gdtId is the entity ID of the gdt occurrence
                var occurrence = product.GetGdtOccurrenceById(entityId);
                // When the GDT is deleted, the faces it is associated with are collected as (part
                // occurrence id, face pid) pairs for every part occurrence that holds each face.
                // Those pairs are then highlighted with the fixed values 101 and 1.
                if (occurrence.IsDeleted)
                {
                    browser.Javascript("deleteOccurrence", entityId);

                    ICadProduct p = occurrence.OwnerCadDoc.GetProduct();
                    BinaryWriter faceStream = GetBinaryWriter();
                    // Only facet associations contribute, and a face that the product cannot
                    // resolve is skipped.
                    foreach (var assoc in occurrence.Gdt.GdtAssociations)
                    {
                        if (assoc.EntityType == EntityType.kFacet) // faces
                        {
                            var face = p.FindFaceByCoreEntityId(assoc);
                            if (face != null)
                            {
                                foreach (var occ in p.FindFacePartOccurrencesByCoreEntityId(assoc))
                                {
                                    faceStream.Write(occ.Id); // stack position (local id in assembly)
                                    faceStream.Write(face.FacePid);
                                }
                            }
                        }
                    }

                    // The stream is sent even when no face was written, so the browser can receive
                    // an empty stream.
                    browser.Javascript("highlightMultipleFaces",
                        faceStream.BaseStream,
                        101,
                        1
                    );
                }
                else
                {
                    browser.Javascript("undeleteOccurrence", entityId);
                }

                // Re-checks the same flag rather than using an else, so only a live GDT is
                // rebuilt. Its 3D annotation, if any, supplies edit data built with false as the
                // second argument, while AddChildToSceneComponent passes true.
                if (!occurrence.IsDeleted)
                {
                    var annotation3d = this.Recipe().FindAnnotation3DFromGdtNode(occurrence);
                    Annotation3dEditData annotation3dEditData = annotation3d != null ? new Annotation3dEditData(annotation3d, false) : null;
                    this.RebuildGdt(occurrence, annotation3dEditData);
                }
            }
            else if (type == SGNodeType.SupplementalGeometry)
            {
                // A missing supplemental occurrence is ignored. A live one is rebuilt in full
                // rather than undeleted.
                var occurrence = product.GetSupplementalGeometryOccurrenceById(entityId);
                if (occurrence != null)
                {
                    if (occurrence.IsDeleted)
                    {
                        browser.Javascript("deleteOccurrence", entityId);
                    }
                    else
                    {
                        this.RebuildSupplementalGeometry(occurrence);
                    }
                }
            }
            else if (type == SGNodeType.Body)
            {
                // DO NOTHING
            }
            else
            {
                // ownerId matters only on this path. Without it, or when the owner has no GDT with
                // this id, the id falls through to the mesh rebuild.
                var owner = ownerId != null ? product.ComponentById((int)ownerId) : null;
                var foundGdt = owner != null ? owner.FindGdtById(entityId) : null;
                if (foundGdt != null)
                {
                    // Each owner occurrence may hold its own occurrence of the GDT. Every one
                    // found is handled by a recursive call with its occurrence id, which takes
                    // whichever branch the cache gives that id.
                    foreach (var instance in owner.Occurrences)
                    {
                        var occurrence = instance.GetGdtOccurrenceByGdtId(entityId);
                        if (occurrence != null) 
                            this.ModifyOccurrenceInScene(cadDocument, ownerId, occurrence.Id);
                    }
                }
                else
                {
                    // Collects the part occurrences that use the entity and that the scene types
                    // as Part, then rebuilds all their meshes in one call with true as the
                    // writer's second argument. If none qualify, nothing is sent.
                    var parts = new List<ICadPartOccurrence>();
                    foreach (var occ in product.GetOccurrencesForEntity(entityId))
                    {
                        var partOccurrence = occ as ICadPartOccurrence;
                        if (partOccurrence != null)
                        {
                            type = GetNodeType(partOccurrence.Id);

                            if (type == SGNodeType.Part)
                            {
                                parts.Add(partOccurrence);
                            }
                        }
                    }

                    if (parts.Any())
                        browser.Javascript("rebuildPartMesh", this.sceneWriter.WriteRebuildPartMesh(parts, true));
                }
            }
        }

        /// <summary>
        /// For a scene part, rebuilds the per-face colors when faces changed or there is no
        /// override color, and otherwise only refreshes the override. For any other id it recurses
        /// over the part occurrences of the entity, so one id fans out to each of them.
        /// </summary>
        public void ModifyOccurrenceColorsInScene(ICadDocument cadDocument, int? ownerId, int entityId, bool facesChanged)
        {
            var product = cadDocument.GetProduct();

            var type = this.GetNodeType(entityId);
            if (type == SGNodeType.Part)
            {
                var partOccurrence = product.OccurrenceById(entityId) as ICadPartOccurrence;
                if (facesChanged || partOccurrence?.OverrideColor == null)
                    this.RebuildPartColors(partOccurrence, entityId);
                else
                    this.RefreshPartColors(partOccurrence, entityId);
                return;
            }

            foreach (var occ in product.GetOccurrencesForEntity(entityId))
            {
                var partOccurrence = occ as ICadPartOccurrence;
                if (partOccurrence != null)
                    this.ModifyOccurrenceColorsInScene(cadDocument, ownerId, partOccurrence.Id, facesChanged);
            }
        }

        /// <summary>
        /// Packs the occurrence id followed by one block per body into a number array. Each block
        /// is a mesh-found flag followed by one color per mesh face. A part with zero bodies still
        /// gets exactly one block.
        /// </summary>
        private void RebuildPartColors(ICadPartOccurrence partOccurrence, int partOccurrenceId)
        {
            var writer = new JsNumberArrayWriter();
            writer.WriteInt(partOccurrenceId);
            if (partOccurrence.ReferencedPart.BodiesCount == 0)
            {
                this.WriteRebuildColorDataForMesh(writer, partOccurrence);
            }
            else {
                foreach (var body in partOccurrence.ReferencedPart.Bodies)
                {
                    this.WriteRebuildColorDataForMesh(writer, partOccurrence);
                }
            }

            browser.Javascript("rebuildPartColors", ToDoubleList(writer.GetNumberArray()));
        }

        /// <summary>
        /// Writes false alone when there is no sharable mesh. Otherwise it writes true, followed by
        /// each face's RealColor in mesh order, and the reader has to take the same number of faces
        /// to stay aligned.
        /// </summary>
        private void WriteRebuildColorDataForMesh(JsNumberArrayWriter writer, ICadPartOccurrence partOccurrence)
        {
            var mesh = partOccurrence.GetSharableMesh();
            var meshFound = mesh != null;
            writer.WriteBoolean(meshFound);
            if (meshFound)
            {
                foreach (var face in mesh.GetFaces())
                {
                    writer.WriteColor(face.RealColor);
                }
            }
        }

        /// <summary>
        /// Uses the same layout as RebuildPartColors, but each block holds only the override color:
        /// true and the color, or false alone when there is none.
        /// </summary>
        private void RefreshPartColors(ICadPartOccurrence partOccurrence, int partOccurrenceId)
        {
            var writer = new JsNumberArrayWriter();
            writer.WriteInt(partOccurrenceId);
            if (partOccurrence.ReferencedPart.BodiesCount == 0)
            {
                this.WriteRefreshColorDataForMesh(writer, partOccurrence);
            }
            else {
                foreach (var body in partOccurrence.ReferencedPart.Bodies)
                {
                    this.WriteRefreshColorDataForMesh(writer, partOccurrence);
                }
            }

            browser.Javascript("refreshPartColors", ToDoubleList(writer.GetNumberArray()));
        }

        private void WriteRefreshColorDataForMesh(JsNumberArrayWriter writer, ICadPartOccurrence partOccurrence)
        {
            var color = partOccurrence.OverrideColor;
            if (color != null)
            {
                writer.WriteBoolean(true);
                writer.WriteColor(color);
            } else 
            {
                writer.WriteBoolean(false);
            }
        }

        /// <summary>
        /// Only part occurrences are flashed. A missing product or entity, or any other kind of
        /// entity, returns without a browser call.
        /// </summary>
        public void ModifyFlashingStateInScene(ICadDocument cadDocument, int entityId)
        {
            var product = cadDocument.GetProduct();
            if ( product == null) return;

            var entity = product.EntityById(entityId);
            if (entity == null) return;

            var occurrence = entity as ICadPartOccurrence;
            if (occurrence == null) return;

            SetFlashing(new List<int>() { entityId }, occurrence.ViewFlashing);
        }

        /// <summary>
        /// Sends all the ids and one shared state in a single call.
        /// </summary>
        public void SetFlashing(List<int> entityIds, bool state)
        {
            browser.Javascript("setMultiFlashing", entityIds, state);
        }

        /// <summary>
        /// Sends the override color as normalized RGBA with the given strength, or clears it.
        /// Separately, it sets or clears the override opacity, so both updates go out on every
        /// call. Entities that are not part occurrences are ignored.
        /// </summary>
        public void ModifyViewColorsInScene(ICadDocument cadDocument, int entityId, float strength)
        {
            var product = cadDocument.GetProduct();
            if (product == null) return;

            var entity = product.EntityById(entityId);
            if (entity == null) return;

            var occurrence = entity as ICadPartOccurrence;
            if (occurrence == null) return;

            if (occurrence.OverrideColorToDisplay != null)
            {
                browser.Javascript("setViewColorAndStrength", entityId, this.ColorToJSON(occurrence.OverrideColorToDisplay.ToDotNet), strength);
            } else {
                browser.Javascript("clearViewColor", entityId);
            }

            if (occurrence.QueryViewOverrideOpacity.HasValue)
            {
                browser.Javascript("setViewOpacity", entityId, occurrence.QueryViewOverrideOpacity);
            } else {
                browser.Javascript("clearViewOpacity", entityId);
            }
        }

        /// <summary>
        /// Alias for ModifyViewColorsInScene that takes an occurrence id.
        /// </summary>
        public void RefreshViewColorWithStrength(ICadDocument cadDocument, int occurrenceId, float strength)
        {
            this.ModifyViewColorsInScene(cadDocument, occurrenceId, strength);
        }

        /// <summary>
        /// Copies the occurrence instance's transform into the scene. Any missing link (product,
        /// entity, component occurrence or instance) ends the call silently, and ownerId is not
        /// used.
        /// </summary>
        public void ModifyTransformInScene(ICadDocument cadDocument, int? ownerId, int entityId)
        {
            var product = cadDocument.GetProduct();
            if (product == null) return;

            var entity = product.EntityById(entityId);
            if (entity == null) return;

            var occurrence = entity as ICadComponentOccurrence;
            if (occurrence == null) return;

            var instance = occurrence.Instance;
            if (instance == null) return;

            var xform = instance.Transform;
            this.SetTransformMatrix(entityId, xform);
        }

        private void SetTransformMatrix(int entityId, Matrix4x4 matrix)
        {
            browser.Javascript("setTransformMatrix", entityId, ToDoubleList(matrix.ToDoubles()));
        }

        private void RemoveOccurrenceFromScene(int entityId)
        {
            browser.Javascript("removeOccurrenceFromScene", entityId);
        }

        /// <summary>
        /// A component occurrence whose instance was made by an add-charm command is added by
        /// rebuilding just its part mesh; stale annotations are then refreshed and the view is
        /// redrawn. Other component occurrences go through BuildScene, which rebuilds only when the
        /// browser asks for it. Child occurrences go to SafeAddChildToSceneComponent, and any other
        /// id throws.
        /// </summary>
        private void AddOccurrenceToScene(ICadDocument cadDocument, int entityId)
        {
            var product = cadDocument.GetProduct();

            var componentOccurrence = product.OccurrenceById(entityId);
            if (componentOccurrence != null)
            {
                // The command argument is looked up in the recipe by the instance's action id, so
                // RetrieveRecipe must already be set.
                var addCmdArg = this.Recipe().GetCommandArgByActionId(componentOccurrence.Instance.ActionId) as IAddCharmCmdArgs;
                if (addCmdArg != null)
                {
                    var partOccurrence = componentOccurrence as ICadPartOccurrence;
                    var parts = new List<ICadPartOccurrence> { partOccurrence };
                    browser.Javascript("rebuildPartMesh", this.sceneWriter.WriteRebuildPartMesh(parts, false));
                    this.RefreshStaleRootOccurrences();
                    this.Dirty();
                    return;
                }

                this.BuildScene(cadDocument);
                return;
            }

            var childOccurrence = product.ChildOccurrenceById(entityId);
            if (childOccurrence != null)
            {
                SafeAddChildToSceneComponent(childOccurrence);
                return;
            }

            // Don't know what this entity was
            throw new ApplicationException("Unknown entity type, cannot add it to scene.");
        }

        /// <summary>
        /// GDT, supplemental geometry and overlay text box children are added. View occurrences are
        /// accepted without any scene change, and any other kind throws. A GDT that is a 3D
        /// annotation also raises AddedAnnotation after it is added, with a null sender and null
        /// args.
        /// </summary>
        private void SafeAddChildToSceneComponent(ICadChildOccurrence childOccurrence)
        {
            var gdtOcc = childOccurrence as ICadGdtOccurrence;
            if (gdtOcc != null)
            {
                AddChildToSceneComponent(childOccurrence);
                if (gdtOcc.IsAnnotation3D)
                {
                    this.AddedAnnotation(null, null);
                }
            }
            else if (childOccurrence is ICadSupplementalGeometryOccurrence)
            {
                AddChildToSceneComponent(childOccurrence);
            }
            else if (childOccurrence is ICadOverlayTextBoxOccurrence)
            {
                AddChildToSceneComponent(childOccurrence);
            }
            else if (childOccurrence is ICadViewOccurrence)
            {
                // doesn't get added to scene
            }
            else
            {
                // Don't know what this entity was
                throw new ApplicationException("Unknown entity type for new occurrence, cannot add it to the scene.");
            }
        }

        /// <summary>
        /// Builds the browser-side node for a child. A GDT is rebuilt with edit data from its 3D
        /// annotation, if it has one; supplemental geometry is rebuilt; an overlay text box has its
        /// data copied field by field from the model and is then rebuilt. Any other kind does
        /// nothing here, because SafeAddChildToSceneComponent filters first.
        /// </summary>
        private void AddChildToSceneComponent(ICadChildOccurrence childOccurrence)
        {

            // Gdt entities
            var gdtOcc = childOccurrence as ICadGdtOccurrence;
            if (gdtOcc != null)
            {
                var annotation3d = this.Recipe().FindAnnotation3DFromGdtNode(gdtOcc);
                Annotation3dEditData annotation3dEditData = (annotation3d != null ? new Annotation3dEditData(annotation3d, true) : null);
                this.RebuildGdt(gdtOcc, annotation3dEditData);
                return;
            }

            // Supplemental Geometry entities
            if (childOccurrence is ICadSupplementalGeometryOccurrence)
            {
                var supplementalGeometryOcc = childOccurrence as ICadSupplementalGeometryOccurrence;
                this.RebuildSupplementalGeometry(supplementalGeometryOcc);
                return;
            }

            // Overlay text box entities
            if (childOccurrence is ICadOverlayTextBoxOccurrence)
            {
                var overlayTextBoxOccurrence = childOccurrence as ICadOverlayTextBoxOccurrence;
                // Every field the rebuild needs is copied explicitly, so a new overlay text box
                // property reaches the browser only if it is also copied here.
                var overlayTextBoxData = new OverlayTextBoxData();
                overlayTextBoxData.occurrenceId = overlayTextBoxOccurrence.Id;
                overlayTextBoxData.textBoxBoxType = overlayTextBoxOccurrence.OverlayTextBox.TextBoxBoxType;
                overlayTextBoxData.textBoxLeaderLineType = overlayTextBoxOccurrence.OverlayTextBox.TextBoxLeaderLineType;
                overlayTextBoxData.textBoxBorderWidth = overlayTextBoxOccurrence.OverlayTextBox.TextBoxBorderWidth;
                overlayTextBoxData.textBoxBorderColor = overlayTextBoxOccurrence.OverlayTextBox.TextBoxBorderColor;
                overlayTextBoxData.textBoxBackgroundColor = overlayTextBoxOccurrence.OverlayTextBox.TextBoxBackgroundColor;
                overlayTextBoxData.hasLeaderLine3dAnchorPoint = overlayTextBoxOccurrence.OverlayTextBox.HasLeaderLineStart;
                overlayTextBoxData.leaderLine3dAnchorPoint = overlayTextBoxOccurrence.OverlayTextBox.LeaderLineStart;
                overlayTextBoxData.end = overlayTextBoxOccurrence.OverlayTextBox.LeaderLineEnd;
                overlayTextBoxData.width = overlayTextBoxOccurrence.OverlayTextBox.TextBoxWidth;
                overlayTextBoxData.richText = overlayTextBoxOccurrence.OverlayTextBox.RichText;
                this.RebuildOverlayTextBox(overlayTextBoxOccurrence, overlayTextBoxData);
            }
        }

        /// <summary>
        /// When the browser is not ready, each camera getter returns a fixed fallback instead of
        /// querying: position at the origin, up (0,1,0), view direction (0,0,-1), window size 1,
        /// field of view 0 and target distance 1. A ready browser must return at least three
        /// numbers for the vector getters.
        /// </summary>
        public Vector3d GetCameraPosition()
        {
            if (this.BrowserIsReady())
            {
                var list = this.ToDoubleList(browser.JavascriptQuery("getCameraPosition"));
                return new Vector3d(list[0], list[1], list[2]);
            }
            return new Vector3d(0, 0, 0);
        }

        public Vector3d GetCameraUpVector()
        {
            if (this.BrowserIsReady())
            {
                var list = this.ToDoubleList(browser.JavascriptQuery("getCameraUpVector"));
                return new Vector3d(list[0], list[1], list[2]);
            }
            return new Vector3d(0, 1, 0);
        }

        public Vector3d GetCameraViewDirection()
        {
            if (this.BrowserIsReady())
            {
                var list = this.ToDoubleList(browser.JavascriptQuery("getCameraViewDirection"));
                return new Vector3d(list[0], list[1], list[2]);
            }
            return new Vector3d(0, 0, -1);
        }

        public float GetCameraWindowSize()
        {
            if (this.BrowserIsReady())
            {
                return Convert.ToSingle(browser.JavascriptQuery("getCameraWindowSize"));
            }
            return 1.0f;
        }

        public float GetCameraFieldOfView()
        {
            if (this.BrowserIsReady())
            {
                return Convert.ToSingle(browser.JavascriptQuery("getCameraFieldOfView"));
            }
            return 0.0f;
        }

        /// <summary>
        /// Ignored when settings is null. Otherwise it records the projection mode so
        /// GetCameraProjectionMode stays in step, sends every camera value plus the X/Y clip pair
        /// as positional arguments, and then redraws.
        /// </summary>
        private void SetCamera(ICameraSettings settings, bool fixedCameraSettings, bool direct)
        {
            if (settings != null)
            {
                this.viewProjectionMode = settings.Projection;

                var isOrthographic = settings.Projection == EViewProjectionMode.kORTHOGRAPHIC;
                var fieldOfView = settings.FieldOfView;
                var position    = this.ToDoubleList(settings.Position);
                var upVector    = this.ToDoubleList(settings.UpVector);
                var viewDir     = this.ToDoubleList(settings.ViewDirection);

                var clipInfo = new List<double>()
                {
                    settings.ClipX,settings.ClipY
                };

                browser.Javascript("setCamera",
                               position,
                               upVector,
                               viewDir,
                               settings.WindowSize,
                               isOrthographic,
                               settings.TargetDistance,
                               fieldOfView,
                               clipInfo,
                               fixedCameraSettings,
                               direct);
                this.Dirty();
            }
        }

        /// <summary>
        /// The three public entry points differ only in their flags. SetCameraWithSettings sends
        /// fixed true and direct false; SetCameraDirect sends fixed true and direct true;
        /// SetCameraWithView passes the caller's fixed flag with direct false.
        /// </summary>
        public void SetCameraWithSettings(ICameraSettings settings)
        {
            this.SetCamera(settings, true, false);
        }

        public void SetCameraDirect(ICameraSettings settings)
        {
            this.SetCamera(settings, true, true);
        }

        public float GetCameraTargetDistance()
        {
            if (this.BrowserIsReady())
            {
                return Convert.ToSingle(browser.JavascriptQuery("getCameraTargetDistance"));
            }
            return 1.0f;
        }

        /// <summary>
        /// A null list sends nothing, while an empty list still sends an empty array. Each plane
        /// becomes an object in which p holds a point on the plane and n its normal, each as [x, y,
        /// z].
        /// </summary>
        public void SetClippingPlanes(List<Plane3d> clippingPlanes)
        {
            if (clippingPlanes != null)
            {
                var arr = new List<object>();

                if (clippingPlanes.Any())
                {
                    foreach (var plane in clippingPlanes)
                    {
                        var pt = plane.PointOnPlane;
                        var nm = plane.NormalVector;
                        var json = this.MakeJsonObject();

                        this.AddJsonField(json, "p", ToDoubleList(pt));
                        this.AddJsonField(json, "n", ToDoubleList(nm));

                        arr.Add(json);
                    }
                }
                browser.Javascript("setClippingPlanes", arr);
            }
        }

        /// <summary>
        /// For each of the six planes, packs the enabled flag, the vectors v0 to v3, and then the
        /// transform, placement and coordinate-system matrices; the disabled-occurrence id list
        /// follows. The primary plane index and the margin go as separate arguments.
        /// hasBoxClippingPlaneInfo is set before sending, without a readiness check.
        /// </summary>
        public void SetBoxClippingPlaneInfo(BoxClippingPlaneInfo boxClippingPlaneInfo)
        {
            if (boxClippingPlaneInfo != null)
            {
                hasBoxClippingPlaneInfo = true;
                var writer = new JsNumberArrayWriter();
                for (var i = 0; i < 6; i++)
                {
                    writer.WriteBoolean(boxClippingPlaneInfo.enabled[i]);
                    writer.WriteVector3d(boxClippingPlaneInfo.v0[i]);
                    writer.WriteVector3d(boxClippingPlaneInfo.v1[i]);
                    writer.WriteVector3d(boxClippingPlaneInfo.v2[i]);
                    writer.WriteVector3d(boxClippingPlaneInfo.v3[i]);
                    writer.WriteMatrix4x4(boxClippingPlaneInfo.transform[i]);
                    writer.WriteMatrix4x4(boxClippingPlaneInfo.placement[i]);
                    writer.WriteMatrix4x4(boxClippingPlaneInfo.coordinateSystem[i]);
                }

                writer.WriteIntList(boxClippingPlaneInfo.disabledClippingOccurrenceIds);

                browser.Javascript("setBoxClippingPlaneInfo",
                    boxClippingPlaneInfo.primaryClippingPlane,
                    boxClippingPlaneInfo.margin,
                    ToDoubleList(writer.GetNumberArray())
                );
            }
        }

        /// <summary>
        /// Sends the clear only when the browser is ready and info has been sent since the last
        /// clear; otherwise the flag is left unchanged.
        /// </summary>
        public void ClearBoxClippingPlaneInfo()
        {
            if (this.BrowserIsReady() && hasBoxClippingPlaneInfo)
            {
                browser.Javascript("clearBoxClippingPlaneInfo");
                hasBoxClippingPlaneInfo = false;
            }
        }

        /// <summary>
        /// Reads a flat array: a count, then six numbers per plane (origin x, y, z, then normal x,
        /// y, z). For example, a count of 2 needs 13 values, and the second plane starts at index
        /// 7.
        /// </summary>
        public List<Plane3d> GetClippingPlanes()
        {
            var results = ToDoubleList(browser.JavascriptQuery("getClippingPlanes"));

            var planes = new List<Plane3d>();
            var i = 0;
            var count = (int)results[i++];
            for (var pi = 0; pi < count; pi++)
            {
                var origin = new Vector3d(results[i++], results[i++], results[i++]);
                var normal = new Vector3d(results[i++], results[i++], results[i++]);
                var p = new Plane3d(origin, normal);
                planes.Add(p);
            }

            return planes;
        }

        /// <summary>
        /// Reads the primary plane and the margin first. It then reads, for each plane, the same
        /// fields in the same order that SetBoxClippingPlaneInfo writes, and finally the disabled
        /// id list. Vectors and matrices are written into the new object's existing elements with
        /// Set rather than replaced.
        /// </summary>
        public BoxClippingPlaneInfo GetBoxClippingPlaneInfo()
        {
            var reader = new JsObjectArrayReader(((List<object>)browser.JavascriptQuery("getBoxClippingPlaneInfo")).ToArray());
            var clippingPlaneInfo = new BoxClippingPlaneInfo();
            clippingPlaneInfo.primaryClippingPlane = reader.ReadInt();
            clippingPlaneInfo.margin = reader.ReadFloat();
            for (var i=0; i<6; i++) 
            {
                clippingPlaneInfo.enabled[i] = reader.ReadBool();
                clippingPlaneInfo.v0[i].Set(reader.ReadVector3d());
                clippingPlaneInfo.v1[i].Set(reader.ReadVector3d());
                clippingPlaneInfo.v2[i].Set(reader.ReadVector3d());
                clippingPlaneInfo.v3[i].Set(reader.ReadVector3d());
                clippingPlaneInfo.transform[i].Set(reader.ReadMatrix4x4());
                clippingPlaneInfo.placement[i].Set(reader.ReadMatrix4x4());
                clippingPlaneInfo.coordinateSystem[i].Set(reader.ReadMatrix4x4());
            }
            clippingPlaneInfo.disabledClippingOccurrenceIds = reader.ReadIntList();
            return clippingPlaneInfo;
        }

        /// <summary>
        /// As with the color setters, the first size ever given becomes the default for
        /// InitBrowser. The default is recorded even when the browser call is skipped because the
        /// browser is not ready.
        /// </summary>
        public void SetPlacementWidgetSize(int sizeInPercent)
        {
            // Save default value
            if (this.defaultPlacementWidgetSizeInit)
            {
                this.defaultPlacementWidgetSize = sizeInPercent;
                this.defaultPlacementWidgetSizeInit = false;
            }

            if (this.BrowserIsReady())
            {
                browser.Javascript("setPlacementWidgetSize", sizeInPercent);
            }
        }

        /// <summary>
        /// Empties the dictionaries shared with sceneWriter, tells the browser to clear, and resets
        /// the box tool, box clipping and root-node flags so the next BuildScene starts fresh.
        /// SceneCleared is raised last, with null args. The node-type cache is kept until the next
        /// CacheNodeTypes.
        /// </summary>
        public void ClearScene()
        {
            gdtOccurrenceSceneDictionary.Clear();
            gdtIdToGdtOccurrencesDictionary.Clear();
            overlayTextBoxOccurrenceSceneDictionary.Clear();

            browser.Javascript("clearScene");
            this.buildBoxCrossSectionTool = true;

            hasBoxClippingPlaneInfo = false;
            hasRootNode = false;

            this.FireSceneCleared();
        }

        private void FireSceneCleared()
        {
            this.SceneCleared(this, null);
        }

        /// <summary>
        /// Both scene lookups return null when the id is not in the shared dictionaries, for
        /// example after ClearScene.
        /// </summary>
        public ICadGdtOccurrence GetGdtOccurrenceById(int annotationId)
        {
            ICadGdtOccurrence occurrence;
            if (this.gdtOccurrenceSceneDictionary.TryGetValue(annotationId, out occurrence))
            {
                return occurrence;
            }
            return null;
        }

        public ICadOverlayTextBoxOccurrence GetOverlayTextBoxOccurrenceById(int overlayTextBoxId)
        {
            ICadOverlayTextBoxOccurrence textBoxOccurrence;
            if (this.overlayTextBoxOccurrenceSceneDictionary.TryGetValue(overlayTextBoxId, out textBoxOccurrence))
            {
                return textBoxOccurrence;
            }
            return null;
        }

        /// <summary>
        /// This getter and the four text box getters below share one lookup chain: the occurrence
        /// from the scene dictionary, then its 3D annotation from the recipe. Each returns one
        /// stored vector from that annotation.
        /// </summary>
        public Vector3d GetAnnotation3DTextLocationLeaderLineAnchor(int annotationId)
        {
            var gdtOccurrence = this.GetGdtOccurrenceById(annotationId);
            var annotation3d = this.Recipe().FindAnnotation3DFromGdtNode(gdtOccurrence);
            return annotation3d.TextLocation;
        }

        public Vector3d GetAnnotation3DTextBox0(int annotationId)
        {
            var gdtOccurrence = this.GetGdtOccurrenceById(annotationId);
            var annotation3d = this.Recipe().FindAnnotation3DFromGdtNode(gdtOccurrence);
            return annotation3d.TextBoxVertex0;
        }

        public Vector3d GetAnnotation3DTextBox1(int annotationId)
        {
            var gdtOccurrence = this.GetGdtOccurrenceById(annotationId);
            var annotation3d = this.Recipe().FindAnnotation3DFromGdtNode(gdtOccurrence);
            return annotation3d.TextBoxVertex1;
        }

        public Vector3d GetAnnotation3DTextBox2(int annotationId)
        {
            var gdtOccurrence = this.GetGdtOccurrenceById(annotationId);
            var annotation3d = this.Recipe().FindAnnotation3DFromGdtNode(gdtOccurrence);
            return annotation3d.TextBoxVertex2;
        }

        public Vector3d GetAnnotation3DTextBox3(int annotationId)
        {
            var gdtOccurrence = this.GetGdtOccurrenceById(annotationId);
            var annotation3d = this.Recipe().FindAnnotation3DFromGdtNode(gdtOccurrence);
            return annotation3d.TextBoxVertex3;
        }

        /// <summary>
        /// Scene-state queries like this go to the browser each time, with no caching, and the
        /// reply is converted with Convert.ToBoolean.
        /// </summary>
        public bool IsInScene(int occurrenceId)
        {
            var result = browser.JavascriptQuery("isInScene", occurrenceId);
            return Convert.ToBoolean(result);
        }

        public bool HasHighlightStyle(int occurrenceId, EHighlightStyle highlightStyle)
        {
            return Convert.ToBoolean(browser.JavascriptQuery("hasHighlightStyle", occurrenceId, (int)highlightStyle));
        }

        /// <summary>
        /// When clipping is reported, the reply is [flag, x clip, y clip]. Otherwise, or when the
        /// browser is not ready, both out values are -1 and the result is false.
        /// </summary>
        public bool HasXYClips(out float xClip, out float yClip)
        {
            if (BrowserIsReady())
            {
                var result = (List<object>)browser.JavascriptQuery("hasXYClips");
                var isClipping = Convert.ToBoolean(result[0]);
                if (isClipping)
                {
                    xClip = Convert.ToSingle(result[1]);
                    yClip = Convert.ToSingle(result[2]);
                    return true;
                }
            }
            xClip = -1.0f;
            yClip = -1.0f;
            return false;
        }

        /// <summary>
        /// Stores the mode in the shared static, then sends 0 for transparent and 1 for opaque.
        /// Transparent restores transparency from the stored render settings, while opaque forces
        /// it off. Any other mode is stored but sends nothing.
        /// </summary>
        public void SetRenderMode(RenderMode renderMode)
        {
            SgRenderTarget.renderMode = renderMode;
            if (renderMode == RenderMode.kTRANSPARENT)
            {
                browser.Javascript("setRenderMode", 0);
                this.SetRenderTransparency(renderSettings.Transparent);
            }
            else if (renderMode == RenderMode.kOPAQUE)
            {
                browser.Javascript("setRenderMode", 1);
                this.SetRenderTransparency(false);
            }
        }

        /// <summary>
        /// Reads the static field, so it reflects the last mode set on any instance.
        /// </summary>
        public RenderMode GetRenderMode()
        {
            return renderMode;
        }

        public bool OccurrenceIsDeletedInSceneGraph(int occurrenceId)
        {
            var result = browser.JavascriptQuery("occurrenceIsDeletedInSceneGraph", occurrenceId);
            return Convert.ToBoolean(result);
        }

        public void IncludeBodyOccurrencesWithPartOccurrencesWhenApplyingShow(bool includeBodyOccurrencesWithPartOccurrences)
        {
            browser.Javascript("includeBodyOccurrencesWithPartOccurrencesWhenApplyingShow", includeBodyOccurrencesWithPartOccurrences);
        }

        public void ForceUpdateShowOnTop(int occurrenceId, bool showOnTop)
        {
            browser.Javascript("forceUpdateShowOnTop", occurrenceId, showOnTop);
        }

        /// <summary>
        /// Invokes the RetrieveRecipe delegate on every call, so the script document is fetched on
        /// demand.
        /// </summary>
        public ICadScriptDocument Recipe()
        {
            return this.RetrieveRecipe();
        }

        /// <summary>
        /// Each text style setter focuses the renderer first, then forwards its value exactly as
        /// given.
        /// </summary>
        public void SetRichTextStyleFont(string font)
        {
            this.FocusRenderer();
            browser.Javascript("setRichTextStyleFont", font);
        }

        public void SetRichTextStyleFontSize(string size)
        {
            this.FocusRenderer();
            browser.Javascript("setRichTextStyleFontSize", size);
        }

        public void SetRichTextStyleColor(string color)
        {
            this.FocusRenderer();
            browser.Javascript("setRichTextStyleColor", color);
        }

        public void SetRichTextStyleBold(bool bold)
        {
            this.FocusRenderer();
            browser.Javascript("setRichTextStyleBold", bold);
        }

        public void SetRichTextStyleItalic(bool italic)
        {
            this.FocusRenderer();
            browser.Javascript("setRichTextStyleItalic", italic);
        }

        public void SetRichTextStyleAlignment(string alignment)
        {
            this.FocusRenderer();
            browser.Javascript("setRichTextStyleAlignment", alignment);
        }

        public void SetTextBoxStyleBoxType(string boxType)
        {
            this.FocusRenderer();
            browser.Javascript("setTextBoxStyleBoxType", boxType);
        }

        public void SetTextBoxStyleLeaderLineType(string leaderLineType)
        {
            this.FocusRenderer();
            browser.Javascript("setTextBoxStyleLeaderLineType", leaderLineType);
        }

        public void SetTextBoxStyleBorderWidth(string borderWidth)
        {
            this.FocusRenderer();
            browser.Javascript("setTextBoxStyleBorderWidth", borderWidth);
        }

        public void SetTextBoxStyleBorderColor(string borderColor)
        {
            this.FocusRenderer();
            browser.Javascript("setTextBoxStyleBorderColor", borderColor);
        }

        public void SetTextBoxStyleBackgroundColor(string backgroundColor)
        {
            this.FocusRenderer();
            browser.Javascript("setTextBoxStyleBackgroundColor", backgroundColor);
        }

        /// <summary>
        /// Records the mode and sends true only for orthographic; every other mode is sent as
        /// false.
        /// </summary>
        public void SetCameraProjectionMode(EViewProjectionMode value)
        {
            this.viewProjectionMode = value;
            if (value == EViewProjectionMode.kORTHOGRAPHIC)
            {
                browser.Javascript("setCameraProjectionMode", true);
            }
            else
            {
                browser.Javascript("setCameraProjectionMode", false);
            }
        }

        public EViewProjectionMode GetCameraProjectionMode()
        {
            return this.viewProjectionMode;
        }

        /// <summary>
        /// Returns false without querying when the browser is not ready. A true answer is kept
        /// until ClearScene, while false is queried again on every call.
        /// </summary>
        public bool HasRootNode()
        {
            if (this.BrowserIsReady())
            {
                // Cache the repeated queries to the browser
                if (!this.hasRootNode)
                {
                    this.hasRootNode = Convert.ToBoolean(browser.JavascriptQuery("hasRootNode"));
                }
                return this.hasRootNode;
            }
            return false;
        }

        /// <summary>
        /// Does nothing outside test mode. In test mode it uses JavascriptSync rather than
        /// Javascript.
        /// </summary>
        public void SyncRendererForTest()
        {
            if (isTestMode)
            {
                browser.JavascriptSync("syncRendererForTest");
            }
        }

        public void Resize(int inWidth, int inHeight)
        {
            browser.Javascript("resize", inWidth, inHeight);
        }

        /// <summary>
        /// The parameterless form sends an empty id list.
        /// </summary>
        public void ViewFit()
        {
            this.ViewFit(new List<int>());
        }

        public void ViewFit(List<int> objectIds)
        {
            browser.Javascript("viewFit", objectIds);
        }

        /// <summary>
        /// Returns the shared static, which holds the last settings set on any instance.
        /// </summary>
        public RenderSettings GetRenderSettings()
        {
            return SgRenderTarget.renderSettings;
        }

        /// <summary>
        /// Stores the settings in the shared static, then sends wireframe as view style 1 or 0 and
        /// transparency as mode 1 or 0.
        /// </summary>
        public void SetRenderSettings(RenderSettings renderSettings)
        {
            SgRenderTarget.renderSettings = renderSettings;
            this.SetRenderWireFrame(renderSettings.Wireframe);
            this.SetRenderTransparency(renderSettings.Transparent);
        }

        private void SetRenderWireFrame(bool wireFrame)
        {
            if (wireFrame)
            {
                browser.Javascript("setViewStyle", 1);
            }
            else
            {
                browser.Javascript("setViewStyle", 0);
            }
        }

        private void SetRenderTransparency(bool transparent)
        {
            if (transparent)
            {
                browser.Javascript("setTransparencyMode", 1);
            }
            else
            {
                browser.Javascript("setTransparencyMode", 0);
            }
        }

        /// <summary>
        /// Sends the pick origin and maximum distance as one object, then fills the caller's
        /// dictionary from the reply. The dictionary is cleared first, so earlier contents never
        /// remain.
        /// </summary>
        public void PickObjects(Vector3d pickOrigin, float maxDistance, Dictionary<int, float> entityIdToDistance)
        {
            var obj = this.MakeJsonObject();
            this.AddJsonField(obj, "pickOrigin", ToDoubleList(pickOrigin));
            this.AddJsonField(obj, "maxDistance", maxDistance);

            var list = this.ToDoubleList(browser.JavascriptQuery("pickObjects", obj));

            entityIdToDistance.Clear();
            // The pairs are id then distance. A duplicate id throws on Add, and a trailing odd
            // element is ignored.
            for (var i = 0; i < list.Count / 2; i++)
            {
                var entityId = Convert.ToInt32(list[i * 2]);
                var dist = Convert.ToSingle(list[i * 2 + 1]);
                entityIdToDistance.Add(entityId, dist);
            }
        }

        /// <summary>
        /// Returns null for a GDT id with no scene occurrences, so callers can skip it.
        /// </summary>
        private List<ICadGdtOccurrence> GetGdtOccurrencesByGdtId(int gdtId)
        {
            List<ICadGdtOccurrence> occurrences;
            if (this.gdtIdToGdtOccurrencesDictionary.TryGetValue(gdtId, out occurrences))
            {
                return occurrences;
            }
            return null;
        }

        /// <summary>
        /// First highlights the given ids as groups with the caller's mode and style. Then, for
        /// each id the cache types as Gdt, it walks that GDT's associations and collects related
        /// geometry into three streams. The face stream takes (occurrence id, face pid) pairs, the
        /// edge stream (occurrence id, entity id) pairs, and the group stream single ids. Null
        /// input returns at once, and the result is 0 in every case.
        /// </summary>
        public int HighlightMultipleObjects(List<int> inObjectIds, EHighlightMode inHighlightMode, EHighlightStyle inHighlightStyle, ICadProduct product)
        {
            if (inObjectIds == null)
                return 0;

            var faceStream = GetBinaryWriter();
            var edgeStream = GetBinaryWriter();
            var supGeomStream = GetBinaryWriter();


            // An empty list skips the group call. The GDT walk below then has nothing to visit, so
            // no browser call is made at all.
            if (inObjectIds.Count > 0)
            {
                browser.Javascript("highlightMultipleGroups",
                    SgRenderTarget.ToMemoryStream(inObjectIds),
                    (int)inHighlightMode,
                    (int)inHighlightStyle
                );
            }

            foreach (var id in inObjectIds)
            {
                // Ids that are not GDTs are highlighted only by the group call above.
                if (GetNodeType(id) == SGNodeType.Gdt)
                {
                    var gdtOccurrence = GetGdtOccurrenceById(id);
                    // A GDT missing from the scene dictionary, or one that is deleted, adds
                    // nothing.
                    if (gdtOccurrence == null || gdtOccurrence.IsDeleted)
                        continue;

                    foreach (var assoc in gdtOccurrence.Gdt.GdtAssociations)
                    {
                        // The type is tested against a bit mask, so any shared bit selects this
                        // branch. It is checked before the exact facet, edge and GDT comparisons,
                        // so a type that matches the mask never reaches them.
                        if (((int)assoc.EntityType & 0x410340A) != 0) // platonic curves
                        {
                            var curve = product.FindEntityByCoreEntityId(assoc);
                            if (curve != null)
                                supGeomStream.Write(curve.Id); // entity id
                        }
                        else if (assoc.EntityType == EntityType.kFacet) // faces
                        {
                            var face = product.FindFaceByCoreEntityId(assoc);
                            if (face != null)
                            {
                                // A breadcrumb that resolves to an occurrence limits the highlight
                                // to that occurrence. Otherwise the face is highlighted in every
                                // part occurrence that holds it.
                                var assocOcc = product.OccurrenceByBreadcrumb(assoc.OccurrenceBreadcrumb);
                                if (assocOcc != null)
                                {
                                    faceStream.Write(assocOcc.Id); // stack position (local id in assembly)
                                    faceStream.Write(face.FacePid);
                                }
                                else
                                {
                                    foreach (var occ2 in product.FindFacePartOccurrencesByCoreEntityId(assoc))
                                    {
                                        faceStream.Write(occ2.Id); // stack position (local id in assembly)
                                        faceStream.Write(face.FacePid);
                                    }
                                }
                            }
                        }
                        else if ((int)assoc.EntityType == 0x20000) // edges
                        {
                            // Edges follow the same rule, but here the edge curve only confirms
                            // that the entity exists. The pair written is the occurrence id and
                            // the association's own entity id.
                            var edgeOc = product.OccurrenceByBreadcrumb(assoc.OccurrenceBreadcrumb);
                            if (edgeOc != null)
                            {
                                edgeStream.Write(edgeOc.Id); // stack position (local id in assembly)
                                edgeStream.Write(assoc.EntityId); // entity id
                            }
                            else
                            {
                                var edgeCurve = product.FindEdgeCurveByCoreEntityId(assoc);
                                if (edgeCurve != null)
                                {
                                    foreach (var edgePartOccurrence in product.FindEdgePartOccurrencesByCoreEntityId(assoc))
                                    {
                                        edgeStream.Write(edgePartOccurrence.Id); // stack position (local id in assembly)
                                        edgeStream.Write(assoc.EntityId); // entity id
                                    }
                                }
                            }
                        }
                        else if ((int)assoc.EntityType == 0x100) // Gdts
                        {
                            // A GDT associated with another GDT highlights every scene occurrence
                            // of that GDT, found through the shared id-to-occurrences dictionary.
                            var gdtOccs = GetGdtOccurrencesByGdtId(assoc.EntityId);
                            if (gdtOccs != null)
                            {
                                foreach (var gdtOcc in gdtOccs)
                                {
                                    supGeomStream.Write(gdtOcc.Id);
                                }
                            }

                        }
                        else if ((int)assoc.EntityType == 0x200) // Supplemental geometry
                        {
                            // The parent id is tried as an assembly and then as a part, and both
                            // checks run. If the entity is a supplemental geometry definition,
                            // every feature node across the parent's occurrences whose geometry id
                            // matches is highlighted. If the entity is already an occurrence, only
                            // that occurrence is highlighted.
                            var asmDag = product.AssemblyById(assoc.ParentId); // parent
                            if (asmDag != null)
                            {
                                var platonic = product.FindEntityByCoreEntityId(assoc);
                                if (platonic is ICadSupplementalGeometry)
                                {
                                    foreach (var occ in asmDag.Occurrences)
                                    {
                                        foreach (var feature in ((ICadAssemblyOccurrence)occ).SupplementalGeometryNodes)
                                        {
                                            if (feature.SupplementalGeometry.Id == assoc.EntityId)
                                                supGeomStream.Write(feature.Id);
                                        }
                                    }
                                }
                                else
                                {
                                    var occ = platonic as ICadSupplementalGeometryOccurrence;
                                    if (occ != null)
                                    {
                                        supGeomStream.Write(occ.Id);
                                    }
                                }
                            }

                            var partDag = product.PartById(assoc.ParentId);
                            if (partDag != null)
                            {
                                var platonic = product.FindEntityByCoreEntityId(assoc);
                                if (platonic is ICadSupplementalGeometry)
                                {
                                    foreach (var occ in partDag.Occurrences)
                                    {
                                        foreach (var feature in ((ICadPartOccurrence)occ).SupplementalGeometryNodes)
                                        {
                                            if (feature.SupplementalGeometry.Id == assoc.EntityId)
                                                supGeomStream.Write(feature.Id);
                                        }
                                    }
                                }
                                else
                                {
                                    var occ = platonic as ICadSupplementalGeometryOccurrence;
                                    if (occ != null)
                                    {
                                        supGeomStream.Write(occ.Id);
                                    }
                                }
                            }
                        }
                        else if (assoc.EntityType == EntityType.kBody)
                        {
                            // A body association highlights every occurrence of the part it
                            // resolves to.
                            var part = product.FindEntityByCoreEntityId(assoc) as ICadPart;
                            if (part != null)
                            {
                                foreach (var occ in part.Occurrences)
                                {
                                    supGeomStream.Write(occ.Id);
                                }
                            }
                        }
                    }
                }
            }

            // Streams are sent only when they are non-empty, in the order faces, edges, then extra
            // groups, with style 1 rather than the caller's style.
            if (faceStream.BaseStream.Length > 0)
            {
                browser.Javascript("highlightMultipleFaces",
                    faceStream.BaseStream,
                    (int)inHighlightMode,
                    1
                );
            }

            if (edgeStream.BaseStream.Length > 0)
            {
                browser.Javascript("highlightMultipleEdges",
                    edgeStream.BaseStream,
                    (int)inHighlightMode,
                    1
                );
            }

            if (supGeomStream.BaseStream.Length > 0)
            {
                browser.Javascript("highlightMultipleGroups",
                    supGeomStream.BaseStream,
                    (int)inHighlightMode,
                    1
                );
            }

            return 0;
        }

        /// <summary>
        /// Wraps one id in a list, so single and multiple highlights share all of the GDT
        /// association handling.
        /// </summary>
        public int HighlightObject(int inObjectId, EHighlightMode inHighlightMode, EHighlightStyle inHighlightStyle, ICadProduct product)
        {
            var list = new List<int>() { inObjectId };
            return HighlightMultipleObjects(list, inHighlightMode, inHighlightStyle, product);
        }

        /// <summary>
        /// The list is sent as a flat int stream, so it must alternate object id and face pid. For
        /// example, [12, 3, 12, 4] highlights faces 3 and 4 of object 12.
        /// </summary>
        public int HighlightMultipleFaces(List<int> inObjectAndFacePids, EHighlightMode inHighlightMode, EHighlightStyle inHighlightStyle)
        {
            browser.Javascript("highlightMultipleFaces",
                SgRenderTarget.ToMemoryStream(inObjectAndFacePids),
                (int)inHighlightMode,
                (int)inHighlightStyle
                );
            return 0;
        }

        public int HighlightFace(int inObjectId, int inFacePid, EHighlightMode inHighlightMode, EHighlightStyle inHighlightStyle)
        {
            browser.Javascript("highlightFace",
                inObjectId,
                inFacePid,
                (int)inHighlightMode,
                (int)inHighlightStyle
             );
            return 0;
        }


        /// <summary>
        /// The private edge helpers forward their arguments unchanged. The stream must hold (object
        /// id, edge pid) pairs.
        /// </summary>
        private void HighlightMultipleEdges(MemoryStream inObjectAndEdgePids, EHighlightMode inHighlightMode, EHighlightStyle inHighlightStyle)
        {
            browser.Javascript("highlightMultipleEdges",
                inObjectAndEdgePids,
                (int)inHighlightMode,
                (int)inHighlightStyle
            );
        }

        private void HighlightEdge(int inObjectId, int inEdgePid, EHighlightMode inHighlightMode, EHighlightStyle inHighlightStyle)
        {
            browser.Javascript("highlightEdge",
                inObjectId,
                inEdgePid,
                (int)inHighlightMode,
                (int)inHighlightStyle
                );
        }

        /// <summary>
        /// Sets one object's visibility without reading back flags; the list overload further down
        /// also returns the resulting flags.
        /// </summary>
        public void SetObjectVisibility(int inObjectId, EHideShowMode inShowMode, bool suppressAssemblyHighlight)
        {
            browser.Javascript("setObjectVisibility",
                inObjectId,
                (int)inShowMode,
                suppressAssemblyHighlight
                );
        }


        public bool IsObjectHidden(int inObjectId)
        {
            return Convert.ToBoolean(browser.JavascriptQuery("isObjectHidden", inObjectId));
        }

        /// <summary>
        /// The ids go as a little-endian int stream, and the answer is the browser's reply
        /// converted to bool.
        /// </summary>
        public bool AllObjectsHaveVisibilityState(List<int> inObjectIds, bool visible)
        {
            return Convert.ToBoolean(browser.JavascriptQuery("allObjectsHaveVisibilityState", SgRenderTarget.ToMemoryStream(inObjectIds), visible));
        }

        /// <summary>
        /// Requests a redraw only when the browser is ready, so calls made before that are dropped
        /// rather than queued.
        /// </summary>
        public void Dirty()
        {
            if (this.BrowserIsReady())
            {
                browser.Javascript("redraw");
            }
        }

        public void SetCameraToPlacementAxis(int axis, bool negate)
        {
            browser.Javascript("setCameraToPlacementAxis", axis, negate);
        }

        /// <summary>
        /// The reply is unboxed with a direct cast, so the browser must answer with a boxed Int32.
        /// </summary>
        public int SetDoubleClick(int x, int y, bool negate)
        {
            return (int)browser.JavascriptQuery("setDoubleClick", x, y, negate);
        }

        /// <summary>
        /// Returns the signed world axis closest to the reversed view direction. Angles to all six
        /// axes are compared, and the strict less-than keeps the earlier axis on a tie. For view
        /// direction (0, 0, -1), the reversed vector is (0, 0, 1) and its angle to zpos is 0, so
        /// (0, 0, 1) is returned. The result is a new vector, not the array element.
        /// </summary>
        public Vector3d GetAnnotationPlaneDirection()
        {
            Vector3d camViewDir = this.GetCameraViewDirection().Negative();
            Vector3d camUpVector = this.GetCameraUpVector();
            Vector3d crossProd = camUpVector.Cross(camViewDir);
            camViewDir.NormalizeInPlace();
            camUpVector.NormalizeInPlace();
            crossProd.NormalizeInPlace();

            Vector3d[] coordAxes = new Vector3d[6];
            coordAxes[0] = new Vector3d(1.0d, 0.0d, 0.0d); //xpos
            coordAxes[1] = new Vector3d(-1.0d, 0.0d, 0.0d); //xneg
            coordAxes[2] = new Vector3d(0.0d, 1.0d, 0.0d); //ypos
            coordAxes[3] = new Vector3d(0.0d, -1.0d, 0.0d); //yneg
            coordAxes[4] = new Vector3d(0.0d, 0.0d, 1.0d); //zpos
            coordAxes[5] = new Vector3d(0.0d, 0.0d, -1.0d); //zneg

            float[] resultAnglesInDegrees = new float[6];
            for (var i = 0; i < 6; i++)
            {
                resultAnglesInDegrees[i] = Vector3d.AngleInDegrees(camViewDir, coordAxes[i]);
            }
            var smallestAngleIndex = 0;
            var smallestAngle = resultAnglesInDegrees[0];
            for (var i = 1; i < 6; i++)
            {
                if (resultAnglesInDegrees[i] < smallestAngle)
                {
                    smallestAngle = resultAnglesInDegrees[i];
                    smallestAngleIndex = i;
                }
            }

            return new Vector3d(coordAxes[smallestAngleIndex].X, coordAxes[smallestAngleIndex].Y, coordAxes[smallestAngleIndex].Z);
        }


        /// <summary>
        /// Returns -1 on every call.
        /// </summary>
        public int GetAnnotationStartOccurrenceId()
        {
            return -1;
        }

        /// <summary>
        /// Sends the reset, then raises PlacementDirty only if the caller asks for it and events
        /// are enabled.
        /// </summary>
        public void ResetPlacement(bool resetCoordinateSystem, int entityId, bool firePlacementDirtyEvent)
        {
            browser.Javascript("resetPlacement", entityId, resetCoordinateSystem);
            if (firePlacementDirtyEvent)
            {
                this.FirePlacementDirty();
            }
        }

        /// <summary>
        /// Same as ResetPlacement, but the ids go as a little-endian int stream rather than a list.
        /// </summary>
        public void ResetPlacementMultiple(bool resetCoordinateSystem, List<int> entityIds, bool firePlacementDirtyEvent)
        {
            browser.Javascript("resetPlacementMultiple", SgRenderTarget.ToMemoryStream(entityIds), resetCoordinateSystem);
            if (firePlacementDirtyEvent)
                this.FirePlacementDirty();
        }

        /// <summary>
        /// The cross-section tool operations send their browser call and then raise
        /// BoxCrossSectionDirty. That event is suppressed while image capture has events disabled.
        /// </summary>
        public void ResetCrossSectionBoundingBox()
        {
            browser.Javascript("resetCrossSectionBoundingBox");
            this.FireBoxCrossSectionDirty();
        }

        public void SetCurrentlySelectedClippingPlaneAsPrimary()
        {
            browser.Javascript("setCurrentlySelectedClippingPlaneAsPrimary");
            this.FireBoxCrossSectionDirty();
        }

        /// <summary>
        /// The ids are packed through JsNumberArrayWriter and sent as doubles;
        /// EnableClippingForSelectedOccurrences uses the same packing.
        /// </summary>
        public void DisableClippingForSelectedOccurrences(int[] occurrences)
        {
            var writer = new JsNumberArrayWriter();
            writer.WriteIntArray(occurrences);
            browser.Javascript("disableClippingForSelectedOccurrences", ToDoubleList(writer.GetNumberArray()));
            this.FireBoxCrossSectionDirty();
        }

        public void EnableClippingForSelectedOccurrences(int[] occurrences)
        {
            var writer = new JsNumberArrayWriter();
            writer.WriteIntArray(occurrences);
            browser.Javascript("enableClippingForSelectedOccurrences", ToDoubleList(writer.GetNumberArray()));
            this.FireBoxCrossSectionDirty();
        }

        public void RealignCoordinateSystem()
        {
            browser.Javascript("realignCoordinateSystem");
        }

        /// <summary>
        /// Each matrix is made a rigid transform before it is converted, and PlacementDirty is
        /// raised afterwards. SetAnimationPlacements, by contrast, sends its matrices unchanged and
        /// raises no event.
        /// </summary>
        public void SetPlacements(List<int> entityIds, List<Matrix4x4> matrices)
        {
            browser.Javascript("setPlacements", entityIds, matrices.Select(matrix => {
                matrix.MakeRigidTransform();
                return this.ToDoubleList(matrix.ToDoubles());
            }));
            this.FirePlacementDirty();
        }

        /// <summary>
        /// No rigid step and no dirty event here; the animation placements are sent exactly as
        /// given.
        /// </summary>
        public void SetAnimationPlacements(List<int> entityIds, List<Matrix4x4> matrices)
        {
            browser.Javascript("setAnimationPlacements", entityIds, matrices.Select(matrix => { 
                return this.ToDoubleList(matrix.ToDoubles()); 
            }).ToList());
        }

        private List<Matrix4x4> JavascriptToListOfMatrices(string functionName, List<int> entityIds)
        {
            var query = (List<object>)browser.JavascriptQuery(functionName, entityIds);
            return query.Select(matrix =>
            {
                var rep = this.ToDoubleList(matrix);
                return new Matrix4x4(rep);
            }).ToList();
        }

        public List<Matrix4x4> GetPlacements(List<int> entityIds)
        {
            // Get the current transform for the occurrences
            return this.JavascriptToListOfMatrices("getPlacements", entityIds);
        }

        public List<Matrix4x4> GetAnimationPlacements(List<int> entityIds)
        {
            // Get the current animation transform for the occurrences
            return this.JavascriptToListOfMatrices("getAnimationPlacements", entityIds);
        }

        public void ShowCrossSectionTool()
        {
            browser.Javascript("showCrossSectionTool");
            this.FireBoxCrossSectionDirty();
        }

        public void HideCrossSectionTool()
        {
            browser.Javascript("hideCrossSectionTool");
            this.FireBoxCrossSectionDirty();
        }

        /// <summary>
        /// Shares firePlacementDirtyEventEnabled with FirePlacementDirty, so image capture
        /// suppresses both events.
        /// </summary>
        private void FireBoxCrossSectionDirty()
        {
            if (this.firePlacementDirtyEventEnabled)
                this.BoxCrossSectionDirty(this, null);
        }

        /// <summary>
        /// Both the change and the dirty event are skipped when the browser is not ready.
        /// </summary>
        public void SetClippingPlaneEnabled(int clippingPlaneIndex, bool enabled)
        {
            if (this.BrowserIsReady())
            {
                browser.Javascript("setClippingPlaneEnabled", clippingPlaneIndex, enabled);
                this.FireBoxCrossSectionDirty();
            }
        }

        public void SetBoxCrossSectionMargin(float margin)
        {
            browser.Javascript("setBoxCrossSectionMargin", margin);
            this.FireBoxCrossSectionDirty();
        }

        /// <summary>
        /// Short-circuits to false without a query when the browser is not ready.
        /// </summary>
        public bool ClippingPlaneIsEnabled(int clippingPlaneIndex)
        {
            return this.BrowserIsReady() && Convert.ToBoolean(browser.JavascriptQuery("clippingPlaneIsEnabled", clippingPlaneIndex));
        }

        public void EnablePlacementWidget(bool enablePlacementWidget)
        {
            browser.Javascript("enablePlacementWidget", enablePlacementWidget);
        }

        /// <summary>
        /// Like SetPlacements, the matrices are made rigid first, but no dirty event is raised
        /// here.
        /// </summary>
        public void SetCoordinateSystems(List<int> entityIds, List<Matrix4x4> matrices)
        {
            browser.Javascript("setCoordinateSystems", entityIds, matrices.Select(matrix => {
                matrix.MakeRigidTransform();
                return this.ToDoubleList(matrix.ToDoubles());
            }).ToList());
        }

        public List<Matrix4x4> GetCoordinateSystems(List<int> entityIds)
        {
            // Get the current coordinate system transform for the occurrences
            return this.JavascriptToListOfMatrices("getCoordinateSystems", entityIds);
        }

        public void SetAnimationCoordinateSystems(List<int> entityIds, List<Matrix4x4> matrices)
        {
            browser.Javascript("setAnimationCoordinateSystems", entityIds, matrices.Select(matrix => {
                return this.ToDoubleList(matrix.ToDoubles());
            }).ToList());
        }

        public List<Matrix4x4> GetAndResetAnimationCoordinateSystems(List<int> entityIds)
        {
            // Get the current animation coordinate system transform for the occurrences
            return this.JavascriptToListOfMatrices("getAndResetAnimationCoordinateSystems", entityIds);
        }

        /// <summary>
        /// Each event is raised with null EventArgs, and the raisers invoke the delegate directly.
        /// A handler must therefore be attached before the clear, placement, cross-section or
        /// annotation paths run.
        /// </summary>
        public event EventHandler<EventArgs> PlacementDirty;
        public event EventHandler<EventArgs> BoxCrossSectionDirty;
        public event EventHandler<EventArgs> SceneCleared;
        public event EventHandler<EventArgs> AddedAnnotation;
        public event EventHandler<EventArgs> AddedOverlayTextBox;

        /// <summary>
        /// Captures synchronously, takes the part of the data URL after its first comma, and
        /// decodes it from base64 into a Bitmap.
        /// </summary>
        public Bitmap CaptureImage()
        {
            
            var result = (string)browser.JavascriptSync("captureImage");
            var base64Data = Regex.Match(result, "data:image/(?<type>.+?),(?<data>.+)").Groups["data"].Value;

            // Bitmap keeps reading from its source stream, so the stream is left open for the
            // image's lifetime.
            MemoryStream stream = new MemoryStream(Convert.FromBase64String(base64Data));
            var image = new Bitmap(stream);
            return image;
        }

        /// <summary>
        /// Sets the annotation plane normal to the world axis closest to the reversed view
        /// direction, as GetAnnotationPlaneDirection does. The up direction becomes the axis
        /// closest to the camera up vector among the four that are perpendicular to that normal.
        /// </summary>
        public void SetToCurrentPrimaryPlane(IAnnotation3d annotation3D)
        {
            Vector3d camViewDir = this.GetCameraViewDirection();
            Vector3d camUpVector = this.GetCameraUpVector();
            Vector3d reversedViewDir = camViewDir.Negative();
            Vector3d crossProd = camUpVector.Cross(reversedViewDir);

            reversedViewDir.NormalizeInPlace();
            camUpVector.NormalizeInPlace();
            crossProd.NormalizeInPlace();

            Vector3d[] coordAxes = new Vector3d[6];
            coordAxes[0] = new Vector3d(1.0d, 0.0d, 0.0d);       // xpos
            coordAxes[1] = new Vector3d(-1.0d, 0.0d, 0.0d);      // xneg
            coordAxes[2] = new Vector3d(0.0d, 1.0d, 0.0d);       // ypos
            coordAxes[3] = new Vector3d(0.0d, -1.0d, 0.0d);      // yneg
            coordAxes[4] = new Vector3d(0.0d, 0.0d, 1.0d);       // zpos
            coordAxes[5] = new Vector3d(0.0d, 0.0d, -1.0d);      // zneg

            float[] resultAnglesInDegrees = new float[6];
            for (int i = 0; i < 6; i++)
            {
                resultAnglesInDegrees[i] = Vector3d.AngleInDegrees(reversedViewDir, coordAxes[i]);
            }
            int primaryAxisIndex = 0;
            float smallestAngle = resultAnglesInDegrees[0];
            for (int i = 1; i < 6; i++)
            {
                if (resultAnglesInDegrees[i] < smallestAngle)
                {
                    smallestAngle = resultAnglesInDegrees[i];
                    primaryAxisIndex = i;
                }
            }

            for (int i = 0; i < 6; i++)
            {
                resultAnglesInDegrees[i] = Vector3d.AngleInDegrees(camUpVector, coordAxes[i]);
            }

            int orientationAxisIndex = 0;
            // Index pairs 0-1, 2-3 and 4-5 are the two ends of X, Y and Z, so each branch skips
            // the pair that holds the primary axis. The running minimum is kept as a truncated
            // int, so a later axis must beat the truncated value: angles of 45.8 then 45.5 keep
            // the first, because 45.5 is not below 45.
            if (primaryAxisIndex == 0 || primaryAxisIndex == 1)
            {
                orientationAxisIndex = 2;
                int lowestAngle = (int)resultAnglesInDegrees[2];
                if (resultAnglesInDegrees[3] < lowestAngle)
                {
                    orientationAxisIndex = 3;
                    lowestAngle = (int)resultAnglesInDegrees[3];
                }
                if (resultAnglesInDegrees[4] < lowestAngle)
                {
                    orientationAxisIndex = 4;
                    lowestAngle = (int)resultAnglesInDegrees[4];
                }
                if (resultAnglesInDegrees[5] < lowestAngle)
                {
                    orientationAxisIndex = 5;
                    lowestAngle = (int)resultAnglesInDegrees[5];
                }
            }
            else if (primaryAxisIndex == 2 || primaryAxisIndex == 3)
            {
                orientationAxisIndex = 0;
                int lowestAngle = (int)resultAnglesInDegrees[0];
                if (resultAnglesInDegrees[1] < lowestAngle)
                {
                    orientationAxisIndex = 1;
                    lowestAngle = (int)resultAnglesInDegrees[1];
                }
                if (resultAnglesInDegrees[4] < lowestAngle)
                {
                    orientationAxisIndex = 4;
                    lowestAngle = (int)resultAnglesInDegrees[4];
                }
                if (resultAnglesInDegrees[5] < lowestAngle)
                {
                    orientationAxisIndex = 5;
                    lowestAngle = (int)resultAnglesInDegrees[5];
                }
            }
            else if (primaryAxisIndex == 4 || primaryAxisIndex == 5)
            {
                orientationAxisIndex = 0;
                int lowestAngle = (int)resultAnglesInDegrees[0];
                if (resultAnglesInDegrees[1] < lowestAngle)
                {
                    orientationAxisIndex = 1;
                    lowestAngle = (int)resultAnglesInDegrees[1];
                }
                if (resultAnglesInDegrees[2] < lowestAngle)
                {
                    orientationAxisIndex = 2;
                    lowestAngle = (int)resultAnglesInDegrees[2];
                }
                if (resultAnglesInDegrees[3] < lowestAngle)
                {
                    orientationAxisIndex = 3;
                    lowestAngle = (int)resultAnglesInDegrees[3];
                }
            }

            // Components are written one at a time into the annotation's existing vectors rather
            // than replacing them.
            annotation3D.AnnotationPlaneNormal.X = coordAxes[primaryAxisIndex].X;
            annotation3D.AnnotationPlaneNormal.Y = coordAxes[primaryAxisIndex].Y;
            annotation3D.AnnotationPlaneNormal.Z = coordAxes[primaryAxisIndex].Z;
            annotation3D.AnnotationPlaneUpDirection.X = coordAxes[orientationAxisIndex].X;
            annotation3D.AnnotationPlaneUpDirection.Y = coordAxes[orientationAxisIndex].Y;
            annotation3D.AnnotationPlaneUpDirection.Z = coordAxes[orientationAxisIndex].Z;
        }

        /// <summary>
        /// Uses the reversed camera view direction as the plane normal and the camera up vector as
        /// its up direction, both normalized, with no snapping to world axes.
        /// </summary>
        public void SetToCurrentCameraPlane(IAnnotation3d annotation3D)
        {
            Vector3d camViewDir = this.GetCameraViewDirection();
            Vector3d camUpVector = this.GetCameraUpVector();
            Vector3d planeNormal = camViewDir.Negative();

            planeNormal.NormalizeInPlace();
            camUpVector.NormalizeInPlace();

            annotation3D.AnnotationPlaneNormal.X = planeNormal.X;
            annotation3D.AnnotationPlaneNormal.Y = planeNormal.Y;
            annotation3D.AnnotationPlaneNormal.Z = planeNormal.Z;
            annotation3D.AnnotationPlaneUpDirection.X = camUpVector.X;
            annotation3D.AnnotationPlaneUpDirection.Y = camUpVector.Y;
            annotation3D.AnnotationPlaneUpDirection.Z = camUpVector.Z;
        }

        /// <summary>
        /// Hides first with the fixed value 200, then shows with the caller's mode, so an id that
        /// is in both lists ends up shown. All visibility flags are then read back.
        /// </summary>
        public Dictionary<int, EHideFlag> HideThenShowObjects(List<int> idsToHide, List<int> idsToShow, bool suppressAssemblyHighlight, EHideShowMode showMode)
        {
            browser.Javascript("setMultipleObjectVisibility",
                SgRenderTarget.ToMemoryStream(idsToHide),
                200,
                suppressAssemblyHighlight
            );
            browser.Javascript("setMultipleObjectVisibility",
                SgRenderTarget.ToMemoryStream(idsToShow),
                (int)showMode,
                suppressAssemblyHighlight
            );
            var visibilityFlags = new Dictionary<int, EHideFlag>();
            this.SetObjectVisibilityFlags(visibilityFlags);
            return visibilityFlags;
        }

        /// <summary>
        /// Sends one visibility change for all the ids, then returns the browser's full set of
        /// visibility flags.
        /// </summary>
        public Dictionary<int, EHideFlag> SetObjectVisibility(List<int> entityIds, EHideShowMode visibilityMode, bool suppressAssemblyHighlight)
        {
            browser.Javascript("setMultipleObjectVisibility",
                SgRenderTarget.ToMemoryStream(entityIds),
                (int)visibilityMode,
                suppressAssemblyHighlight
            );
            var visibilityFlags = new Dictionary<int, EHideFlag>();
            this.SetObjectVisibilityFlags(visibilityFlags);
            return visibilityFlags;
        }

        public void SetForceRenderDetails(bool forceRenderDetails)
        {
            browser.Javascript("setForceRenderDetails", forceRenderDetails);
        }

        /// <summary>
        /// The named view is passed where camera settings are expected, so a null view leaves the
        /// camera unchanged.
        /// </summary>
        public void SetCameraWithView(INamedView namedView, bool fixedCameraSettings)
        {
            this.SetCamera(namedView, fixedCameraSettings, false);
        }

        // SwitchBoard mouse callback functions
        public void SGMouseButtonDownPan(int x, int y)
        {
            // Pointer input is not handled through this class; every SG mouse entry point throws
            // NotSupportedException.
            throw new NotSupportedException();
        }

        public void SGMouseButtonDownRotate(int x, int y)
        {
            throw new NotSupportedException();
        }

        public void SGMouseButtonDownZoom(int x, int y)
        {
            throw new NotSupportedException();
        }

        public void SGMouseButtonDownMarquee(int x, int y)
        {
            throw new NotSupportedException();
        }

        public void SGMouseMove(int x, int y)
        {
            throw new NotSupportedException();
        }

        public void SGMouseButtonUp(int x, int y)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Expects exactly six numbers: the first three and the last three become the two BBox
        /// vectors, in that order. Any other count, including a null reply, gives null.
        /// </summary>
        public BBox GetBBox(List<int> inOccurrenceIds)
        {
            var data = this.ToDoubleList(browser.JavascriptQuery("getBBox", inOccurrenceIds));
            if (data.Count != 6)
            {
                return null;
            }
            else {
                return new BBox(new Vector3d(data[0], data[1], data[2]), new Vector3d(data[3], data[4], data[5]));
            }
        }

        /// <summary>
        /// Appends to the caller's list without clearing it first.
        /// </summary>
        public void GetVisibleOccurrenceIds(List<int> visibleOccurrenceIds)
        {
            var result = ToIntList(browser.JavascriptQuery("getVisibleOccurrenceIds"));
            visibleOccurrenceIds.AddRange(result);
        }

        /// <summary>
        /// A null reply counts as false, just as GetBoxCrossSectionMargin below falls back to 0.
        /// </summary>
        public bool CrossSectionPlaneIsSelected()
        {
            var result = ( browser.JavascriptQuery("crossSectionPlaneIsSelected") );
            if (result == null)
                return false;
            return Convert.ToBoolean(result);
        }

        public float GetBoxCrossSectionMargin()
        {
            var result = (browser.JavascriptQuery("getBoxCrossSectionMargin"));
            if (result == null)
                return 0.0f;
            return Convert.ToSingle(result);
        }

        /// <summary>
        /// Reads red, green, blue and alpha from the first four values of the reply.
        /// </summary>
        public Color4f GetColorOfFirstFaceOnPartOccurrence(int occurrenceId)
        {
            var color = ToDoubleList(browser.JavascriptQuery("getColorOfFirstFaceOnPartOccurrence", occurrenceId));
            return new Color4f(color[0], color[1], color[2], color[3]);
        }

        /// <summary>
        /// Routes each update mode to its handler. The colors and colors-with-faces modes differ
        /// only in facesChanged, view colors use a strength of 1, and a mode not listed does
        /// nothing.
        /// </summary>
        public void UpdateScene(int? ownerId, int entityId, ICadDocument document, EUpdateSceneMode updateSceneMode)
        {
            switch (updateSceneMode)
            {
                case EUpdateSceneMode.kUpdateOccurrence:
                    this.ModifyOccurrenceInScene(document, ownerId, entityId);
                    break;
                case EUpdateSceneMode.kUpdateColors:
                    this.ModifyOccurrenceColorsInScene(document, ownerId, entityId, false);
                    break;
                case EUpdateSceneMode.kUpdateColorsAndFaces:
                    this.ModifyOccurrenceColorsInScene(document, ownerId, entityId, true);
                    break;
                case EUpdateSceneMode.kAddOccurrence:
                    this.AddOccurrenceToScene(document, entityId);
                    break;
                case EUpdateSceneMode.kRemoveOccurrence:
                    this.RemoveOccurrenceFromScene(entityId);
                    break;
                case EUpdateSceneMode.kUpdateTransform:
                    this.ModifyTransformInScene(document, ownerId, entityId);
                    break;
                case EUpdateSceneMode.kUpdateViewColors:
                    this.ModifyViewColorsInScene(document, entityId, 1f);
                    break;
            }
        }

        public void SetDefaultCameraMode(CameraMode cameraMode)
        {
            browser.Javascript("setDefaultCameraMode", (int)cameraMode);
        }

        /// <summary>
        /// Scales each 0–255 channel to the 0–1 range under an rgb key, with alpha fourth. For
        /// example, R 255 becomes 1.0 and G 51 becomes 0.2.
        /// </summary>
        private Dictionary<String, object> ColorToJSON(Color color)
        {
            return new Dictionary<String, object>()
            {
                {"rgb", new List<double>()
                    {
                        color.R / 255.0,
                        color.G / 255.0,
                        color.B / 255.0,
                        color.A / 255.0
                    }
                }
            };
        }

        /// <summary>
        /// The association, query, selection and cross-section cap color setters share one pattern.
        /// The first call stores the default for InitBrowser even when the browser is not ready,
        /// and the color is sent only when the browser is ready.
        /// </summary>
        public void SetAssociationColor(Color color)
        {
           if (defaultAssociationColorInit)
           {
               this.defaultAssociationColor = color;
               this.defaultAssociationColorInit = false;
           }

           if (this.BrowserIsReady())
           {
               browser.Javascript("setAssociationColor", this.ColorToJSON(color));
           }
        }

        public void SetQueryColor(Color color)
        {
            if (defaultQueryColorInit)
            {
                defaultQueryColor = color;
                defaultQueryColorInit = false;
            }

            if (this.BrowserIsReady())
            {
                browser.Javascript("setQueryColor", this.ColorToJSON(color));
            }
        }

        public void SetSelectionColor(Color color)
        {
            if (this.defaultSelectionColorInit)
            {
                // Save default
                this.defaultSelectionColor = color;
                this.defaultSelectionColorInit = false;
            }

            if (this.BrowserIsReady())
            {
                browser.Javascript("setSelectionColor", this.ColorToJSON(color));
            }
        }

        /// <summary>
        /// Disables the placement and box dirty events before the browser call. They stay off until
        /// RestoreSceneGraphStateAfterImageCapture, so every prepare has to be followed by a
        /// restore.
        /// </summary>
        public void PrepareSceneGraphStateForImageCapture(bool restoreToDefaultColors, int width, int height, ERenderMode screenMode, Color backgroundColor, Color crossSectionCapColor, Selmevex.Core.Framework.Utility.RenderMode overrideMode, bool pmiInFront, Selmevex.Core.Framework.Primitives.ReducedPointFont pointFont)
        {
            this.firePlacementDirtyEventEnabled = false;
            browser.Javascript("prepareSceneGraphStateForImageCapture",
                restoreToDefaultColors,
                width,
                height,
                this.ColorToJSON(backgroundColor),
                this.ColorToJSON(crossSectionCapColor),
                ((int)overrideMode),
                pmiInFront,
                ((int)pointFont)
            );
        }

        /// <summary>
        /// Runs the prepare step again with the new values; events remain disabled.
        /// </summary>
        public void UpdateSceneGraphStateForImageCapture(bool restoreToDefaultColors, int width, int height, ERenderMode screenMode, Color backgroundColor, Color crossSectionCapColor, Selmevex.Core.Framework.Utility.RenderMode overrideMode, bool pmiInFront, Selmevex.Core.Framework.Primitives.ReducedPointFont pointFont)
        {
            this.PrepareSceneGraphStateForImageCapture(restoreToDefaultColors, width, height, screenMode, backgroundColor, crossSectionCapColor, overrideMode, pmiInFront, pointFont);
        }


        /// <summary>
        /// Events are re-enabled only after the restore call has been sent.
        /// </summary>
        public void RestoreSceneGraphStateAfterImageCapture()
        {
            browser.Javascript("restoreSceneGraphStateAfterImageCapture");
            this.firePlacementDirtyEventEnabled = true;
        }

        public void SetCrossSectionCapColor(Color color)
        {
            if (defaultCrossSectionCapColorInit)
            {
                defaultCrossSectionCapColor = color;
                defaultCrossSectionCapColorInit = false;
            }

            if (this.BrowserIsReady())
            { 
                browser.Javascript("setCrossSectionCapColor", this.ColorToJSON(color));   
            }
        }

        /// <summary>
        /// Background gradient colors are sent directly, with no default capture and no readiness
        /// check.
        /// </summary>
        public void SetBackgroundGradientBottomColor(Color color)
        {
            browser.Javascript("setBackgroundGradientBottomColor", this.ColorToJSON(color));
        }

        public void SetBackgroundGradientTopColor(Color color)
        {
            browser.Javascript("setBackgroundGradientTopColor", this.ColorToJSON(color));
        }

        /// <summary>
        /// Clears the dictionary and fills it from a flat [id, flag, id, flag…] reply. The indexer
        /// lets a repeated id keep its last flag, and a trailing odd value is ignored.
        /// </summary>
        private void SetObjectVisibilityFlags(Dictionary<int, EHideFlag> idHash)
        {
            var list = ToIntList(browser.JavascriptQuery("getObjectVisibilityFlags"));

            idHash.Clear();
            for (var i = 0; i < list.Count / 2; i++)
            {
                var entityId = list[i * 2];
                var flag = list[i * 2 + 1];
                idHash[entityId] = (EHideFlag)flag;
            }
        }

        /// <summary>
        /// Stores the first label and triangle data for each of axes 0, 1 and 2 as that axis's
        /// default; any other axis id stores nothing but is still sent. The triangle data goes as
        /// an array of [x, y, z] arrays, with its count passed alongside.
        /// </summary>
        public void CompassAxisLabel(List<Vector3d> compassAxisLabelTriangleData, string compassAxisLabel, int axisId)
        {
            switch (axisId)
            {
                case 0:
                    if (this.defaultCompassAxisLabelTriangleDataXInit)
                    {
                        this.defaultCompassAxisLabelTriangleDataX = compassAxisLabelTriangleData;
                        this.defaultCompassAxisLabelX = compassAxisLabel;
                        this.defaultCompassAxisLabelTriangleDataXInit = false;
                    }
                    break;
                case 1:
                    if (this.defaultCompassAxisLabelTriangleDataYInit)
                    {
                        this.defaultCompassAxisLabelTriangleDataY = compassAxisLabelTriangleData;
                        this.defaultCompassAxisLabelY = compassAxisLabel;
                        this.defaultCompassAxisLabelTriangleDataYInit = false;
                    }
                    break;
                case 2:
                    if (this.defaultCompassAxisLabelTriangleDataZInit)
                    {
                        this.defaultCompassAxisLabelTriangleDataZ = compassAxisLabelTriangleData;
                        this.defaultCompassAxisLabelZ = compassAxisLabel;
                        this.defaultCompassAxisLabelTriangleDataZInit = false;
                    }
                    break;
            }

            if (this.BrowserIsReady())
            {
                browser.Javascript("compassAxisLabel", axisId, compassAxisLabelTriangleData.Count, compassAxisLabelTriangleData.Select(a => this.ToDoubleList(a).ToArray()).ToArray(), compassAxisLabel);
            }
        }

        /// <summary>
        /// Raises PlacementDirty unless image capture has disabled events.
        /// </summary>
        public void FirePlacementDirty()
        {
            if (this.firePlacementDirtyEventEnabled)
                this.PlacementDirty(this, null);
        }

        /// <summary>
        /// Raised on request with null args and no gating flag.
        /// </summary>
        public void FireAddedOverlayTextBox()
        {
            this.AddedOverlayTextBox(this, null);
        }

        /// <summary>
        /// Both placement starters send their call only when the browser is ready.
        /// </summary>
        public void StartArrowCharmPlacement()
        {
            if (this.BrowserIsReady())
            {
                browser.Javascript("startArrowCharmPlacement");
            }
        }

        public void StartOverlayTextBoxPlacement()
        {
            if (this.BrowserIsReady())
            {
                browser.Javascript("startOverlayTextBoxPlacement");
            }
        }
    }
}
