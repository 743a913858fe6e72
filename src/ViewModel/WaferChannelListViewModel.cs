using Zallavo.SemiFramework.WaferCalibration.Parameter;
using MwFramework.ManagerService;
namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    public class WaferChannelListViewModel : RecipeTabModelBase<WaferChannelListItem>
    {
        /// <summary>
        /// Returns a fixed file name with no directory part, the same for every instance.
        /// </summary>
        public string FileName
        {
            get { return @"WaferChannelListItem.xml"; }
        }
        /// <summary>
        /// Each call builds a fresh item and runs Initial(2) on it before returning, so no instance
        /// is shared between callers.
        /// </summary>
        public override WaferChannelListItem GetInstance()
        {
            WaferChannelListItem item = new WaferChannelListItem();
            item.Initial(2);
            return item;
        }
    }
}
