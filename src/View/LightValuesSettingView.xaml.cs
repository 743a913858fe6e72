/*
 * Declares width settings for the light name combo box and the light value text box of a light
 * values editor.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// LightValuesSettingView.xaml 的交互逻辑
    /// </summary>
    public partial class LightValuesSettingView : UserControl
    {
        public static readonly DependencyProperty LightNameComboBoxWidthProperty = DependencyProperty.Register(
            nameof(LightNameComboBoxWidth),typeof(double), typeof(LightValuesSettingView));

        /// <summary>
        /// It is registered without metadata, so its default is the double default of 0.
        /// </summary>
        public static readonly DependencyProperty LightValueTextBoxWidthProperty = DependencyProperty.Register(
            "LightValueTextBoxWidth", typeof(double), typeof(LightValuesSettingView));

        /// <summary>
        /// It reads and writes cmbLighName.Width directly rather than through the registered
        /// property, so it only works after InitializeComponent has created the combo box.
        /// </summary>
        public double LightNameComboBoxWidth
        {
            get { return cmbLighName.Width; }
            set { cmbLighName.Width = value; }
        }

        public LightValuesSettingView()
        {
            InitializeComponent();
        }
    }
}
