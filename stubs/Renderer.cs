// Stand-in for the CAD host's framework: the renderer side that the host drives a render target
// through, its settings and enums, and the test process that swaps the browser.
using System.Collections.Generic;
using System.Drawing;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework
{
    /// <summary>
    /// What the host calls on its render target at start-up.
    /// </summary>
    public interface IRenderer
    {
        void SetSelectionColor(Color color);
        void SetAssociationColor(Color color);
        void SetQueryColor(Color color);
        void SetCrossSectionCapColor(Color color);
        void SetPlacementWidgetSize(int sizeInPercent);
        void CompassAxisLabel(List<Vector3d> compassAxisLabelTriangleData, string compassAxisLabel, int axisId);
        void SetRenderSettings(RenderSettings renderSettings);
        void BuildScene(ICadDocument cadDocument);
        int HighlightObject(int inObjectId, EHighlightMode inHighlightMode, EHighlightStyle inHighlightStyle, ICadProduct product);
    }

    public interface ICameraSettings
    {
        EViewProjectionMode Projection { get; }
        float FieldOfView { get; }
        Vector3d Position { get; }
        Vector3d UpVector { get; }
        Vector3d ViewDirection { get; }
        double ClipX { get; }
        double ClipY { get; }
        float WindowSize { get; }
        float TargetDistance { get; }
    }

    public interface INamedView : ICameraSettings
    {
    }

    public class CameraSettings : ICameraSettings
    {
        public EViewProjectionMode Projection { get; set; }
        public float FieldOfView { get; set; }
        public Vector3d Position { get; set; }
        public Vector3d UpVector { get; set; }
        public Vector3d ViewDirection { get; set; }
        public double ClipX { get; set; }
        public double ClipY { get; set; }
        public float WindowSize { get; set; }
        public float TargetDistance { get; set; }
    }

    public class NamedView : CameraSettings, INamedView
    {
    }

    /// <summary>
    /// The six faces of the cross-section box; every array comes filled.
    /// </summary>
    public class BoxClippingPlaneInfo
    {
        public bool[] enabled = new bool[6];
        public Vector3d[] v0 = NewVectors();
        public Vector3d[] v1 = NewVectors();
        public Vector3d[] v2 = NewVectors();
        public Vector3d[] v3 = NewVectors();
        public Matrix4x4[] transform = NewMatrices();
        public Matrix4x4[] placement = NewMatrices();
        public Matrix4x4[] coordinateSystem = NewMatrices();
        public List<int> disabledClippingOccurrenceIds = new List<int>();
        public int primaryClippingPlane;
        public float margin;

        private static Vector3d[] NewVectors()
        {
            var vectors = new Vector3d[6];
            for (var i = 0; i < 6; i++)
            {
                vectors[i] = new Vector3d(0, 0, 0);
            }
            return vectors;
        }

        private static Matrix4x4[] NewMatrices()
        {
            var matrices = new Matrix4x4[6];
            for (var i = 0; i < 6; i++)
            {
                matrices[i] = new Matrix4x4();
            }
            return matrices;
        }
    }

    public enum ERenderMode
    {
        kSCREEN,
        kIMAGE
    }

    public enum CameraMode
    {
        kORBIT,
        kWALK
    }

    public enum EViewProjectionMode
    {
        kPERSPECTIVE,
        kORTHOGRAPHIC
    }

    public enum EHideFlag
    {
        kVISIBLE,
        kHIDDEN
    }

    public enum EHideShowMode
    {
        kSHOW,
        kHIDE
    }

    public enum EHighlightMode
    {
        kOFF,
        kON
    }

    public enum EHighlightStyle
    {
        kSELECTION,
        kASSOCIATION,
        kQUERY
    }

    public enum EUpdateSceneMode
    {
        kUpdateOccurrence,
        kUpdateColors,
        kUpdateColorsAndFaces,
        kAddOccurrence,
        kRemoveOccurrence,
        kUpdateTransform,
        kUpdateViewColors
    }

    public interface ITestBrowserExternalProcessRenderTarget
    {
        void BrowserExternalProcessReplaceInstance(TestBrowserExternalProcessManager.BrowserExternalProcessPort port);
        void SetBrowser(IBrowserRenderer browser);
    }

    public interface ITestBrowserExternalProcessRenderTargetFactory
    {
        void BrowserExternalProcessReplaceInstance(TestBrowserExternalProcessManager.BrowserExternalProcessPort port, ITestBrowserExternalProcessRenderTarget target);
    }

    /// <summary>
    /// Hands the target a new browser, as a freshly started browser process on the port would be:
    /// ready.
    /// </summary>
    public class TestBrowserExternalProcessRenderTargetFactory : ITestBrowserExternalProcessRenderTargetFactory
    {
        public void BrowserExternalProcessReplaceInstance(TestBrowserExternalProcessManager.BrowserExternalProcessPort port, ITestBrowserExternalProcessRenderTarget target)
        {
            target.SetBrowser(new RecordingBrowser() { Ready = true });
        }
    }

    public static class TestBrowserExternalProcessManager
    {
        public static ITestBrowserExternalProcessRenderTarget RenderTarget { get; private set; }

        public static void SetTestBrowserExternalProcessRenderTarget(ITestBrowserExternalProcessRenderTarget target)
        {
            RenderTarget = target;
        }

        public class BrowserExternalProcessPort
        {
            public int Port { get; set; }
        }
    }
}

namespace Selmevex.Core.Framework.Utility
{
    public enum RenderMode
    {
        kTRANSPARENT,
        kOPAQUE
    }

    public class RenderSettings
    {
        public bool Wireframe { get; set; }
        public bool Transparent { get; set; }
    }
}

namespace Selmevex.Core.Framework.Primitives
{
    public enum ReducedPointFont
    {
        kSMALL,
        kLARGE
    }
}
