// Stand-in for the instrument framework's module enumerations (Core.Module and Core): register
// indexes, bit-field indexes and identifiers that src uses by name.
// Value mappings are choices, made so that src's own tables and switch statements agree:
// - eCommonReg: each value is an index into the common register array. Command, ABusSmplPer and
//   ABusCntrl are 0..2 (ABusBase applies 1..2), SlotType is 0x15, PwrCntrl and the carrier
//   registers after it come last. Aliases: Status = Status_Breckenridge, Event =
//   EventStatus_Breckenridge, IntMask = EventStatus_Breckenridge_Enable, CommonFpgaVersion =
//   VersionSlot (its fields 0..2 are the carrier FPGA version, bits 16..31), PLDADma1Cntrl4 =
//   PldaDMA1Cntrl4. The other registers src names but the map lacks are owned by CommonReg.
// - Bit-field enums: each value is the field index of src's BitFieldDef tables. CommonEventBF
//   follows the masks of CommonCoreEvents.GetEventMask; AssertGeneratedEvent, Timer1..Timer4 and
//   StarTriggerBus0..3 alias handled members. CommonStatusBF.ThermalShutdown has no field in the
//   map (the carrier has no thermal bit). CommonVersionSlotBF: Major/Minor/PatchRevision are
//   fields 0..2, CarrierBoardVersion 3, SlotId 4. CommonTrigBF: Count 0, Exp 1, Mode 2,
//   Polarity 3, Invert 4, Select 5, SharedTrigState 9 (no field). TurnOffP5V4 = MBrkr1, Vall =
//   PPS_2X50, Vadj1 = PPS_2X100, Slot* = REV_* fields.
// - CoreBoardIndex: Carrier = Board1 = 0. ModuleEvent: Timer1..Timer4 alias TimerExpired..
//   Timer4Expired. ModuleNameDeviceID: invented device ids for the model names src uses.
using System;

namespace Keysight.ModularInstruments.Core
{
    public enum ModuleEvent
    {
        None,
        UserEvent,
        TimerExpired,
        Timer1 = TimerExpired,
        Timer2Expired,
        Timer2 = Timer2Expired,
        Timer3Expired,
        Timer3 = Timer3Expired,
        Timer4Expired,
        Timer4 = Timer4Expired,
        Trig1TransitionDetected,
        Trig2TransitionDetected,
        Trig3TransitionDetected,
        Trig4TransitionDetected,
        GenerateTrigger,
        SigElecGenTrigOut,
        PxieStarTriggerBus0,
        PxieStarTriggerBus1,
        PxieStarTriggerBus2,
        PxieStarTriggerBus3,
        CascadeOut,
        CascadeIn0,
        CascadeIn1,
        CascadeIn2,
        CascadeIn3,
        CascadeSync,
    }
}

namespace Keysight.ModularInstruments.Core.Module
{
    public enum eCommonReg
    {
        Command,
        ABusSmplPer,
        ABusCntrl,
        TrigThreshld0,
        TrigThreshld1,
        TrigDirectionTerm,
        TrigOut0,
        TrigOut1,
        Reserved16,
        TrigOut0Ctrl,
        TrigOut1Ctrl,
        TrigInCtrl0,
        TrigInCtrl1,
        TrigInCtrl2,
        TrigInCtrl3,
        TrigInCtrl4,
        TrigInCtrl5,
        FreqRefCnt,
        TempMgmt,
        DacCntrl,
        FlashImage,
        SlotType,
        Reserved33,
        Reserved34,
        FlashCondCmd,
        VersionSlot,
        CommonFpgaVersion = VersionSlot,
        Reserved41,
        Status_Breckenridge,
        Status = Status_Breckenridge,
        Status_Breckenridge_Clear,
        CommandStatus,
        EventStatus_Breckenridge,
        Event = EventStatus_Breckenridge,
        EventStatus_Breckenridge_Enable,
        IntMask = EventStatus_Breckenridge_Enable,
        EventStatus_Breckenridge_Clear,
        EventStatus_Breckenridge_DriverClr,
        ErrorStatus,
        ErrorEnable,
        ErrorSimStatus,
        ErrorStatusClear,
        ErrorStatusDriverClear,
        DeviceId,
        HardwareVersion,
        FlashControl,
        FlashBlockSelect,
        FlashStartAddress,
        CarrierStatus,
        CommonBoardInfo,
        Timer1,
        Timer2,
        Timer3,
        Timer4,
        PwrCntrl,
        PwrCntrlBreck,
        FpgaReconfig,
        PldaDMA1Temp,
        PldaDMA1Cntrl1,
        PldaDMA1Cntrl2,
        PldaDMA1Cntrl3,
        PldaDMA1Cntrl4,
        PLDADma1Cntrl4 = PldaDMA1Cntrl4,
        PldaDMA1Cntrl5,
        PldaDMA1Cntrl6,
        LedControl,
    }

    public enum eCommonCommands
    {
        SourceSelClr = 7,
        DigitalClr = 8,
        TempUpdate = 9,
    }

    public enum CommonCommandBF
    {
        InstMeasCapture = 1,
        AssertTrigger = 3,
        EnableTriggerRouting = 5,
        RefreshShadowRegisters = 6,
    }

    public enum CommonStatusBF
    {
        FlashBusy = 1,
        ShadowRegistersBusy = 2,
        PlugInPresent = 3,
        AbusCaptueDone = 4,
        ThermalShutdown = 6,
    }

    public enum CommonEventBF
    {
        FlashUpdateSuccessStat = 0,
        CarrierEventStat = 1,
        RcvMeasCompleteStat = 2,
        SlugBoardCommandCompleteStat = 3,
        FlashBoardCommandCompleteStat = 4,
        UserEventStat = 5,
        AssertGeneratedEvent = UserEventStat,
        TimerExpiredStat = 6,
        Timer1 = TimerExpiredStat,
        Trig1TransitionDetectedStat = 7,
        Timer2 = Trig1TransitionDetectedStat,
        Trig2TransitionDetectedStat = 8,
        Timer3 = Trig2TransitionDetectedStat,
        Trig3TransitionDetectedStat = 9,
        Timer4 = Trig3TransitionDetectedStat,
        Trig4TransitionDetected = 10,
        StarTriggerBus3 = Trig4TransitionDetected,
        Trig3TransitionDetected = 11,
        StarTriggerBus2 = Trig3TransitionDetected,
        Trig2TransitionDetected = 12,
        StarTriggerBus1 = Trig2TransitionDetected,
        Trig1TransitionDetected = 13,
        StarTriggerBus0 = Trig1TransitionDetected,
    }

    public enum CommonErrorBF
    {
        ERRBF_HWDINITT7104_BIT,
        ERRBF_HWDINITMDUT_BIT,
        ERRBF_HWDINITDRAM_BIT,
        ERRBF_HWDINITPLD_BIT,
        ERRBF_SLUGXFER_BIT,
        ERRBF_BACKPLANE_BIT,
    }

    public enum CommonVersionSlotBF
    {
        MajorCoreFpgaVersion,
        MinorCoreFpgaVersion,
        CoreFpgaPatchRevision,
        CarrierBoardVersion,
        SlotId,
    }

    public enum CommonFlashCmdBF
    {
        Command,
        ByteAddress,
        DmaEnable,
        Reserved0,
        Reserved1,
    }

    public enum CommonTrigBF
    {
        TrigModeCount = 0,
        TrigModeExp = 1,
        TrigModeMode = 2,
        TrigModePolarity = 3,
        TrigModeInvert = 4,
        TrigModeSelect = 5,
        SharedTrigState = 9,
    }

    public enum CommonTrigDirectionTermBF
    {
        Term0Direction,
        Term1Direction,
        Term2Direction,
        Term3Direction,
        Term4Direction,
        Term5Direction,
        Term6Direction,
        Term7Direction,
        Term8Direction,
        Term9Direction,
    }

    public enum CommonTrigThreshldBF
    {
        Vcomp = 2,
    }

    public enum CommonPwrCntrlBF
    {
        CarrierBrkr,
        MBrkr1,
        TurnOffP5V4 = MBrkr1,
        MBrkr2,
        MBrkr3,
        MBrkr4,
        MBrkr5,
        MBrkr6,
        MBrkr7,
        MBrkr8,
        MBrkr9,
        MBrkr10,
        MBrkr11,
    }

    public enum CommonPwrCntrlBreckBF
    {
        PPS_2X50,
        Vall = PPS_2X50,
        PPS_2X100,
        Vadj1 = PPS_2X100,
        PPS_7X20,
        PPS_9X20,
        PPS_4X60,
        PPS_4X50_100,
        PPS_7X50,
    }

    public enum CommonDma1Cntrl4BF
    {
        Cntrl,
        Bit4,
        Bit3,
        Bit2,
        Bit1,
        Bit0,
    }

    public enum CommonDmaSelectBF
    {
        Select0,
        Select1,
        Select2,
        Select,
    }

    public enum CommonABusCntrlBF
    {
    }

    public enum CommonABusSmplPerBF
    {
    }

    public enum CommonFlashImageBF
    {
    }

    public enum CommonLedControlBF
    {
    }

    public enum FlashImageBF
    {
        SelectFactoryImageMemory,
    }

    public enum FlashImageSelect
    {
        ApplicationImage,
        FactoryImage,
    }

    public enum CarrierStatusBF
    {
        CarrierFailSafeMode,
    }

    public enum CommonPluginReg
    {
        Control,
        Status0,
        Status1,
        Status2,
        Status3,
        Status4,
        FpgaVersion,
        PluginFpgaVersion = FpgaVersion,
        Cmd,
    }

    public enum CommonPluginCntrlBF
    {
        CTRLBF_PLUGIN_INIT,
    }

    public enum CommonPluginCmdBF
    {
        CMDFBF_SESSION_ID_CLEAR,
    }

    public enum CommonPluginStatusBF
    {
        STATUSBF_BUSY,
    }

    public enum CommonPluginFpgaVerBF
    {
        REV_VERSION,
        SlotBoardVersion = REV_VERSION,
        REV_START,
        REV_SPINNUM,
        SlotSubboardType = REV_SPINNUM,
        REV_REF_VALUES,
        SlotBoardSubtype = REV_REF_VALUES,
        REV_TOP_VALUES,
    }

    public enum CommonPluginFlashCmdBF
    {
    }

    public enum CommonPluginCarrierReg
    {
        Control,
        HardwarePresent,
        Error,
        ErrorMask,
        SlugFlashData,
        SlugFlashCmd,
        SlugFlashLock,
        PxieTriggerOut,
        PxieTriggerInClr,
        PxieTriggerOutClr,
    }

    public enum CommonPluginCarrierControlBF
    {
        CTRLBF_RESET,
        CTRLBF_RESET_TRIG,
        CTRLBF_TRIG_LATCH_SEL,
        CTRLBF_SCRATCH,
    }

    public enum CommonPluginHardwiresBF
    {
        HARDWIRESBF_PCIE_PRESENT = 3,
        HARDWIRESBF_PXIE_PRESENT = 4,
        HARDWIRESBF_CARRIER_BARCODE_PRESENT = 5,
    }

    public enum JtagReg
    {
        JTagTConfig,
        JTagTCoreMSK,
        JTagTCoreCHK,
        JTagTClkCHK,
    }

    public enum CommonJtagTCKBF
    {
        JTCKBF_ENABLE,
        JTCKBF_CLKDIV,
    }

    public enum CoreBoardIndex
    {
        Carrier = 0,
        Board1 = Carrier,
        Plugin1 = 1,
        Plugin2 = 2,
    }

    [Flags]
    public enum CorePropertyChanged : uint
    {
        All = 0xFFFFFFFF,
    }

    [Flags]
    public enum DebugTrigger
    {
        UpdateRegValuesEntry = 0x1,
        UpdateRegValuesExit = 0x2,
        ApplyRegValuesEntry = 0x4,
        ApplyRegValuesExit = 0x8,
    }

    public enum DeviceIdType
    {
        None,
    }

    public enum ModuleErrors
    {
        None,
    }

    public enum FpgaUpdateStatusEnum
    {
        InProgress,
        Passed,
        Failed,
        CompleteCarrier,
        CompletePlugIn,
    }

    public enum ModuleNameDeviceID
    {
        M9xxxx = 4838,
        M9306A = 4870,
        M9308A = 4872,
        M9311B = 4881,
        M9312A = 4882,
    }

    [Flags]
    public enum TriggerPropertyChanged
    {
        Direction = 0x1,
        Duration = 0x2,
        InputTermination = 0x4,
        Invert = 0x8,
        Mode = 0x10,
        Polarity = 0x20,
        Source = 0x40,
        Threshold = 0x80,
        TrigTimeoutMode = 0x100,
        PropTrioup = 0x200,
        PropTrioutdrv = 0x400,
        Enabled = 0x800,
        Timeout = 0x1000,
        PropAll = -1,
    }
}
