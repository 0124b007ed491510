namespace Keysight.ModularInstruments.Core.Breckenridge.Utility
{
    /// <summary>
    /// The timeouts that ABusBase raises as Utility.*; they are the framework's timeout exceptions.
    /// </summary>
    public class HardwareTimeoutException : Keysight.ModularInstruments.Core.Utility.HardwareTimeoutException
    {
        public HardwareTimeoutException(string message) : base(message) { }
    }

    public class SoftwareTimeoutException : Keysight.ModularInstruments.Core.Utility.SoftwareTimeoutException
    {
        public SoftwareTimeoutException(string message) : base(message) { }
    }
}
