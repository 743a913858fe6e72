/*
 * Commits any pending row edit in the row and die grids when each grid unloads, so values typed
 * but not yet committed still reach their bound items.
 */
using System.Windows;
using System.Windows.Controls;
using MwFramework.Controls.PatternTemplate.ViewModel;
using Zallavo.SemiFramework.DefaultConfig.Config;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// MutiSizeCalibrationView.xaml 的交互逻辑
    /// </summary>
    public partial class MutiSizeCalibrationView : UserControl
    {
        public MutiSizeCalibrationView()
        {
            InitializeComponent();

            // Removing each handler before adding it keeps it attached once, even if the markup
            // already subscribes it.
            dgvRowList.Unloaded -= DgvRowList_Unloaded;
            dgvRowList.Unloaded += DgvRowList_Unloaded;
            dgvDieList.Unloaded -= DgvDieList_Unloaded;
            dgvDieList.Unloaded += DgvDieList_Unloaded;
        }

        private void DgvDieList_Unloaded(object sender, RoutedEventArgs e)
        {
            var sourceObject = sender as DataGrid;
            // Passing true makes CommitEdit also leave editing mode after the row is committed.
            sourceObject.CommitEdit(DataGridEditingUnit.Row, true);
        }

        private void DgvRowList_Unloaded(object sender, RoutedEventArgs e)
        {
            var sourceObject = sender as DataGrid;
            sourceObject.CommitEdit(DataGridEditingUnit.Row, true);
        }
    }
}
