// Stand-in for the CAD host's framework: the document model that the render target reads,
// as interfaces with one plain class each that a caller fills.
using System.Collections.Generic;
using Selmevex.Core.Framework.Hud;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// kFacet and kBody share no bit with the curve mask 0x410340A, and differ from edges
    /// (0x20000), GDTs (0x100) and supplemental geometry (0x200).
    /// </summary>
    public enum EntityType
    {
        kFacet = 0x10,
        kBody = 0x40
    }

    public interface ICadEntity
    {
        int Id { get; }
    }

    public interface ICadDocument
    {
        int Id { get; }
        ICadProduct GetProduct();
        int AllocateNewId();
    }

    public interface ICadComponent : ICadEntity
    {
        List<ICadComponentOccurrence> Occurrences { get; }
        ICadGdt FindGdtById(int gdtId);
    }

    public interface ICadPart : ICadComponent
    {
        List<ICadEntity> Bodies { get; }
        int BodiesCount { get; }
    }

    public interface ICadAssembly : ICadComponent
    {
    }

    public interface ICadInstance
    {
        int ActionId { get; }
        Matrix4x4 Transform { get; }
    }

    public interface ICadComponentOccurrence : ICadEntity
    {
        bool IsDeleted { get; }
        ICadInstance Instance { get; }
        ICadGdtOccurrence GetGdtOccurrenceByGdtId(int gdtId);
        List<ICadSupplementalGeometryOccurrence> SupplementalGeometryNodes { get; }
    }

    public interface ICadPartOccurrence : ICadComponentOccurrence
    {
        ICadPart ReferencedPart { get; }
        ICadMesh GetSharableMesh();
        Color4f OverrideColor { get; }
        Color4f OverrideColorToDisplay { get; }
        float? QueryViewOverrideOpacity { get; }
        bool ViewFlashing { get; }
    }

    public interface ICadAssemblyOccurrence : ICadComponentOccurrence
    {
        List<ICadComponentOccurrence> Children { get; }
    }

    public interface ICadMesh
    {
        bool DoubleSided { get; }
        IEnumerable<ICadFace> GetFaces();
    }

    public interface ICadFace
    {
        int FacePid { get; }
        Color4f RealColor { get; }
        /// <summary>Three vertices a triangle.</summary>
        List<Vector3d> TriangleVertices { get; }
    }

    public interface ICadChildOccurrence : ICadEntity
    {
        int OwnerComponentId { get; }
    }

    public interface ICadGdt : ICadEntity
    {
        List<ICadGdtAssociation> GdtAssociations { get; }
    }

    /// <summary>
    /// Names its entity by EntityId inside the component ParentId; a breadcrumb, the occurrence
    /// ids from the root down, pins one occurrence.
    /// </summary>
    public interface ICadGdtAssociation
    {
        EntityType EntityType { get; }
        int EntityId { get; }
        int ParentId { get; }
        int[] OccurrenceBreadcrumb { get; }
    }

    public interface ICadGdtOccurrence : ICadChildOccurrence
    {
        ICadGdt Gdt { get; }
        bool IsDeleted { get; }
        bool IsAnnotation3D { get; }
        ICadDocument OwnerCadDoc { get; }
    }

    public interface ICadSupplementalGeometry : ICadEntity
    {
    }

    public interface ICadSupplementalGeometryOccurrence : ICadChildOccurrence
    {
        ICadSupplementalGeometry SupplementalGeometry { get; }
        bool IsDeleted { get; }
    }

    public interface ICadOverlayTextBoxOccurrence : ICadChildOccurrence
    {
        ICadOverlayTextBox OverlayTextBox { get; }
    }

    public interface ICadViewOccurrence : ICadChildOccurrence
    {
    }

    public interface ICadProduct
    {
        ICadComponentOccurrence RootOccurrence { get; }
        ICadComponent RootComponentForExport { get; }
        List<ICadOverlayTextBoxOccurrence> OverlayTextBoxes { get; }
        List<ICadGdtOccurrence> GdtAnnotations { get; }
        ICadEntity EntityById(int id);
        ICadComponentOccurrence OccurrenceById(int id);
        ICadChildOccurrence ChildOccurrenceById(int id);
        ICadGdtOccurrence GetGdtOccurrenceById(int id);
        ICadSupplementalGeometryOccurrence GetSupplementalGeometryOccurrenceById(int id);
        ICadComponent ComponentById(int id);
        ICadAssembly AssemblyById(int id);
        ICadPart PartById(int id);
        IEnumerable<ICadComponentOccurrence> GetOccurrencesForEntity(int entityId);
        ICadComponentOccurrence OccurrenceByBreadcrumb(int[] breadcrumb);
        ICadEntity FindEntityByCoreEntityId(ICadGdtAssociation association);
        ICadFace FindFaceByCoreEntityId(ICadGdtAssociation association);
        IEnumerable<ICadPartOccurrence> FindFacePartOccurrencesByCoreEntityId(ICadGdtAssociation association);
        ICadEntity FindEdgeCurveByCoreEntityId(ICadGdtAssociation association);
        IEnumerable<ICadPartOccurrence> FindEdgePartOccurrencesByCoreEntityId(ICadGdtAssociation association);
    }
}
