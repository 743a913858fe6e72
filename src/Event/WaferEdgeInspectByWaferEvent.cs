/*
 * Carries the same four values as the wide-angle camera edge message (real centre, pixel centre,
 * radius and pixel edge points) for edge inspection while polling for the notch.
 */
using System.Collections.Generic;
using System.Windows;

namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    /// <summary>
    /// 晶圆边缘检测消息（缺口轮询时）
    /// </summary>
    public class WaferEdgeInspectByWaferEvent
    {
        private List<Point> _edgePointPixelList = new List<Point>();
        public List<Point> EdgePointPixelList
        {
            get { return _edgePointPixelList; }
            set { _edgePointPixelList = value; }
        }

        /// <summary>
        /// Zero is only the field default; the constructor always replaces it, and no check rejects
        /// a zero or negative radius.
        /// </summary>
        private double _radius = 0;
        /// <summary>
        /// 晶元半径
        /// </summary>
        public double Radius
        {
            get { return _radius; }
            set { _radius = value; }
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
        /// The points are copied by value, but the list is stored by reference, so the caller's
        /// later changes to it show here.
        /// </summary>
        public WaferEdgeInspectByWaferEvent(Point centerReal, Point centerPixel, double radius, List<Point> edgePointPixelList)
        {
            _centerReal = centerReal;
            _centerPixel = centerPixel;
            _radius = radius;
            _edgePointPixelList = edgePointPixelList;
        }
    }
}
