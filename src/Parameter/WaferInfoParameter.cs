/*
 * Holds a recipe's wafer description (name, shape, type, size, thickness, cut mode, and step and
 * angle per channel) as a bindable view model. It keeps several of these values in step with the
 * channel list of the currently open recipe. The step and angle properties read from and write
 * into that shared WaferChannelListItem whenever normal cut is on and the list has exactly two
 * channels, so reads as well as writes touch shared state. The constructor builds four commands:
 * one reinitializes the open recipe's parameters for the current channel count, and three push the
 * WaferCalibration route and publish Stylet events that select a teaching step. Step adjustments
 * received through the event aggregator flow back into StepCH1 or StepCH2.
 */
using ZallavoFramework.Core.Common.Command;
using Zallavo.SemiFramework.DefaultConfig;
using ZallavoControl.Controls;
using ZallaVoGeneralLog.Extension;
using Zallavo.SemiFramework.WaferCalibration.Interfaces;
using Zallavo.SemiFramework.WaferCalibration.Event;
using MwFramework.ManagerService;
using Stylet;
using System;
using System.Windows.Input;
using System.Xml.Serialization;
using ZallavoFramework.Core.Common;
using ZallavoFramework.Core.Interfaces;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Config;
using SemiTermDef = Zallavo.SemiFramework.DefaultConfig.SemiTermDef;

namespace Zallavo.SemiFramework.WaferCalibration.Parameter
{
    /// <summary>
    /// Acts as a recipe parameter, a Stylet handler of WaferStepAdjustEvent and an ICimHelper. The
    /// XmlIgnore attributes below keep the commands, view-facing state and the channel list out of
    /// XmlSerializer output, so the wafer values are what gets saved.
    /// </summary>
    public class WaferInfoParameter : ViewModelBase
          , IRecipeParameter
          , IHandle<WaferStepAdjustEvent>
        , ICimHelper
    {

        [XmlIgnore]
        [CimIgnore]
        public ICommand ApplyRecipeDateCommand { get; set; }
        [XmlIgnore]
        [CimIgnore]
        public ICommand ThicknessMeassureCommand { get; set; }
        [XmlIgnore]
        [CimIgnore]
        public ICommand StepCali1Command { get; set; }
        [XmlIgnore]
        [CimIgnore]
        public ICommand StepCali2Command { get; set; }

        /// <summary>
        /// Assigned from outside. IsApplyRecipeVisible writes this view model's IsHidden flag
        /// whenever it is read or set, and does nothing to it while this is null.
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public MwFramework.ManagerService.RecipeItemViewModel ChannelViewModel { get; set; }

        private ZallavoControl.Tools.ParameterHelper _parameterHelper = new ZallavoControl.Tools.ParameterHelper();


        /// <summary>
        /// Turned on by the ChannelNum setter and turned off only after ApplyRecipeData finishes
        /// every Initial call. A failure during that reinitialization leaves it on.
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public bool NeedReGenerateData
        {
            get { return _needReGenerateData; }
            set
            {
                if (_needReGenerateData != value)
                {
                    _needReGenerateData = value;
                    this.RaisePropertyChanged(() => NeedReGenerateData);
                }
            }
        }

        /// <summary>
        /// The setter has no equality check and notifies on every assignment, using a string
        /// property name.
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public ZallavoControl.Tools.ParameterHelper ParameterHelper
        {
            get
            {
                return _parameterHelper;
            }
            set
            {
                _parameterHelper = value;

                OnPropertyChanged("ParameterHelper");
            }
        }

        /// <summary>
        /// All four commands are built here. A command does nothing useful until its handler runs
        /// through the prompts or navigation shown below.
        /// </summary>
        public WaferInfoParameter()
        {

            ApplyRecipeDateCommand = new DelegateCommand(ApplyRecipeData);
            ThicknessMeassureCommand = new DelegateCommand(ThicknessMeassure);
            StepCali1Command = new DelegateCommand(StepCali1);
            StepCali2Command = new DelegateCommand(StepCali2);

            // Removing any existing registration before adding one keeps this instance registered
            // once. Every instance, clones included, receives WaferStepAdjustEvent through Handle.
            IoC.Get<IEventAggregator>().Unsubscribe(this);
            IoC.Get<IEventAggregator>().Subscribe(this);
        }

        /// <summary>
        /// Reading StepCH1 and StepCH2 runs their getters. Under normal cut with two channels,
        /// these copy the die block heights from the open recipe's channel list into the cached
        /// fields. The values themselves are discarded. Any exception is logged and shown in a
        /// message box.
        /// </summary>
        public void LoadedCommand(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {

                var step = StepCH1;
                step = StepCH2;

            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString());
                MessageBox.Show(ex.Message.ToString(), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand, System.Windows.MessageBoxResult.None);

            }

        }
        /// <summary>
        /// Asks for a Yes/No confirmation first, and any answer but Yes leaves everything
        /// untouched. It then reinitializes, for _channelNum channels, the open recipe's align
        /// parameter, its channel list, the cutting data if present, and the calibration singleton,
        /// in that order, before announcing RecipeInitialEvent.
        /// </summary>
        private void ApplyRecipeData(object obj)
        {
            if (MessageBox.Show("是否重新刷新Recipe数据？原数据将会丢失重新初始化", null, "警告", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                IParamList paramList = IoC.Get<IParameterManager>() as IParamList;
                // Both lookups are used without a null check. If the open recipe lacks either
                // parameter, the next line throws, and the catch block reports the error.
                WaferAlignParameter alignParam = paramList.GetRecipeOpenParameter<WaferAlignParameter>()?.Parameter;
                WaferChannelListItem channelListItem = paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;

                // These calls run in sequence without rollback. If a later Initial throws, the
                // earlier ones stay applied, no event is published and NeedReGenerateData stays
                // true.
                alignParam.Initial(this._channelNum);

                channelListItem.Initial(this._channelNum);
                if (null != CuttingDataManager.CuttingData)
                {
                    CuttingDataManager.CuttingData.Initial(this._channelNum);
                }
                WaferChannelCalibrationParameter.Instance.Initial(this._channelNum);



                // Published only after every Initial call has succeeded, so subscribers see data
                // already sized for the channel count.
                IoC.Get<IEventAggregator>()?.Publish(new RecipeInitialEvent(this._channelNum));
                NeedReGenerateData = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Navigates to the calibration view, locks view switching, then looks up a predefined step
        /// by its fixed name. If no such step exists, the navigation and lock still happen but no
        /// events are published.
        /// </summary>
        private void ThicknessMeassure(object obj)
        {
            try
            {
                var router = IoC.Get<IRouter>();
                router.Push("WaferCalibration");

                IoC.Get<ISwitchViewMonitor>().LockSwicthViewWithoutManualControl();

                StepItem stepItem = StepConfigManager.Instance.GetStepItem("厚度测量");//预定义步骤名称
                if (stepItem != null)
                {
                    // ShowName must begin with a one-based number before a dot. "3.Name" yields
                    // "3", and 3 - 1 = 2 is the zero-based step index sent with the reset event. A
                    // ShowName without a numeric prefix makes int.Parse throw, and the catch below
                    // shows that in a message box.
                    var index = int.Parse(stepItem.ShowName.Split('.')[0]) - 1;
                    IoC.Get<IEventAggregator>()?.Publish(new WaferTeachResetEvent(index));
                    IoC.Get<IEventAggregator>()?.Publish(new WaferTeachOperationVisibillityEvent(EWaferTeachOperationType.ThicknessMeassure));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Follows the same flow as ThicknessMeassure, but for the initial step-calibration step.
        /// It also announces CH1 as the current channel and selects the first calibration entry.
        /// </summary>
        private void StepCali1(object obj)
        {
            try
            {
                var router = IoC.Get<IRouter>();
                router.Push("WaferCalibration");
                IoC.Get<ISwitchViewMonitor>().LockSwicthViewWithoutManualControl();


                StepItem stepItem = StepConfigManager.Instance.GetStepItem("步进初步标定");//预定义步骤名称
                if (stepItem != null)
                {
                    var index = int.Parse(stepItem.ShowName.Split('.')[0]) - 1;
                    IoC.Get<IEventAggregator>()?.Publish(new WaferTeachResetEvent(index));
                    IoC.Get<IEventAggregator>()?.Publish(new RefreshCurrentWaferChannelEvent(SemiTermDef.EChannelType.CH1));
                    IoC.Get<IEventAggregator>()?.Publish(new WaferTeachOperationVisibillityEvent(EWaferTeachOperationType.StepCali));
                }

                // The Count check guards index 0. With an empty list the current selection is left
                // unchanged, even though the navigation and events already ran.
                if (WaferChannelCalibrationParameter.Instance.ChannelCalibrationList.Count > 0)
                {
                    WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance.ChannelCalibrationList[0];
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Differs from StepCali1 only in announcing CH2 and in selecting the second calibration
        /// entry. Selecting that entry needs at least two entries, hence Count &gt; 1 below.
        /// </summary>
        private void StepCali2(object obj)
        {
            try
            {
                var router = IoC.Get<IRouter>();
                router.Push("WaferCalibration");
                IoC.Get<ISwitchViewMonitor>().LockSwicthViewWithoutManualControl();


                StepItem stepItem = StepConfigManager.Instance.GetStepItem("步进初步标定");//预定义步骤名称
                if (stepItem != null)
                {
                    var index = int.Parse(stepItem.ShowName.Split('.')[0]) - 1;
                    IoC.Get<IEventAggregator>()?.Publish(new WaferTeachResetEvent(index));
                    IoC.Get<IEventAggregator>()?.Publish(new RefreshCurrentWaferChannelEvent(SemiTermDef.EChannelType.CH2));
                    IoC.Get<IEventAggregator>()?.Publish(new WaferTeachOperationVisibillityEvent(EWaferTeachOperationType.StepCali));
                }

                if (WaferChannelCalibrationParameter.Instance.ChannelCalibrationList.Count > 1)
                {
                    WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance.ChannelCalibrationList[1];
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }


        private string _waferName = "wafer1";
        public string WaferName
        {
            get { return _waferName; }
            set
            {
                if (_waferName != value)
                {
                    _waferName = value;
                    this.RaisePropertyChanged(() => WaferName);
                }
            }
        }

        /// <summary>
        /// Unlike most wafer values, the shape is excluded from XML serialization, though Clone
        /// still copies it.
        /// </summary>
        private SemiTermDef.EWaferShape _waferShape = SemiTermDef.EWaferShape.Circular;
        [XmlIgnore]
        [CimIgnore]
        public SemiTermDef.EWaferShape WaferShape
        {
            get { return _waferShape; }
            set
            {
                if (_waferShape != value)
                {
                    _waferShape = value;
                    this.RaisePropertyChanged(() => WaferShape);
                }
            }
        }


        /// <summary>
        /// Choosing Wafer shows the flat settings (FlatDistance, FlatPosition), and any other type
        /// hides them. Visibility is updated before WaferType's own change notification is raised.
        /// </summary>
        private SemiTermDef.EWaferType _waferType = SemiTermDef.EWaferType.Frame;
        public SemiTermDef.EWaferType WaferType
        {
            get { return _waferType; }
            set
            {
                if (_waferType != value)
                {
                    _waferType = value;
                    if (_waferType == SemiTermDef.EWaferType.Wafer)
                    {
                        IsFlatSettingVisible = true;
                    }
                    else
                    {
                        IsFlatSettingVisible = false;
                    }
                    this.RaisePropertyChanged(() => WaferType);
                }
            }
        }


        private double _flatDistance = 70.0;
        public double FlatDistance
        {
            get { return _flatDistance; }
            set
            {
                if (_flatDistance != value)
                {
                    _flatDistance = value;
                    this.RaisePropertyChanged(() => FlatDistance);
                }
            }
        }


        /// <summary>
        /// Each of the three listed sizes loads a preset pair before the new size is stored. Twelve
        /// gives DiameterMax 305.0 and Diameter 298.0, Eight gives 203.5 and 196.0, and Six gives
        /// 152.5 and 145.0. Any other size keeps the current diameters. Because Diameter is
        /// overwritten here, assign it after WaferSize when setting both.
        /// </summary>
        private SemiTermDef.EWaferSize _waferSize = SemiTermDef.EWaferSize.Twelve;
        public SemiTermDef.EWaferSize WaferSize
        {
            get { return _waferSize; }
            set
            {
                if (_waferSize != value)
                {
                    if (value == SemiTermDef.EWaferSize.Twelve)
                    {
                        DiameterMax = 305.0;
                        Diameter = 298.0;
                    }
                    else if (value == SemiTermDef.EWaferSize.Eight)
                    {
                        DiameterMax = 203.5;
                        Diameter = 196.0;
                    }
                    else if (value == SemiTermDef.EWaferSize.Six)
                    {
                        DiameterMax = 152.5;
                        Diameter = 145.0;
                    }
                    _waferSize = value;
                    this.RaisePropertyChanged(() => WaferSize);
                }
            }
        }


        /// <summary>
        /// Under normal cut with exactly two channels, the getter reloads the field from channel
        /// 0's DieBlockHeight, so the open recipe's list wins over the cached value. Otherwise the
        /// cached field is returned.
        /// </summary>
        private double _stepCH1 = 4.025;
        public double StepCH1
        {
            get
            {
                if (_isNormalCut)
                {
                    if (ChannelList.WaferChannelList.Count == 2)
                    {
                        _stepCH1 = ChannelList.WaferChannelList[0].DieBlockHeight;
                    }
                }
                return _stepCH1;
            }
            // Under the same condition, the setter rewrites all four die block sizes so the two
            // channels stay crossed. With CH1 = 4.025 and CH2 = 3.980, channel 0 gets height 4.025
            // and width 3.980, and channel 1 gets width 4.025 and height 3.980. The CH2 value
            // comes from the _stepCH2 field, not from the getter.
            set
            {
                if (_stepCH1 != value)
                {
                    _stepCH1 = value;
                    if (_isNormalCut)
                    {
                        if (ChannelList.WaferChannelList.Count == 2)
                        {
                            ChannelList.WaferChannelList[0].DieBlockHeight = _stepCH1;
                            ChannelList.WaferChannelList[1].DieBlockWidth = _stepCH1;

                            ChannelList.WaferChannelList[0].DieBlockWidth = _stepCH2;
                            ChannelList.WaferChannelList[1].DieBlockHeight = _stepCH2;
                        }
                    }



                    this.RaisePropertyChanged(() => StepCH1);
                }
            }
        }

        /// <summary>
        /// Mirror of StepCH1. The getter reads channel 1's DieBlockHeight, and the setter writes
        /// the same crossed layout, taking the CH1 value from the _stepCH1 field.
        /// </summary>
        private double _stepCH2 = 3.980;
        public double StepCH2
        {
            get
            {
                if (_isNormalCut)
                {
                    if (ChannelList.WaferChannelList.Count == 2)
                    {
                        _stepCH2 = ChannelList.WaferChannelList[1].DieBlockHeight;
                    }
                }
                return _stepCH2;
            }
            set
            {
                if (_stepCH2 != value)
                {
                    _stepCH2 = value;

                    if (_isNormalCut)
                    {
                        if (ChannelList.WaferChannelList.Count == 2)
                        {
                            ChannelList.WaferChannelList[1].DieBlockHeight = _stepCH2;
                            ChannelList.WaferChannelList[0].DieBlockWidth = _stepCH2;

                            ChannelList.WaferChannelList[1].DieBlockWidth = _stepCH1;
                            ChannelList.WaferChannelList[0].DieBlockHeight = _stepCH1;
                        }
                    }
                    this.RaisePropertyChanged(() => StepCH2);
                }
            }
        }



        /// <summary>
        /// A change recomputes TotalThickness as wafer plus film. The TotalThickness setter then
        /// assigns total minus film back here, and the cycle ends once a setter sees an unchanged
        /// value. For example, wafer 0.5 with film 0.25 gives a total of 0.75.
        /// </summary>
        private double _waferThickness = 0.849;
        public double WaferThickness
        {
            get { return _waferThickness; }
            set
            {
                if (_waferThickness != value)
                {
                    _waferThickness = value;
                    TotalThickness = _waferThickness + _filmThickness;
                    this.RaisePropertyChanged(() => WaferThickness);
                }
            }
        }

        /// <summary>
        /// Normal cut is the mode in which the step and angle properties are tied to the channel
        /// list. The apply-recipe control is visible for city-wall cut or for more than three
        /// channels: normal cut with 2 channels hides it, while normal cut with 4 channels shows
        /// it.
        /// </summary>
        private bool _isNormalCut = true;
        [CimIgnore]
        public bool IsNormalCut
        {
            get { return _isNormalCut; }
            set
            {
                if (_isNormalCut != value)
                {
                    _isNormalCut = value;
                    IsApplyRecipeVisible = (!_isNormalCut || (_channelNum > 3));
                    this.RaisePropertyChanged(() => IsNormalCut);
                    this.RaisePropertyChanged(() => IsApplyRecipeVisible);
                }
            }
        }

        /// <summary>
        /// Changing the count only flags NeedReGenerateData. The recipe data itself is resized
        /// later, when ApplyRecipeData runs.
        /// </summary>
        private int _channelNum = 2;
        [CimIgnore]
        public int ChannelNum
        {
            get { return _channelNum; }
            set
            {
                if (_channelNum != value)
                {
                    _channelNum = value;
                    NeedReGenerateData = true;
                    this.RaisePropertyChanged(() => ChannelNum);
                }
            }
        }

        private double _diameter = 300.0;
        public double Diameter
        {
            get { return _diameter; }
            set
            {
                if (_diameter != value)
                {
                    _diameter = value;
                    this.RaisePropertyChanged(() => Diameter);
                }
            }
        }

        /// <summary>
        /// Keeps WaferThickness fixed and moves TotalThickness. For example, film 0.25 on wafer 0.5
        /// gives a total of 0.75.
        /// </summary>
        private double _filmThickness = 0.0;
        public double FilmThickness
        {
            get { return _filmThickness; }
            set
            {
                if (_filmThickness != value)
                {
                    _filmThickness = value;
                    TotalThickness = _waferThickness + _filmThickness;
                    this.RaisePropertyChanged(() => FilmThickness);
                }
            }
        }

        /// <summary>
        /// Follows the same two-channel rule as the steps, but each angle maps to one channel only:
        /// AngleCH1 to channel 0's Angle and AngleCH2 to channel 1's Angle. Nothing is crossed
        /// between channels.
        /// </summary>
        private double _angleCH1 = 0.0;
        public double AngleCH1
        {
            get
            {
                if (_isNormalCut)
                {
                    if (ChannelList.WaferChannelList.Count == 2)
                    {
                        _angleCH1 = ChannelList.WaferChannelList[0].Angle;
                    }
                }
                return _angleCH1;
            }
            set
            {
                if (_angleCH1 != value)
                {
                    _angleCH1 = value;
                    if (_isNormalCut)
                    {
                        if (ChannelList.WaferChannelList.Count == 2)
                        {
                            ChannelList.WaferChannelList[0].Angle = _angleCH1;
                        }
                    }
                    this.RaisePropertyChanged(() => AngleCH1);
                }
            }
        }

        private double _angleCH2 = 0.0;
        public double AngleCH2
        {
            get
            {
                if (_isNormalCut)
                {
                    if (ChannelList.WaferChannelList.Count == 2)
                    {
                        _angleCH2 = ChannelList.WaferChannelList[1].Angle;
                    }
                }
                return _angleCH2;
            }
            set
            {
                if (_angleCH2 != value)
                {
                    _angleCH2 = value;
                    if (_isNormalCut)
                    {
                        if (ChannelList.WaferChannelList.Count == 2)
                        {
                            ChannelList.WaferChannelList[1].Angle = _angleCH2;
                        }
                    }
                    this.RaisePropertyChanged(() => AngleCH2);
                }
            }
        }

        private double _angleDifference = 0.0;
        public double AngleDifference
        {
            get { return _angleDifference; }
            set
            {
                if (_angleDifference != value)
                {
                    _angleDifference = value;
                    this.RaisePropertyChanged(() => AngleDifference);
                }
            }
        }
        private bool _needReGenerateData = false;
        private SemiTermDef.EFlatPosition _flatPosition = SemiTermDef.EFlatPosition.Left;
        public SemiTermDef.EFlatPosition FlatPosition
        {
            get { return _flatPosition; }
            set
            {
                if (_flatPosition != value)
                {
                    _flatPosition = value;
                    this.RaisePropertyChanged(() => FlatPosition);
                }
            }
        }

        private bool _isFlatSettingVisible = false;
        [CimIgnore]
        public bool IsFlatSettingVisible
        {
            get { return _isFlatSettingVisible; }
            set
            {
                if (_isFlatSettingVisible != value)
                {
                    _isFlatSettingVisible = value;
                    this.RaisePropertyChanged(() => IsFlatSettingVisible);
                }
            }
        }
        /// <summary>
        /// The getter prefers the open recipe's WaferChannelListItem and caches it in _channelList.
        /// The field's own instance is returned only when no recipe list is found. The lookup runs
        /// on every read, including each read made by the step and angle properties.
        /// </summary>
        private WaferChannelListItem _channelList = new WaferChannelListItem();
        [XmlIgnore]
        [CimIgnore]
        public WaferChannelListItem ChannelList
        {
            get
            {
                IParamList paramList = IoC.Get<IParameterManager>() as IParamList;
                WaferChannelListItem channelListItem = paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                if (channelListItem != null)
                {
                    _channelList = channelListItem;
                }
                return _channelList;
            }
            set
            {
                // This is a reference comparison. Assigning the same instance again does nothing.
                if (_channelList != value)
                {

                    IParamList paramList = IoC.Get<IParameterManager>() as IParamList;
                    WaferChannelListItem channelListItem = paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                    if (channelListItem == null)
                    {
                        // Without an open recipe's channel list the assigned value is kept. With
                        // one, the field holds that list, as the getter returns it.
                        channelListItem = value;
                    }
                    _channelList = channelListItem;
                    this.RaisePropertyChanged(() => ChannelList);
                }
            }
        }


        /// <summary>
        /// The getter always recomputes film plus wafer thickness, so the stored field matters only
        /// for the setter's change check. Setting a total keeps the film and puts the remainder
        /// into WaferThickness. For example, a total of 1.0 with film 0.25 gives a wafer thickness
        /// of 0.75.
        /// </summary>
        private double _totalThickness = 0.0;
        [CimIgnore]
        public double TotalThickness
        {
            get
            {
                _totalThickness = _filmThickness + _waferThickness;
                return _totalThickness;
            }
            set
            {
                if (_totalThickness != value)
                {
                    _totalThickness = value;
                    WaferThickness = _totalThickness - _filmThickness;
                    this.RaisePropertyChanged(() => TotalThickness);
                }
            }
        }
        /// <summary>
        /// A second view onto _isNormalCut, stored inverted. The setter has no equality check, so
        /// each assignment recomputes visibility and notifies. Turning city-wall cut off resets
        /// ChannelNum to 2, which flags NeedReGenerateData if the count was different.
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public bool IsCityWallCut
        {
            get { return !_isNormalCut; }
            set
            {
                _isNormalCut = !value;
                IsApplyRecipeVisible = (!_isNormalCut || (_channelNum > 3));
                this.RaisePropertyChanged(() => IsCityWallCut);
                if (!IsCityWallCut)
                {
                    ChannelNum = 2;
                }
            }
        }

        /// <summary>
        /// The getter ignores any stored value and recomputes it from cut mode and channel count.
        /// It then hides or shows ChannelViewModel to match, so reading it has that side effect.
        /// The setter applies the given value to ChannelViewModel directly.
        /// </summary>
        private bool _isApplyRecipeVisible = false;
        [XmlIgnore]
        [CimIgnore]
        public bool IsApplyRecipeVisible
        {
            get
            {
                _isApplyRecipeVisible = (!_isNormalCut || (_channelNum > 3));
                if (ChannelViewModel != null)
                {
                    ChannelViewModel.IsHidden = !_isApplyRecipeVisible;
                }
                return _isApplyRecipeVisible;
            }
            set
            {
                _isApplyRecipeVisible = value;
                if (ChannelViewModel != null)
                {
                    ChannelViewModel.IsHidden = !_isApplyRecipeVisible;
                }
                this.RaisePropertyChanged(() => IsApplyRecipeVisible);
            }
        }


        private bool _isMultiSizeCut = false;
        private double _diameterMax = 305.0;

        /// <summary>
        /// Set by the WaferSize presets as the upper diameter bound, and excluded from XML output.
        /// </summary>
        [XmlIgnore]
        [CimIgnore]
        public double DiameterMax
        {
            get
            {
                return _diameterMax;
            }
            set
            {
                if (_diameterMax != value)
                {
                    _diameterMax = value;
                    this.RaisePropertyChanged(() => DiameterMax);
                }
            }
        }

        /// <summary>
        /// Each change is broadcast as IsMutiSizeCutValueChangeEvent before the property
        /// notification, including when Clone copies a true value into a new instance.
        /// </summary>
        public bool IsMultiSizeCut
        {
            get { return _isMultiSizeCut; }
            set
            {
                if (_isMultiSizeCut != value)
                {
                    _isMultiSizeCut = value;
                    IoC.Get<IEventAggregator>().Publish(new IsMutiSizeCutValueChangeEvent(_isMultiSizeCut));
                    this.RaisePropertyChanged(() => IsMultiSizeCut);
                }
            }
        }




        /// <summary>
        /// The copy runs through the public setters, in this order. So the WaferSize setter resets
        /// Diameter before the copied Diameter is applied. The step and angle values go straight
        /// into the fields, so cloning writes nothing into the open recipe's channel list.
        /// </summary>
        public IRecipeParameter Clone()
        {
            // The new instance subscribes to the event aggregator in its constructor, so the copy
            // also receives WaferStepAdjustEvent from then on.
            var newParameter = new WaferInfoParameter();
            newParameter.WaferName = _waferName;
            newParameter.WaferShape = _waferShape;
            newParameter.WaferType = _waferType;
            newParameter.FlatDistance = _flatDistance;
            newParameter.WaferSize = _waferSize;
            newParameter._stepCH1 = _stepCH1;
            newParameter._stepCH2 = _stepCH2;
            newParameter.WaferThickness = _waferThickness;
            newParameter.IsNormalCut = _isNormalCut;
            newParameter.ChannelNum = _channelNum;
            newParameter.Diameter = _diameter;
            newParameter.FilmThickness = _filmThickness;
            newParameter._angleCH1 = _angleCH1;
            newParameter._angleCH2 = _angleCH2;
            newParameter.AngleDifference = _angleDifference;
            newParameter.FlatPosition = _flatPosition;
            newParameter.IsMultiSizeCut = _isMultiSizeCut;

            if (_channelList != null)
            {
                // With a recipe open, the ChannelList setter stores that recipe's list instead of
                // either assigned object. The cloned list is kept only when no recipe list is
                // available.
                newParameter.ChannelList = new WaferChannelListItem();
                newParameter.ChannelList = _channelList.Clone() as WaferChannelListItem;
            }


            return newParameter;
        }

        /// <summary>
        /// Only the wafer name takes the recipe id. All other values keep their current settings.
        /// </summary>
        public void Initial(string ppid)
        {
            WaferName = ppid;
        }
        [CimIgnore]
        public string FileName
        { get { return "WaferInfoParameter.xml"; } }

        public void Write()
        {

        }

        /// <summary>
        /// Routes a step adjustment to the matching channel property, so its setter also updates
        /// the open recipe's channel list under normal cut. Any channel other than CH1 or CH2 is
        /// ignored.
        /// </summary>
        public void Handle(WaferStepAdjustEvent message)
        {
            if (message.CurrentWaferChannel == SemiTermDef.EChannelType.CH1)
            {

                StepCH1 = message.Step;
            }
            else if (message.CurrentWaferChannel == SemiTermDef.EChannelType.CH2)
            {
                StepCH2 = message.Step;
            }

        }

        /// <summary>
        /// Bundles the name-to-value dictionary that CimHelper.PorpertiesValue builds for this
        /// instance together with the instance itself.
        /// </summary>
        public CimPorperty GetPorperties()
        {
            CimHelper helper = new CimHelper();

            CimPorperty cim = new CimPorperty()
            {
                Dic = helper.PorpertiesValue(this),
                Obj = this
            };

            return cim;
        }
    }
}
