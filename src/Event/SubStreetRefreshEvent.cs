/*
 * Carries one integer count as EventArgs; the constructor stores it without any range check, so
 * zero or negative counts reach handlers unchanged.
 */
using System;

namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    public class SubStreetRefreshEvent : EventArgs
    {
        private int _subStreetCount;
        public int SubStreetCount
        {
            get { return _subStreetCount; }
            set { _subStreetCount = value; }
        }

        public SubStreetRefreshEvent(int subStreetCount)
        {
            _subStreetCount = subStreetCount;
        }
    }
}
