using Zallavo.SemiFramework.WaferCalibration.ViewModel;
using MwFramework.Controls.PatternTemplate.ViewModel;
using MwFramework.Controls.VisionFileView.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// ManualAngleAdjust_Cali.xaml 的交互逻辑
    /// </summary>
    public partial class ManualAngleAdjust_Cali : UserControl
    {
        /// <summary>
        /// Binds two-way by default, so bindings in the markup write changes back to their source.
        /// Each change is passed on to the view model.
        /// </summary>
        public static readonly DependencyProperty IsInRecipeProperty = DependencyProperty.Register(
            "IsInRecipe", typeof(bool), typeof(ManualAngleAdjust_Cali),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsInRecipeChanged));

        private static void OnIsInRecipeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ManualAngleAdjust_Cali view = (ManualAngleAdjust_Cali)d;
            if (view._viewModel != null)
            {
                view._viewModel.IsInRecipe = (bool)e.NewValue;
            }
        }

        ManualAngleAdjust_CaliModel _viewModel;

        public bool IsInRecipe
        {
            get { return (bool)GetValue(IsInRecipeProperty); }
            set { SetValue(IsInRecipeProperty, value); }
        }

        /// <summary>
        /// The view model receives IsInRecipe as it is at construction, when no binding has applied
        /// yet, so this is the default false. Later changes reach it through OnIsInRecipeChanged,
        /// and its LoadedCommand reads the value again on each load.
        /// </summary>
        public ManualAngleAdjust_Cali()
        {
            InitializeComponent();
            _viewModel = new ManualAngleAdjust_CaliModel(IsInRecipe);
            this.DataContext = _viewModel;
        }
    }
}
