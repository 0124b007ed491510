/*
 * Drives one slave on a shared SPI master through memory-mapped registers, one byte at a time:
 * each byte written to the transmit register sets a pending flag, and the reply for that byte is
 * consumed before the next write or handed back by a receive call. Public operations lock the
 * master's shared resource object, and compound calls nest these locks on the same thread, which
 * C# lock permits. Word and integer helpers split values into bytes according to FirstBit, and
 * each byte is bit-reversed when BitSwap is set. The receiver-ready signal can be the hardware
 * status bit or a timer-based bit reporting ready a fixed time after the last transmit.
 */
using System.Diagnostics;
using System.Threading;

using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Spi;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Core.Utility.Log;
using Timer = Keysight.ModularInstruments.Core.Utility.Timer;

namespace Keysight.ModularInstruments.Core.Breckenridge.AlteraQuartusSpiMaster
{
    // ReSharper disable once InconsistentNaming
    /// <summary>
    /// Each AlteraQuartusSpiSession object corresponds to a specific SPI Slave.  The Common API parent slave is supplied in the constructor.
    ///
    /// All locks are taken on a shared resource, defined in Quartus Master Controller.
    /// </summary>
    public class AlteraQuartusSpiSession : ISpiSession
    {
        private readonly ILogger mLogger = LogManager.RootLogger;
        public string Name { get; private set; }

        /// <summary>
        /// Owner of the lock object and the initialization flag; Lock and Unlock delegate to it.
        /// </summary>
        private readonly SpiAlteraQuartusMaster mMaster;
        /// <summary>
        /// Poll limit for the status waits, in Stopwatch ticks rather than milliseconds.
        /// </summary>
        private readonly int mTimeoutInTicks;
        private readonly Reg32T<SpiReceiveDataBF> mReceiveDataReg;
        private readonly Reg32T<SpiTransmitDataBF> mTransmitDataReg;
        private readonly Reg32T<SpiStatusBF> mStatusReg;
        private readonly Reg32T<SpiControlBF> mControlReg;
        private readonly Reg32T<SpiSlaveSelectBF> mSlaveSelectReg;
        private readonly IBitField mSlaveSelectBF;
        /// <summary>
        /// Not readonly because the ReceiverReadyTime setter swaps it between the hardware bit and
        /// a simulated one.
        /// </summary>
        private IBitField mReceiverReadyBF;
        private readonly IBitField mTransmitShiftRegEmptyBF;
        /// <summary>
        /// Shared by both wait loops and by Deselect, each restarting it before use.
        /// </summary>
        private readonly Stopwatch mTimer = new Stopwatch();
        private readonly ushort mSelectionMask;
        /// <summary>
        /// True while a byte has been transmitted and its received byte has not been consumed;
        /// cleared on receive, drain or timeout.
        /// </summary>
        private bool mReceivePending;
        private bool mBitSwap;
        /// <summary>
        /// NaN means the hardware receiver-ready bit is used.
        /// </summary>
        private double mReceiverReadyTime = double.NaN;
        /// <summary>
        /// Restarted on every transmit write and stopped once the reply is consumed, so it measures
        /// time since the last byte went out.
        /// </summary>
        private readonly Stopwatch mReceiverReadyTimer = new Stopwatch();

        public bool BitSwap { get { return mBitSwap; } set { mBitSwap = value; } }

        public BitOrder FirstBit
        {
            get { return BitSwap ? BitOrder.LsBitFirst : BitOrder.MsBitFirst; }
            set
            {
                // Values other than the two cases leave BitSwap unchanged.
                switch (value)
                {
                    case BitOrder.MsBitFirst:
                        BitSwap = false;
                        break;
                    case BitOrder.LsBitFirst:
                        BitSwap = true;
                        break;
                }
            }
        }

        public double TransmitShiftRegEmptyTimeout { get; set; }
        public bool ReadUnusedBytes { get; set; }

        public double ReceiverReadyTime
        {
            get { return mReceiverReadyTime; }
            set
            {
                mReceiverReadyTime = value;
                // NaN or non-positive restores the hardware status bit; a positive value such as
                // 0.00001 makes the bit read 1 once 10 microseconds have passed since the last
                // transmit.
                if (double.IsNaN(value) || value <= 0)
                {
                    mReceiverReadyBF = mStatusReg.Field(SpiStatusBF.ReceiverReady);
                }
                else
                {
                    mReceiverReadyBF = new SimulatedBitField("ReceiverReadyBF", CheckReceiverReadyBit);
                }
            }
        }

        internal AlteraQuartusSpiSession(string name, SpiAlteraQuartusMaster masterController, int timeout, Reg32T<SpiReceiveDataBF> receiveDataReg, Reg32T<SpiTransmitDataBF> transmitDataReg, Reg32T<SpiStatusBF> statusReg, Reg32T<SpiControlBF> controlReg, Reg32T<SpiSlaveSelectBF> slaveSelectReg, ushort selectionMask)
        {
            Name = name;
            mMaster = masterController;
            // Converts milliseconds to ticks: with a Stopwatch.Frequency of 10,000,000, a timeout
            // of 1000 gives 10,000,000 ticks, one second.
            mTimeoutInTicks = (int)(timeout * Stopwatch.Frequency / 1000);
            mReceiveDataReg = receiveDataReg;
            mTransmitDataReg = transmitDataReg;
            mStatusReg = statusReg;
            mControlReg = controlReg;
            mSlaveSelectReg = slaveSelectReg;
            mSelectionMask = selectionMask;
            mSlaveSelectBF = mControlReg.Field(SpiControlBF.SlaveSelect);
            mReceiverReadyBF = mStatusReg.Field(SpiStatusBF.ReceiverReady);
            mTransmitShiftRegEmptyBF = mStatusReg.Field(SpiStatusBF.TransmitterShiftRegisterEmpty);
            // Both the bit order and the byte order of the word and integer helpers follow from
            // this default.
            FirstBit = BitOrder.MsBitFirst;
            // Seconds; 0.0001 lets Deselect wait up to 100 microseconds for the shift register to
            // empty.
            TransmitShiftRegEmptyTimeout = 0.0001;
            ReadUnusedBytes = true;
            mReceivePending = false;
        }

        /// <summary>
        /// Applied on both send and receive, so LsBitFirst sends and reads every byte with its bits
        /// reversed.
        /// </summary>
        private byte Ordered(byte value)
        {
            return mBitSwap ? BitReverse.ReverseBits(value) : value;
        }

        protected void WaitForStatusBit(SpiStatusBF bit, bool state)
        {
            if (!mMaster.IsInitialized)
                throw new InternalApplicationException("QuartusSPI.WaitForStatusBit before initialized.");
            try
            {
                mTimer.Restart();
                mStatusReg.Read();
                // Reads the status register again between checks, spinning SleepTime seconds each
                // time, so the field is compared with fresh hardware state.
                while (mStatusReg.Field(bit).Value != (state ? 1 : 0))
                {
                    if (mTimer.ElapsedTicks > mTimeoutInTicks)
                    {
                        // Cleared before throwing so a later drain does not wait again on a byte
                        // that has timed out.
                        mReceivePending = false;
                        throw new HardwareTimeoutException("SPI IO Timeout");
                    }
                    Timer.SpinDelay(SleepTime);
                    mStatusReg.Read();
                }
            }
            finally
            {
                mTimer.Stop();
            }
        }

        private void WaitForReceiverReady()
        {
            if (!mMaster.IsInitialized)
                throw new InternalApplicationException("QuartusSPI.WaitForReceiverReady before initialized.");
            // Returns at once without timing when the bit is already set.
            if (mReceiverReadyBF.Read() == 1)
                return;
            try
            {
                mTimer.Restart();
                while (mReceiverReadyBF.Read() == 0)
                {
                    if (mTimer.ElapsedTicks > mTimeoutInTicks)
                    {
                        mReceivePending = false;
                        throw new HardwareTimeoutException("SPI IO Timeout");
                    }
                    // Yields the thread between polls instead of spinning for a fixed delay.
                    Thread.Sleep(0);
                }
            }
            finally
            {
                mTimer.Stop();
            }
        }

        private const double SleepTime = 0.000002;

        public const int ApiSessionTimeout = 1000;

        /// <summary>
        /// Stands in for the hardware bit when ReceiverReadyTime is positive; reads 1 once the time
        /// since the last transmit reaches that value.
        /// </summary>
        private int CheckReceiverReadyBit()
        {
            return (mReceiverReadyTimer.Elapsed.TotalSeconds >= mReceiverReadyTime) ? 1 : 0;
        }

        /// <summary>
        /// Keeps at most one byte outstanding: waits for the previous byte's reply and, if
        /// ReadUnusedBytes is set, reads and discards it before anything new is written.
        /// </summary>
        private void SatisfyPendingReceive()
        {
            if (mReceivePending)
            {
                WaitForReceiverReady();
                if (ReadUnusedBytes)
                    mReceiveDataReg.Read();
                mReceiverReadyTimer.Stop();
                mReceivePending = false;
            }
        }

        /// <summary>
        /// For 0x1234 MsBitFirst gives {0x12, 0x34} and LsBitFirst gives {0x34, 0x12}.
        /// </summary>
        private byte[] Word2Array(short word)
        {
            var temp = new byte[2];
            if (FirstBit == BitOrder.LsBitFirst)
            {
                temp[0] = (byte)(word & 0x00ff);
                temp[1] = (byte)(word >> 8);
            }
            else
            {
                temp[0] = (byte)(word >> 8);
                temp[1] = (byte)(word & 0x00ff);
            }
            return temp;
        }

        /// <summary>
        /// Takes the low byte each pass; for 0x11223344 MsBitFirst fills from the end giving {0x11,
        /// 0x22, 0x33, 0x44}, while LsBitFirst gives {0x44, 0x33, 0x22, 0x11}.
        /// </summary>
        private byte[] Integer2Array(int integer)
        {
            var temp = new byte[4];
            for (var i = 0; i < 4; i++)
            {
                if (FirstBit == BitOrder.MsBitFirst)
                {
                    temp[3 - i] = (byte)(integer & 0xff);
                }
                else
                {
                    temp[i] = (byte)(integer & 0xff);
                }
                integer = integer >> 8;
            }
            return temp;
        }

        public void Select()
        {
            if (!mMaster.IsInitialized)
                throw new InternalApplicationException("QuartusSPI.Select before initialized.");
            if (mLogger.IsLoggingEnabledFor(LogLevel.Framework) && !string.IsNullOrEmpty(Name))
                mLogger.LogAppend(new LoggingEvent(LogLevel.Framework, "Select SPI slave '{0}'", Name));
            // Chooses which slave line the mask drives, then sets the control bit that asserts it.
            mSlaveSelectReg.Write(mSelectionMask);
            mSlaveSelectBF.Write(1);
        }

        public void AutoSelect()
        {
            if (!mMaster.IsInitialized)
                throw new InternalApplicationException("QuartusSPI.AutoSelect before initialized.");
            if (mLogger.IsLoggingEnabledFor(LogLevel.Framework) && !string.IsNullOrEmpty(Name))
                mLogger.LogAppend(new LoggingEvent(LogLevel.Framework, "Select SPI slave '{0}'", Name));
            mSlaveSelectReg.Write(mSelectionMask);
            // Writes the same mask as Select but leaves the control SlaveSelect bit at 0.
            mSlaveSelectBF.Write(0);
        }

        public void Deselect()
        {
            if (!mMaster.IsInitialized)
                throw new InternalApplicationException("QuartusSPI.Deselect before initialized.");
            // Gives the last byte time to shift out; if the bit is still 0 after
            // TransmitShiftRegEmptyTimeout, the slave is deselected anyway without an error.
            if (mTransmitShiftRegEmptyBF.Read() == 0)
            {
                mTimer.Restart();
                do
                {
                    if (mTransmitShiftRegEmptyBF.Read() != 0)
                        break;
                } while (mTimer.Elapsed.TotalSeconds < TransmitShiftRegEmptyTimeout);
                mTimer.Stop();
            }
            mSlaveSelectBF.Write(0);
        }

        public void SendByte(byte data)
        {
            lock (mMaster.Resource)
            {
                // The previous byte's reply must be consumed before this write.
                SatisfyPendingReceive();

                // The reply to this byte stays pending until a receive, Wait, Unlock, Close or the
                // next send.
                mTransmitDataReg.Write(Ordered(data));
                mReceiverReadyTimer.Restart();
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
        /// SendBlock only puts up to 2 items into the Tx queue before it returns.  It loops and empties the receive buffer if there is more to send.
        /// </summary>
        public void SendBlock(byte[] data)
        {
            lock (mMaster.Resource)
            {
                // With an empty array this still drains the earlier pending byte before returning.
                SatisfyPendingReceive();
                if (data.Length == 0)
                    return;

                for (var i = 0; i < data.Length - 1; i++)
                {
                    mTransmitDataReg.Write(Ordered(data[i]));
                    mReceiverReadyTimer.Restart();
                    mReceivePending = true;
                    // Every byte but the last is drained right after it is written, so only the
                    // last byte's reply stays pending when the call returns.
                    SatisfyPendingReceive();
                }
                mTransmitDataReg.Write(Ordered(data[data.Length - 1]));
                mReceiverReadyTimer.Restart();
                mReceivePending = true;
            }
        }

        /// <summary>
        /// Wait until completion of SPI transaction, this discards read data
        /// </summary>
        public void Wait()
        {
            lock (mMaster.Resource)
            {
                SatisfyPendingReceive();
            }
        }

        /// <summary>
        /// Returns the reply to the byte still pending, always reading the receive register
        /// regardless of ReadUnusedBytes.
        /// </summary>
        public byte ReceiveByte()
        {
            // A receive needs a transmitted byte whose reply is still pending.
            if (!mReceivePending)
                throw new HardwareResourceException("Internal Error: Attempted to Read SPI, without a corresponding write");
            byte data;
            lock (mMaster.Resource)
            {
                WaitForReceiverReady();
                mReceiverReadyTimer.Stop();
                mReceivePending = false;
                data = (byte)mReceiveDataReg.Read();
            }
            return Ordered(data);
        }

        public byte ReceiveByteWithPrompt(byte prompt)
        {
            byte data;
            lock (mMaster.Resource)
            {
                // SendByte would drain the pending byte as well.
                SatisfyPendingReceive();
                SendByte(prompt);
                data = ReceiveByte();
            }
            return data;
        }

        public byte ReceiveByteWithPrompt(byte first, byte second)
        {
            byte data;
            lock (mMaster.Resource)
            {
                // The second SendByte drains the reply to the first byte, so only the reply to the
                // second byte is returned.
                SendByte(first); SendByte(second);
                data = ReceiveByte();
            }
            return data;
        }

        public short ReceiveWordWithPrompt(short prompt)
        {
            var temp = Word2Array(prompt);
            short firstReply, secondReply;
            lock (mMaster.Resource)
            {
                firstReply = ReceiveByteWithPrompt(temp[0]);
                secondReply = ReceiveByteWithPrompt(temp[1]);
            }
            // For replies 0x12 then 0x34, MsBitFirst gives 0x1234 and LsBitFirst gives 0x3412;
            // values of 0x8000 and up wrap to negative shorts.
            return FirstBit == BitOrder.MsBitFirst ? (short)((firstReply << 8) + secondReply) : (short)((secondReply << 8) + firstReply);
        }

        public int ReceiveIntegerWithPrompt(int prompt)
        {
            var prompts = Integer2Array(prompt);
            var data = 0;
            lock (mMaster.Resource)
            {
                // One prompt byte and one reply per pass, in the byte order Integer2Array
                // produced.
                for (var i = 0; i < 4; i++)
                {
                    if (FirstBit == BitOrder.MsBitFirst)
                    {
                        data = data << 8;
                        data += ReceiveByteWithPrompt(prompts[i]);
                    }
                    else
                    {
                        // For replies {0x11, 0x22, 0x33, 0x44}, MsBitFirst builds 0x11223344
                        // through the shifts above, while this branch puts reply i at bits 8i,
                        // giving 0x44332211.
                        data += ReceiveByteWithPrompt(prompts[i]) << (8 * i);
                    }
                }
            }
            return data;
        }

        public byte[] ReceiveBlock(int count, byte prompt)
        {
            // A count of 0 returns an empty array; a negative count makes the allocation throw.
            var data = new byte[count];
            lock (mMaster.Resource)
                for (var i = 0; i < count; i++)
                    data[i] = ReceiveByteWithPrompt(prompt);
            return data;
        }

        public byte[] ReceiveBlock(int count)
        {
            // Prompts each byte with 0.
            return ReceiveBlock(count, 0);
        }

        /// <summary>
        /// ReceiveBlock(byte[]) will attempt to fill an array of bytes by sending (0) prompt data.  This may block despite old data in the queue.
        /// </summary>
        /// <param name="data">The caller supplied receive array.</param>
        public void ReceiveBlock(byte[] data)
        {
            // Unlike the count overload, an empty array is rejected rather than returned.
            if (data == null || data.Length == 0)
                throw new InvalidParameterException("Data array has not been allocated.");
            lock (mMaster.Resource)
                for (var i = 0; i < data.Length; i++)
                    data[i] = ReceiveByteWithPrompt(0);
        }

        public bool ErrorQuery()
        {
            // Reads the status register's Error field directly, outside the resource lock.
            return mStatusReg.Field(SpiStatusBF.Error).Read() != 0;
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
        /// Drains the pending byte before the master is released; the finally releases the master
        /// even if that wait times out.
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

        public short MasterStatus
        {
            // Reads the whole status register and truncates it to 16 bits.
            get { return (short)mStatusReg.Read(); }
        }

        /// <summary>
        /// Only drains the pending byte under the lock; no registers are written and the master
        /// stays locked if Lock was called.
        /// </summary>
        public void Close()
        {
            lock (mMaster.Resource)
            {
                SatisfyPendingReceive();
            }
        }
    }
}
