// Stand-in for the CAD host's framework: the plain classes behind the document interfaces, which
// the example and the tests fill.
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Hud;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    public class CadEntity : ICadEntity
    {
        public int Id { get; set; }
    }

    public class CadDocument : ICadDocument
    {
        public int Id { get; set; }
        public CadProduct Product { get; set; }
        public int NextId { get; set; } = 1000;

        public ICadProduct GetProduct()
        {
            return this.Product;
        }

        public int AllocateNewId()
        {
            return this.NextId++;
        }
    }

    public class CadComponent : CadEntity, ICadComponent
    {
        public List<ICadComponentOccurrence> Occurrences { get; } = new List<ICadComponentOccurrence>();
        public List<ICadGdt> Gdts { get; } = new List<ICadGdt>();
        /// <summary>The other entities it defines: curves, edges, supplemental geometry.</summary>
        public List<ICadEntity> Entities { get; } = new List<ICadEntity>();

        public ICadGdt FindGdtById(int gdtId)
        {
            return this.Gdts.FirstOrDefault(gdt => gdt.Id == gdtId);
        }
    }

    public class CadPart : CadComponent, ICadPart
    {
        public List<ICadEntity> Bodies { get; } = new List<ICadEntity>();

        public int BodiesCount
        {
            get { return this.Bodies.Count; }
        }
    }

    public class CadAssembly : CadComponent, ICadAssembly
    {
    }

    public class CadInstance : ICadInstance
    {
        public int ActionId { get; set; }
        public Matrix4x4 Transform { get; set; } = new Matrix4x4();
    }

    /// <summary>
    /// An occurrence adds itself to the occurrences of its component.
    /// </summary>
    public class CadComponentOccurrence : CadEntity, ICadComponentOccurrence
    {
        public bool IsDeleted { get; set; }
        public ICadInstance Instance { get; set; } = new CadInstance();
        public List<ICadGdtOccurrence> GdtOccurrences { get; } = new List<ICadGdtOccurrence>();
        public List<ICadSupplementalGeometryOccurrence> SupplementalGeometryNodes { get; } = new List<ICadSupplementalGeometryOccurrence>();

        protected CadComponentOccurrence(int id, CadComponent component)
        {
            this.Id = id;
            component.Occurrences.Add(this);
        }

        public ICadGdtOccurrence GetGdtOccurrenceByGdtId(int gdtId)
        {
            return this.GdtOccurrences.FirstOrDefault(occurrence => occurrence.Gdt.Id == gdtId);
        }
    }

    public class CadPartOccurrence : CadComponentOccurrence, ICadPartOccurrence
    {
        public ICadPart ReferencedPart { get; private set; }
        public ICadMesh Mesh { get; set; }
        public Color4f OverrideColor { get; set; }
        public Color4f OverrideColorToDisplay { get; set; }
        public float? QueryViewOverrideOpacity { get; set; }
        public bool ViewFlashing { get; set; }

        public CadPartOccurrence(int id, CadPart part) : base(id, part)
        {
            this.ReferencedPart = part;
        }

        public ICadMesh GetSharableMesh()
        {
            return this.Mesh;
        }
    }

    public class CadAssemblyOccurrence : CadComponentOccurrence, ICadAssemblyOccurrence
    {
        public List<ICadComponentOccurrence> Children { get; } = new List<ICadComponentOccurrence>();

        public CadAssemblyOccurrence(int id, CadAssembly assembly) : base(id, assembly)
        {
        }
    }

    public class CadMesh : ICadMesh
    {
        public bool DoubleSided { get; set; }
        public List<ICadFace> Faces { get; } = new List<ICadFace>();

        public IEnumerable<ICadFace> GetFaces()
        {
            return this.Faces;
        }
    }

    public class CadFace : ICadFace
    {
        public int FacePid { get; set; }
        public Color4f RealColor { get; set; }
        public List<Vector3d> TriangleVertices { get; } = new List<Vector3d>();
    }

    public class CadChildOccurrence : CadEntity, ICadChildOccurrence
    {
        public int OwnerComponentId { get; set; }
    }

    public class CadGdt : CadEntity, ICadGdt
    {
        public List<ICadGdtAssociation> GdtAssociations { get; } = new List<ICadGdtAssociation>();
    }

    public class CadGdtAssociation : ICadGdtAssociation
    {
        public EntityType EntityType { get; set; }
        public int EntityId { get; set; }
        public int ParentId { get; set; }
        public int[] OccurrenceBreadcrumb { get; set; }
    }

    public class CadGdtOccurrence : CadChildOccurrence, ICadGdtOccurrence
    {
        public ICadGdt Gdt { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsAnnotation3D { get; set; }
        public ICadDocument OwnerCadDoc { get; set; }
    }

    public class CadSupplementalGeometry : CadEntity, ICadSupplementalGeometry
    {
    }

    public class CadSupplementalGeometryOccurrence : CadChildOccurrence, ICadSupplementalGeometryOccurrence
    {
        public ICadSupplementalGeometry SupplementalGeometry { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class CadOverlayTextBoxOccurrence : CadChildOccurrence, ICadOverlayTextBoxOccurrence
    {
        public ICadOverlayTextBox OverlayTextBox { get; set; }
    }

    public class CadViewOccurrence : CadChildOccurrence, ICadViewOccurrence
    {
    }
}
