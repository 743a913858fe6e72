/*
 * Event arguments derived from EventArgs that carry one boolean, the new IsMutiSizeCut value. The
 * constructor sets it, and Value exposes it.
 */
using System;

namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    /// <summary>
    /// IsMutiSizeCut变化触发的事件
    /// </summary>
    public class IsMutiSizeCutValueChangeEvent : EventArgs
    {
        /// <summary>
        /// 值
        /// </summary>
        private bool _value;

        public bool Value { get => _value; set => _value = value; }

        public IsMutiSizeCutValueChangeEvent(bool isMutiSizeCut)
        {
            this._value = isMutiSizeCut;
        }
    }
}
