/*
 * Describes the carrier registers of a module as tables of addresses and bit-field positions,
 * builds live register objects from those tables, and exposes four of them as typed accessor
 * properties. CreateCommonCarrierRegisters runs the private builder. The builder fills
 * RegArrayCommonCarrier from RegDefs, attaches the fields from BFdefs, checks them, and then
 * points the accessors at the new array. When no carrier array exists,
 * InitializeCarrierRegisterAccessors takes the same four registers from the common register array
 * instead, so the properties work in either register layout.
 */
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Module;

namespace Keysight.ModularInstruments.Core.Breckenridge.Module
{
    /// <summary>
    /// Each member's integer value is the position GetRegCommonCarrier uses to pick a register out
    /// of RegArrayCommonCarrier. NumRegs, being last, equals 12, the count of the members before
    /// it.
    /// </summary>
    public enum CommonCarrReg
    {
        PwrCntrl,
        PwrCntrlBreck,
        FpgaReconfig,
        PLDADma1Cntrl0,
        PLDADma1Cntrl1,
        PLDADma1Cntrl2,
        PLDADma1Cntrl3,
        PLDADma1Cntrl4,
        PLDADma1Cntrl5,
        PLDADma1Cntrl15,
        PLDADmaSelect,
        LedControl,
        NumRegs
    };

    /// <summary>Field indexes of the common board info register.</summary>
    public enum CommonBoardInfoBF
    {
        ReloadFwImg,
    }
    public class CommonCarrierRegDefs
    {
        /// <summary>
        /// Each entry ties an index to a byte address, to the enum naming its bit fields and to its
        /// access type. A null enum means the register is only handled as a whole word. The DMA
        /// control registers sit four bytes apart from 0x700, so Cntrl15 lands at 0x700 + 15 * 4 =
        /// 0x73C.
        /// </summary>
        internal readonly RegDef[] RegDefs =
        {
                  // Register                address  bit field type   register type
            new RegDef(CommonCarrReg.PwrCntrl,          0x010, typeof(CommonPwrCntrlBF),       RegType.RW),
            new RegDef(CommonCarrReg.PwrCntrlBreck,     0x014, typeof(CommonPwrCntrlBreckBF),  RegType.RW),
            new RegDef(CommonCarrReg.FpgaReconfig,      0x400, null,                           RegType.RW),
            new RegDef(CommonCarrReg.PLDADma1Cntrl0,    0x700, null,                           RegType.RW),
            new RegDef(CommonCarrReg.PLDADma1Cntrl1,    0x704, null,                           RegType.RW),
            new RegDef(CommonCarrReg.PLDADma1Cntrl2,    0x708, null,                           RegType.RW),
            new RegDef(CommonCarrReg.PLDADma1Cntrl3,    0x70C, null,                           RegType.RW),
            new RegDef(CommonCarrReg.PLDADma1Cntrl4,    0x710, typeof(CommonDma1Cntrl4BF),     RegType.RW),
            new RegDef(CommonCarrReg.PLDADma1Cntrl5,    0x714, null,                           RegType.RO),
            new RegDef(CommonCarrReg.PLDADma1Cntrl15,   0x73C, null,                           RegType.RO)
        };

        /// <summary>
        /// Entries with one number define a single bit at that position, and entries with two
        /// numbers describe a wider field. In PwrCntrl, MBrkrN sits at bit 11 - N, so MBrkr4 is bit
        /// 7. PPS_2X50 and Select start at bit 0, so they overlap single-bit fields defined on the
        /// same register.
        /// </summary>
        internal readonly BitFieldDef[] BFdefs = new[]
        {  
            //      RegDef, bit field,   msb, lsb/wdth
                new BitFieldDef(CommonCarrReg.PwrCntrl, CommonPwrCntrlBF.CarrierBrkr, 11),
                new BitFieldDef(CommonCarrReg.PwrCntrl, CommonPwrCntrlBF.MBrkr1, 10),
                new BitFieldDef(CommonCarrReg.PwrCntrl, CommonPwrCntrlBF.MBrkr2, 9),
                new BitFieldDef(CommonCarrReg.PwrCntrl, CommonPwrCntrlBF.MBrkr3, 8),
                new BitFieldDef(CommonCarrReg.PwrCntrl, CommonPwrCntrlBF.MBrkr4, 7),
                new BitFieldDef(CommonCarrReg.PwrCntrl, CommonPwrCntrlBF.MBrkr5, 6),
                new BitFieldDef(CommonCarrReg.PwrCntrl, CommonPwrCntrlBF.MBrkr6, 5),
                new BitFieldDef(CommonCarrReg.PwrCntrl, CommonPwrCntrlBF.MBrkr7, 4),
                new BitFieldDef(CommonCarrReg.PwrCntrl, CommonPwrCntrlBF.MBrkr8, 3),
                new BitFieldDef(CommonCarrReg.PwrCntrl, CommonPwrCntrlBF.MBrkr9, 2),
                new BitFieldDef(CommonCarrReg.PwrCntrl, CommonPwrCntrlBF.MBrkr10, 1),
                new BitFieldDef(CommonCarrReg.PwrCntrl, CommonPwrCntrlBF.MBrkr11, 0),

                new BitFieldDef(CommonCarrReg.PwrCntrlBreck, CommonPwrCntrlBreckBF.PPS_2X50, 0, 5),
                new BitFieldDef(CommonCarrReg.PwrCntrlBreck, CommonPwrCntrlBreckBF.PPS_2X100, 0),
                new BitFieldDef(CommonCarrReg.PwrCntrlBreck, CommonPwrCntrlBreckBF.PPS_7X20, 1),
                new BitFieldDef(CommonCarrReg.PwrCntrlBreck, CommonPwrCntrlBreckBF.PPS_9X20, 2),
                new BitFieldDef(CommonCarrReg.PwrCntrlBreck, CommonPwrCntrlBreckBF.PPS_4X60, 3),
                new BitFieldDef(CommonCarrReg.PwrCntrlBreck, CommonPwrCntrlBreckBF.PPS_4X50_100, 4),
                new BitFieldDef(CommonCarrReg.PwrCntrlBreck, CommonPwrCntrlBreckBF.PPS_7X50, 5),

                new BitFieldDef(CommonCarrReg.PLDADma1Cntrl4, CommonDma1Cntrl4BF.Cntrl, 5, 7),
                new BitFieldDef(CommonCarrReg.PLDADma1Cntrl4, CommonDma1Cntrl4BF.Bit4, 4),
                new BitFieldDef(CommonCarrReg.PLDADma1Cntrl4, CommonDma1Cntrl4BF.Bit3, 3),
                new BitFieldDef(CommonCarrReg.PLDADma1Cntrl4, CommonDma1Cntrl4BF.Bit2, 2),
                new BitFieldDef(CommonCarrReg.PLDADma1Cntrl4, CommonDma1Cntrl4BF.Bit1, 1),
                new BitFieldDef(CommonCarrReg.PLDADma1Cntrl4, CommonDma1Cntrl4BF.Bit0, 0),

                new BitFieldDef(CommonCarrReg.PLDADmaSelect, CommonDmaSelectBF.Select0, 0),
                new BitFieldDef(CommonCarrReg.PLDADmaSelect, CommonDmaSelectBF.Select1, 1),
                new BitFieldDef(CommonCarrReg.PLDADmaSelect, CommonDmaSelectBF.Select2, 2),
                new BitFieldDef(CommonCarrReg.PLDADmaSelect, CommonDmaSelectBF.Select, 0, 2)
        };

        /// <summary>
        /// Internal, so only code in this assembly can build the tables. CreateRegisters makes a
        /// fresh instance each time it runs.
        /// </summary>
        internal CommonCarrierRegDefs()
        {
        }
    }

    public abstract class CommonCarrierReg : CommonReg
    {
        /// accessor for Registers defined in common carrier
        /// place registers in a dictionary, allow access via dictionary
        public virtual Reg32 GetRegCommonCarrier(CommonCarrReg reg)
        {
            // The carrier array stays null until CreateRegisters has run, and before then callers
            // get null rather than an exception.
            if (RegArrayCommonCarrier != null)
            {
                // Relies on the enum value matching the register's position in the array.
                return (Reg32)RegArrayCommonCarrier[(int)reg];
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// These four properties are set only by InitializeCarrierRegisterAccessors, and each is
        /// null when its source array has no such register.
        /// </summary>
        public Reg32T<CommonPwrCntrlBF> PwrCntrl { get; protected set; }
        public Reg32T<CommonPwrCntrlBreckBF> PwrCntrlBreck { get; protected set; }
        public Reg32 FpgaReconfig { get; protected set; }
        public Reg32 PldaDma1Cntrl4 { get; protected set; }

        private CommonCarrierRegDefs CreateRegisters(ICoreModule endpoint)
        {
            // The factory gets the endpoint passed in, while the driver comes from this object's
            // own mModule.
            RegFactory factory = new RegFactory(endpoint, Reg32.ConstructReg);
            IRegDriver regDriver = mModule.RegDriver;

            // Create Breckenridge Common Carrier registers
            CommonCarrierRegDefs regCommon = new CommonCarrierRegDefs();
            // The array must be assigned before the accessor step below, because that step checks
            // RegArrayCommonCarrier for null to choose its source.
            RegArrayCommonCarrier = factory.CreateRegArray(regCommon.RegDefs, typeof(CommonCarrReg), regDriver, mModuleName);
            factory.CreateBitFields(regCommon.BFdefs, RegArrayCommonCarrier, mModuleName, string.Empty);

            VerifyBitFields(RegArrayCommonCarrier);
            // With the carrier array now set, this call takes the carrier branch rather than the
            // common-array branch.
            InitializeCarrierRegisterAccessors();
            return regCommon;
        }

        /// Initializes carrier register accessor properties and fields.
        public void InitializeCarrierRegisterAccessors()
        {
            // For Breckenridge modules where common carrier is used (0x0 to 0x28)
            Reg32 regTempReadWrite;
            // The common array is used only when there is no carrier array and the common array is
            // long enough to reach the PLDADma1Cntrl4 index.
            if (RegArrayCommonCarrier == null && RegArrayCommon != null && RegArrayCommon.Length > (int)eCommonReg.PLDADma1Cntrl4)
            {
                regTempReadWrite = GetRegCommon(eCommonReg.PwrCntrl);
                // The null check keeps a missing register from being wrapped, so the typed
                // property becomes null instead.
                PwrCntrl = (regTempReadWrite == null) ? null : new Reg32T<CommonPwrCntrlBF>(regTempReadWrite);

                regTempReadWrite = GetRegCommon(eCommonReg.PwrCntrlBreck);
                PwrCntrlBreck = (regTempReadWrite == null) ? null : new Reg32T<CommonPwrCntrlBreckBF>(regTempReadWrite);

                FpgaReconfig = GetRegCommon(eCommonReg.FpgaReconfig);
                PldaDma1Cntrl4 = GetRegCommon(eCommonReg.PLDADma1Cntrl4);
            }
            // For Breckenridge modules where common carrier is not used (400h)
            else
            {
                // This branch also runs when neither array is usable. GetRegCommonCarrier then
                // returns null, and all four properties end up null.
                regTempReadWrite = GetRegCommonCarrier(CommonCarrReg.PwrCntrl);
                PwrCntrl = (regTempReadWrite == null) ? null : new Reg32T<CommonPwrCntrlBF>(regTempReadWrite);

                regTempReadWrite = GetRegCommonCarrier(CommonCarrReg.PwrCntrlBreck);
                PwrCntrlBreck = (regTempReadWrite == null) ? null : new Reg32T<CommonPwrCntrlBreckBF>(regTempReadWrite);

                FpgaReconfig = GetRegCommonCarrier(CommonCarrReg.FpgaReconfig);
                PldaDma1Cntrl4 = GetRegCommonCarrier(CommonCarrReg.PLDADma1Cntrl4);
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="moduleName">The name of the module.</param>
        protected CommonCarrierReg(string moduleName, ICoreModule module)
           : base(moduleName, module)
        {
        }

        /// <summary>
        /// Creates the common carrier registers for the given module.
        /// </summary>
        protected CommonCarrierRegDefs CreateCommonCarrierRegisters(ICoreModule mb)
        {
            // Gives derived classes a protected way into the private builder. Calling it again
            // rebuilds the carrier array and resets the accessors.
            return CreateRegisters(mb);
        }
    }
}
