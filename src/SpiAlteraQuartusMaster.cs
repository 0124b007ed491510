using System.Diagnostics;
using System.Threading;
using Keysight.ModularInstruments.Core.Peripherals;
using Keysight.ModularInstruments.Core.Register;

namespace Keysight.ModularInstruments.Core.Breckenridge
{
    /// <summary>
    /// Reference Implementation of Altera QUARTUS SPI master
    /// </summary>
    public class SpiAlteraQuartusMaster : AbstractPeripheral
    {
        private readonly int mTimeoutTicks;
        private readonly int mTimeoutMilliseconds;

        private readonly Reg32T<AlteraQuartusSpiMaster.SpiReceiveDataBF> mReceiveDataReg;
        private readonly Reg32T<AlteraQuartusSpiMaster.SpiTransmitDataBF> mTransmitDataReg; 
        private readonly Reg32T<AlteraQuartusSpiMaster.SpiStatusBF> mStatusReg;
        private readonly Reg32T<AlteraQuartusSpiMaster.SpiControlBF> mControlReg;
        private readonly Reg32T<AlteraQuartusSpiMaster.SpiSlaveSelectBF> mSlaveSelectReg;

        public const string SpiGpio = "SpiGpio";
        public const string SpiClocks = "SpiClocks";
        public const string SpiTrac = "SpiTrac";
        public const string SpiVoltage = "SpiVoltageMon";
        public const string SpiDevBoard = "SpiDevBoard";

        public SpiAlteraQuartusMaster(
            int timeoutMilliseconds, 
            Reg32T<AlteraQuartusSpiMaster.SpiReceiveDataBF> receiveDataReg,
            Reg32T<AlteraQuartusSpiMaster.SpiTransmitDataBF> transmitDataReg,
            Reg32T<AlteraQuartusSpiMaster.SpiStatusBF> statusReg,
            Reg32T<AlteraQuartusSpiMaster.SpiControlBF> controlReg,
            Reg32T<AlteraQuartusSpiMaster.SpiSlaveSelectBF> slaveSelectReg)
        {
            Resource = new object();
            // Converts the timeout to stopwatch ticks, e.g. 50 ms at a frequency of 10,000,000
            // gives 500,000 ticks; the product is computed as long before the cast to int.
            mTimeoutTicks = (int)(timeoutMilliseconds * Stopwatch.Frequency / 1000L);
            mTimeoutMilliseconds = timeoutMilliseconds;
            mReceiveDataReg = receiveDataReg;
            mTransmitDataReg = transmitDataReg; 
            mStatusReg = statusReg;
            mControlReg = controlReg;
            mSlaveSelectReg = slaveSelectReg;
        }

        /// <summary>
        /// Runs the same way whether or not IsPowerOn is set.
        /// </summary>
        public override void Initialize(bool IsPowerOn)
        {
            // clear status register
            mStatusReg.Write(0);

            // clear slaveSelect field in control register
            mControlReg.Field(AlteraQuartusSpiMaster.SpiControlBF.SlaveSelect).Write(0);
            IsInitialized = true;
        }

        /// <summary>
        /// Private lock object shared by Lock and Unlock; every session created here receives this
        /// master and so contends for the same lock.
        /// </summary>
        public object Resource { get; private set; }

        /// <summary>
        /// Each call builds a new session on the same registers; the selection mask chooses which
        /// slave devices it addresses.
        /// </summary>
        public Spi.ISpiSession CreateSpiSession(string name, ushort selectionMask)
        {
            return new AlteraQuartusSpiMaster.AlteraQuartusSpiSession(name, 
                this,
                mTimeoutMilliseconds,
                mReceiveDataReg,
                mTransmitDataReg,
                mStatusReg,
                mControlReg,
                mSlaveSelectReg,
                selectionMask);
        }

        /// <summary>
        /// Block until another thread has finished using the SPI resource
        /// Improves code readability by avoiding explicit thread monitor implementation
        /// </summary>
        /// <returns>true if the lock was successfully obtained</returns>
        public bool Lock()
        {
            // Returns false after the constructor's timeout instead of blocking forever; the
            // caller must not call Unlock when it gets false.
            return Monitor.TryEnter(Resource, mTimeoutMilliseconds);
        }

        /// <summary>
        /// Block until another thread has finished using the SPI resource
        /// Improves code readability by avoiding explicit thread monitor implementation
        /// </summary>
        /// <param name="timeoutMilliseconds">how long to wait for lock</param>
        /// <returns>true if the lock was successfully obtained</returns>
        public bool Lock(int timeoutMilliseconds)
        {
            return Monitor.TryEnter(Resource, timeoutMilliseconds);
        }

        /// <summary>
        /// Release the lock obtained in the Lock() function
        /// Improves code readability by avoiding explicit thread monitor implementation
        /// </summary>
        public void Unlock()
        {
            // Throws if the calling thread does not hold the lock, so pair each successful Lock
            // with exactly one Unlock on the same thread.
            Monitor.Exit(Resource);
        }
    }
}
