/*
 * Adapts the 32-bit register base for peripheral registers that are not memory mapped. The 64-bit
 * accessors narrow values to 32 bits and throw when a value does not fit in an int. The overloads
 * that take a driver ignore it and use the register's own write path.
 */
using System;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;

namespace Keysight.ModularInstruments.Core.Breckenridge
{
    public abstract class AbstractPeripheralRegister : Reg32
    {
        protected AbstractPeripheralRegister(string name, int offset, Type bfType, IRegDriver driver) :
            this(name, offset, bfType, driver, RegType.ReadWrite)
        {
        }
        
        protected AbstractPeripheralRegister(string name, int offset, Type bfType, IRegDriver driver, RegType regType) :
            base(name, offset, bfType, driver, regType)
        {
            // Both constructors end here, so every peripheral register starts with IsMemoryMapped
            // false.
            IsMemoryMapped = false;
        }

        public override int SizeInBytes { get { return 4; } }

        public override long Value64 
        { 
            get { return Value; }
            set
            {
                // Example: 2147483648 (int.MaxValue + 1) throws, while -5 passes and is stored as
                // -5.
                if (value > int.MaxValue | value < int.MinValue)
                {
                    throw new InvalidParameterException("Internal Error: Value out of range for a Peripheral Register");
                }

                Value = Convert.ToInt32(value);
            }
        }

        public override long Read64()
        {
            return Read32();
        }

        public override void Write64(long Value)
        {
            if (Value > int.MaxValue | Value < int.MinValue)
            {
                throw new InvalidParameterException("Internal Error: Value out of range for a Peripheral Register");
            }

            Write32(Convert.ToInt32(Value));
        }

        /// <summary>
        /// The driver argument is ignored, and the write goes through the range check in
        /// Write64(long).
        /// </summary>
        public override void Write64(IRegDriver driver, long Value)
        {
            Write64(Value);
        }

        public override void Write32(IRegDriver driver, int Value)
        {
            Write32(Value);
        }

        public override void DriverWrite(IRegDriver driver)
        {
            DriverWrite();
        }
    }
}
