/*
 * Carries a channel type and a step value as EventArgs. Both are settable, so a handler can change
 * them after the event is raised.
 */
using System;

namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    public class WaferStepAdjustEvent : EventArgs
    {
        /// <summary>
        /// This default-value initializer is always overwritten, since the only constructor assigns
        /// the channel.
        /// </summary>
        private Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EChannelType _currentWaferChannel = default(Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EChannelType);
        public Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EChannelType CurrentWaferChannel
        {
            get { return _currentWaferChannel; }
            set { _currentWaferChannel = value; }
        }

        /// <summary>
        /// The step is not checked for range or sign.
        /// </summary>
        private double _step;
        public double Step
        {
            get { return _step; }
            set { _step = value; }
        }

        public WaferStepAdjustEvent(Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EChannelType currentWaferChannel, double step)
        {
            _currentWaferChannel = currentWaferChannel;
            _step = step;
        }
    }
}
