/*
 * Holds one bindable flag, IsInStillness, which starts true and raises a change notification only
 * when its value actually changes.
 */
using ZallavoFramework.Core.Common;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion
{
    /// <summary>
    /// 自动对焦的时候，通知业务相关的界面，禁用相关控件
    /// </summary>
    public class MotionStatus : ViewModelBase
    {
        private bool _isInStillness = true;

        /// <summary>
        /// 是否处于静止状态
        /// </summary>
        public bool IsInStillness
        {
            get { return _isInStillness; }
            set
            {
                // Equal assignments raise no notification.
                if (_isInStillness != value)
                {
                    _isInStillness = value;
                    this.RaisePropertyChanged("IsInStillness");
                }
            }
        }
    }
}
