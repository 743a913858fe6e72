/*
 * Holds an index and an X/Y position. Each property setter raises a change notification for
 * binding, while the three-argument constructor sets the fields directly and raises none.
 */
using Stylet;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    public class WaferRegionPosInfo : PropertyChangedBase
    {
        int _index;
        double _x;
        double _y;
        public int Index { get => _index; set { _index = value; OnPropertyChanged("Index"); } }
        public double X { get => _x; set { _x = value; OnPropertyChanged("X"); } }
        public double Y { get => _y; set { _y = value; OnPropertyChanged("Y"); } }

        public WaferRegionPosInfo() { }
        public WaferRegionPosInfo(int index, double x, double y)
        {
            _index = index;
            _x = x;
            _y = y;
        }
    }
}
