using uFdiDtm.DataContracts;

namespace BRADETO.Bo.DTMBO.Jobs
{
    /// <summary>
    /// Raised by DeviceInitializationJob with the loaded package instance.
    /// </summary>
    public delegate void DeviceInitialized(object sender, PackageInfo packageInfo);
}
