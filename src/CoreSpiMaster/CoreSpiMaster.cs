/*
 * Sets up an SPI master over a shared register set and hands out sessions that drive individual
 * slaves through it. Initialize must run first: it clears slave select, loads the clock divider
 * and sets IsInitialized, which session methods check before touching hardware. Every session
 * created here shares this register set and the Resource monitor, so Lock/Unlock and the sessions'
 * lock statements serialize use of the port.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Peripherals;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Spi;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Core.Utility.Log;

namespace Keysight.ModularInstruments.Core.Breckenridge.CoreSpiMaster
{
    public class CoreSpiMaster : AbstractPeripheral
    {
        #region Member Variables

        private readonly int mTimeoutTicks;
        /// <summary>
        /// Default wait for Lock() and the busy-wait timeout handed to each session.
        /// </summary>
        private readonly int mTimeoutMilliseconds;
        private readonly CoreSpiMasterRegisterSet mRegisters;
        private readonly int mClockDivider; 

        #endregion

        #region Constructors

        public CoreSpiMaster(int timeoutMilliseconds, CoreSpiMasterRegisterSet registerSet, int clockDivider) : this("CoreSpiMaster", timeoutMilliseconds, registerSet, clockDivider) { }

        public CoreSpiMaster(string name, int timeoutMilliseconds, CoreSpiMasterRegisterSet registerSet, int clockDivider) : base(name)
        {
            // Monitor object for Lock, Unlock and the sessions' lock statements; Monitor is
            // re-entrant, so a thread holding Lock can still call session methods that lock it
            // again.
            Resource = new object();
            mTimeoutTicks = (int) (timeoutMilliseconds*Stopwatch.Frequency/1000L);
            mTimeoutMilliseconds = timeoutMilliseconds;
            mRegisters = registerSet;
            mClockDivider = clockDivider;
        }

        #endregion

        #region Public Methods

        public override void Initialize(bool IsPowerOn)
        {
            // Slave select is cleared first, so no slave is selected when the divider is loaded.
            mRegisters.SlaveSelect.Write(0);
            mRegisters.ClockDivider.Write(mClockDivider);
            IsInitialized = true;
        }

        public ISpiSession CreateSpiSession(string name, ushort selectionMask)
        {
            return new CoreSpiSession(name, this, mTimeoutMilliseconds, mRegisters, selectionMask);
        }

        public ISpiSession CreateSpiSession(string name, ushort selectionMask, bool transmitNegative, bool receiveNegative)
        {
            return new CoreSpiSession(name, this, mTimeoutMilliseconds, mRegisters, selectionMask, transmitNegative, receiveNegative);
        }

        /// <summary>
        /// Returns false if another thread still holds Resource after the timeout; call Unlock only
        /// after true, since Monitor.Exit throws SynchronizationLockException on a thread that does
        /// not own the lock.
        /// </summary>
        public bool Lock()
        {
            return Monitor.TryEnter(Resource, mTimeoutMilliseconds);
        }

        public bool Lock(int timeoutMilliseconds)
        {
            return Monitor.TryEnter(Resource, timeoutMilliseconds);
        }

        public void Unlock()
        {
            Monitor.Exit(Resource);
        }

        #endregion

        #region Public Properties

        public Object Resource { get; private set; }

        #endregion
    }
}
