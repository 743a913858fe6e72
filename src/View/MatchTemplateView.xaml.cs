/*
 * Only loads the match template markup and sets no data context, so its bindings rely on one
 * supplied or inherited from its host.
 */
using MwFramework.Controls.PatternTemplate.ViewModel;
using MwFramework.Controls.VisionFileView.ViewModel;
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// MatchTemplateView.xaml 的交互逻辑
    /// </summary>
    public partial class MatchTemplateView : UserControl
    {
        public MatchTemplateView()
        {
            InitializeComponent();
        }
    }
}
