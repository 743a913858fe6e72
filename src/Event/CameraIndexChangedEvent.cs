namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    /// <summary>
    /// 相机对焦滑动栏改变时触发
    /// </summary>
    public class CameraIndexChangedEvent
    {
        /// <summary>
        /// 当前相机X轴坐标
        /// </summary>
        public double CameraXIndex
        {
            // Despite the Index name, these carry the camera X and Y coordinates published when
            // the focus slider changes.
            get => _cameraXIndex;
            set => _cameraXIndex = value;
        }

        /// <summary>
        /// 当前相机Y轴坐标
        /// </summary>
        public double CameraYIndex
        {
            get => _cameraYIndex;
            set => _cameraYIndex = value;
        }

        /// <summary>
        /// 当前相机X轴索引
        /// </summary>
        private double _cameraXIndex = 0;

        /// <summary>
        /// 当前相机Y轴索引
        /// </summary>
        private double _cameraYIndex = 0;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="cameraXIndex"></param>
        /// <param name="cameraYIndex"></param>
        public CameraIndexChangedEvent(double cameraXIndex, double cameraYIndex)
        {
            this._cameraXIndex = cameraXIndex;
            this._cameraYIndex = cameraYIndex;
        }
    }
}
