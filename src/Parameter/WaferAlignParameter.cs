/*
 * Holds a recipe's wafer alignment settings as three calibration objects (edge, low-angle, and a
 * per-channel high-angle list), plus UI flags and commands for the parameter page. Initial
 * rebuilds those objects from the step configuration. For each step it finds the step's camera
 * among the global camera devices, creates one light entry per non-null light on that camera, and
 * then selects the first entry. NewTeach moves to the calibration view, locks view switching,
 * publishes reset and visibility events, and then selects the first shared channel. Clone copies
 * the three calibration objects through their own Clone methods, and GetPorperties hands this
 * object to CimHelper.
 */
using ZallavoFramework.Core.Common;
using ZallavoFramework.Core.Common.Command;
using ZallaVoGeneralLog.Extension;
using MwFramework.ManagerService;
using System;
using System.Windows.Input;
using Zallavo.SemiFramework.WaferCalibration.ViewModel;
using ZallavoControl.Controls;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.DefaultConfig;
using Stylet;
using ZallavoControl.Tools;
using Zallavo.SemiFramework.WaferCalibration.Interfaces;
using System.Xml.Serialization;
using Zallavo.SemiFramework.DefaultConfig.Config;
using SemiTermDef = Zallavo.SemiFramework.DefaultConfig.SemiTermDef;

namespace Zallavo.SemiFramework.WaferCalibration.Parameter
{
    public class WaferAlignParameter : ViewModelBase, IRecipeParameter, ICimHelper
    {
        #region 属性 字段 构造
        /// <summary>
        /// Modify turns this on and LoadedCommand turns it back off; it is not stored in XML.
        /// </summary>
        private bool _isEnableModify = false;
        /// <summary>
        ///     修改界面图像显示控制
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public bool IsEnableModify
        {
            get
            {
                return _isEnableModify;
            }
            set
            {
                if (_isEnableModify != value)
                {
                    _isEnableModify = value;
                    RaisePropertyChanged(nameof(IsEnableModify));
                }
            }
        }

        /// <summary>
        /// Defaults to true until LoadedCommand or Initial copies the value from
        /// StepConfigManager's StepConfigItem. Because it is XML-ignored, a loaded recipe does not
        /// carry its own value.
        /// </summary>
        private bool _isUseEdgePattern = true;
        /// <summary>
        ///     是否使用边缘识别
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public bool IsUseEdgePattern
        {
            get { return _isUseEdgePattern; }
            set
            {
                if (_isUseEdgePattern != value)
                {
                    _isUseEdgePattern = value;
                    RaisePropertyChanged(nameof(IsUseEdgePattern));
                }
            }
        }

        [XmlIgnore]
        [CimIgnore]
        public ICommand NewTeachCommand { get; set; }

        [XmlIgnore]
        [CimIgnore]
        public ICommand ModifyCommand { get; set; }

        /// <summary>
        /// Created per instance; the ParameterHelper setter replaces it and raises a change
        /// notification every time, even for the same object.
        /// </summary>
        private ParameterHelper _parameterHelper = new ParameterHelper();

        public WaferAlignParameter()
        {
            NewTeachCommand = new DelegateCommand(NewTeach);
            ModifyCommand = new DelegateCommand(Modify);
        }

        /// <summary>
        /// Wafer校准参数 ViewModel
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public WaferCalibrationPanelViewModel CalibrationModel { get; set; }

        /// <summary>
        /// 参数配置工具
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public ParameterHelper ParameterHelper
        {
            get { return _parameterHelper; }
            set
            {
                _parameterHelper = value;
                this.OnPropertyChanged(nameof(ParameterHelper));
            }
        }

        /// <summary>
        /// The router and switch monitor from IoC are used without a null check. The event
        /// aggregator is guarded with ?., so a missing aggregator just skips publishing. The reset
        /// event carries index 0 here, whereas the edge Teach command computes its index from the
        /// step's ShowName.
        /// </summary>
        private void NewTeach(object obj)
        {

            var router = IoC.Get<IRouter>();
            router.Push("WaferCalibration");
            var switchView = IoC.Get<ISwitchViewMonitor>();
            switchView.LockSwicthViewWithoutManualControl();

            IoC.Get<IEventAggregator>()?.Publish(new WaferTeachResetEvent(0));
            IoC.Get<IEventAggregator>()?.Publish(new WaferTeachOperationVisibillityEvent(EWaferTeachOperationType.NewTeach));
            // Selecting the first shared channel goes through the singleton's setter, which
            // publishes ChannelSelectedChangedEvent when the selection actually changes; an empty
            // list leaves the selection as it was.
            if (WaferChannelCalibrationParameter.Instance.ChannelCalibrationList.Count > 0)
            {
                WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance.ChannelCalibrationList[0];
            }

        }

        private void Modify(object obj)
        {
            IsEnableModify = true;
        }

        /// <summary>
        /// 内存Load时触发
        /// </summary>
        public void LoadedCommand(object sender, System.Windows.RoutedEventArgs e)
        {
            // Has the signature of a routed event handler. It clears the modify flag and re-reads
            // the edge pattern flag from the step configuration, so each load shows the configured
            // value. Any exception is logged under "SemiFramework" and shown in an alarm box
            // instead of propagating out of the event.
            try
            {
                IsEnableModify = false;
                IsUseEdgePattern = StepConfigManager.Instance.StepConfigItem.IsUseEdgePattern;
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand, System.Windows.MessageBoxResult.None);
            }
        }
        #endregion

        #region 校准配置
        /// <summary>
        /// Each calibration object starts as a fresh instance, so Initial can clear their light
        /// lists without a null check. Replacing one raises a change notification only when the new
        /// value differs.
        /// </summary>
        private WaferCenterCalibrationParameter _waferEdgeCali = new WaferCenterCalibrationParameter();
        /// <summary>
        /// Wafer 校正参数
        /// </summary>
        public WaferCenterCalibrationParameter WaferEdgeCali
        {
            get { return _waferEdgeCali; }
            set
            {
                if (_waferEdgeCali != value)
                {
                    _waferEdgeCali = value;
                    RaisePropertyChanged(nameof(WaferEdgeCali));
                }
            }
        }


        private LowAngleCalibrationParameter _lowAngleCali = new LowAngleCalibrationParameter();
        /// <summary>
        /// 低角度 校准参数
        /// </summary>
        public LowAngleCalibrationParameter LowAngleCali
        {
            get { return _lowAngleCali; }
            set
            {
                if (_lowAngleCali != value)
                {
                    _lowAngleCali = value;
                    RaisePropertyChanged(nameof(LowAngleCali));
                }
            }
        }

        private HighAngleCalibrationListParameter _highAngleCaliList = new HighAngleCalibrationListParameter();
        /// <summary>
        /// 高角度校准 
        /// </summary>
        public HighAngleCalibrationListParameter HighAngleCaliList
        {
            get { return _highAngleCaliList; }
            set
            {
                if (_highAngleCaliList != value)
                {
                    _highAngleCaliList = value;
                    RaisePropertyChanged(nameof(HighAngleCaliList));
                }
            }
        }
        #endregion

        #region 克隆
        /// <summary>
        /// 克隆 Recipe中的参数
        /// </summary>
        /// <returns></returns>
        public IRecipeParameter Clone()
        {
            // The new object's constructor sets up fresh commands and a fresh helper.
            // IsEnableModify, IsUseEdgePattern, CalibrationModel and ParameterHelper keep the new
            // object's defaults rather than this object's values.
            WaferAlignParameter par = new WaferAlignParameter();
            par.WaferEdgeCali = _waferEdgeCali.Clone() as WaferCenterCalibrationParameter;
            par.LowAngleCali = _lowAngleCali.Clone() as LowAngleCalibrationParameter;
            par.HighAngleCaliList = _highAngleCaliList.Clone() as HighAngleCalibrationListParameter;
            return par;
        }
        #endregion

        #region 配置文件 属性
        /// <summary>
        /// 配置文件名称
        /// </summary>
        [CimIgnore]
        public string FileName => "WaferAlignParameter.xml";

        #endregion

        /// <summary>
        /// Rebuilds all three calibration objects, discarding their current light lists and
        /// high-angle entries. For the steps "边缘识别", "低倍角度" and "高倍角度", a missing step, a camera
        /// not found by Id, or a null Lights collection leaves that light list empty. channelNum
        /// sets how many high-angle entries are made, default 2.
        /// </summary>
        public void Initial(int channelNum = 2)
        {
            //边缘识别
            WaferEdgeCali.LightValueList.Clear();
            var stepEdge = StepConfigManager.Instance.GetStepItem("边缘识别");
            if (stepEdge != null)
            {
                var camset = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == stepEdge.CameraName);
                if (camset != null)
                {
                    if (camset.Lights != null)
                    {
                        foreach (var light in camset.Lights)
                        {
                            if (light != null)
                            {
                                LightValueParameter lightValue = new LightValueParameter();
                                lightValue.Name = light.Name;
                                // Only in the edge list, lights whose name contains "背" start at
                                // value 255; every other light keeps the LightValueParameter
                                // default.
                                if (light.Name.Contains("背"))
                                {
                                    lightValue.Value = 255;
                                }
                                WaferEdgeCali.LightValueList.Add(lightValue);
                            }
                        }
                    }
                }
            }
            // Setting index 0 goes through the SelectedLightIndex setter, which also sets
            // SelectedLightValue to the first light; an empty list leaves the selection untouched.
            if (WaferEdgeCali.LightValueList.Count > 0)
            {
                WaferEdgeCali.SelectedLightIndex = 0;
            }

            //低角度
            LowAngleCali.LightValueList.Clear();
            var stepLow = StepConfigManager.Instance.GetStepItem("低倍角度");
            if (stepLow != null)
            {

                var camset = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == stepLow.CameraName);
                if (camset != null)
                {
                    if (camset.Lights != null)
                    {
                        foreach (var light in camset.Lights)
                        {
                            if (light != null)
                            {
                                LightValueParameter lightValue = new LightValueParameter();
                                lightValue.Name = light.Name;
                                LowAngleCali.LightValueList.Add(lightValue);
                            }
                        }
                    }
                }
                // Exactly one of the two low-angle flags ends up true. CaliClass
                // "LowAngleCalculateByModelAngle" selects the model-angle mode; any other value,
                // including null, selects model-center. When the step is missing, neither flag is
                // touched.
                if (stepLow.CaliClass == "LowAngleCalculateByModelAngle")
                {
                    LowAngleCali.IsLowAngleCalculateByModelAngle = true;
                    LowAngleCali.IsLowAngleCalculateByModelCenter = false;
                }
                else
                {
                    LowAngleCali.IsLowAngleCalculateByModelAngle = false;
                    LowAngleCali.IsLowAngleCalculateByModelCenter = true;
                }

            }

            if (LowAngleCali.LightValueList.Count > 0)
            {
                LowAngleCali.SelectedLightIndex = 0;
            }

            //高角度   
            HighAngleCaliList.HighAngleCalibrationList.Clear();
            // One entry per channel index cast to EChannelType; for i = 1 the model file name
            // becomes \HighAngle\Model1. The step lookup repeats on each iteration, so every
            // channel gets the same light names and the same mode.
            for (int i = 0; i < channelNum; i++)
            {
                HighAngleCalibrationParameter highAngleCali = new HighAngleCalibrationParameter();
                highAngleCali.ChannelType = (SemiTermDef.EChannelType)i;
                highAngleCali.ModelFileName = String.Format("\\HighAngle\\Model{0}", i);
                highAngleCali.LightValueList.Clear();
                var stepHigh = StepConfigManager.Instance.GetStepItem("高倍角度");
                if (stepHigh != null)
                {
                    var camset = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == stepHigh.CameraName);
                    if (camset != null)
                    {
                        if (camset.Lights != null)
                        {
                            foreach (var light in camset.Lights)
                            {
                                if (light != null)
                                {
                                    LightValueParameter lightValue = new LightValueParameter();
                                    lightValue.Name = light.Name;
                                    highAngleCali.LightValueList.Add(lightValue);
                                }
                            }
                        }
                    }
                    // Any CaliClass other than "HighAngleCalculateBaseOnWafer", including null,
                    // selects the base-on-low mode.
                    if (stepHigh.CaliClass == "HighAngleCalculateBaseOnWafer")
                    {
                        highAngleCali.IsHighAngleCalculateBaseOnWafer = true;
                        highAngleCali.IsHighAngleCalculateBaseOnLow = false;
                    }
                    else
                    {
                        highAngleCali.IsHighAngleCalculateBaseOnWafer = false;
                        highAngleCali.IsHighAngleCalculateBaseOnLow = true;
                    }

                }

                if (highAngleCali.LightValueList.Count > 0)
                {
                    highAngleCali.SelectedLightIndex = 0;
                }
                HighAngleCaliList.HighAngleCalibrationList.Add(highAngleCali);
            }
            // The first channel's entry becomes the selected high-angle parameter; with channelNum
            // 0 or less the list stays empty and the selection is left unchanged.
            if (HighAngleCaliList.HighAngleCalibrationList.Count > 0)
            {
                HighAngleCaliList.SelectedHighAngleCalibrationParameter = HighAngleCaliList.HighAngleCalibrationList[0];
            }

            //边缘识别
            IsUseEdgePattern = StepConfigManager.Instance.StepConfigItem.IsUseEdgePattern;
        }

        public void Write()
        {
        }

        #region CIM 相关
        /// <summary>
        /// Pairs the name-value dictionary that CimHelper.PorpertiesValue builds from this object
        /// with the object itself; a new CimHelper is created on each call.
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
