
/*
 * Carries one integer index for a teach reset message; the constructor accepts any value,
 * including negatives.
 */
namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    public class WaferTeachResetEvent
    {
        private int _index;
        public int Index
        {
            get { return _index; }
            set { _index = value; }
        }

        public WaferTeachResetEvent(int index)
        {
            _index = index;
        }
    }
}
