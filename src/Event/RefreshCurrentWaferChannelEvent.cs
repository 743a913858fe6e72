/*
 * Carries one channel-type value as EventArgs. The constructor sets it, but the public setter lets
 * any holder replace it afterwards, so a handler sees the value last assigned rather than
 * necessarily the one first raised.
 */
using System;

namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    public class RefreshCurrentWaferChannelEvent : EventArgs
    {
        private Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EChannelType _currentWaferChannel;
        public Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EChannelType CurrentWaferChannel
        {
            get { return _currentWaferChannel; }
            set { _currentWaferChannel = value; }
        }

        public RefreshCurrentWaferChannelEvent(Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EChannelType currentWaferChannel)
        {
            _currentWaferChannel = currentWaferChannel;
        }
    }
}
