// Stand-in for the CAD host's framework: the recipe (script document) with its 3D annotations
// and command arguments.
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents.Script
{
    public delegate ICadScriptDocument CadScriptRetriever();

    public interface ICadScriptDocument
    {
        IAnnotation3d FindAnnotation3DFromGdtNode(ICadGdtOccurrence gdtNode);
        object GetCommandArgByActionId(int actionId);
    }

    public interface IAnnotation3d
    {
        Vector3d TextLocation { get; }
        Vector3d TextBoxVertex0 { get; }
        Vector3d TextBoxVertex1 { get; }
        Vector3d TextBoxVertex2 { get; }
        Vector3d TextBoxVertex3 { get; }
        Vector3d AnnotationPlaneNormal { get; }
        Vector3d AnnotationPlaneUpDirection { get; }
    }

    public class Annotation3d : IAnnotation3d
    {
        public Vector3d TextLocation { get; set; } = new Vector3d(0, 0, 0);
        public Vector3d TextBoxVertex0 { get; set; } = new Vector3d(0, 0, 0);
        public Vector3d TextBoxVertex1 { get; set; } = new Vector3d(0, 0, 0);
        public Vector3d TextBoxVertex2 { get; set; } = new Vector3d(0, 0, 0);
        public Vector3d TextBoxVertex3 { get; set; } = new Vector3d(0, 0, 0);
        public Vector3d AnnotationPlaneNormal { get; set; } = new Vector3d(0, 0, 0);
        public Vector3d AnnotationPlaneUpDirection { get; set; } = new Vector3d(0, 0, 0);
    }

    public class Annotation3dEditData
    {
        public IAnnotation3d Annotation { get; private set; }
        public bool IsNew { get; private set; }

        public Annotation3dEditData(IAnnotation3d annotation, bool isNew)
        {
            this.Annotation = annotation;
            this.IsNew = isNew;
        }
    }

    /// <summary>
    /// Answers from the annotations it holds by GDT occurrence id, and the command arguments by
    /// action id.
    /// </summary>
    public class CadScriptDocument : ICadScriptDocument
    {
        public Dictionary<int, IAnnotation3d> Annotations { get; } = new Dictionary<int, IAnnotation3d>();
        public Dictionary<int, object> CommandArgs { get; } = new Dictionary<int, object>();

        public IAnnotation3d FindAnnotation3DFromGdtNode(ICadGdtOccurrence gdtNode)
        {
            IAnnotation3d annotation;
            return gdtNode != null && this.Annotations.TryGetValue(gdtNode.Id, out annotation) ? annotation : null;
        }

        public object GetCommandArgByActionId(int actionId)
        {
            object commandArg;
            return this.CommandArgs.TryGetValue(actionId, out commandArg) ? commandArg : null;
        }
    }
}

namespace Selmevex.Core.Framework.CommandSets
{
    public interface IAddCharmCmdArgs
    {
    }

    public class AddCharmCmdArgs : IAddCharmCmdArgs
    {
    }
}
