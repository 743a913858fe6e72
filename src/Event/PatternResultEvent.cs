/*
 * Event message carrying an image identification result. The constructor stores a clone of the
 * given result.
 */
using Zallavo.SemiFramework.DefaultConfig.Vision;

namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    public class PatternResultEvent
    {
        /// <summary>
        /// 图形识别结果
        /// </summary>
        private ImageIdentificationResult _result;

        /// <summary>
        /// Assigning Result later skips the clone and keeps the object as given.
        /// </summary>
        public ImageIdentificationResult Result { get => _result; set => _result = value; }

        public PatternResultEvent(ImageIdentificationResult result)
        {
            this._result = result.Clone();
        }
    }
}
