// Stand-in for the instrument framework's common register manager (Core.Module.CommonReg), the
// base of src's CommonCarrierReg: buffers in BAR0, typed accessors over the common register
// array, the register-array dirty bits and the apply helpers.
// Choices: accessors map to src's CommonRegisterSet entries by name: Status = Status_Breckenridge
// (through the eCommonReg alias), TrigThreshld1/2 = TrigThreshld0/1, Trig1..Trig10 = TrigOut0,
// TrigOut1, TrigOut0Ctrl, TrigOut1Ctrl, TrigInCtrl0..5, FlashCmd = FlashCondCmd, FlashLength =
// Reserved34 (the other flash-access register). Registers that src reads without a null check
// but that the map lacks are owned here, in BAR0 from 0x800: FpgaType, StatusTest,
// HardwareVersion, FlashControl, FlashBlockSelect, FlashStartAddress, Timer1..Timer4. Registers
// src checks for null (SlotType, DeviceId, CarrierStatus, CommonBoardInfo) stay null. Buffers:
// FlashBuf 0x1000, FlashDmaBuf 0x1400, SlugFlashBuf 0x1800 (1 KiB each), ABusBuf 0x2000 (2048 words).
// ABus field indexes follow CommonRegisterSet: AdcInput 0 (bit 31), NodeSelect 4 (bits 16..25),
// NumSamples 5 (bits 0..10); NumberOfAvgs 0 (bits 16..31), SamplePeriod 1 (bits 0..15).
using System.Collections.Generic;
using System.Linq;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;

namespace Keysight.ModularInstruments.Core.Module
{
    public abstract class CommonReg : RegManagerBase
    {
        public enum ABusCtrlBitFields
        {
            AdcInput = 0,
            NodeSelect = 4,
            NumSamples = 5,
        }

        public enum ABusSmplPerioBitFields
        {
            NumberOfAvgs = 0,
            SamplePeriod = 1,
        }

        private enum OwnedReg
        {
            FpgaType,
            StatusTest,
            HardwareVersion,
            FlashControl,
            FlashBlockSelect,
            FlashStartAddress,
            Timer1,
            Timer2,
            Timer3,
            Timer4,
        }

        private static readonly RegDef[] sOwnedRegDefs = Enumerable.Range(0, 10)
            .Select(i => new RegDef(i, 0x800 + 4 * i, null)).ToArray();

        private static readonly BitFieldDef[] sOwnedBitFieldDefs =
        {
            new BitFieldDef((int)OwnedReg.HardwareVersion, 0, 24, 31),
            new BitFieldDef((int)OwnedReg.HardwareVersion, 1, 16, 23),
            new BitFieldDef((int)OwnedReg.HardwareVersion, 2, 8, 15),
            new BitFieldDef((int)OwnedReg.FlashControl, 3, 3),
            new BitFieldDef((int)OwnedReg.FlashBlockSelect, 0, 0, 7),
            new BitFieldDef((int)OwnedReg.FlashBlockSelect, 1, 8, 15),
            new BitFieldDef((int)OwnedReg.FlashBlockSelect, 2, 16, 23),
        };

        protected readonly ICoreModule mModule;
        protected readonly string mModuleName;
        private IRegister[] mOwned = new IRegister[0];

        protected Reg32T<CommonEventBF> mRegEvent;
        protected Reg32T<CommonEventBF> mRegInterruptMask;
        protected Reg32T<CommonStatusBF> mRegStatus;

        protected CommonReg(string moduleName, ICoreModule module)
        {
            mModuleName = moduleName;
            mModule = module;
            RegArrayCommonDirtyBit = new DirtyBit(() => RegArrayCommon);
            RegArrayCommonCarrierDirtyBit = new DirtyBit(() => RegArrayCommonCarrier);
            RegArrayPlugInDirtyBit = new DirtyBit(() => RegArrayPlugIn);
            RegArrayPlugIn64DirtyBit = new DirtyBit(() => RegArrayPlugIn64);
            // src writes only carrier registers 0..1 in the carrier step; the Carrier group writes the rest.
            RegArrayCarrierDirtyBit = new DirtyBit(() => RegArrayCarrier, HeldByGroup);
        }

        public IRegister[] RegArrayCommon { get; set; }
        public IRegister[] RegArrayCommonCarrier { get; set; }
        public IRegister[] RegArrayPlugIn { get; set; }
        public IRegister[] RegArrayPlugIn64 { get; set; }
        public IRegister[] RegArrayCarrier { get; set; }

        public DirtyBit RegArrayCommonDirtyBit { get; private set; }
        public DirtyBit RegArrayCommonCarrierDirtyBit { get; private set; }
        public DirtyBit RegArrayPlugInDirtyBit { get; private set; }
        public DirtyBit RegArrayPlugIn64DirtyBit { get; private set; }
        public DirtyBit RegArrayCarrierDirtyBit { get; private set; }

        public Buffer32 ABusBuf { get; private set; }
        public Buffer32 FlashBuf { get; private set; }
        public Buffer32 FlashDmaBuf { get; private set; }
        public Buffer32 SlugFlashBuf { get; private set; }

        public Reg32T<CommonCommandBF> Command { get; private set; }
        public Reg32T<CommonStatusBF> Status { get; private set; }
        public Reg32T<CommonVersionSlotBF> VersionSlot { get; private set; }
        public Reg32 ABusCntrl { get; private set; }
        public Reg32 ABusSmplPer { get; private set; }
        public Reg32 StatusTest { get; private set; }
        public Reg32 FpgaType { get; private set; }
        public Reg32T<CommonFlashCmdBF> FlashCmd { get; private set; }
        public Reg32 FlashLength { get; private set; }
        public Reg32T<CommonTrigDirectionTermBF> TrigDirectionTerm { get; private set; }
        public Reg32T<CommonTrigThreshldBF> TrigThreshld1 { get; private set; }
        public Reg32T<CommonTrigThreshldBF> TrigThreshld2 { get; private set; }
        public Reg32T<CommonTrigBF> Trig1 { get; private set; }
        public Reg32T<CommonTrigBF> Trig2 { get; private set; }
        public Reg32T<CommonTrigBF> Trig3 { get; private set; }
        public Reg32T<CommonTrigBF> Trig4 { get; private set; }
        public Reg32T<CommonTrigBF> Trig5 { get; private set; }
        public Reg32T<CommonTrigBF> Trig6 { get; private set; }
        public Reg32T<CommonTrigBF> Trig7 { get; private set; }
        public Reg32T<CommonTrigBF> Trig8 { get; private set; }
        public Reg32T<CommonTrigBF> Trig9 { get; private set; }
        public Reg32T<CommonTrigBF> Trig10 { get; private set; }
        public Reg32T<CommonPluginFpgaVerBF> SlugFpgaVersion { get; protected set; }

        protected void CreateBuffers()
        {
            IRegDriver driver = mModule.RegDriver;
            FlashBuf = new Buffer32(driver, 0x1000, 1024);
            FlashDmaBuf = new Buffer32(driver, 0x1400, 1024);
            SlugFlashBuf = new Buffer32(driver, 0x1800, 1024);
            ABusBuf = new Buffer32(driver, 0x2000, 8192);
        }

        /// <summary>Builds the typed accessors over RegArrayCommon and the registers owned here.</summary>
        protected void InitializeRegisterAccessors()
        {
            var factory = new RegFactory(mModule, Reg32.ConstructReg);
            mOwned = factory.CreateRegArray(sOwnedRegDefs, typeof(OwnedReg), mModule.RegDriver, mModuleName);
            factory.CreateBitFields(sOwnedBitFieldDefs, mOwned, mModuleName, string.Empty);

            Command = Typed<CommonCommandBF>(eCommonReg.Command);
            Status = Typed<CommonStatusBF>(eCommonReg.Status);
            VersionSlot = Typed<CommonVersionSlotBF>(eCommonReg.VersionSlot);
            ABusCntrl = GetRegCommon(eCommonReg.ABusCntrl);
            ABusSmplPer = GetRegCommon(eCommonReg.ABusSmplPer);
            StatusTest = (Reg32)mOwned[(int)OwnedReg.StatusTest];
            FpgaType = (Reg32)mOwned[(int)OwnedReg.FpgaType];
            FlashCmd = Typed<CommonFlashCmdBF>(eCommonReg.FlashCondCmd);
            FlashLength = GetRegCommon(eCommonReg.Reserved34);
            TrigDirectionTerm = Typed<CommonTrigDirectionTermBF>(eCommonReg.TrigDirectionTerm);
            TrigThreshld1 = Typed<CommonTrigThreshldBF>(eCommonReg.TrigThreshld0);
            TrigThreshld2 = Typed<CommonTrigThreshldBF>(eCommonReg.TrigThreshld1);
            Trig1 = Typed<CommonTrigBF>(eCommonReg.TrigOut0);
            Trig2 = Typed<CommonTrigBF>(eCommonReg.TrigOut1);
            Trig3 = Typed<CommonTrigBF>(eCommonReg.TrigOut0Ctrl);
            Trig4 = Typed<CommonTrigBF>(eCommonReg.TrigOut1Ctrl);
            Trig5 = Typed<CommonTrigBF>(eCommonReg.TrigInCtrl0);
            Trig6 = Typed<CommonTrigBF>(eCommonReg.TrigInCtrl1);
            Trig7 = Typed<CommonTrigBF>(eCommonReg.TrigInCtrl2);
            Trig8 = Typed<CommonTrigBF>(eCommonReg.TrigInCtrl3);
            Trig9 = Typed<CommonTrigBF>(eCommonReg.TrigInCtrl4);
            Trig10 = Typed<CommonTrigBF>(eCommonReg.TrigInCtrl5);
        }

        private Reg32T<T> Typed<T>(eCommonReg reg) where T : struct, System.Enum
        {
            var register = GetRegCommon(reg);
            return register == null ? null : new Reg32T<T>(register);
        }

        /// <summary>The common register at that index, one owned here, or null.</summary>
        public Reg32 GetRegCommon(eCommonReg reg)
        {
            var register = (RegArrayCommon != null && (int)reg < RegArrayCommon.Length) ? RegArrayCommon[(int)reg] as Reg32 : null;
            if (register == null && System.Enum.TryParse(reg.ToString(), out OwnedReg owned) && (int)owned < mOwned.Length)
            {
                register = mOwned[(int)owned] as Reg32;
            }
            return register;
        }

        /// <summary>Every field built must cover at least one bit.</summary>
        protected void VerifyBitFields(IRegister[] registers)
        {
            foreach (var field in registers.Where(r => r != null).SelectMany(r => r.Fields).Where(f => f != null))
            {
                if (field.Mask == 0)
                {
                    throw new InternalApplicationException(string.Format("Bit field {0} covers no bits", field.ShortName));
                }
            }
        }

        public virtual void ApplyPlugInRegs(IRegDriver driver, bool forceApply)
        {
            mModule.RegApply(driver, RegArrayPlugIn64, forceApply);
            mModule.RegApply(driver, RegArrayPlugIn, forceApply);
        }

        public virtual void ApplyCarrierRegs(IRegDriver driver, bool forceApply)
        {
            mModule.RegApply(driver, RegArrayCarrier, forceApply);
        }

        public void ApplyCommonCarrierRegs(IRegDriver driver, bool forceApply)
        {
            mModule.RegApply(driver, RegArrayCommonCarrier, forceApply);
        }

        public void ApplyCommonReg(IRegDriver driver, bool forceApply)
        {
            mModule.RegApply(driver, RegArrayCommon, forceApply);
        }
    }
}
