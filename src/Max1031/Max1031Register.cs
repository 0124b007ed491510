/*
 * A register type whose hardware access is a single byte on an SPI session rather than an
 * addressed transfer. The register set creates one register per definition through ConstructReg,
 * and reads and writes pass straight to that session.
 */
using System;
using Keysight.ModularInstruments.Core.Spi;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility.Log;


namespace Keysight.ModularInstruments.Core.Breckenridge.Max1031
{
    internal class Max1031Register : AbstractPeripheralRegister
    {
        readonly ISpiSession mSession;

        #region Constructor

        /// <summary>
        /// The public constructor fixes RegType.SpiSessionRegister; ConstructReg uses the protected
        /// one so each definition's own RegType is kept.
        /// </summary>
        public Max1031Register(string name, int offset, Type bfType, IRegDriver driver, ISpiSession spiSession)
            : this(name, offset, bfType, driver, RegType.SpiSessionRegister, spiSession)
        {
        }

        protected Max1031Register(string name, int offset, Type bfType, IRegDriver driver, RegType regType, ISpiSession spiSession)
            : base(name, offset, bfType, driver, regType)
        {
            this.mSession = spiSession;
        }
        #endregion

        #region IRegister
        /// <summary>
        /// Reads one byte with no address or prompt, so the result is always between 0 and 255.
        /// </summary>
        public override int DriverRead()
        {
            byte data = mSession.ReceiveByte();
            if (mLogger.IsLoggingEnabledFor(LogLevel.Trace))
            {
                mLogger.LogAppend(new RegisterLoggingEvent(LogLevel.Trace, data, this) { Operation = RegisterLoggingEvent.OperationType.DriverRead });
            }
            return data;
        }

        public override int Read32()
        {
            return DriverRead();
        }

        public override void DriverWrite()
        {
            Write32(this.Value);
        }
        /// <summary>
        /// Only the low byte is sent, so 0x1A3 goes out as 0xA3. AutoSelect precedes the byte on
        /// every write, and Unlock runs in finally even when logging or the send throws.
        /// </summary>
        public override void Write32(int registerValue)
        {
            try
            {
                if (mLogger.IsLoggingEnabledFor(LogLevel.Trace))
                {
                    mLogger.LogAppend(new RegisterLoggingEvent(LogLevel.Trace, registerValue, this) { Operation = RegisterLoggingEvent.OperationType.DriverWrite });
                }
                mSession.Lock();
                mSession.AutoSelect();
                mSession.SendByte((byte)registerValue);
            }
            finally
            {
                mSession.Unlock();
            }
        }

        public override int Value32
        {
            get
            {
                return Value;
            }
            set
            {
                // Narrows to short, so 0x12345 is stored as 0x2345.
                Value = (short)value;
            }
        }
        #endregion

        #region Interna methods (static)

        /// <summary>
        /// Factory callback for RegFactory. args must hold exactly one ISpiSession; null, a
        /// different count or a different type all raise the same InvalidParameterException.
        /// </summary>
        public static IRegister ConstructReg(
            String name,
            RegDef regDef,
            IRegDriver driver,
            int baseAddr,
            object[] args)
        {
            if (args == null || args.Length != 1)
            {
                throw new InvalidParameterException("Expected 'args' to contain 1 object [SpiSession ]");
            }
            if (!(args[0] is ISpiSession))
            {
                throw new InvalidParameterException("Expected 'args' to contain 1 object [SpiSession ]");
            }
            return new Max1031Register(name, regDef.BARoffset, regDef.BFenum, driver, regDef.RegType, (ISpiSession)args[0]);
        }
        #endregion
    }
}
