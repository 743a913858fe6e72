/*
 * Opens a window centred on the screen and kept on top for editing a camera model, through a match
 * template view model created with the window.
 */
using Zallavo.SemiFramework.WaferCalibration.ViewModel;
using MwFramework.Controls.PatternTemplate.ViewModel;
using MwFramework.Controls.VisionFileView.ViewModel;
using System.Windows;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// ModelEditWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ModelEditWindow : Window
    {
        /// <summary>
        /// The constructor replaces this instance with the camera model from the match template
        /// service, so ModelViewItem exposes that model.
        /// </summary>
        private CameraModelViewModel _modelViewItem = new CameraModelViewModel();
        private MatchTemplateViewModel _matchTemplateViewModel;

        public CameraModelViewModel ModelViewItem
        {
            get { return _modelViewItem; }
        }

        public MatchTemplateViewModel MatchTemplateViewModel
        {
            get { return _matchTemplateViewModel; }
        }

        public ModelEditWindow()
        {
            InitializeComponent();

            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;

            _matchTemplateViewModel = new MatchTemplateViewModel();
            // After this, the fold dialog setting below and ModelViewItem both act on the camera
            // model held by the match template service.
            _modelViewItem = _matchTemplateViewModel.Service.CameraModel;

            _modelViewItem.IsShowFoldDialog = false;

            // Only the inner view gets the match template view model, so the window's own bindings
            // keep their inherited context.
            matchTemplateView.DataContext = _matchTemplateViewModel;
        }
    }
}
