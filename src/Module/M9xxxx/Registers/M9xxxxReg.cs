/*
 * Sets up the register accessors for an M9xxxx carrier. It builds the common, plug-in and carrier
 * register sets in turn, stages their initial values, keeps their arrays and wraps selected
 * registers in typed accessors. The two Apply overrides push the plug-in and carrier arrays to
 * hardware through the module's RegApply.
 */
using Keysight.ModularInstruments.Core.Action;
using Keysight.ModularInstruments.Core.Exceptions;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Core.Breckenridge.Registers;

namespace Keysight.ModularInstruments.Core.Breckenridge.Module.M9xxxx.Registers
{
    public class M9xxxxReg : CommonCarrierReg
    {
        #region Constructor
        /// <summary>
        /// Order matters here: each array property is assigned right after its set is built, and
        /// SlugFpgaVersion comes last because GetRegForPlugIn reads RegArrayPlugIn.
        /// </summary>
        internal M9xxxxReg(string moduleName, ICoreModule module)
            : base(moduleName, module)
        {
            CreateBuffers();
            CommonRegisters = new CommonRegisterSet(this, module, "Common", 0, CommonRegisterSet.CustomizeForBreckenridgeCarrier);
            CommonRegisters.SetInitialValues();
            RegArrayCommon = CommonRegisters.Registers;
            InitializeRegisterAccessors();
            InitializeCarrierRegisterAccessors();

            // These power-control accessors stay null when the common set has no such register, so
            // callers must check them before use.
            PwrCntrl = (CommonRegisters.PwrCntrl == null) ? null : new Reg32T<CommonPwrCntrlBF>(CommonRegisters.PwrCntrl);
            PwrCntrlBreck = (CommonRegisters.PwrCntrlBreck == null) ? null : new Reg32T<CommonPwrCntrlBreckBF>(CommonRegisters.PwrCntrlBreck);
            FpgaReconfig = CommonRegisters.FpgaReconfig;
            PldaDma1Cntrl4 = CommonRegisters.PldaDma1Cntrl4;
            mRegEvent = new Reg32T<CommonEventBF>(GetRegCommon(eCommonReg.Event));
            mRegInterruptMask = new Reg32T<CommonEventBF>(GetRegCommon(eCommonReg.IntMask));
            mRegStatus = new Reg32T<CommonStatusBF>(GetRegCommon(eCommonReg.Status));

            PluginRegisters = new CommonPluginRegisterSet(this, module, "Plugin", 0);
            PluginRegisters.SetInitialValues();
            RegArrayPlugIn = PluginRegisters.Registers;
            PluginCarrierRegisters = new CommonPluginCarrierRegisterSet(this, module, "Carrier", 0);
            PluginCarrierRegisters.SetInitialValues();
            RegArrayCarrier = PluginCarrierRegisters.Registers;

            SlugFpgaVersion = new Reg32T<CommonPluginFpgaVerBF>(this.GetRegForPlugIn(CommonPluginReg.PluginFpgaVersion));
        }

        #endregion

        #region IRegisterAccessor implementation
        public override void ApplyPlugInRegs(IRegDriver driver, bool bForceApply)
        {
            // RegArrayPlugIn64 is applied before RegArrayPlugIn, both with the same force flag.
            mModule.RegApply(driver, RegArrayPlugIn64, bForceApply);
            mModule.RegApply(driver, RegArrayPlugIn, bForceApply);
        }

        public override void ApplyCarrierRegs(IRegDriver driver, bool bForceApply)
        {
            mModule.RegApply(driver, RegArrayCarrier, 0, 1, bForceApply);
        }

        /// <summary>
        /// Looks the register up using the enum value as its index and casts it to Reg32.
        /// </summary>
        internal Reg32 GetRegForPlugIn(CommonPluginReg reg)
        {
            return (Reg32)RegArrayPlugIn[(int)reg];
        }

        internal Reg32 GetRegForCarrier(CommonPluginCarrierReg reg)
        {
            return (Reg32)RegArrayCarrier[(int)reg];
        }
        #endregion

        #region Internal Properties
        internal CommonRegisterSet CommonRegisters { get; private set; }
        internal CommonPluginCarrierRegisterSet PluginCarrierRegisters { get; private set; }
        internal CommonPluginRegisterSet PluginRegisters { get; private set; }
        #endregion
    }
}
