// Stand-in for the module hardware (a device, not rebuilt): the framework's HardwareSimulation
// reacts to driver writes into a MockSession's BAR0 where the driver needs the hardware to answer.
// Here: the event registers of src's CommonRegisterSet. A write to an enable register sets mask
// bits, a write to its driver-clear register clears them, and a write to a clear register clears
// raised event bits (for the events at 0x464..0x474 and the errors at 0x47C..0x48C); RaiseEvent
// and those writes take one lock, so a bit raised while the driver clears another is kept.
// The SPI and ABus devices live in further parts of this partial class.
using Keysight.ModularInstruments.Common.IO;

namespace Keysight.ModularInstruments.Core.Module
{
    public partial class HardwareSimulation
    {
        private const int EventStatus = 0x464, EventEnable = 0x468, EventClear = 0x470, EventMaskClear = 0x474;
        private const int ErrorStatus = 0x47C, ErrorEnable = 0x480, ErrorClear = 0x488, ErrorMaskClear = 0x48C;

        protected readonly MockSession mSession;
        private readonly object mEventLock = new object();
        private int mEventMask;
        private int mErrorMask;

        public HardwareSimulation(MockSession session, string modelNumber, bool nonvolatileSimulation)
        {
            mSession = session;
        }

        public WriteNotifyDelegate WriteNotify { get { return OnWrite; } }

        /// <summary>Raises event bits, as the device does when an event occurs.</summary>
        public void RaiseEvent(int eventBits)
        {
            lock (mEventLock)
            {
                mSession[EventStatus] |= eventBits;
            }
        }

        private void OnWrite(int offset, int value)
        {
            lock (mEventLock)
            {
                OnEventWrite(offset, value);
            }
            OnSpiWrite(offset, value);
            OnABusWrite(offset, value);
        }

        /// <summary>Event registers; under the lock RaiseEvent takes, so no raised bit is lost.</summary>
        private void OnEventWrite(int offset, int value)
        {
            switch (offset)
            {
                case EventEnable:
                    mSession[EventEnable] = mEventMask |= value;
                    break;
                case EventMaskClear:
                    mSession[EventEnable] = mEventMask &= ~value;
                    break;
                case EventClear:
                    mSession[EventStatus] &= ~value;
                    break;
                case ErrorEnable:
                    mSession[ErrorEnable] = mErrorMask |= value;
                    break;
                case ErrorMaskClear:
                    mSession[ErrorEnable] = mErrorMask &= ~value;
                    break;
                case ErrorClear:
                    mSession[ErrorStatus] &= ~value;
                    break;
            }
        }

        /// <summary>Lets the simulated SPI masters react to a write.</summary>
        partial void OnSpiWrite(int offset, int value);

        /// <summary>Lets the simulated ABus react to a write.</summary>
        partial void OnABusWrite(int offset, int value);
    }
}
