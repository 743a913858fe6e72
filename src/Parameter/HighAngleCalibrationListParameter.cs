/*
 * Holds the recipe's list of high-angle calibration entries as a bindable view model, tracks which
 * entry is selected, and offers two commands that open the WaferCalibration view for teaching. The
 * constructor reads the exposure and gain ranges of the camera tied to the configured step, so the
 * UI can bound its inputs. Setting SelectedIndex updates SelectedHighAngleCalibrationParameter,
 * and both teach handlers use that entry's channel type to pick the channel calibration to show.
 * Clone copies only the list entries, and the new instance's own constructor rebuilds the camera
 * limits and a default selection.
 */
using ZallavoFramework.Core.Common;
using ZallavoFramework.Core.Common.Command;
using MwFramework.Device;
using MwFramework.ManagerService;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Config;
using Zallavo.SemiFramework.DefaultConfig.Extends;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.Interfaces;
using MwFramework.Controls.UIControl.ViewModel;
using Stylet;
using System.Windows.Input;
using System.Xml.Serialization;

namespace Zallavo.SemiFramework.WaferCalibration.Parameter
{
    public class HighAngleCalibrationListParameter : ViewModelBase, IRecipeParameter, ICimHelper
    {
        /// <summary>
        /// Runs Teach; marked XmlIgnore so it is not written out with the recipe.
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public ICommand TeachCommand { get; set; }

        /// <summary>
        /// Runs TeachReference, which opens the same view as Teach but resets to the other step and
        /// to the street-calibration operation.
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public ICommand TeachReferenceCommand { get; set; }

        /// <summary>
        /// 最大曝光值
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public double MaxExposure
        {
            get { return _maxExposure; }
            set
            {
                if (_maxExposure != value)
                {
                    _maxExposure = value;
                    RaisePropertyChanged(nameof(MaxExposure));
                }
            }
        }
        /// <summary>
        /// 最小曝光值
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public double MinExposure
        {
            get { return _minExposure; }
            set
            {
                if (_minExposure != value)
                {
                    _minExposure = value;
                    RaisePropertyChanged(nameof(MinExposure));
                }
            }
        }
        /// <summary>
        /// 最大增益值
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public double MaxGain
        {
            get { return _maxGain; }
            set
            {
                if (_maxGain != value)
                {
                    _maxGain = value;
                    RaisePropertyChanged(nameof(MaxGain));
                }
            }
        }
        /// <summary>
        /// These fields are filled by ref from the camera in the constructor and stay 0 when no
        /// matching camera is found, so all four limits read 0 in that case.
        /// </summary>
        private double _minExposure = 0;
        private double _maxExposure = 0;
        private double _minGain = 0;
        private double _maxGain = 0;
        /// <summary>
        /// 最小增益值
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public double MinGain
        {
            get { return _minGain; }
            set
            {
                if (_minGain != value)
                {
                    _minGain = value;
                    RaisePropertyChanged(nameof(MinGain));
                }
            }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public HighAngleCalibrationListParameter()
        {
            TeachCommand = new DelegateCommand(Teach);
            TeachReferenceCommand = new DelegateCommand(TeachReference);
            // GetStepItem can return null for an unknown key; the camera lookup below copes with
            // that through step?.CameraName.
            var step = StepConfigManager.Instance.GetStepItem("高倍角度");

            // When the step is not configured or no camera axis device has the step's camera id,
            // Find returns null, and all four limits keep their default of 0.
            var cameraItem = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == step?.CameraName);

            MwCamera camera = null;
            // The camera axis entry and its inner camera are checked in two steps, so a found
            // entry whose camera object is null also leaves the limits at 0.
            if (cameraItem != null)
            {
                camera = cameraItem.Camera.Camera;
            }
            if (camera != null)
            {
                // Both calls take the maximum first and the minimum second. They write straight
                // into the backing fields, so no PropertyChanged is raised for these values.
                camera.GetSupportExposureTime(ref _maxExposure, ref _minExposure);
                camera.GetSupportGain(ref _maxGain, ref _minGain);
            }

        }
        /// <summary>
        /// 示教
        /// </summary>
        private void Teach(object obj)
        {
            // Navigation to the calibration view and the call to the switch monitor's lock happen
            // before the step check, so they run even when the step is not configured.
            var router = IoC.Get<IRouter>();
            router.Push("WaferCalibration");
            var switchMonitor = IoC.Get<ISwitchViewMonitor>();
            switchMonitor.LockSwicthViewWithoutManualControl();

            var step = StepConfigManager.Instance.GetStepItem("高倍角度");
            if (step != null)
            {
                // The reset index comes from the number before the first '.' in ShowName, made
                // 0-based: a ShowName of "3.xxx" gives 2. A prefix that is not an integer makes
                // int.Parse throw a FormatException.
                IoC.Get<IEventAggregator>()?.Publish(new WaferTeachResetEvent((int.Parse(step.ShowName.Split('.')[0]) - 1)));
                IoC.Get<IEventAggregator>()?.Publish(new WaferTeachOperationVisibillityEvent(EWaferTeachOperationType.HighAngle));
                IoC.Get<IEventAggregator>()?.Publish(new RefreshCurrentWaferChannelEvent(SelectedHighAngleCalibrationParameter.ChannelType));
            }
            // The channel type's numeric value is used as an index into the shared channel
            // calibration list. The selected channel calibration is only changed when that index
            // is inside the list; otherwise the previous selection stays.
            if ((int)_selectedHighAngleCalibrationParameter.ChannelType < WaferChannelCalibrationParameter.Instance.ChannelCalibrationList.Count)
            {
                WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance.ChannelCalibrationList[(int)_selectedHighAngleCalibrationParameter.ChannelType];
            }

        }

        private void TeachReference(object obj)
        {
            var router = IoC.Get<IRouter>();
            router.Push("WaferCalibration");
            var switchMonitor = IoC.Get<ISwitchViewMonitor>();
            switchMonitor.LockSwicthViewWithoutManualControl();

            // Same sequence as Teach, but it uses a different step key. The reset index is derived
            // from that step's ShowName in the same way.
            var step = StepConfigManager.Instance.GetStepItem("切割道标定");
            if (step != null)
            {
                IoC.Get<IEventAggregator>()?.Publish(new WaferTeachResetEvent((int.Parse(step.ShowName.Split('.')[0]) - 1)));
                IoC.Get<IEventAggregator>()?.Publish(new WaferTeachOperationVisibillityEvent(EWaferTeachOperationType.StreetCali));
                IoC.Get<IEventAggregator>()?.Publish(new RefreshCurrentWaferChannelEvent(SelectedHighAngleCalibrationParameter.ChannelType));

            }
            if ((int)_selectedHighAngleCalibrationParameter.ChannelType < WaferChannelCalibrationParameter.Instance.ChannelCalibrationList.Count)
            {
                WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance.ChannelCalibrationList[(int)_selectedHighAngleCalibrationParameter.ChannelType];
            }
        }

        /// <summary>
        /// 高倍角度标定参数列表
        /// </summary>
        private ObservableCollectionExtension<HighAngleCalibrationParameter> _highAngleCalibrationList = new ObservableCollectionExtension<HighAngleCalibrationParameter>();
        /// <summary>
        /// Replacing the list does not reset SelectedIndex or
        /// SelectedHighAngleCalibrationParameter; they keep pointing at the old selection until
        /// SelectedIndex is set again.
        /// </summary>
        public ObservableCollectionExtension<HighAngleCalibrationParameter> HighAngleCalibrationList
        {
            get
            {
                return _highAngleCalibrationList;
            }
            set
            {
                if (_highAngleCalibrationList != value)
                {
                    _highAngleCalibrationList = value;
                    RaisePropertyChanged("HighAngleCalibrationList");
                }
            }
        }

        /// <summary>
        /// Starts as a fresh entry rather than null, so the teach handlers can read ChannelType
        /// before anything has been selected.
        /// </summary>
        private HighAngleCalibrationParameter _selectedHighAngleCalibrationParameter = new HighAngleCalibrationParameter();
        [XmlIgnore]
        [CimIgnore]
        public HighAngleCalibrationParameter SelectedHighAngleCalibrationParameter
        {
            get
            {
                return _selectedHighAngleCalibrationParameter;
            }
            set
            {
                // Assigns without an equality check and does not touch _selectedIndex. It still
                // raises SelectedIndex so bindings re-read the index alongside the new entry.
                _selectedHighAngleCalibrationParameter = value;
                RaisePropertyChanged("SelectedIndex");
                RaisePropertyChanged("SelectedHighAngleCalibrationParameter");
            }
        }

        /// <summary>
        /// SelectedIndex has no XmlIgnore, so it is serialized, while the selected entry itself is
        /// rebuilt from it through the setter.
        /// </summary>
        private int _selectedIndex = 0;
        [CimIgnore]
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                // A -1 coming from the UI is turned into 0 when the list has entries. For example,
                // clearing the selection on a 3-entry list selects the first entry. On an empty
                // list, -1 is kept.
                if (value == -1 && _highAngleCalibrationList.Count > 0)
                {
                    value = 0;
                }

                _selectedIndex = value;
                if (_selectedIndex != -1 && _highAngleCalibrationList != null && _highAngleCalibrationList.Count > 0)
                {
                    // An index at or past the end is still stored in _selectedIndex, but the
                    // selected entry is left unchanged.
                    if (_selectedIndex < _highAngleCalibrationList.Count)
                    {
                        SelectedHighAngleCalibrationParameter = _highAngleCalibrationList[_selectedIndex];
                    }
                }
                RaisePropertyChanged("SelectedIndex");
            }
        }

        /// <summary>
        /// The copy gets a clone of each entry, in order. The selection is not copied: the copy
        /// starts at index 0 with a default entry as its selection.
        /// </summary>
        public IRecipeParameter Clone()
        {
            var newprm = new HighAngleCalibrationListParameter();
            newprm.HighAngleCalibrationList.Clear();
            foreach (var item in HighAngleCalibrationList)
            {
                newprm.HighAngleCalibrationList.Add(item.Clone() as HighAngleCalibrationParameter);
            }
            return newprm;
        }


        /// <summary>
        /// FileName is empty and Write does nothing, so this object is not saved to a file of its
        /// own through these members.
        /// </summary>
        [CimIgnore]
        public string FileName => "";

        public void Write()
        {

        }

        /// <summary>
        /// Wraps the property dictionary that CimHelper.PorpertiesValue builds for this instance,
        /// together with the instance itself.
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
