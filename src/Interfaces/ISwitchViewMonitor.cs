/*
 * Declares calls to lock and release view switching, and a recipe-editing status query.
 */
namespace Zallavo.SemiFramework.WaferCalibration.Interfaces
{
    public interface ISwitchViewMonitor
    {
        void LockSwicthView();

        void LockSwicthViewWithoutManualControl();

        void ReleaseSwicthView();

        bool GetIsInRecipeEditing();

    }
}
