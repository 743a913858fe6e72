/*
 * Holds the settings of one angle-calibration recipe step as a bindable view model. It covers
 * camera exposure and gain with their supported limits, centre offsets, an angle limit and a model
 * file path, plus a light-intensity list with a selected entry and two flags choosing whether the
 * angle and the centre come from the model. The constructor reads the camera limits once and
 * registers the object with the event aggregator, whose step-adjust events then reset the fallback
 * offset range. Clone and Copy move the settings field by field and set the light index last, so
 * it selects from the newly cloned list. The teach command opens the calibration view and resets
 * teach state for this step.
 */
using ZallavoFramework.Core;
using ZallavoFramework.Core.Common.Command;
using ZallavoFramework.Core.Interfaces;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Config;
using MwFramework.Device;
using MwFramework.ManagerService;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.Interfaces;
using System.Windows.Input;
using Stylet;
using System.ComponentModel;
using System.Xml.Serialization;
using ZallavoFramework.Core.Common;

namespace Zallavo.SemiFramework.WaferCalibration.Parameter
{
    /// <summary>
    /// Recipe parameters for the low-magnification angle step. Exposure and gain limits come from
    /// the step's camera at construction; offset limits follow the die block height or the
    /// CH1-channel step event.
    /// </summary>
    public class LowAngleCalibrationParameter : ViewModelBase, IRecipeParameter, IHandle<WaferStepAdjustEvent>, ICimHelper
    {
        private double _lowCenterOffsetX = 0;
        private double _lowCenterOffsetY = 0;
        /// <summary>
        /// Defaults that a new instance starts with; Clone and Copy overwrite them right after
        /// construction.
        /// </summary>
        private double _exposure = 20;
        private double _gain = 1;
        private double _angleLimit = 0.05;
        /// <summary>
        /// The four camera limits are written by the constructor through ref arguments, which
        /// bypass the setters, so no change notification is raised for the initial limits.
        /// </summary>
        private double _minExposure = 0;
        private double _maxExposure = 0;
        private double _minGain = 0;
        private double _maxGain = 0;
        private LightValueListParameter _lightValueList = new LightValueListParameter();
        private string _modelFileName = @"\LowAngle\Model0";
        private LightValueParameter _selectedLightValue = new LightValueParameter();
        private double _angleBase = 0;
        private bool _isLowAngleCalculateByModelAngle = true;
        private bool _isLowAngleCalculateByModelCenter = false;
        /// <summary>
        /// A value of -1 means nothing is selected; the setter turns -1 into 0 whenever the light
        /// list has entries.
        /// </summary>
        private int _selectedLightIndex = -1;

        /// <summary>
        /// Fallback offset range written by the setters and by Handle; the getters return it only
        /// while the open recipe has no wafer channel.
        /// </summary>
        private double _offsetMin = 0; private double _offsetMax = 0;
        /// <summary>
        /// Created in the constructor and bound to Teach; it is kept out of XML, so each instance
        /// gets a fresh command instead of a serialized one.
        /// </summary>
        [XmlIgnore, CimIgnore]
        public ICommand TeachCommand { get; set; }

        /// <summary>
        /// The order is navigation first, then the view-switch lock, then the teach events, and
        /// last the channel selection.
        /// </summary>
        private void Teach(object obj)
        {
            IRouter router = IoC.Get<IRouter>();
            router.Push("WaferCalibration");
            IoC.Get<ISwitchViewMonitor>().LockSwicthViewWithoutManualControl();

            // This is the same step key the constructor uses; if the step is not configured, both
            // events are skipped but navigation and the lock have already happened.
            StepItem stepItem = StepConfigManager.Instance.GetStepItem("低倍角度");
            if (stepItem != null)
            {
                // The reset index is the number before the first '.' of ShowName, minus one; for
                // example, ShowName "3.xxx" gives index 2, and int.Parse throws if that prefix is
                // not a number.
                IoC.Get<IEventAggregator>()?.Publish(new WaferTeachResetEvent(int.Parse(stepItem.ShowName.Split('.')[0]) - 1));
                IoC.Get<IEventAggregator>()?.Publish(new WaferTeachOperationVisibillityEvent(EWaferTeachOperationType.LowAngle));
            }
            // Selects the first channel calibration entry so the teach view opens on it; an empty
            // list leaves the current selection unchanged.
            if (0 < WaferChannelCalibrationParameter.Instance.ChannelCalibrationList.Count)
            {
                WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance.ChannelCalibrationList[0];
            }
        }

        /// <summary>
        /// Not saved with the recipe; each instance reads it from the camera at construction, and
        /// Clone and Copy then overwrite it with the source's value.
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public double MaxExposure
        {
            get => _maxExposure; set
            {
                if (_maxExposure != value)
                {
                    _maxExposure = value;
                    RaisePropertyChanged("MaxExposure");
                }
            }
        }

        [XmlIgnore]
        [CimIgnore]
        public double MinExposure
        {
            get => _minExposure; set
            {
                if (_minExposure != value)
                {
                    _minExposure = value;
                    RaisePropertyChanged("MinExposure");
                }
            }
        }

        [XmlIgnore]
        [CimIgnore]
        public double MaxGain
        {
            get => _maxGain; set
            {
                if (_maxGain != value)
                {
                    _maxGain = value;
                    RaisePropertyChanged("MaxGain");
                }
            }
        }

        [XmlIgnore]
        [CimIgnore]
        public double MinGain
        {
            get => _minGain; set
            {
                if (_minGain != value)
                {
                    _minGain = value;
                    RaisePropertyChanged("MinGain");
                }
            }
        }

        /// <summary>
        /// Whenever the open recipe has at least one wafer channel, the getter ignores the stored
        /// value and returns the first channel's DieBlockHeight negated; for example, a height of
        /// 0.8 gives -0.8. The setter stores and notifies even when the getter will not return what
        /// was set.
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public double OffsetMin 
        {
            get 
            {
                IParamList manager = IoC.Get<IParameterManager>() as IParamList;

                //wafer的MZ偏移量
                WaferChannelListItem waferChannelList = manager.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                // All three checks let a recipe with no channel item, a null list or an empty list
                // fall back to the stored value.
                if (waferChannelList != null && waferChannelList.WaferChannelList != null && waferChannelList.WaferChannelList.Count > 0)
                {
                    return -1 * waferChannelList.WaferChannelList[0].DieBlockHeight;
                }
                else
                {
                    return _offsetMin;
                }
            }

            set
            {
                _offsetMin = value; RaisePropertyChanged("OffsetMin");
            }
        }

        [XmlIgnore]
        [CimIgnore]
        public double OffsetMax
        {
            get
            {
                IParamList manager = IoC.Get<IParameterManager>() as IParamList;

                //wafer的MZ偏移量
                WaferChannelListItem waferChannelList = manager.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                if (waferChannelList != null && waferChannelList.WaferChannelList != null && waferChannelList.WaferChannelList.Count > 0)
                {
                    // This mirrors OffsetMin with the positive height, so the range is symmetric;
                    // a height of 0.8 gives -0.8 to 0.8.
                    return waferChannelList.WaferChannelList[0].DieBlockHeight;
                }
                else
                {
                    return _offsetMax;
                }
            }

            set
            {
                _offsetMax = value; RaisePropertyChanged("OffsetMax");
            }
        }
        /// <summary>
        /// Like the other plain properties here, it notifies only when the value really changes, so
        /// assigning the same value in Copy raises nothing.
        /// </summary>
        public double LowCenterOffsetX { get => _lowCenterOffsetX; set
            {
                if (_lowCenterOffsetX != value)
                {
                    _lowCenterOffsetX = value;
                    RaisePropertyChanged("LowCenterOffsetX");
                }
            } }
        public double LowCenterOffsetY { get => _lowCenterOffsetY; set
            {
                if (_lowCenterOffsetY != value)
                {
                    _lowCenterOffsetY = value;
                    RaisePropertyChanged("LowCenterOffsetY");
                }
            } }
        public double Exposure { get => _exposure; set {
                if (_exposure != value)
                {
                    _exposure = value;
                    RaisePropertyChanged("Exposure");
                }
        } }
        public double Gain { get => _gain; set
            {
                if (_gain != value)
                {
                    _gain = value;
                    RaisePropertyChanged("Gain");
                }
            } }
        public double AngleLimit {
            get => _angleLimit; set
            {
                if (_angleLimit != value)
                {
                    _angleLimit = value;
                    RaisePropertyChanged("AngleLimit");
                }
            }
        }

        //光强参数列表
        public LightValueListParameter LightValueList
        {
            // Replacing the list leaves SelectedLightIndex and SelectedLightValue as they were;
            // the index has to be set afterwards, as Clone and Copy do.
            get => _lightValueList; set
            {
                if (_lightValueList != value)
                {
                    _lightValueList = value;
                    RaisePropertyChanged("LightValueList");
                }
            }
        }
        //文件名称
        [CimIgnore]
        public string ModelFileName { get => _modelFileName; set {
                if (_modelFileName != value)
                {
                    _modelFileName = value;
                    RaisePropertyChanged("ModelFileName");
                }
        } 
        }
        //选中光强参数
        [XmlIgnore]
        [CimIgnore,Browsable(false)]
        public LightValueParameter SelectedLightValue { 
            // This is normally assigned by the SelectedLightIndex setter from the current list;
            // since it is not written to XML, after loading it depends on the index being set
            // against the loaded list.
            get=> _selectedLightValue; set
            {
                if (_selectedLightValue != value)
                {
                    _selectedLightValue = value;
                    RaisePropertyChanged("SelectedLightValue");
                }
            }
        }
        [CimIgnore]
        public double AngleBase { get => _angleBase; set {
                if (_angleBase != value)
                {
                    _angleBase = value; RaisePropertyChanged("AngleBase");
                }
            } }

        /// <summary>
        /// 低倍使用模型算角度
        /// </summary>
        [CimIgnore]
        public bool IsLowAngleCalculateByModelAngle { get => _isLowAngleCalculateByModelAngle; set
            {
                if (_isLowAngleCalculateByModelAngle != value)
                {
                    _isLowAngleCalculateByModelAngle = value;
                    RaisePropertyChanged("IsLowAngleCalculateByModelAngle");
                }
            } }
        /// <summary>
        /// 低倍使用模型中心
        /// </summary>
        [CimIgnore]
        public bool IsLowAngleCalculateByModelCenter
        {
            get => _isLowAngleCalculateByModelCenter; set
            {
                if (_isLowAngleCalculateByModelCenter != value)
                {
                    _isLowAngleCalculateByModelCenter = value;
                    RaisePropertyChanged("IsLowAngleCalculateByModelCenter");
                }
            }
        }
        [CimIgnore]
        [Browsable(false)]
        public int SelectedLightIndex
        {
            // A -1 with a non-empty list becomes 0, so the first entry is chosen by default. An
            // index at or past Count is stored as given but leaves SelectedLightValue unchanged;
            // for example, index 5 with three entries keeps the previous selection. The
            // notification is raised on every assignment, even an unchanged one.
            get => _selectedLightIndex; set
            {
                if (value == -1 && _lightValueList != null && _lightValueList.Count > 0)
                {
                    value = 0;
                }
                _selectedLightIndex = value;
                //更新到当前选中的光强参数
                if (_selectedLightIndex != -1 && _lightValueList != null && _lightValueList.Count > 0)
                {
                    if (_selectedLightIndex < _lightValueList.Count)
                    {
                        SelectedLightValue = _lightValueList[_selectedLightIndex];
                    }
                }
                RaisePropertyChanged("SelectedLightIndex");
            }
        }

        /// <summary>
        /// Builds a new instance, which queries the camera and subscribes to the event aggregator
        /// again. SelectedLightIndex is copied after the light list, so SelectedLightValue is the
        /// clone's own entry.
        /// </summary>
        public IRecipeParameter Clone()
        {
            // The constructor runs here as well, so the clone queries the camera for its own
            // limits before they are overwritten with this instance's values.
            LowAngleCalibrationParameter newParameter = new LowAngleCalibrationParameter();
            newParameter.LowCenterOffsetX = this.LowCenterOffsetX;
            newParameter.LowCenterOffsetY = this.LowCenterOffsetY;
            newParameter.Exposure = this.Exposure;
            newParameter.Gain = this.Gain;
            newParameter.AngleLimit = this.AngleLimit;
            newParameter.ModelFileName = this.ModelFileName;
            newParameter.AngleBase = this.AngleBase;
            newParameter.MinExposure = this.MinExposure;
            newParameter.MaxExposure = this.MaxExposure;
            newParameter.MinGain = this.MinGain;
            newParameter.MaxGain = this.MaxGain;
            newParameter.IsLowAngleCalculateByModelAngle = this.IsLowAngleCalculateByModelAngle;
            newParameter.IsLowAngleCalculateByModelCenter = this.IsLowAngleCalculateByModelCenter;

            // These read through the getters, so the clone stores the die-height range when a
            // wafer channel is open, not necessarily this instance's fallback fields.
            newParameter.OffsetMax = this.OffsetMax;
            newParameter.OffsetMin = this.OffsetMin;

            if (_lightValueList != null)
            {
                newParameter.LightValueList = new LightValueListParameter();
                newParameter.LightValueList = this._lightValueList.Clone() as LightValueListParameter;
            }
            newParameter.SelectedLightIndex = this.SelectedLightIndex;
            return newParameter;
        }

        public void Copy(IRecipeParameter other)
        {
            // other must be a LowAngleCalibrationParameter; for any other type or null, source is
            // null and the first field read throws.
            LowAngleCalibrationParameter source = other as LowAngleCalibrationParameter;
            LowCenterOffsetX = source.LowCenterOffsetX;
            LowCenterOffsetY = source.LowCenterOffsetY;
            Exposure = source.Exposure;
            Gain = source.Gain;
            AngleLimit = source.AngleLimit;
            ModelFileName = source.ModelFileName;
            AngleBase = source.AngleBase;
            MinExposure = source.MinExposure;
            MaxExposure = source.MaxExposure;
            MinGain = source.MinGain;
            MaxGain = source.MaxGain;
            IsLowAngleCalculateByModelAngle = source.IsLowAngleCalculateByModelAngle;
            IsLowAngleCalculateByModelCenter = source.IsLowAngleCalculateByModelCenter;
            // The offsets come through the source's getters, so a source with an open wafer
            // channel hands over the die-height range as fixed fallback values.
            OffsetMax = source.OffsetMax;
            OffsetMin = source.OffsetMin;

            // A null source list keeps this instance's current list, and the index below then
            // selects from that list.
            if (source.LightValueList != null)
            {
                LightValueList = new LightValueListParameter();
                LightValueList = source.LightValueList.Clone() as LightValueListParameter;
            }
            // The index is set after the new light list arrives, so it selects an entry of it.
            SelectedLightIndex = source.SelectedLightIndex;
        }

        [CimIgnore]
        public string FileName
        {
            get => "";
        }

        public void Write()
        {
        }

        /// <summary>
        /// Binds the teach command, then finds the camera whose Id equals the step's CameraName and
        /// asks it for its supported exposure and gain ranges. Calling Unsubscribe before Subscribe
        /// keeps this instance from being registered twice.
        /// </summary>
        public LowAngleCalibrationParameter()
        {
            TeachCommand = new DelegateCommand(Teach);

            StepItem stepItem = StepConfigManager.Instance.GetStepItem("低倍角度");
            // Without a step item for this step no camera matches, and the limits stay 0.
            var cameraItem= GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == stepItem?.CameraName);
            MwCamera camera=null;
            if (cameraItem != null)
            {
                camera = cameraItem.Camera.Camera;
            }
            if (camera != null)
            {
                // In both calls the maximum comes first and the minimum second.
                camera.GetSupportExposureTime(ref _maxExposure, ref _minExposure);
                camera.GetSupportGain(ref _maxGain, ref _minGain);
            }
            IoC.Get<IEventAggregator>().Unsubscribe(this);
            IoC.Get<IEventAggregator>().Subscribe(this);
        }
        public void Handle(WaferStepAdjustEvent message)
        {
            // Only the CH1 channel sets the offset range, symmetric around zero from the event's
            // Step value.
            if (message.CurrentWaferChannel == DefaultConfig.SemiTermDef.EChannelType.CH1)
            {
                // The values go to the fallback fields through the setters; the getters report
                // them only while the open recipe has no wafer channel.
                OffsetMin = -1 * message.Step;
                OffsetMax = 1 * message.Step;
            }
        }
        /// <summary>
        /// Pairs the property-value dictionary that CimHelper builds for this object with the
        /// object itself.
        /// </summary>
        public CimPorperty GetPorperties()
        {
            CimHelper cimHelper = new CimHelper();
            return new CimPorperty() { Dic = cimHelper.PorpertiesValue(this), Obj = this };
        }
    }
}
