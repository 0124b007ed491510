/*
 * Runs byte-wise SPI transfers for one slave on a shared master, one 8-bit character per GoBusy
 * strobe. Each send sets mReceivePending because a byte is received for every byte sent;
 * SatisfyPendingReceive waits for GoBusy to clear and reads ReceiveData to discard that byte
 * before the next transfer, while ReceiveByte returns it to the caller instead. LSB-first order is
 * done in software, by passing each byte through Ordered and by reordering bytes in the word and
 * integer helpers, while the hardware LsbFirst bit stays 0. Transfers and receives run under the
 * master's Resource monitor, and the session's control/status settings are captured once and
 * written back by Select, AutoSelect and Deselect.
 */
using System;
using System.Diagnostics;

using Keysight.ModularInstruments.Core.Spi;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Core.Utility.Log;

namespace Keysight.ModularInstruments.Core.Breckenridge.CoreSpiMaster
{
    public class CoreSpiSession :  ISpiSession
    {
        #region Constant values

        //The purpose of this sleep is to allow the kernel scheduler to run
        //another task and to not have to allocate a time slot for Sleep only.
        private const int SleepTimeInTicks = 20;
        /// <summary>
        /// Seconds passed to Timer.SpinDelay between polls, i.e. 2 µs.
        /// </summary>
        private const double SleepTime = 0.000002;

        #endregion

        #region Member Variables

        private readonly CoreSpiMaster mMaster;
        /// <summary>
        /// Busy-wait limit in Stopwatch ticks, compared with mTimer.ElapsedTicks in the polling
        /// loops.
        /// </summary>
        private readonly int mTimeoutInTicks;

        protected readonly CoreSpiMasterRegisterSet mRegister;
        protected readonly IBitField mGoBusyBF;

        private readonly ushort mSelectionMask;
        /// <summary>
        /// True from the start of a transfer until its received byte is read or discarded; also
        /// cleared when a wait times out. ReceiveByte refuses to run while it is false.
        /// </summary>
        protected bool mReceivePending;
        private bool mBitSwap;

        private readonly ILogger mLogger = LogManager.RootLogger;
        private readonly Stopwatch mTimer = new Stopwatch();

        /// <summary>
        /// Snapshot of ControlStatus holding this session's character length, clock edges and
        /// GoBusy 0; it is written back before each select change because the register set is
        /// shared with every other session on the same master.
        /// </summary>
        protected int mControlStatusImage;

        #endregion

        #region Constructors

        /// <summary>
        /// Both transmitNegative and receiveNegative default to true.
        /// </summary>
        public CoreSpiSession(string name, CoreSpiMaster masterController, int timeout, CoreSpiMasterRegisterSet registerSet, ushort selectionMask)
            : this(name, masterController, timeout, registerSet, selectionMask, true, true)
        {
        }

        public CoreSpiSession(string name, CoreSpiMaster masterController, int timeout,
            CoreSpiMasterRegisterSet registerSet, ushort selectionMask, bool transmitNegative, bool receiveNegative)
        {
            Name = name;
            mMaster = masterController;
            // The product is a long before the division, e.g. 1000 ms at a 10 MHz
            // Stopwatch.Frequency gives 10,000,000 ticks, then it is cast to int.
            mTimeoutInTicks = (int) (timeout*Stopwatch.Frequency/1000L);
            mRegister = registerSet;
            mSelectionMask = selectionMask;
            mGoBusyBF = mRegister.ControlStatus.Field(CoreSpiMasterControlStatusBF.GoBusy);
            // Clears BitSwap, since FirstBit has no storage of its own.
            FirstBit = BitOrder.MsbFirst;
            TransmitShiftRegEmptyTimeout = 100.0e-6;
            mReceivePending = false;
            // Eight-bit characters match the byte-at-a-time transfer methods below.
            mRegister.ControlStatus.Field(CoreSpiMasterControlStatusBF.CharacterLength).Value = 8;
            mRegister.ControlStatus.Field(CoreSpiMasterControlStatusBF.InterruptEnable).Value = 0;
            mRegister.ControlStatus.Field(CoreSpiMasterControlStatusBF.LsbFirst).Value = 0; // See BitSwap for re-orienting bit order for both Rx and Tx.
            mRegister.ControlStatus.Field(CoreSpiMasterControlStatusBF.ReceiveNegative).Value = receiveNegative ? 1 : 0;
            mRegister.ControlStatus.Field(CoreSpiMasterControlStatusBF.TransmitNegative).Value = transmitNegative ? 1 : 0;
            mRegister.ControlStatus.Field(CoreSpiMasterControlStatusBF.GoBusy).Value = 0;
            // Taken only after every field above is set, so the image carries all of them.
            mControlStatusImage = mRegister.ControlStatus.Value;
        }

        #endregion

        #region ISpiSession Implementation

        #region Public Properties

        public string Name { get; private set; }

        /// <summary>
        /// When true, every byte sent or received goes through ReverseBits in Ordered and FirstBit
        /// reports LsbFirst.
        /// </summary>
        public bool BitSwap
        {
            get { return mBitSwap; }
            set { mBitSwap = value; }
        }

        public BitOrder FirstBit
        {
            get
            {
                return (BitSwap) ? BitOrder.LsbFirst : BitOrder.MsbFirst;
            }
            // Values other than MsbFirst and LsbFirst are ignored and BitSwap keeps its value.
            set
            {
                switch(value)
                {
                    case BitOrder.MsbFirst:
                        BitSwap = false;
                        break;
                    case BitOrder.LsbFirst:
                        BitSwap = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Seconds Deselect waits for GoBusy to clear; the constructor sets 100 µs.
        /// </summary>
        public double TransmitShiftRegEmptyTimeout { get; set; }

        #endregion
        #region Public Methods

        /// <summary>
        /// Used on both the transmit and receive paths, so a caller's bytes come back in the same
        /// orientation they were sent.
        /// </summary>
        private byte Ordered(byte value)
        {
            return  mBitSwap ? value.ReverseBits() : value;
        }

        /// <summary>
        /// Reads ControlStatus, compares the chosen field with state (1 for true, 0 for false) and
        /// re-reads every SleepTime until they match. On timeout it clears mReceivePending and
        /// throws HardwareTimeoutException; finally stops the timer in both cases.
        /// </summary>
        protected void WaitForStatusBit(CoreSpiMasterControlStatusBF bit, bool state)
        {
            lock (mMaster.Resource)      //gain exclusive use of SPI IF
            {
                if (!mMaster.IsInitialized)
                    throw new InternalApplicationException("CoreSPI.WaitForStatusBit before initialized.");
                try
                {
                    mTimer.Reset();
                    mTimer.Start();
                    mRegister.ControlStatus.Read();

                    while (mRegister.ControlStatus.Field(bit).Value != (state ? 1 : 0))
                    {
                        if (mTimer.ElapsedTicks > mTimeoutInTicks)
                        {
                            mReceivePending = false;
                            throw new HardwareTimeoutException("Internal Error: SPI IO Timeout");
                        }
                        Timer.SpinDelay(SleepTime);
                        mRegister.ControlStatus.Read();
                    }                    
                }
                finally
                {
                    mTimer.Stop();
                }
            }
        }

        /// <summary>   Wait until the master module is not busy, does not release the master's Resource (i.e. locks out
        /// any other access to the SPI port). Should only be called from within a `lock (mMaster.Resource)` scope. </summary>
        protected void WaitForNotBusy()
        {
            if (!mMaster.IsInitialized)
                throw new InternalApplicationException("CoreSpiSession.WaitForNotBusy before initialized.");
            // An idle transmitter returns at once without starting the timer.
            if (mGoBusyBF.Read() == 0) return;
            try
            {
                mTimer.Reset();
                mTimer.Start();
                while (mGoBusyBF.Read() != 0)
                {
                    if (mTimer.ElapsedTicks > mTimeoutInTicks)
                    {
                        mReceivePending = false;
                        throw new HardwareTimeoutException("SPI IO Timeout");
                    }
                    //The purpose of this sleep is to allow the kernel scheduler to run
                    //another task and to not have to allocate a time slot for Sleep only.
                    Timer.SpinDelay(SleepTime);
                }
            }
            finally
            {
                mTimer.Stop();
            }
        }

        /// <summary>
        /// Does nothing when no transfer is pending; otherwise waits for the transfer to end and
        /// reads ReceiveData so the next transfer starts with no byte outstanding.
        /// </summary>
        protected void SatisfyPendingReceive()
        {
            lock (mMaster.Resource)      //gain exclusive use of SPI IF
            {
                if (!mMaster.IsInitialized)
                    throw new InternalApplicationException("CoreSPI.SatisfyPendingReceive before initialized.");
                if (mReceivePending)
                {
                    WaitForNotBusy();
                    // The value read is discarded.
                    mRegister.ReceiveData.Read();
                    mReceivePending = false;
                }
            }
        }

        /// <summary>
        /// Splits a 16-bit value into send order: MsbFirst turns 0x1234 into {0x12, 0x34}, LsbFirst
        /// into {0x34, 0x12}.
        /// </summary>
        private byte[] Word2Array(short word)
        {
            byte[] returnval = new byte[2];
            if (FirstBit == BitOrder.LsbFirst)
            {
                returnval[0] = (byte)(word & 0xff);
                returnval[1] = (byte)(word >> 8);
            }
            else
            {
                returnval[0] = (byte)(word >> 8);
                returnval[1] = (byte)(word & 0xff);
            }
            return returnval;
        }

        /// <summary>
        /// Takes the low byte four times, filling from the end for MsbFirst: 0x11223344 gives
        /// {0x11, 0x22, 0x33, 0x44}, LsbFirst gives {0x44, 0x33, 0x22, 0x11}. Negative inputs work
        /// because each step keeps only the low 8 bits.
        /// </summary>
        private byte[] Integer2Array(int integer)
        {
            byte[] returnval = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                if (FirstBit == BitOrder.MsbFirst)
                {
                    returnval[3 - i] = (byte)(integer & 0xff);
                }
                else
                {
                    returnval[i] = (byte) (integer & 0xff);
                }
                integer >>= 8;
            }
            return returnval;
        }

        /// <summary>
        /// Manual select: with AutomaticSlaveSelect at 0, the slave mask written here stays in
        /// SlaveSelect across transfers until Deselect clears it.
        /// </summary>
        public void Select()
        {
            if(!mMaster.IsInitialized)
                throw new InternalApplicationException("CoreSPI.Select before initialized.");
            if ((mLogger.IsLoggingEnabledFor(LogLevel.INFO)) && (Name != null) && (Name.Length != 0))
                mLogger.LogAppend(new LoggingEvent(LogLevel.INFO, "Select SPI slave '{0}'", Name));
            mRegister.SlaveSelect.Write(mSelectionMask);
            // Restores this session's settings before the field write, so another session's
            // character length or clock edges do not carry over.
            mRegister.ControlStatus.Value = mControlStatusImage;
            mRegister.ControlStatus.Field(CoreSpiMasterControlStatusBF.AutomaticSlaveSelect).Write(0);
        }

        /// <summary>
        /// Unlike Select, the control/status image and AutomaticSlaveSelect bit are written before
        /// the slave mask.
        /// </summary>
        public void AutoSelect()
        {
            if (!mMaster.IsInitialized)
                throw new InternalApplicationException("CoreSPI.AutoSelect before initialized.");
            mRegister.ControlStatus.Value = mControlStatusImage;
            mRegister.ControlStatus.Field(CoreSpiMasterControlStatusBF.AutomaticSlaveSelect).Write(1); //Assigns CoreSpiMasterControlStatusBF.AutomaticSlaveSelect bit field a value of 1. This bit determines whether the
                                                                                                //module automatically drive chip select pin low before you write to the CoreSpiMasterTransmitData register to begin the data transmission, then drive
                                                                                                //high when done (1), or if the module does not automatically drive the chip select pin (0).
            if ((mLogger.IsLoggingEnabledFor(LogLevel.INFO)) && (Name != null) && (Name.Length !=0))
                mLogger.LogAppend(new LoggingEvent(LogLevel.INFO, "Select SPI slave '{0}'", Name));

            mRegister.SlaveSelect.Write(mSelectionMask);    //Write the module chip select mask into CoreSpiMasterSlaveSelectBF reg
        }

        public void Deselect()
        {
            if (!mMaster.IsInitialized)
                throw new InternalApplicationException("CoreSPI.Deselect before initialized.");
            // Spins without sleeping for up to TransmitShiftRegEmptyTimeout seconds (100 µs by
            // default) waiting for the last transfer; if it is still busy, it stops waiting and
            // deselects anyway, with no exception and mReceivePending unchanged.
            if (mGoBusyBF.Read() == 1)
            {
                mTimer.Restart();
                while (mGoBusyBF.Read() == 1)
                {
                    if (mTimer.Elapsed.TotalSeconds >= TransmitShiftRegEmptyTimeout) { break; }
                }
                mTimer.Stop();
            }
            mRegister.ControlStatus.Value = mControlStatusImage;
            mRegister.ControlStatus.Field(CoreSpiMasterControlStatusBF.AutomaticSlaveSelect).Write(0);
            // A mask of 0 leaves no slave selected.
            mRegister.SlaveSelect.Write(0);
        }

        /// <summary>
        /// Drains any earlier pending byte, starts one transfer and returns without waiting; its
        /// response stays pending for ReceiveByte or the next call.
        /// </summary>
        public void SendByte(byte data)
        {
            lock (mMaster.Resource)      //gain exclusive use of SPI IF
            {
                SatisfyPendingReceive();
                mRegister.TransmitData.Write(Ordered(data));
                mRegister.ControlStatus.Field(CoreSpiMasterControlStatusBF.GoBusy).Write(1);
                mReceivePending = true;
            }
        }

        public void SendWord(short word)
        {
            SendBlock(Word2Array(word));
        }

        public void SendInteger(int integer)
        {
            SendBlock(Integer2Array(integer));
        }

        /// <summary>
        /// All bytes but the last are sent and drained one at a time; the last is left pending.
        /// E.g. {0xA1, 0xB2, 0xC3}: the responses to 0xA1 and 0xB2 are discarded, while the one to
        /// 0xC3 can still be read with ReceiveByte. An empty array only drains and returns.
        /// </summary>
        public void SendBlock(byte[] data)
        {
            lock (mMaster.Resource)      //gain exclusive use of SPI IF
            {
                SatisfyPendingReceive();
                if (data.Length == 0) return;
                for (int i = 0; i < (data.Length - 1); i++)
                {
                    mRegister.TransmitData.Write(Ordered(data[i]));
                    mRegister.ControlStatus.Field(CoreSpiMasterControlStatusBF.GoBusy).Write(1);
                    mReceivePending = true;
                    SatisfyPendingReceive();
                }
                mRegister.TransmitData.Write(Ordered(data[data.Length - 1]));
                mRegister.ControlStatus.Field(CoreSpiMasterControlStatusBF.GoBusy).Write(1);
                mReceivePending = true;
            }
        }

        /// <summary>
        /// Blocks until the last started transfer finishes and discards its received byte.
        /// </summary>
        public void Wait()
        {
            lock (mMaster.Resource)      //gain exclusive use of SPI IF
            {
                SatisfyPendingReceive();
            }
        }

        /// <summary>
        /// Waits for the pending transfer, clears the flag and returns the low 8 bits of
        /// ReceiveData passed through Ordered.
        /// </summary>
        public byte ReceiveByte()
        {
            if (!mReceivePending)
                throw new HardwareResourceException("Attempted to Read SPI, without a corresponding write");
            byte b;
            lock (mMaster.Resource)      //gain exclusive use of SPI IF
            {
                WaitForNotBusy();
                mReceivePending = false;
                b = (byte) mRegister.ReceiveData.Read();
            }
            return Ordered(b);
        }

        /// <summary>
        /// Sends prompt and returns the byte received during that same transfer.
        /// </summary>
        public byte ReceiveByteWithPrompt(byte prompt)
        {
            byte b;
            lock (mMaster.Resource)      //gain exclusive use of SPI IF
            {
                SatisfyPendingReceive();
                SendByte(prompt);
                b = ReceiveByte();
            }
            return b;
        }

        /// <summary>
        /// Only the byte received while sending second is returned; the one for first is discarded
        /// by the drain at the start of the second SendByte.
        /// </summary>
        public byte ReceiveByteWithPrompt(byte first, byte second)
        {
            byte b;
            lock (mMaster.Resource)      //gain exclusive use of SPI IF
            {
                SendByte(first);
                SendByte(second);
                b = ReceiveByte();
            }
            return b;
        }

        /// <summary>
        /// Prompt bytes go out in Word2Array order and the result is rebuilt in the same order:
        /// received 0x12 then 0x34 gives 0x1234 for MsbFirst and 0x3412 for LsbFirst.
        /// </summary>
        public short ReceiveWordWithPrompt(short prompt)
        {
            byte[] p = Word2Array(prompt);
            short mbv, lbv;
            lock (mMaster.Resource)      //gain exclusive use of SPI IF
            {
                mbv = ReceiveByteWithPrompt(p[0]);
                lbv = ReceiveByteWithPrompt(p[1]);
            }
            short returnval;
            if (FirstBit == BitOrder.MsbFirst)
            {
                returnval = (short)((mbv << 8) + lbv);
            }
            else
            {
                returnval = (short)((lbv << 8) + mbv);
            }
            return returnval;
        }

        /// <summary>
        /// MsbFirst shifts earlier bytes up, so 0x11, 0x22, 0x33, 0x44 give 0x11223344; LsbFirst
        /// places byte i at bit 8·i, giving 0x44332211 for the same bytes. Received values are
        /// bytes, so no sign extension creeps in.
        /// </summary>
        public int ReceiveIntegerWithPrompt(int prompt)
        {
            byte[] p = Integer2Array(prompt);
            int returnval = 0;
            lock (mMaster.Resource)      //gain exclusive use of SPI IF
            {
                for (int i = 0; i < 4; i++)
                {
                    if (FirstBit == BitOrder.MsbFirst)
                    {
                        returnval <<= 8;
                        returnval |= ReceiveByteWithPrompt(p[i]);
                    }
                    else
                    {
                        returnval |= ReceiveByteWithPrompt(p[i]) << (i * 8);
                    }
                }
            }
            return returnval;
        }

        /// <summary>
        /// One transfer per element, each sending the same prompt; a count of 0 returns an empty
        /// array.
        /// </summary>
        public byte[] ReceiveBlock(int count, byte prompt)
        {
            byte[] returnval = new byte[count];
            lock (mMaster.Resource)      //gain exclusive use of SPI IF
            {
                for (int i = 0; i < count; i++)
                {
                    returnval[i] = ReceiveByteWithPrompt(prompt);
                }
            }
            return returnval;
        }

        /// <summary>
        /// Uses 0 as the prompt for every byte.
        /// </summary>
        public byte[] ReceiveBlock(int count)
        {
            return ReceiveBlock(count, 0);
        }

        public void ReceiveBlock(byte[] data)
        {
            throw new NotSupportedException("ReceiveBlock(byte[]) is not supported by this SPI session.");
        }

        public bool ErrorQuery()
        {
            return false;   //no errors to report
        }

        public bool Lock(int timeoutMilliseconds)
        {
            return mMaster.Lock(timeoutMilliseconds);
        }

        public bool Lock()
        {
            return mMaster.Lock();
        }

        /// <summary>
        /// Drains the pending byte before releasing, so the next holder of the lock does not
        /// inherit it; finally releases the monitor even when the drain times out.
        /// </summary>
        public void Unlock()
        {
            try
            {
                SatisfyPendingReceive();
            }
            finally
            {
                mMaster.Unlock();
            }
        }

        #endregion 

        #region Public Properties

        public short MasterStatus
        {
            get
            {
                if(!mMaster.IsInitialized)
                    throw new InternalApplicationException("CoreSPI.MasterStatus before initialized.");
                // The 16-bit cast still keeps every defined field, bits 0–13.
                return (short)mRegister.ControlStatus.Read();
            }
        }

        #endregion

        /// <summary>
        /// Drains the pending byte; the slave selection and any lock taken with Lock are left as
        /// they are.
        /// </summary>
        public void Close()
        {
            SatisfyPendingReceive();
        }

        #endregion
    }
}
