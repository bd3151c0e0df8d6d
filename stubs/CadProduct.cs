// Stand-in for the CAD host's framework: the product, which answers every look-up from the
// entities it was given (the occurrence tree under its root, its components, GDTs, overlay text
// boxes and views).
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.Documents
{
    public class CadProduct : ICadProduct
    {
        public ICadComponentOccurrence RootOccurrence { get; set; }
        public ICadComponent RootComponentForExport { get; set; }
        public List<CadComponent> Components { get; } = new List<CadComponent>();
        public List<ICadOverlayTextBoxOccurrence> OverlayTextBoxes { get; } = new List<ICadOverlayTextBoxOccurrence>();
        public List<ICadGdtOccurrence> GdtAnnotations { get; } = new List<ICadGdtOccurrence>();
        public List<ICadViewOccurrence> Views { get; } = new List<ICadViewOccurrence>();

        private static IEnumerable<ICadComponentOccurrence> Tree(ICadComponentOccurrence occurrence)
        {
            if (occurrence == null)
            {
                return Enumerable.Empty<ICadComponentOccurrence>();
            }
            var assembly = occurrence as ICadAssemblyOccurrence;
            var children = assembly != null ? assembly.Children : new List<ICadComponentOccurrence>();
            return new[] { occurrence }.Concat(children.SelectMany(Tree));
        }

        private IEnumerable<ICadChildOccurrence> ChildOccurrences()
        {
            return this.GdtAnnotations.Cast<ICadChildOccurrence>()
                .Concat(this.OverlayTextBoxes)
                .Concat(this.Views)
                .Concat(Tree(this.RootOccurrence).SelectMany(occurrence => occurrence.SupplementalGeometryNodes));
        }

        private IEnumerable<ICadPartOccurrence> PartOccurrences(int partId)
        {
            var part = this.PartById(partId);
            return part != null ? part.Occurrences.OfType<ICadPartOccurrence>() : Enumerable.Empty<ICadPartOccurrence>();
        }

        private static IEnumerable<ICadFace> Faces(ICadPartOccurrence occurrence)
        {
            var mesh = occurrence.GetSharableMesh();
            return mesh != null ? mesh.GetFaces() : Enumerable.Empty<ICadFace>();
        }

        public ICadEntity EntityById(int id)
        {
            return Tree(this.RootOccurrence).Cast<ICadEntity>()
                .Concat(this.ChildOccurrences())
                .Concat(this.Components)
                .FirstOrDefault(entity => entity.Id == id);
        }

        public ICadComponentOccurrence OccurrenceById(int id)
        {
            return Tree(this.RootOccurrence).FirstOrDefault(occurrence => occurrence.Id == id);
        }

        public ICadChildOccurrence ChildOccurrenceById(int id)
        {
            return this.ChildOccurrences().FirstOrDefault(occurrence => occurrence.Id == id);
        }

        public ICadGdtOccurrence GetGdtOccurrenceById(int id)
        {
            return this.GdtAnnotations.FirstOrDefault(occurrence => occurrence.Id == id);
        }

        public ICadSupplementalGeometryOccurrence GetSupplementalGeometryOccurrenceById(int id)
        {
            return this.ChildOccurrenceById(id) as ICadSupplementalGeometryOccurrence;
        }

        public ICadComponent ComponentById(int id)
        {
            return this.Components.FirstOrDefault(component => component.Id == id);
        }

        public ICadAssembly AssemblyById(int id)
        {
            return this.ComponentById(id) as ICadAssembly;
        }

        public ICadPart PartById(int id)
        {
            return this.ComponentById(id) as ICadPart;
        }

        /// <summary>
        /// The occurrences of a component, else the occurrence with that id or the part
        /// occurrences whose part holds a body with that id.
        /// </summary>
        public IEnumerable<ICadComponentOccurrence> GetOccurrencesForEntity(int entityId)
        {
            var component = this.ComponentById(entityId);
            if (component != null)
            {
                return component.Occurrences;
            }
            return Tree(this.RootOccurrence).Where(occurrence => occurrence.Id == entityId
                || (occurrence is ICadPartOccurrence part && part.ReferencedPart.Bodies.Any(body => body.Id == entityId)));
        }

        /// <summary>
        /// Follows the occurrence ids from the root down.
        /// </summary>
        public ICadComponentOccurrence OccurrenceByBreadcrumb(int[] breadcrumb)
        {
            if (breadcrumb == null || breadcrumb.Length == 0 || this.RootOccurrence == null || this.RootOccurrence.Id != breadcrumb[0])
            {
                return null;
            }
            var occurrence = this.RootOccurrence;
            foreach (var id in breadcrumb.Skip(1))
            {
                var assembly = occurrence as ICadAssemblyOccurrence;
                occurrence = assembly != null ? assembly.Children.FirstOrDefault(child => child.Id == id) : null;
                if (occurrence == null)
                {
                    return null;
                }
            }
            return occurrence;
        }

        /// <summary>
        /// The entity inside the parent component: the component itself, which a body of it also
        /// resolves to, one of its other entities, or a supplemental geometry node of one of its
        /// occurrences.
        /// </summary>
        public ICadEntity FindEntityByCoreEntityId(ICadGdtAssociation association)
        {
            var component = this.Components.FirstOrDefault(c => c.Id == association.ParentId);
            if (component == null)
            {
                return null;
            }
            var part = component as ICadPart;
            if (component.Id == association.EntityId || (part != null && part.Bodies.Any(body => body.Id == association.EntityId)))
            {
                return component;
            }
            return component.Entities.Concat(component.Occurrences.SelectMany(occurrence => occurrence.SupplementalGeometryNodes))
                .FirstOrDefault(entity => entity.Id == association.EntityId);
        }

        public ICadFace FindFaceByCoreEntityId(ICadGdtAssociation association)
        {
            return this.PartOccurrences(association.ParentId).SelectMany(Faces).FirstOrDefault(face => face.FacePid == association.EntityId);
        }

        public IEnumerable<ICadPartOccurrence> FindFacePartOccurrencesByCoreEntityId(ICadGdtAssociation association)
        {
            return this.PartOccurrences(association.ParentId).Where(occurrence => Faces(occurrence).Any(face => face.FacePid == association.EntityId));
        }

        public ICadEntity FindEdgeCurveByCoreEntityId(ICadGdtAssociation association)
        {
            var part = this.PartById(association.ParentId) as CadComponent;
            return part != null ? part.Entities.FirstOrDefault(entity => entity.Id == association.EntityId) : null;
        }

        public IEnumerable<ICadPartOccurrence> FindEdgePartOccurrencesByCoreEntityId(ICadGdtAssociation association)
        {
            return this.FindEdgeCurveByCoreEntityId(association) != null ? this.PartOccurrences(association.ParentId) : Enumerable.Empty<ICadPartOccurrence>();
        }
    }
}
