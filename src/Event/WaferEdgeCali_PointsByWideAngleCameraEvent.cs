/*
 * Bundles an edge measurement result: a centre in real and pixel form, a radius, and the edge
 * points in pixels. It is a plain class rather than an EventArgs, and every member stays settable
 * after construction.
 */
using System.Collections.Generic;
using System.Windows;

namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    public class WaferEdgeCali_PointsByWideAngleCameraEvent
    {
        /// <summary>
        /// The empty list is only a starting value; the constructor always replaces it with the
        /// caller's list, so a null argument leaves this property null.
        /// </summary>
        private List<Point> _edgePointPixelList = new List<Point>();
        /// <summary>
        /// 晶元边缘点列表
        /// </summary>
        public List<Point> EdgePointPixelList
        {
            get { return _edgePointPixelList; }
            set { _edgePointPixelList = value; }
        }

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
        /// <summary>
        /// 关键！晶元的坐标系中心
        /// </summary>
        public Point CenterReal
        {
            get { return _centerReal; }
            set { _centerReal = value; }
        }

        private Point _centerPixel = new Point();
        /// <summary>
        /// 晶元的图像中心
        /// </summary>
        public Point CenterPixel
        {
            get { return _centerPixel; }
            set { _centerPixel = value; }
        }

        /// <summary>
        /// The points are value types and are copied in, but the list is stored by reference, so
        /// later edits to the caller's list show up here.
        /// </summary>
        public WaferEdgeCali_PointsByWideAngleCameraEvent(
            Point centerReal, Point centerPixel, double radius, List<Point> edgePointPixelList)
        {
            _centerReal = centerReal;
            _centerPixel = centerPixel;
            _radius = radius;
            _edgePointPixelList = edgePointPixelList;
        }
    }
}
