namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    /// <summary>
    /// 配方初始化事件
    /// </summary>
    public class RecipeInitialEvent
    {
        /// <summary>
        /// 切割通道数量 
        /// </summary>
        public int ChannelNum
        {
            get => _channelNum;
            set => _channelNum = value;
        }

        /// <summary>
        /// 切割通道数量
        /// </summary>
        private int _channelNum = 0;

        /// <summary>
        /// 配方加载事件构造函数
        /// </summary>
        /// <param name="channelNum"></param>
        public RecipeInitialEvent(int channelNum)
        {
            this._channelNum = channelNum;
        }
    }
}
