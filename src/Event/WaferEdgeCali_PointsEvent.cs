/*
 * Bundles one set of edge points held in three forms (real, ruler and pixel lists) together with
 * an integer Index. No member checks that the three lists match in length or order, or that Index
 * lies in any range.
 */
using System.Collections.Generic;
using System.Windows;

namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    public class WaferEdgeCali_PointsEvent
    {
        private List<Point> _realEdgePointList = new List<Point>();
        /// <summary>
        /// 晶元边缘点列表
        /// </summary>
        public List<Point> RealEdgePointList
        {
            get { return _realEdgePointList; }
            set { _realEdgePointList = value; }
        }

        private List<Point> _rulerEdgePointList = new List<Point>();
        /// <summary>
        /// 晶元边缘点列表
        /// </summary>
        public List<Point> RulerEdgePointList
        {
            get { return _rulerEdgePointList; }
            set { _rulerEdgePointList = value; }
        }

        private int _index = 0;
        public int Index
        {
            get { return _index; }
            set { _index = value; }
        }

        private List<Point> _edgePointPixelList = new List<Point>();
        /// <summary>
        /// 晶元边缘点列表
        /// </summary>
        public List<Point> EdgePointPixelList
        {
            get { return _edgePointPixelList; }
            set { _edgePointPixelList = value; }
        }

        /// <summary>
        /// Each list argument replaces its field's empty default by reference, not by copy. Passing
        /// null makes that property null, and the caller's later changes to a list appear here.
        /// </summary>
        public WaferEdgeCali_PointsEvent(int index, List<Point> realEdgePointList, List<Point> rulerEdgePointList, List<Point> edgePointPixelList)
        {
            _index = index;
            _realEdgePointList = realEdgePointList;
            _rulerEdgePointList = rulerEdgePointList;
            _edgePointPixelList = edgePointPixelList;
        }
    }
}
