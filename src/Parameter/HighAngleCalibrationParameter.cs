/*
 * One high-angle calibration entry: its channel, taught point, camera exposure and gain, model
 * file path, pass limits, street-center offsets, and a list of light values with a selected light.
 * Several getters do more than return a field: AngleLimit and YLimit take their values from
 * SemiConfigParameter whenever the parameter manager supplies it, and OffsetMin and OffsetMax are
 * derived from the open recipe's channel list by ChannelType. Clone and Copy move every property
 * through these public getters and setters, so the derived values are what gets copied. The light
 * list is deep-copied before the selected light index is applied.
 */
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.SemiTermDef;
using Zallavo.SemiFramework.WaferCalibration.Interfaces;
using ZallavoFramework.Core.Common;
using ZallavoFramework.Core.Interfaces;
using MwFramework.Device;
using MwFramework.ManagerService;
using Stylet;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Zallavo.SemiFramework.WaferCalibration.Parameter
{
    public class HighAngleCalibrationParameter : ViewModelBase, IRecipeParameter, ICimHelper
    {
        private EChannelType _channelType = EChannelType.CH1;

        private double _point_x = 0.0;

        private double _point_y = 0.0;

        private int _distanceRate = 80;

        private double _exposure = 137.0;

        private double _gain = 136.0;

        private string _modelFileName = "\\HighAngle\\Model0";

        /// <summary>
        /// The default limits are only returned while no SemiConfigParameter is available;
        /// otherwise the getters overwrite these fields on every read.
        /// </summary>
        private double _angleLimit = 0.0002;

        private double _yLimit = 0.001;

        private int _stepNum = 60;

        private double _xOffsetToStreetCenter = 0.0;

        private double _yOffsetToStreetCenter = 0.0;

        private LightValueListParameter _lightValueList = new LightValueListParameter();

        private LightValueParameter _selectedLightValue = new LightValueParameter();

        private bool _isHighAngleCalculateBaseOnWafer = true;

        private bool _isHighAngleCalculateBaseOnLow = false;

        /// <summary>
        /// Fallback values for OffsetMin and OffsetMax, used only when the open recipe has no
        /// channel list or no channel matching ChannelType.
        /// </summary>
        private double _offsetMin;


        private double _modelPatternMinScore = 0.8;


        /// <summary>
        /// -1 means no light is selected. The SelectedLightIndex setter turns it into 0 as soon as
        /// the light list has entries.
        /// </summary>
        private int _selectedLightIndex = -1;

        /// <summary>
        /// ChannelType is the key OffsetMin and OffsetMax use to find their channel in the recipe.
        /// The list parameter's teach handlers also use its numeric value as an index.
        /// </summary>
        [CimIgnore]
        public EChannelType ChannelType
        {
            get
            {
                return this._channelType;
            }
            set
            {
                if (this._channelType != value)
                {
                    this._channelType = value;
                    base.RaisePropertyChanged("ChannelType");
                }
            }
        }

        public double Point_X
        {
            get
            {
                return this._point_x;
            }
            set
            {
                if (this._point_x != value)
                {
                    this._point_x = value;
                    base.RaisePropertyChanged("Point_X");
                }
            }
        }

        public double Point_Y
        {
            get
            {
                return this._point_y;
            }
            set
            {
                if (this._point_y != value)
                {
                    this._point_y = value;
                    base.RaisePropertyChanged("Point_Y");
                }
            }
        }

        /// <summary>
        /// The getter returns 80 whatever was set. The setter only updates the backing field and
        /// raises the notification, and Clone and Copy therefore always carry 80.
        /// </summary>
        public int DistanceRate
        {
            get
            {
                return 80;
            }
            set
            {
                if (this._distanceRate != value)
                {
                    this._distanceRate = value;
                    base.RaisePropertyChanged("DistanceRate");
                }
            }
        }

        public double Exposure
        {
            get
            {
                return this._exposure;
            }
            set
            {
                if (this._exposure != value)
                {
                    this._exposure = value;
                    base.RaisePropertyChanged("Exposure");
                }
            }
        }

        public double Gain
        {
            get
            {
                return this._gain;
            }
            set
            {
                if (this._gain != value)
                {
                    this._gain = value;
                    base.RaisePropertyChanged("Gain");
                }
            }
        }

        [CimIgnore]
        public string ModelFileName
        {
            get
            {
                return this._modelFileName;
            }
            set
            {
                if (this._modelFileName != value)
                {
                    this._modelFileName = value;
                    base.RaisePropertyChanged("ModelFileName");
                }
            }
        }

        /// <summary>
        /// Every read looks up SemiConfigParameter and, when it exists, overwrites _angleLimit with
        /// the configured AngleLimit. A value assigned through the setter is therefore only
        /// returned while that configuration is unavailable.
        /// </summary>
        public double AngleLimit
        {
            get
            {
                IParamList paramList = IoC.Get<IParameterManager>() as IParamList;
                if (paramList != null)
                {
                    var item = paramList.GetParameter<SemiConfigParameter>();
                    if (item != null)
                    {
                        _angleLimit = item.SemiConfigItem.AngleLimit;
                    }
                }
                return _angleLimit;
            }
            set
            {
                if (_angleLimit != value)
                {
                    _angleLimit = value;
                    base.RaisePropertyChanged("AngleLimit");
                }
            }
        }

        /// <summary>
        /// Works like AngleLimit: each read refreshes _yLimit from SemiConfigItem.YLimit when the
        /// configuration parameter is present, so the setter's value lasts only without it.
        /// </summary>
        public double YLimit
        {
            get
            {
                IParamList paramList = IoC.Get<IParameterManager>() as IParamList;
                if (paramList != null)
                {
                    var item = paramList.GetParameter<SemiConfigParameter>();
                    if (item != null)
                    {
                        _yLimit = item.SemiConfigItem.YLimit;
                    }
                }
                return this._yLimit;
            }
            set
            {
                if (_yLimit != value)
                {
                    _yLimit = value;
                    base.RaisePropertyChanged("YLimit");
                }
            }
        }

        public int StepNum
        {
            get
            {
                return this._stepNum;
            }
            set
            {
                if (this._stepNum != value)
                {
                    this._stepNum = value;
                    base.RaisePropertyChanged("StepNum");
                }
            }
        }

        public double XOffsetToStreetCenter
        {
            get => _xOffsetToStreetCenter;
            set
            {
                if (_xOffsetToStreetCenter != value)
                {
                    _xOffsetToStreetCenter = value;
                    base.RaisePropertyChanged("XOffsetToStreetCenter");
                }
            }
        }

        public double YOffsetToStreetCenter
        {
            get => _yOffsetToStreetCenter;
            set
            {
                if (_yOffsetToStreetCenter != value)
                {
                    _yOffsetToStreetCenter = value;
                    base.RaisePropertyChanged("YOffsetToStreetCenter");
                }
            }
        }

        /// <summary>
        /// Replacing the list does not update SelectedLightValue. It keeps referring to an entry of
        /// the old list until SelectedLightIndex is set again, which is why Clone and Copy set the
        /// index after the list.
        /// </summary>
        public LightValueListParameter LightValueList
        {
            get
            {
                return this._lightValueList;
            }
            set
            {
                if (this._lightValueList != value)
                {
                    this._lightValueList = value;
                    base.RaisePropertyChanged("LightValueList");
                }
            }
        }

        /// <summary>
        /// SelectedLightValue is not serialized; after loading, it is restored only by assigning
        /// SelectedLightIndex, which is serialized.
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        [Browsable(false)]
        public LightValueParameter SelectedLightValue
        {
            get
            {
                return this._selectedLightValue;
            }
            set
            {
                if (this._selectedLightValue != value)
                {
                    this._selectedLightValue = value;
                    base.RaisePropertyChanged("SelectedLightValue");
                }
            }
        }

        /// <summary>
        /// This flag and IsHighAngleCalculateBaseOnLow are not serialized, but Clone and Copy still
        /// carry them across.
        /// </summary>
        [CimIgnore]
        [XmlIgnore]
        [Browsable(false)]
        public bool IsHighAngleCalculateBaseOnWafer
        {
            get
            {
                return this._isHighAngleCalculateBaseOnWafer;
            }
            set
            {
                if (this._isHighAngleCalculateBaseOnWafer != value)
                {
                    this._isHighAngleCalculateBaseOnWafer = value;
                    base.RaisePropertyChanged("IsHighAngleCalculateBaseOnWafer");
                }
            }
        }

        [XmlIgnore]
        [CimIgnore]
        [Browsable(false)]
        public bool IsHighAngleCalculateBaseOnLow
        {
            get
            {
                return this._isHighAngleCalculateBaseOnLow;
            }
            set
            {
                if (this._isHighAngleCalculateBaseOnLow != value)
                {
                    this._isHighAngleCalculateBaseOnLow = value;
                    base.RaisePropertyChanged("IsHighAngleCalculateBaseOnLow");
                }
            }
        }

        /// <summary>
        /// Serialized to XML with the recipe but left out of the CIM dictionary.
        /// </summary>
        [CimIgnore]
        [Browsable(false)]
        public double ModelPatternMinScore
        {
            get
            {
                return this._modelPatternMinScore;
            }
            set
            {
                if (this._modelPatternMinScore != value)
                {
                    this._modelPatternMinScore = value;
                    base.RaisePropertyChanged("ModelPatternMinScore");
                }
            }
        }

        [CimIgnore]
        [Browsable(false)]
        public int SelectedLightIndex
        {
            get
            {
                return this._selectedLightIndex;
            }
            set
            {
                // A -1 is turned into 0 when lights exist. For example, a 2-light list given -1
                // selects the first light, while an empty list keeps -1.
                if (value == -1 && this._lightValueList.Count > 0)
                {
                    value = 0;
                }
                this._selectedLightIndex = value;
                // An index at or past the end is stored, but SelectedLightValue keeps its previous
                // entry.
                if (this._selectedLightIndex != -1 && this._lightValueList != null && this._lightValueList.Count > 0 && this._selectedLightIndex < this._lightValueList.Count)
                {
                    this.SelectedLightValue = this._lightValueList[this._selectedLightIndex];
                }
                base.RaisePropertyChanged("SelectedLightIndex");
            }
        }

        [XmlIgnore]
        [CimIgnore]
        [Browsable(false)]
        public double OffsetMin
        {
            get
            {
                IParamList paramList = IoC.Get<IParameterManager>() as IParamList;
                // The lower limit comes from the open recipe's channel list. It is the negated
                // DieBlockHeight of the channel matching ChannelType; for example, a height of 0.5
                // gives -0.5. Without a channel list or a matching channel, the stored field is
                // used.
                var waferChannelListItem = paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                // An empty channel list is treated the same as a missing one and falls back to
                // _offsetMin.
                if (waferChannelListItem != null && waferChannelListItem.WaferChannelList != null && waferChannelListItem.WaferChannelList.Count > 0)
                {
                    var waferChannelItem= waferChannelListItem.WaferChannelList.Find(w=>w.ChannelType== ChannelType);
                    return waferChannelItem != null ? -1 * waferChannelItem.DieBlockHeight : _offsetMin;
                }
                else
                {
                    return _offsetMin;
                }
            }
            set
            {
                if (_offsetMin != value)
                {
                    _offsetMin = value;
                    base.RaisePropertyChanged(nameof(OffsetMin));
                }
            }
        }
        private double _offsetMax;
        [XmlIgnore]
        [CimIgnore]
        [Browsable(false)]
        public double OffsetMax
        {
            get
            {
                IParamList paramList = IoC.Get<IParameterManager>() as IParamList;
                var waferChannelListItem = paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                if (waferChannelListItem != null && waferChannelListItem.WaferChannelList != null&& waferChannelListItem.WaferChannelList.Count>0)
                {
                    // This is the positive counterpart of OffsetMin. A matching channel with
                    // DieBlockHeight 0.5 gives 0.5, so the pair spans -0.5 to 0.5; with no match,
                    // _offsetMax is used.
                    return waferChannelListItem.WaferChannelList.Find(w => w.ChannelType == ChannelType)?.DieBlockHeight ?? _offsetMax;
                }
                else
                {
                    return _offsetMax;
                }
            }
            set
            {
                if (_offsetMax != value)
                {
                    _offsetMax = value;
                    base.RaisePropertyChanged(nameof(OffsetMax));
                }
            }
        }

        /// <summary>
        /// Builds a new entry by copying each property through the public getters. Derived
        /// properties therefore land in the copy's fields with their current computed values.
        /// </summary>
        public IRecipeParameter Clone()
        {
            HighAngleCalibrationParameter highAngleCalibrationParameter = new HighAngleCalibrationParameter();
            highAngleCalibrationParameter.ChannelType = this.ChannelType;
            highAngleCalibrationParameter.Point_X = this.Point_X;
            highAngleCalibrationParameter.Point_Y = this.Point_Y;
            highAngleCalibrationParameter.DistanceRate = this.DistanceRate;
            highAngleCalibrationParameter.Exposure = this.Exposure;
            highAngleCalibrationParameter.Gain = this.Gain;
            highAngleCalibrationParameter.ModelFileName = this.ModelFileName;
            // AngleLimit and YLimit are read through their getters, so the copy receives the
            // configured limits, not this instance's stored fields.
            highAngleCalibrationParameter.AngleLimit = this.AngleLimit;
            highAngleCalibrationParameter.YLimit = this.YLimit;
            highAngleCalibrationParameter.StepNum = this.StepNum;
            highAngleCalibrationParameter.XOffsetToStreetCenter = this.XOffsetToStreetCenter;
            highAngleCalibrationParameter.YOffsetToStreetCenter = this.YOffsetToStreetCenter;
            highAngleCalibrationParameter.ModelPatternMinScore = this.ModelPatternMinScore;
            highAngleCalibrationParameter.IsHighAngleCalculateBaseOnWafer = this.IsHighAngleCalculateBaseOnWafer;
            highAngleCalibrationParameter.IsHighAngleCalculateBaseOnLow = this.IsHighAngleCalculateBaseOnLow;
            // When the recipe has a matching channel, the copy stores the derived offsets,
            // -DieBlockHeight and DieBlockHeight, as its own fallback fields.
            highAngleCalibrationParameter.OffsetMin = this.OffsetMin;
            highAngleCalibrationParameter.OffsetMax = this.OffsetMax;
            if (this._lightValueList != null)
            {
                // The null check is on the field, but the clone is taken through the property. The
                // empty list assigned first is immediately replaced by that clone.
                highAngleCalibrationParameter.LightValueList = new LightValueListParameter();
                highAngleCalibrationParameter.LightValueList = this.LightValueList.Clone() as LightValueListParameter;
            }
            // SelectedLightIndex is copied after LightValueList, so SelectedLightValue is the
            // copy's own entry.
            highAngleCalibrationParameter.SelectedLightIndex = this.SelectedLightIndex;

            return highAngleCalibrationParameter;
        }

        /// <summary>
        /// Copy changes this instance in place, using the same property order as Clone. If other is
        /// not a HighAngleCalibrationParameter, the as-cast yields null and the first property read
        /// throws a NullReferenceException.
        /// </summary>
        public void Copy(IRecipeParameter other)
        {
            HighAngleCalibrationParameter highAngleCalibrationParameter = other as HighAngleCalibrationParameter;
            this.ChannelType = highAngleCalibrationParameter.ChannelType;
            this.Point_X = highAngleCalibrationParameter.Point_X;
            this.Point_Y = highAngleCalibrationParameter.Point_Y;
            this.DistanceRate = highAngleCalibrationParameter.DistanceRate;
            this.Exposure = highAngleCalibrationParameter.Exposure;
            this.Gain = highAngleCalibrationParameter.Gain;
            this.ModelFileName = highAngleCalibrationParameter.ModelFileName;
            this.AngleLimit = highAngleCalibrationParameter.AngleLimit;
            this.YLimit = highAngleCalibrationParameter.YLimit;
            this.StepNum = highAngleCalibrationParameter.StepNum;
            this.XOffsetToStreetCenter = highAngleCalibrationParameter.XOffsetToStreetCenter;
            this.YOffsetToStreetCenter = highAngleCalibrationParameter.YOffsetToStreetCenter;
            this.ModelPatternMinScore = highAngleCalibrationParameter.ModelPatternMinScore;
            this.IsHighAngleCalculateBaseOnWafer = highAngleCalibrationParameter.IsHighAngleCalculateBaseOnWafer;
            this.IsHighAngleCalculateBaseOnLow = highAngleCalibrationParameter.IsHighAngleCalculateBaseOnLow;
            this.OffsetMin = highAngleCalibrationParameter.OffsetMin;
            this.OffsetMax = highAngleCalibrationParameter.OffsetMax;
            // A null source list leaves this instance's current light list in place, and the index
            // below is then applied to that list.
            if (highAngleCalibrationParameter.LightValueList != null)
            {
                this.LightValueList = new LightValueListParameter();
                this.LightValueList = highAngleCalibrationParameter.LightValueList.Clone() as LightValueListParameter;
            }
            // As in Clone, the index is applied after this instance's light list is replaced.
            this.SelectedLightIndex = highAngleCalibrationParameter.SelectedLightIndex;
        }


        /// <summary>
        /// FileName is empty and Write does nothing, so the entry is stored only as part of the
        /// enclosing list parameter.
        /// </summary>
        [CimIgnore]
        public string FileName => "";

        public void Write()
        {

        }


        /// <summary>
        /// Pairs the dictionary that CimHelper.PorpertiesValue builds from this entry with the
        /// entry itself.
        /// </summary>
        public CimPorperty GetPorperties()
        {
            var cimHelper = new CimHelper();
            var cim = new CimPorperty()
            {
                Dic = cimHelper.PorpertiesValue(this),
                Obj = this
            };
            return cim;
        }
    }
}
