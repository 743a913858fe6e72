namespace Zallavo.SemiFramework.WaferCalibration.Interfaces
{
    /// <summary>
    /// 	CIM 所需Helper
    /// </summary>
    public interface ICimHelper
    {
        /// <summary>
        /// Supplies the property set the factory host integration needs.
        /// </summary>
        CimPorperty GetPorperties();

    }
}
