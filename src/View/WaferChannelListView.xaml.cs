/*
 * Makes sure a pending row edit in either grid, the row list or the die list, is committed when
 * that grid unloads, so a half-finished edit is not dropped when the view closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// WaferChannelListView.xaml 的交互逻辑
    /// </summary>
    public partial class WaferChannelListView : UserControl
    {
        public WaferChannelListView()
        {
            InitializeComponent();
            // Removing the handler before adding it prevents a second subscription, so the commit
            // never runs twice for one unload.
            this.dgvRowList.Unloaded -= DgvRowList_Unloaded;
            this.dgvRowList.Unloaded += DgvRowList_Unloaded;
            this.dgvDieList.Unloaded -= DgvDieList_Unloaded;
            this.dgvDieList.Unloaded += DgvDieList_Unloaded;
        }

        private void DgvDieList_Unloaded(object sender, RoutedEventArgs e)
        {
            var item = sender as DataGrid;
            // Commits the current row edit and leaves editing mode; if sender is not a DataGrid,
            // the as cast gives null and this call throws.
            item.CommitEdit(DataGridEditingUnit.Row, true);
        }

        private void DgvRowList_Unloaded(object sender, RoutedEventArgs e)
        {
            var item = sender as DataGrid;
            item.CommitEdit(DataGridEditingUnit.Row, true);
        }
    }
}
