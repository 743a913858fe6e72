/*
 * Message object holding one flag that tells receivers whether the channel selection changed. The
 * constructor sets the flag, and the property reads or overwrites it.
 */
using Stylet;

namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    /// <summary>
    /// 通道选择改变事件
    /// </summary>
    public class ChannelSelectedChangedEvent
    {
        /// <summary>
        /// 通道是否改变
        /// </summary>
        public bool IsChanged
        {
            get
            {
                return _isChanged;
            }

            set
            {
                // The setter stores the value and raises no change notification.
                _isChanged = value;
            }
        }

        /// <summary>
        /// 通道是否改变
        /// </summary>
        private bool _isChanged = false;

        /// <summary>
        /// 通道选择改变事件的构造函数
        /// </summary>
        /// <param name="isChanged">通道是否改变</param>
        public ChannelSelectedChangedEvent(bool isChanged)
        {
            this._isChanged = isChanged;
        }
    }
}
