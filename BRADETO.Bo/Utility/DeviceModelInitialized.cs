namespace BRADETO.Bo.Utility
{
    /// <summary>
    /// Raised by the device model once its package instance is loaded.
    /// </summary>
    public delegate void DeviceModelInitialized();
}
