/*
 * Pairs two lists of edge points from point-by-point measurement, one in absolute coordinates and
 * one in image pixels. Nothing ties the two lists together, so matching their lengths and order is
 * left to whoever builds the message.
 */
using System.Collections.Generic;
using System.Windows;

namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    public class WaferEdgeInspectByPointEvent
    {
        private List<Point> _edgeRulerPoints = new List<Point>();
        /// <summary>
        /// 逐点测量时的晶元边缘点们（绝对坐标系下）
        /// </summary>
        public List<Point> EdgeRulerPoints
        {
            get { return _edgeRulerPoints; }
            set { _edgeRulerPoints = value; }
        }

        private List<Point> _edgePixelPoints = new List<Point>();
        /// <summary>
        /// 逐点测量时的晶元边缘点们（图像坐标系下）
        /// </summary>
        public List<Point> EdgePixelPoints
        {
            get { return _edgePixelPoints; }
            set { _edgePixelPoints = value; }
        }

        /// <summary>
        /// Both lists are kept by reference; a null argument replaces the empty default with null.
        /// </summary>
        public WaferEdgeInspectByPointEvent(List<Point> edgeRulerPoints, List<Point> edgePixelPoints)
        {
            _edgeRulerPoints = edgeRulerPoints;
            _edgePixelPoints = edgePixelPoints;
        }
    }
}
