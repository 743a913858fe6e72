/*
 * Bundles a real and a pixel centre, the edge points in pixels and a test flag for edge inspection
 * run piece by piece. All members stay settable after construction.
 */
using System.Collections.Generic;
using System.Windows;

namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    /// <summary>
    /// 晶圆边缘检测消息（传入分别检测时）
    /// </summary>
    public class WaferEdgeInspectByFragmentEvent
    {
        private List<Point> _edgePointPixelList = new List<Point>();
        public List<Point> EdgePointPixelList
        {
            get { return _edgePointPixelList; }
            set { _edgePointPixelList = value; }
        }

        private Point _centerReal = new Point();
        public Point CenterReal
        {
            get { return _centerReal; }
            set { _centerReal = value; }
        }

        private Point _centerPixel = new Point();
        public Point CenterPixel
        {
            get { return _centerPixel; }
            set { _centerPixel = value; }
        }

        /// <summary>
        /// The true initializer never survives construction, because the only constructor always
        /// assigns the caller's flag.
        /// </summary>
        private bool _isInspectTest = true;
        public bool IsInspectTest
        {
            get { return _isInspectTest; }
            set { _isInspectTest = value; }
        }

        /// <summary>
        /// The list is stored by reference, so a null argument leaves the property null rather than
        /// empty, and later edits by the caller show through.
        /// </summary>
        public WaferEdgeInspectByFragmentEvent(Point centerReal, Point centerPixel, List<Point> edgePointPixelList, bool isInspectTest)
        {
            _centerReal = centerReal;
            _centerPixel = centerPixel;
            _edgePointPixelList = edgePointPixelList;
            _isInspectTest = isInspectTest;
        }
    }
}
