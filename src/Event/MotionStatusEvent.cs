namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    /// <summary>
    /// 运动状态发布事件
    /// </summary>
    public class MotionStatusEvent
    {
        /// <summary>
        /// 运动是否启动
        /// </summary>
        private bool _isStart;

        /// <summary>
        /// 运动是否完成
        /// </summary>
        private bool _isFinish;

        /// <summary>
        /// 运动是否启动
        /// </summary>
        public bool IsStart { get => _isStart; set => _isStart = value; }

        /// <summary>
        /// 运动是否完成
        /// </summary>
        public bool IsFinish { get => _isFinish; set => _isFinish = value; }

        public MotionStatusEvent(bool isStart, bool isFinished)
        {
            this._isStart = isStart;
            this._isFinish = isFinished;
        }
    }
}
