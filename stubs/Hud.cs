// Stand-in for the CAD host's framework: overlay text boxes and the data the render target
// copies out of one.
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Hud
{
    public interface ICadOverlayTextBox
    {
        string TextBoxBoxType { get; }
        string TextBoxLeaderLineType { get; }
        string TextBoxBorderWidth { get; }
        string TextBoxBorderColor { get; }
        string TextBoxBackgroundColor { get; }
        bool HasLeaderLineStart { get; }
        Vector3d LeaderLineStart { get; }
        Vector3d LeaderLineEnd { get; }
        float TextBoxWidth { get; }
        string RichText { get; }
    }

    public class CadOverlayTextBox : ICadOverlayTextBox
    {
        public string TextBoxBoxType { get; set; }
        public string TextBoxLeaderLineType { get; set; }
        public string TextBoxBorderWidth { get; set; }
        public string TextBoxBorderColor { get; set; }
        public string TextBoxBackgroundColor { get; set; }
        public bool HasLeaderLineStart { get; set; }
        public Vector3d LeaderLineStart { get; set; }
        public Vector3d LeaderLineEnd { get; set; }
        public float TextBoxWidth { get; set; }
        public string RichText { get; set; }
    }

    public class OverlayTextBoxData
    {
        public int occurrenceId;
        public string textBoxBoxType;
        public string textBoxLeaderLineType;
        public string textBoxBorderWidth;
        public string textBoxBorderColor;
        public string textBoxBackgroundColor;
        public bool hasLeaderLine3dAnchorPoint;
        public Vector3d leaderLine3dAnchorPoint;
        public Vector3d end;
        public float width;
        public string richText;
    }
}
