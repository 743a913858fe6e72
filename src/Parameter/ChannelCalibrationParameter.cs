/*
 * Exposes, for one selected channel, the high-angle calibration entry and the channel layout entry
 * that belong to it. Both are found by using ChannelType's integer value as an index into lists
 * held by the recipe's open WaferAlignParameter and WaferChannelListItem. The two list properties
 * fetch those objects afresh from the parameter manager on every read, and create and seed
 * defaults when the manager has none or the list is empty. Setting either per-channel property
 * writes the new object back into the same slot, so edits land in the object the manager returned.
 * Set ChannelType before reading the per-channel properties, because it picks the slot.
 */
using ZallavoFramework.Core.Common;
using ZallavoFramework.Core.Interfaces;
using MwFramework.ManagerService;
using Zallavo.SemiFramework.DefaultConfig;
using System.Xml.Serialization;
using SemiTermDef = Zallavo.SemiFramework.DefaultConfig.SemiTermDef;

namespace Zallavo.SemiFramework.WaferCalibration.Parameter
{
    public class ChannelCalibrationParameter : ViewModelBase
    {
        /// <summary>
        /// Cache of the last object returned or assigned. The getter overwrites it on every read,
        /// so it mainly feeds the setter's inequality check.
        /// </summary>
        private WaferAlignParameter _waferAlignParameter = new WaferAlignParameter();

        [XmlIgnore]
        public WaferAlignParameter WaferAlignParameter
        {
            get
            {
                // Every read goes back to the parameter manager instead of trusting the cache, so
                // a recipe opened elsewhere is picked up on the next access. An empty calibration
                // list is seeded through Initial before the object is returned.
                IParamList paras = IoC.Get<IParameterManager>() as IParamList;
                WaferAlignParameter waferAlignParameter = paras.GetRecipeOpenParameter<WaferAlignParameter>()?.Parameter;
                if (waferAlignParameter == null)
                {
                    waferAlignParameter = new WaferAlignParameter();
                }

                if (waferAlignParameter.HighAngleCaliList.HighAngleCalibrationList.Count == 0)
                {
                    waferAlignParameter.Initial();
                }

                _waferAlignParameter = waferAlignParameter;
                return _waferAlignParameter;
            }
            set
            {
                if (_waferAlignParameter != value)
                {
                    IParamList paras = IoC.Get<IParameterManager>() as IParamList;
                    WaferAlignParameter waferAlignParameter = paras.GetRecipeOpenParameter<WaferAlignParameter>()?.Parameter;
                    // The manager's object is not replaced. The value reaches only the cached
                    // field, and only when the manager currently has an open WaferAlignParameter;
                    // otherwise the field becomes null until the next get refills it.
                    if (waferAlignParameter != null)
                    {
                        waferAlignParameter = value;
                    }

                    _waferAlignParameter = waferAlignParameter;
                    RaisePropertyChanged("WaferAlignParameter");
                }
            }
        }

        private WaferChannelListItem _waferChannelList = new WaferChannelListItem();

        [XmlIgnore]
        public WaferChannelListItem WaferChannelList
        {
            get
            {
                IParamList paras = IoC.Get<IParameterManager>() as IParamList;
                // Same fetch-or-create pattern as WaferAlignParameter. An empty channel list is
                // filled by Initial, which by default builds two channels.
                WaferChannelListItem waferChannelListItem = paras.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                if (waferChannelListItem == null)
                {
                    waferChannelListItem = new WaferChannelListItem();
                }

                if (waferChannelListItem.WaferChannelList.Count == 0)
                {
                    waferChannelListItem.Initial();
                }

                _waferChannelList = waferChannelListItem;
                return _waferChannelList;
            }
            set
            {
                if (_waferChannelList != value)
                {
                    IParamList paras = IoC.Get<IParameterManager>() as IParamList;
                    WaferChannelListItem waferChannelListItem = paras.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                    if (waferChannelListItem != null)
                    {
                        waferChannelListItem = value;
                    }

                    _waferChannelList = waferChannelListItem;
                    RaisePropertyChanged("WaferChannelList");
                }
            }
        }


        /// <summary>
        /// Its integer value is the slot index used in both lists. The default is the enum's zero
        /// value, the first slot.
        /// </summary>
        private SemiTermDef.EChannelType _channelType = default(SemiTermDef.EChannelType);

        public SemiTermDef.EChannelType ChannelType
        {
            get => _channelType;
            set
            {
                if (_channelType != value)
                {
                    _channelType = value;
                    RaisePropertyChanged("ChannelType");
                }
            }
        }

        private HighAngleCalibrationParameter _highAngleCalibrationParameter = new HighAngleCalibrationParameter();

        public HighAngleCalibrationParameter HighAngleCalibrationParameter
        {
            get
            {
                // An out-of-range channel type leaves the previously cached entry in place.
                // Example: a type cast to 1 with two entries returns entry [1]; with one entry it
                // returns whatever was cached before.
                if ((int)_channelType < WaferAlignParameter.HighAngleCaliList.HighAngleCalibrationList.Count)
                {
                    _highAngleCalibrationParameter = WaferAlignParameter.HighAngleCaliList.HighAngleCalibrationList[(int)_channelType];
                }

                return _highAngleCalibrationParameter;
            }
            set
            {
                if (_highAngleCalibrationParameter != value)
                {
                    // When the slot is out of range, the new value lives only in this field, and
                    // the getter keeps returning it because the range check stops the list from
                    // overwriting it.
                    _highAngleCalibrationParameter = value;

                    //在可用范围内，让同名参数实时变化
                    if ((int)_channelType < WaferAlignParameter.HighAngleCaliList.HighAngleCalibrationList.Count)
                    {
                        WaferAlignParameter.HighAngleCaliList.HighAngleCalibrationList[(int)_channelType] = _highAngleCalibrationParameter;
                    }
                    RaisePropertyChanged("HighAngleCalibrationParameter");
                }
            }
        }
        private WaferChannelItem _waferChannelItem = new WaferChannelItem();

        public WaferChannelItem WaferChannelItem
        {
            get
            {
                // Example: after Initial's default two channels, a ChannelType cast to 1 yields
                // the second channel, whose Angle Initial set to 90.
                if ((int)_channelType < WaferChannelList.WaferChannelList.Count)
                {
                    _waferChannelItem = WaferChannelList.WaferChannelList[(int)_channelType];
                }

                return _waferChannelItem;
            }
            set
            {
                if (_waferChannelItem != value)
                {
                    _waferChannelItem = value;

                    //在可用范围内，让同名参数实时变化
                    if ((int)_channelType < WaferChannelList.WaferChannelList.Count)
                    {
                        WaferChannelList.WaferChannelList[(int)_channelType] = _waferChannelItem;
                    }
                    RaisePropertyChanged("WaferChannelItem");
                }
            }
        }
    }
}
