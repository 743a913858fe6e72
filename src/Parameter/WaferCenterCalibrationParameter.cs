/*
 * Holds the edge (wafer center) calibration settings of a recipe: center point, rotate interval,
 * center and radius limits, exposure, gain, template file name, and a light value list with a
 * selected entry. The constructor sets fixed defaults and then asks the camera of the "边缘识别" step
 * for its supported exposure and gain ranges. Teach opens the calibration view for that step.
 * Clone and Copy transfer every value, replacing the light list with a clone before the selected
 * index is applied. Most setters raise change notifications only when the value changes;
 * SelectedLightIndex notifies on every set.
 */
using System.Windows.Input;
using ZallavoFramework.Core.Common;
using ZallavoFramework.Core.Common.Command;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Config;
using Stylet;
using MwFramework.ManagerService;
using Zallavo.SemiFramework.WaferCalibration.Interfaces;
using System.Xml.Serialization;
using System.ComponentModel;
using MwFramework.Device;

namespace Zallavo.SemiFramework.WaferCalibration.Parameter
{
    /// <summary>
    /// 晶圆中心校准参数
    /// </summary>
    public class WaferCenterCalibrationParameter : ViewModelBase, IRecipeParameter, ICimHelper
    {
        #region ICommand属性 和 ICommand字段
        /// <summary>
        /// 机械手臂校准命令
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        [Browsable(false)]
        public ICommand TeachCommand { get; set; }
        #endregion

        #region Camera属性
        /// <summary>
        /// The exposure and gain ranges are XML-ignored, so a deserialized object gets them from
        /// its parameterless constructor's camera query rather than from the recipe file. They stay
        /// 0 when no camera was found.
        /// </summary>
        private double _maxExposure;
        [XmlIgnore]
        [CimIgnore]
        [Browsable(false)]
        public double MaxExposure
        {
            get
            {
                return _maxExposure;
            }

            set
            {
                if (_maxExposure != value)
                {
                    _maxExposure = value;
                    RaisePropertyChanged(nameof(MaxExposure));
                }
            }
        }

        private double _minExposure;
        [XmlIgnore]
        [CimIgnore]
        [Browsable(false)]
        public double MinExposure
        {
            get
            {
                return _minExposure;
            }

            set
            {
                if (_minExposure != value)
                {
                    _minExposure = value;
                    RaisePropertyChanged(nameof(MinExposure));
                }
            }
        }

        private double _maxGain;
        [XmlIgnore]
        [CimIgnore]
        [Browsable(false)]
        public double MaxGain
        {
            get
            {
                return _maxGain;
            }

            set
            {
                if (_maxGain != value)
                {
                    _maxGain = value;
                    RaisePropertyChanged(nameof(MaxGain));
                }
            }
        }

        private double _minGain;
        [XmlIgnore]
        [CimIgnore]
        [Browsable(false)]
        public double MinGain
        {
            get
            {
                return _minGain;
            }

            set
            {
                if (_minGain != value)
                {
                    _minGain = value;
                    RaisePropertyChanged(nameof(MinGain));
                }
            }
        }
        #endregion

        #region 构造函数
        /// <summary>
        /// Backing fields are set directly, so no change notifications fire while the defaults are
        /// applied.
        /// </summary>
        public WaferCenterCalibrationParameter()
        {
            _point_x = 0;
            _point_y = 0;
            _rotateInterval = 90;
            _waferCenterLimit_x = 5;
            _waferCenterLimit_y = 5;
            _waferRadiusLimit = 1;

            _exposure = 1000;
            _gain = 1;
            _minExposure = 0;
            _maxExposure = 0;
            _minGain = 0;
            _maxGain = 0;

            _lightValueList = new LightValueListParameter();
            _modelFileName = @"\Edge\Model0";
            _selectedLightValue = new LightValueParameter();
            _selectedLightIndex = -1;

            // The command is XML-ignored and built here, so clones and deserialized objects each
            // get their own.
            TeachCommand = new DelegateCommand(Teach);

            // When the "边缘识别" step is not configured, no camera matches and the limits stay 0.
            var step = StepConfigManager.Instance.GetStepItem("边缘识别");
            // step?.CameraName yields null when the step is absent, and the Find lambda then
            // compares each camera Id against null.
            var camInfo = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == step?.CameraName);
            MwCamera cam = null;
            if (camInfo != null)
            {
                cam = camInfo.Camera.Camera;
            }
            if (cam != null)
            {
                // The backing fields are passed by ref, so the camera writes the limits straight
                // into them without going through the setters or raising PropertyChanged; each
                // call takes max before min.
                cam.GetSupportExposureTime(ref _maxExposure, ref _minExposure);
                cam.GetSupportGain(ref _maxGain, ref _minGain);
            }
        }
        #endregion

        #region Teach 方法
        /// <summary>
        /// Opens the calibration view like NewTeach on the alignment parameter, but the reset index
        /// comes from the step's ShowName. The text before the first '.' is parsed and reduced by
        /// one, so a ShowName of "3.xxx" gives index 2, and text there that is not an integer makes
        /// int.Parse throw. A missing step skips both events but still selects the first channel.
        /// </summary>
        private void Teach(object obj)
        {

            var router = IoC.Get<IRouter>();
            router.Push("WaferCalibration");
            var switchView = IoC.Get<ISwitchViewMonitor>();
            switchView.LockSwicthViewWithoutManualControl();
            var step = StepConfigManager.Instance.GetStepItem("边缘识别");
            if (step != null)
            {
                IoC.Get<IEventAggregator>()?.Publish(new WaferTeachResetEvent(int.Parse(step.ShowName.Split(new char[] { '.' })[0]) - 1));
                IoC.Get<IEventAggregator>()?.Publish(new WaferTeachOperationVisibillityEvent(EWaferTeachOperationType.EdgePattren));
            }

            if (WaferChannelCalibrationParameter.Instance.ChannelCalibrationList.Count > 0)
            {
                WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance.ChannelCalibrationList[0];
            }
        }
        #endregion

        #region 字段 和 具体属性

        private double _point_x;
        public double Point_X
        {
            get { return _point_x; }

            set
            {
                if (_point_x != value)
                {
                    _point_x = value;
                    RaisePropertyChanged(nameof(Point_X));
                }
            }
        }

        private double _point_y;
        public double Point_Y
        {
            get { return _point_y; }

            set
            {
                if (_point_y != value)
                {
                    _point_y = value;
                    RaisePropertyChanged(nameof(Point_Y));
                }
            }
        }

        private double _rotateInterval; // 旋转位置间隔(+90°，+-0°，-90°)
        public double RotateInterval
        {
            get { return _rotateInterval; }
            set
            {
                if (_rotateInterval != value)
                {
                    _rotateInterval = value;
                    RaisePropertyChanged(nameof(RotateInterval));
                }
            }
        }

        // 晶圆中心 X偏移限制 
        private double _waferCenterLimit_x;
        public double WaferCenterLimit_X
        {
            get { return _waferCenterLimit_x; }
            set
            {
                if (_waferCenterLimit_x != value)
                {
                    _waferCenterLimit_x = value;
                    RaisePropertyChanged(nameof(WaferCenterLimit_X));
                }
            }
        }
        // 晶圆中心 Y偏移限制 
        private double _waferCenterLimit_y;
        public double WaferCenterLimit_Y
        {
            get { return _waferCenterLimit_y; }
            set
            {
                if (_waferCenterLimit_y != value)
                {
                    _waferCenterLimit_y = value;
                    RaisePropertyChanged(nameof(WaferCenterLimit_Y));
                }
            }
        }
        // 晶圆 半径偏移限制（相对于标准值的百分值）（%） 
        private double _waferRadiusLimit;
        public double WaferRadiusLimit
        {
            get { return _waferRadiusLimit; }
            set
            {
                if (_waferRadiusLimit != value)
                {
                    _waferRadiusLimit = value;
                    RaisePropertyChanged(nameof(WaferRadiusLimit));
                }
            }
        }

        // 曝光值（μs）
        private double _exposure;
        /// <summary>
        /// Not clamped to MinExposure/MaxExposure here; the same holds for Gain and its limits, so
        /// any double is stored.
        /// </summary>
        public double Exposure
        {
            get { return _exposure; }

            set
            {
                if (_exposure != value)
                {
                    _exposure = value;
                    RaisePropertyChanged(nameof(Exposure));
                }
            }
        }
        // 增益值
        private double _gain;
        public double Gain
        {
            get { return _gain; }

            set
            {
                if (_gain != value)
                {
                    _gain = value;
                    RaisePropertyChanged(nameof(Gain));
                }
            }
        }
        // 模式匹配用的模板
        private string _modelFileName;
        /// <summary>
        /// Not stored in XML, so a loaded object keeps the constructor default \Edge\Model0, while
        /// Clone and Copy carry the current name across.
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        [Browsable(false)]
        public string ModelFileName
        {
            get
            {
                return _modelFileName;
            }
            set
            {
                if (_modelFileName != value)
                {
                    _modelFileName = value;
                    RaisePropertyChanged(nameof(ModelFileName));
                }
            }
        }

        // 光源值配置 list
        private LightValueListParameter _lightValueList;
        /// <summary>
        /// Replacing the list does not by itself update SelectedLightValue; the SelectedLightIndex
        /// setter has to run afterwards to pick from the new list.
        /// </summary>
        public LightValueListParameter LightValueList
        {
            get { return _lightValueList; }
            set
            {
                if (_lightValueList != value)
                {
                    _lightValueList = value;
                    RaisePropertyChanged(nameof(LightValueList));
                }
            }
        }

        // 当前选中 光源值 
        private LightValueParameter _selectedLightValue;
        [XmlIgnore]
        [CimIgnore]
        [Browsable(false)]
        public LightValueParameter SelectedLightValue
        {
            get { return _selectedLightValue; }
            set
            {
                if (_selectedLightValue != value)
                {
                    _selectedLightValue = value;
                    RaisePropertyChanged(nameof(SelectedLightValue));
                }
            }
        }

        // 当前选中 光源值
        private int _selectedLightIndex;
        /// <summary>
        /// Only the index goes to XML; SelectedLightValue is derived from it each time this setter
        /// runs.
        /// </summary>
        [CimIgnore]
        [Browsable(false)]
        public int SelectedLightIndex
        {
            get { return _selectedLightIndex; }
            set
            {
                // This setter always stores and notifies, with no equality check. -1 becomes 0
                // when the list has items, so for a 3-item list -1 picks item 0. An index at or
                // past Count, such as 5 for that list, is stored but leaves SelectedLightValue
                // unchanged, and an empty or null list leaves -1 as it is.
                if (value == -1 && _lightValueList != null)
                {
                    if (_lightValueList.Count > 0)
                    {
                        value = 0;
                    }
                }
                _selectedLightIndex = value;

                if (_selectedLightIndex != -1 && _lightValueList != null)
                {
                    if (_lightValueList.Count > 0)
                    {
                        if (_selectedLightIndex < _lightValueList.Count)
                        {
                            SelectedLightValue = _lightValueList[_selectedLightIndex];
                        }
                    }
                }

                RaisePropertyChanged(nameof(SelectedLightIndex));
            }
        }
        #endregion

        #region 克隆复制
        /// <summary>
        /// 克隆
        /// </summary>
        /// <returns></returns>
        public IRecipeParameter Clone()
        {
            // The new object's constructor queries the camera again, but the copied limits below
            // overwrite whatever it read.
            WaferCenterCalibrationParameter calibration = new WaferCenterCalibrationParameter();
            calibration.Point_X = Point_X;
            calibration.Point_Y = Point_Y;
            calibration.RotateInterval = RotateInterval;
            calibration.WaferCenterLimit_X = WaferCenterLimit_X;
            calibration.WaferCenterLimit_Y = WaferCenterLimit_Y;
            calibration.WaferRadiusLimit = WaferRadiusLimit;
            calibration.Exposure = Exposure;
            calibration.Gain = Gain;
            calibration.ModelFileName = ModelFileName;
            calibration.MinExposure = MinExposure;
            calibration.MaxExposure = MaxExposure;
            calibration.MinGain = MinGain;
            calibration.MaxGain = MaxGain;
            // When this object's list is null, the clone keeps the empty list its own constructor
            // made.
            if (_lightValueList != null)
            {
                calibration.LightValueList = new LightValueListParameter();
                calibration.LightValueList = _lightValueList.Clone() as LightValueListParameter;
            }
            // The index is set after the light list is cloned, so it picks from the clone's list.
            calibration.SelectedLightIndex = SelectedLightIndex;
            return calibration;
        }

        /// <summary>
        /// 复制
        /// </summary>
        /// <param name="other"></param>
        public void Copy(IRecipeParameter other)
        {
            // A null or non-matching argument gives a null source, and the next line then throws.
            WaferCenterCalibrationParameter source = other as WaferCenterCalibrationParameter;

            // Every value goes through the public setters, so each actual change raises
            // PropertyChanged on this existing object.
            this.Point_X = source.Point_X;
            this.Point_Y = source.Point_Y;
            this.RotateInterval = source.RotateInterval;
            this.WaferCenterLimit_X = source.WaferCenterLimit_X;
            this.WaferCenterLimit_Y = source.WaferCenterLimit_Y;
            this.WaferRadiusLimit = source.WaferRadiusLimit;
            this.Exposure = source.Exposure;
            this.Gain = source.Gain;
            this.ModelFileName = source.ModelFileName;
            this.MinExposure = source.MinExposure;
            this.MaxExposure = source.MaxExposure;
            this.MinGain = source.MinGain;
            this.MaxGain = source.MaxGain;
            // When the source list is null, this object keeps its current list, and the copied
            // index then selects from that list.
            if (source.LightValueList != null)
            {
                this.LightValueList = new LightValueListParameter();
                this.LightValueList = source.LightValueList.Clone() as LightValueListParameter;
            }
            // The index is set after the light list is replaced, so it picks from the new list.
            this.SelectedLightIndex = source.SelectedLightIndex;
        }
        #endregion

        #region 配置文件 属性
        /// <summary>
        /// 配置文件名称
        /// </summary>
        [CimIgnore]
        public string FileName => "";

        #endregion

        public void Write()
        {
        }

        #region CIM 相关
        /// <summary>
        /// Pairs CimHelper's name-value dictionary for this object with the object itself, using a
        /// new CimHelper per call.
        /// </summary>
        public CimPorperty GetPorperties()
        {
            CimHelper cim = new CimHelper();
            return new CimPorperty
            {
                Dic = cim.PorpertiesValue(this),
                Obj = this,
            };
        }
        #endregion
    }
}
