// Stand-in for the instrument framework's peripheral, SPI, ABus, licence, recording and host
// interface namespaces (Core.Peripherals, Core.Spi, Core.ABus, Core.License,
// Core.Utility.Recording, Interfaces, and the empty Core.Action / Core.Exceptions that
// M9xxxxReg imports). Licensing: LicenseProxy stands in for a licence server and always refuses;
// MockLicenseProxy grants nothing.
// Choices: BitOrder MsbFirst = MsBitFirst = 0, LsbFirst = LsBitFirst = 1; LedColors Off 0, On 1,
// Blinking 2 (the LED field is two bits); ModuleSelfTestErrorCodes Passed 0, Other 1.
using System;
using Keysight.ModularInstruments.Core.Register;

namespace Keysight.ModularInstruments.Core.Peripherals
{
    public abstract class AbstractPeripheral
    {
        protected AbstractPeripheral() : this(string.Empty) { }

        protected AbstractPeripheral(string name) : this(name, null) { }

        protected AbstractPeripheral(string name, AbstractRegisterSet registerSet)
        {
        }

        public bool IsInitialized { get; protected set; }

        public abstract void Initialize(bool isPowerOn);

        public virtual bool Test(out string description)
        {
            description = string.Empty;
            return true;
        }
    }
}

namespace Keysight.ModularInstruments.Core.Peripherals.SpiMaster
{
    public enum CoreSpiMasterReceiveDataBF { ReceiveData0 }
    public enum CoreSpiMasterReceiveData1BF { ReceiveData1 }
    public enum CoreSpiMasterTransmitDataBF { TransmitData0 }
    public enum CoreSpiMasterTransmitData1BF { TransmitData1 }
    public enum CoreSpiMasterClockDividerBF { ClockDivider }
    public enum CoreSpiMasterSlaveSelectBF { ChipSelect }
}

namespace Keysight.ModularInstruments.Core.Spi
{
    public enum BitOrder
    {
        MsbFirst = 0,
        MsBitFirst = MsbFirst,
        LsbFirst = 1,
        LsBitFirst = LsbFirst,
    }

    public interface ISpiSession
    {
        BitOrder FirstBit { get; set; }
        bool Lock();
        bool Lock(int timeoutMilliseconds);
        void Unlock();
        void Select();
        void AutoSelect();
        void Deselect();
        void SendByte(byte data);
        byte ReceiveByte();
        byte ReceiveByteWithPrompt(byte prompt);
        short ReceiveWordWithPrompt(short prompt);
        int ReceiveIntegerWithPrompt(int prompt);
        byte[] ReceiveBlock(int count, byte prompt);
        void ReceiveBlock(byte[] data);
        bool ErrorQuery();
    }
}

namespace Keysight.ModularInstruments.Core.ABus
{
    public enum ABusNodeCategory
    {
        All,
        Carrier,
        Slug,
        Slug1,
        Slug2,
        Slug3,
        Extender,
    }

    public delegate void SingleSampleCompleteDelegate(double result, string units);

    public delegate void MultipleSamplesCompleteDelegate(double[] data, double min, double max, string units);

    public interface IABusAccess
    {
        bool EnablePolling { get; set; }
        void GetLimits(string name, out double clockRate, out int minClockDivisor, out int maxClockDivisor, out int maxSamples, out int maxAverages);
        double[] Measure(string nodeName, int clockDivisor, int averages, int ignore, int points);
    }
}

namespace Keysight.ModularInstruments.Core.License
{
    public interface ILicenseProxy
    {
    }

    /// <summary>Stands in for the licence server: it always refuses.</summary>
    public class LicenseProxy : ILicenseProxy
    {
        private LicenseProxy()
        {
        }

        public static ILicenseProxy GetInstance()
        {
            throw new UnauthorizedAccessException("The licence server refused the request.");
        }

        public static void ReleaseInstance()
        {
        }
    }

    /// <summary>A licence proxy that grants nothing.</summary>
    public class MockLicenseProxy : ILicenseProxy
    {
    }
}

namespace Keysight.ModularInstruments.Core.Utility.Recording
{
    public interface IRecordingDriver
    {
        void EnablePeerForwarding();
        void DisablePeerForwarding();
    }
}

namespace Keysight.ModularInstruments.Interfaces
{
    public enum LedColors
    {
        Off = 0,
        On = 1,
        Blinking = 2,
    }

    public enum ModuleSelfTestErrorCodes
    {
        Passed = 0,
        Other = 1,
    }
}

namespace Keysight.ModularInstruments.Core.Action
{
    /// <summary>Keeps the namespace that M9xxxxReg imports; nothing in it is used.</summary>
    public static class ActionNamespace
    {
    }
}

namespace Keysight.ModularInstruments.Core.Exceptions
{
    /// <summary>Keeps the namespace that M9xxxxReg imports; nothing in it is used.</summary>
    public static class ExceptionsNamespace
    {
    }
}
