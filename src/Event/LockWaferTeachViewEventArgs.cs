/*
 * Event arguments that tell listeners whether the wafer teach view should be locked. The field
 * starts as false, but the only constructor always overwrites it with its argument.
 */
using System;

namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    /// <summary>
    /// 锁定界面参数事件类
    /// </summary>
    public class LockWaferTeachViewEventArgs : EventArgs
    {
        /// <summary>
        /// 是否锁定界面
        /// </summary>
        public bool NeedLockView
        {
            get => _needLockView;
            set
            {
                _needLockView = value;
            }
        }

        /// <summary>
        /// 是否锁定界面
        /// </summary>
        private bool _needLockView = false;

        /// <summary>
        /// 锁定界面参数事件类
        /// </summary>
        public LockWaferTeachViewEventArgs(bool needLockView) : base()
        {
            _needLockView = needLockView;
        }
    }
}
