/*
 * Keeps one process-wide set of per-channel calibration parameters and the currently selected
 * channel, created lazily on first access to Instance. The constructor makes two channels with
 * types 0 and 1, and Initial rebuilds the list only when the requested count differs. Selection
 * changes publish a ChannelSelectedChangedEvent before the property notification.
 */
using ZallavoFramework.Core.Common;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Extends;
using Stylet;
using Zallavo.SemiFramework.WaferCalibration.Event;
using System.Xml.Serialization;
using SemiTermDef = Zallavo.SemiFramework.DefaultConfig.SemiTermDef;

namespace Zallavo.SemiFramework.WaferCalibration.Parameter
{
    /// <summary>
    /// Wafer 校正同步  外部调用时，使用 WaferChannelCalibrationParameter 即可，针对每个channel 的数据，使用 WaferChannelCalibrationParameter.ChannelCalibrationList 获得
    /// </summary>
    public class WaferChannelCalibrationParameter : ViewModelBase
    {
        private static readonly object syncRoot = new object();
        /// <summary>
        /// volatile together with the second null check inside the lock ensures concurrent first
        /// reads create only one instance.
        /// </summary>
        private static volatile WaferChannelCalibrationParameter instance;
        public static WaferChannelCalibrationParameter Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new WaferChannelCalibrationParameter();
                        }
                    }
                }
                return instance;
            }
        }

        private ObservableCollectionExtension<ChannelCalibrationParameter> _channelCalibrationList = new ObservableCollectionExtension<ChannelCalibrationParameter>();
        /// <summary>
        /// Wafer 校正Channel参数集合
        /// </summary>
        public ObservableCollectionExtension<ChannelCalibrationParameter> ChannelCalibrationList
        {
            get
            {
                return _channelCalibrationList;
            }
            set
            {
                if (_channelCalibrationList != value)
                {
                    _channelCalibrationList = value;
                    RaisePropertyChanged(nameof(ChannelCalibrationList));
                }
            }
        }

        /// <summary>
        /// Starts as a separate object that is not in ChannelCalibrationList; the teach commands
        /// replace it with the first list entry.
        /// </summary>
        private ChannelCalibrationParameter _selectedChannelCalibrationParameter = new ChannelCalibrationParameter();
        /// <summary>
        /// 当前选中的 ChannelCalibrationParameter
        /// </summary>
        public ChannelCalibrationParameter SelectedChannelCalibrationParameter
        {
            get
            {
                return _selectedChannelCalibrationParameter;
            }
            set
            {
                if (_selectedChannelCalibrationParameter != value)
                {
                    _selectedChannelCalibrationParameter = value;
                    // A null aggregator from IoC skips the event, but the property notification
                    // still fires.
                    IoC.Get<IEventAggregator>()?.Publish(new ChannelSelectedChangedEvent(true));
                    RaisePropertyChanged(nameof(SelectedChannelCalibrationParameter));
                }
            }
        }

        [XmlIgnore]
        public WaferAlignParameter WaferAlignParameter { set { } }
        [XmlIgnore]
        public WaferChannelListItem WaferChannelList { set { } }

        public WaferChannelCalibrationParameter()
        {
            ChannelCalibrationList.Clear();
            for (int i = 0; i < 2; i++)
            {
                ChannelCalibrationParameter channel = new ChannelCalibrationParameter();
                channel.ChannelType = (SemiTermDef.EChannelType)i;
                ChannelCalibrationList.Add(channel);
            }
        }

        /// <summary>
        /// The same channelNum as the current count leaves channels and selection untouched. A
        /// different count, such as 2 to 3, clears the list and sets a fresh selection that is not
        /// in the list, which publishes the change event. It then adds channels with types 0, 1 and
        /// 2.
        /// </summary>
        public void Initial(int channelNum = 2)
        {
            if (channelNum != this.ChannelCalibrationList.Count)
            {
                this.ChannelCalibrationList.Clear();
                this.SelectedChannelCalibrationParameter = new ChannelCalibrationParameter();
                for (int i = 0; i < channelNum; i++)
                {
                    ChannelCalibrationParameter channel = new ChannelCalibrationParameter();
                    channel.ChannelType = (SemiTermDef.EChannelType)i;
                    this.ChannelCalibrationList.Add(channel);
                }
            }
        }

    }
}
