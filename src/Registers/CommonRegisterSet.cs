/*
 * Defines the common register map for these modules and builds live register objects from it. The
 * two-type constructor only fills two tables: register definitions, each with an enum id, a BAR0
 * offset, a bit-field type and access flags, and bit-field definitions keyed by that type or by
 * register id. The five-argument constructor runs that, copies both tables into lists, and
 * optionally lets a customize delegate edit them using the FPGA version read straight from BAR0.
 * It then drops registers beyond the BAR0 size and hands the lists to the base class. The static
 * Customize methods are ready-made delegates, and the accessor properties and arrays expose
 * entries of the resulting Registers array by eCommonReg index.
 */
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Breckenridge.Module;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Core.Utility.Log;
using System;
using System.Collections.Generic;

namespace Keysight.ModularInstruments.Core.Breckenridge.Registers {

    /// <summary>
    /// Register set for the common block. Callers use the Registers array with eCommonReg values as
    /// indices and the typed accessors filled in InitializeRegisterAccessors.
    /// </summary>
    public class CommonRegisterSet : AbstractRegisterSet {

        /// <summary>
        /// Offset of the common version slot register.
        /// </summary>
        public const int VERSION_SLOT = 0x430;

        /// <summary>
        /// Delegate that removes or changes registers based on FPGA version.
        /// </summary>
        /// <param name="fpgaVersion">FPGA version</param>
        /// <param name="registerDefinitions">Definitions of all registers, not predicated by any version.</param>
        /// <param name="bitFieldDefinitions">Definitions of all bitfields.</param>
        public delegate void CustomizeDefinitionsDelegate(int fpgaVersion, IList<RegDef> registerDefinitions, IList<BitFieldDef> bitFieldDefinitions);

        /// <summary>
        /// Definitions of all registers. This is not affected by version.
        /// </summary>
        protected RegDef[] RegisterDefinitions { get; private set;}

        /// <summary>
        /// Definitions of all bit fields. This is not affected by version.
        /// </summary>
        protected BitFieldDef[] BitFieldDefinitions { get; private set; }

        /// <summary>
        /// Set from the PwrCntrl slot in InitializeRegisterAccessors. It is null when that slot is
        /// null, for example after CustomizeForBreckenridgeCarrier has removed its definition.
        /// </summary>
        public IRegister PwrCntrl  { get; protected set; }

        /// <summary>
        /// Set from the PwrCntrlBreck slot. It is null when that slot is null, for example after
        /// CustomizeForCommonCarrier has removed its definition.
        /// </summary>
        public IRegister PwrCntrlBreck {  get; protected set; }


        /// <summary>
        /// Filled with an 'as Reg32' cast, so it is null if the slot is empty or holds another
        /// IRegister implementation.
        /// </summary>
        public Reg32 FpgaReconfig {  get; protected set; }

        /// <summary>
        /// Filled with an 'as Reg32' cast from the PldaDMA1Cntrl4 slot, whose bit fields describe
        /// per-bit link and status flags.
        /// </summary>
        public Reg32 PldaDma1Cntrl4 {  get; protected set; }

        /// <summary>
        /// Typed as IRegister but filled through an 'as Reg32' cast, so a register of another type
        /// leaves it null.
        /// </summary>
        public IRegister LedControl { get; private set; }


        /// <summary>
        /// Builds only the definition tables, using the default status and event bit-field types;
        /// it creates no registers and touches no hardware.
        /// </summary>
        public CommonRegisterSet() : this(typeof(CommonStatusBF),typeof( CommonEventBF)) {}

        /// <summary>
        /// Fills RegisterDefinitions and BitFieldDefinitions and nothing else. The status and event
        /// types are caller-supplied so that a derived set can name its own bit-field types; every
        /// definition owned by statusType or eventType uses the type passed here.
        /// </summary>
        public CommonRegisterSet(Type statusType, Type eventType):base() {
            // Local flag values that are cast to RegType and combined with bitwise OR. For
            // example, READ_WRITE | VERSION_REG gives 0x2002, and WRITE_ONLY |
            // DISABLE_IN_SIMULATION gives 0x1010.
            const int READ_ONLY = 0x1;
            const int READ_WRITE = 0x2;
            const int CMD = 0x4;
            const int WRITE_ONLY = 0x10;
            const int FLASH_ACCESS = 0x20;
            const int COMMAND_STATUS = 0x40;
            const int SHARED_OFFSET = 0x400;
            const int DISABLE_IN_SIMULATION = 0x1000;
            const int VERSION_REG = 0x2000;

            // Each entry holds the register's eCommonReg id, its BAR0 offset, the bit-field type
            // or null, and its flags. Entries are not in offset order, so identity comes from the
            // id rather than the position. Status_Breckenridge and Status_Breckenridge_Clear share
            // offset 0x450; the second carries SHARED_OFFSET. VersionSlot must stay at
            // VERSION_SLOT, because InitializeRegisterAccessors throws otherwise. Reserved33 at
            // 0xFFF0 lies above every other offset, so it is the entry most likely to be pruned by
            // RemoveOutOfScopeRegisters.
            RegisterDefinitions = new RegDef[]{
                new RegDef((int)eCommonReg.Command,            0x000, 
                        typeof(CommonCommandBF),
                        (RegType)WRITE_ONLY),
                new RegDef((int)eCommonReg.ABusSmplPer,        0x018, 
                        typeof(CommonABusSmplPerBF), (RegType)READ_ONLY),
                new RegDef((int)eCommonReg.ABusCntrl,          0x01C, 
                        typeof(CommonABusCntrlBF), (RegType)CMD),
                new RegDef((int)eCommonReg.TrigThreshld0,      0x020, 
                        typeof(CommonTrigThreshldBF), (RegType)READ_ONLY),
                new RegDef((int)eCommonReg.TrigThreshld1,      0x024, 
                        typeof(CommonTrigThreshldBF), (RegType)READ_ONLY),
                new RegDef((int)eCommonReg.TrigDirectionTerm,  0x028, 
                        typeof(CommonTrigDirectionTermBF), (RegType)CMD),
                new RegDef((int)eCommonReg.TrigOut0,           0x02C, 
                        typeof(CommonTrigBF), (RegType)CMD),
                new RegDef((int)eCommonReg.TrigOut1,           0x030, 
                        typeof(CommonTrigBF), (RegType)CMD),
                new RegDef((int)eCommonReg.Reserved16,         0x034, 
                        null, (RegType)READ_ONLY),
                new RegDef((int)eCommonReg.TrigOut0Ctrl,       0x038, 
                        typeof(CommonTrigBF), (RegType)READ_ONLY),
                new RegDef((int)eCommonReg.TrigOut1Ctrl,       0x03C, 
                        typeof(CommonTrigBF), (RegType)READ_ONLY),
                new RegDef((int)eCommonReg.TrigInCtrl0,        0x310, 
                        typeof(CommonTrigBF), (RegType)READ_ONLY),
                new RegDef((int)eCommonReg.TrigInCtrl1,        0x314, 
                        typeof(CommonTrigBF), (RegType)READ_ONLY),
                new RegDef((int)eCommonReg.TrigInCtrl2,        0x318, 
                        typeof(CommonTrigBF), (RegType)READ_ONLY),
                new RegDef((int)eCommonReg.TrigInCtrl3,        0x31C, 
                        typeof(CommonTrigBF), (RegType)READ_ONLY),
                new RegDef((int)eCommonReg.TrigInCtrl4,        0x320, 
                        typeof(CommonTrigBF), (RegType)READ_ONLY),
                new RegDef((int)eCommonReg.TrigInCtrl5,        0x324, 
                        typeof(CommonTrigBF), (RegType)READ_ONLY),
                new RegDef((int)eCommonReg.FreqRefCnt,         0x054, 
                        null, (RegType)READ_ONLY),
                new RegDef((int)eCommonReg.TempMgmt,           0x058, 
                        null, (RegType)READ_ONLY),
                new RegDef((int)eCommonReg.DacCntrl,           0x05C, 
                        null, (RegType)READ_ONLY),

                new RegDef((int)eCommonReg.FlashImage,         0x3E0, 
                        typeof(CommonFlashImageBF),(RegType)READ_ONLY) ,
                new RegDef((int)eCommonReg.Reserved33,         0xFFF0, 
                        null, (RegType)READ_WRITE),
                new RegDef((int)eCommonReg.Reserved34,         0x3F8, 
                        null,(RegType)FLASH_ACCESS),
                new RegDef((int)eCommonReg.FlashCondCmd,       0x3FC, 
                        typeof(CommonFlashCmdBF),(RegType)FLASH_ACCESS) ,     

                new RegDef((int)eCommonReg.VersionSlot, VERSION_SLOT,
                        typeof(CommonVersionSlotBF),
                        (RegType)READ_WRITE | (RegType)VERSION_REG),
                new RegDef((int)eCommonReg.Reserved41, 0x448, 
                        null,  (RegType)READ_WRITE),                  
                new RegDef((int)eCommonReg.Status_Breckenridge, 0x450,
                        statusType, (RegType)READ_WRITE),                     
                new RegDef((int)eCommonReg.Status_Breckenridge_Clear, 0x450,
                        statusType, (RegType)CMD | (RegType)SHARED_OFFSET),
                new RegDef((int)eCommonReg.CommandStatus,
                        0x460, eventType, (RegType)COMMAND_STATUS),
                new RegDef((int)eCommonReg.EventStatus_Breckenridge, 0x464,
                        eventType, (RegType)READ_WRITE),
                new RegDef((int)eCommonReg.EventStatus_Breckenridge_Enable, 0x468,
                        eventType, (RegType)READ_WRITE),
                new RegDef((int)eCommonReg.EventStatus_Breckenridge_Clear, 0x470,
                        eventType, (RegType)WRITE_ONLY | (RegType)DISABLE_IN_SIMULATION),
                new RegDef((int)eCommonReg.EventStatus_Breckenridge_DriverClr, 0x474,
                        eventType, (RegType)WRITE_ONLY | (RegType)DISABLE_IN_SIMULATION),
                new RegDef((int)eCommonReg.ErrorStatus, 0x47C, null, (RegType)READ_WRITE ),           
                new RegDef((int)eCommonReg.ErrorEnable, 0x480, null, (RegType)READ_WRITE),
                new RegDef((int)eCommonReg.ErrorSimStatus, 0x484, null, (RegType)READ_WRITE),
                new RegDef((int)eCommonReg.ErrorStatusClear, 0x488, null, (RegType)WRITE_ONLY | (RegType)DISABLE_IN_SIMULATION),
                new RegDef((int)eCommonReg.ErrorStatusDriverClear, 0x48C, null, (RegType)WRITE_ONLY | (RegType)DISABLE_IN_SIMULATION),     

                new RegDef((int)eCommonReg.PwrCntrl, 0x010, typeof(CommonPwrCntrlBF), (RegType)READ_ONLY | (RegType)DISABLE_IN_SIMULATION),
                new RegDef((int)eCommonReg.PwrCntrlBreck, 0x014, typeof(CommonPwrCntrlBreckBF), (RegType)READ_ONLY | (RegType)DISABLE_IN_SIMULATION),
                new RegDef((int)eCommonReg.FpgaReconfig, 0x400, null, (RegType)READ_ONLY | (RegType)DISABLE_IN_SIMULATION),
                new RegDef((int)eCommonReg.PldaDMA1Temp, 0x700, null, (RegType)READ_ONLY | (RegType)DISABLE_IN_SIMULATION),
                new RegDef((int)eCommonReg.PldaDMA1Cntrl1, 0x704, null, (RegType)READ_ONLY | (RegType)DISABLE_IN_SIMULATION),
                new RegDef((int)eCommonReg.PldaDMA1Cntrl2, 0x708, null, (RegType)READ_ONLY | (RegType)DISABLE_IN_SIMULATION),
                new RegDef((int)eCommonReg.PldaDMA1Cntrl3, 0x70C, null, (RegType)READ_ONLY | (RegType)DISABLE_IN_SIMULATION),
                new RegDef((int)eCommonReg.PldaDMA1Cntrl4, 0x710,typeof( CommonDma1Cntrl4BF), (RegType)READ_ONLY | (RegType)DISABLE_IN_SIMULATION),
                new RegDef((int)eCommonReg.PldaDMA1Cntrl5, 0x714, null, (RegType)READ_WRITE),
                new RegDef((int)eCommonReg.PldaDMA1Cntrl6, 0x73C, null, (RegType)READ_WRITE),
                new RegDef((int)eCommonReg.LedControl, 0x008, typeof(CommonLedControlBF), (RegType)READ_ONLY | (RegType)DISABLE_IN_SIMULATION),
            };

            // Each entry takes an owner (a bit-field type or an eCommonReg id), a field index, a
            // low bit and an optional high bit; a single bit number defines a one-bit field. For
            // example, VersionSlot field 2 with bits 16..23 matches mask 0xFF << 16. Some fields
            // overlap: ABusCntrl field 4 spans bits 16..25, which also covers fields 1, 2 and 3,
            // and Command field 4 spans bits 0..1, shared with fields 1 and 2. Type-owned fields
            // such as CommonTrigBF apply to every register declared with that type.
            BitFieldDefinitions = new BitFieldDef[] {
                // CommonErrorBF
                new BitFieldDef(typeof(CommonErrorBF), 5,5),
                new BitFieldDef(typeof(CommonErrorBF), 4,4),
                new BitFieldDef(typeof(CommonErrorBF), 3,3),
                new BitFieldDef(typeof(CommonErrorBF), 2,2),
                new BitFieldDef(typeof(CommonErrorBF), 1,1),
                new BitFieldDef(typeof(CommonErrorBF), 0,0),

                //CommonEventBF - commonised version
                new BitFieldDef(eventType, 3,  0),// {eCommonEventStatus.RegionStopped, // region stop event}
                new BitFieldDef(eventType, 2,  1),//{eCommonEventStatus.CalibrationComplete, // calibration complete event}
                new BitFieldDef(eventType, 4,  2),//{eCommonEventStatus.TempChange },
                new BitFieldDef(eventType, 5,  12),//{eCommonEventStatus.RegionReady},
                new BitFieldDef(eventType, 6,  13),//{eCommonEventStatus.RangeIntErr},
                new BitFieldDef(eventType, 7,  14),//{eCommonEventStatus.FlashImageWritten},
                new BitFieldDef(eventType, 8,  15),//{eCommonEventStatus.FlashImageBad},
                new BitFieldDef(eventType, 9,  16),//{eCommonEventStatus.BadFlashImage},
                new BitFieldDef(eventType, 10,  26),//{eCommonEventStatus.Abus},
                new BitFieldDef(eventType, 11,  27),//{eCommonEventStatus.TrigOut0Edge}, 
                new BitFieldDef(eventType, 12,  28),//{eCommonEventStatus.TrigOut1Edge}, 
                new BitFieldDef(eventType, 13,  29),//{ eCommonEventStatus.TrigIn0Error},
                new BitFieldDef(eventType, 0,  30),//{eCommonEventStatus.SpiErr}, 
                new BitFieldDef(eventType, 1,31),// { eCommonEventStatus.SsiError },
            
                new BitFieldDef(eventType, 14, 20), //    { eCommonEventStatus.TrigIn0Status}

		          // CommonStatusBF/Breckenridge
                new BitFieldDef(statusType,0,  8),//{eCommonStatus.HardwareError},
                new BitFieldDef(statusType,1,  7),//{eCommonStatus.Ready},
                new BitFieldDef(statusType,3,  6),//{eCommonStatus.RegionEnabled},
                new BitFieldDef(statusType,2,  2),//{eCommonStatus.RegionAdvStopped},
                new BitFieldDef(statusType,4,  0),//{"ToggleCommsDone"},
                new BitFieldDef(statusType, 5, 14),//{eCommonStatus.CalibrationFinished},
                // RegCommand
                new BitFieldDef((int)eCommonReg.Command, 1, 0),//{eCommonCommands.SetSampleCounter, mask = 1<< 0 }, 
                new BitFieldDef((int)eCommonReg.Command, 2, 1),//{eCommonCommands.LoadSampleCounter, mask = 1<< 1}, 
                new BitFieldDef((int)eCommonReg.Command, 3, 2),//{eCommonCommands.GenSwEvent, mask = 1<< 2}, 
                new BitFieldDef((int)eCommonReg.Command, 4, 0, 1),//{eCommonCommands.TimingMarkerSel, mask = 3<<0},// ( 1 << 1 | 1 << 0)
                new BitFieldDef((int)eCommonReg.Command, 0, 3),//{eCommonCommands.ArchitectureReset, mask = 1<< 3},
                new BitFieldDef((int)eCommonReg.Command, 5, 4),//{eCommonCommands.TrigOut0Gen, mask = 1 << 4},
                new BitFieldDef((int)eCommonReg.Command, 7, 5),//{eCommonCommands.SourceSelClr, mask = 1 << 5}, 
                new BitFieldDef((int)eCommonReg.Command, 8, 6),//{eCommonCommands.DigitalClr, mask = 1 << 6},
                new BitFieldDef((int)eCommonReg.Command, 9, 7),//{eCommonCommands.TempUpdate, mask = 1 << 7},
                new BitFieldDef((int)eCommonReg.Command, 6, 31),//{eCommonCommands.RegsCacheCss, mask = 1 << 31}
                // RegVersionSlot
                new BitFieldDef((int)eCommonReg.VersionSlot, 0, 28 , 31 ), //{eCommonVersionStatus.VersionSlotArch, mask = 0xF << 28},
                new BitFieldDef((int)eCommonReg.VersionSlot, 1, 24 , 27 ),// {eCommonVersionStatus.VersionSlotSubType,  mask = 0xF << 24},
                new BitFieldDef((int)eCommonReg.VersionSlot, 2, 16 , 23 ),//{eCommonVersionStatus.VersionSlotMajor,  mask = 0xFF << 16},
                new BitFieldDef((int)eCommonReg.VersionSlot, 3, 8 , 15 ),//{eCommonVersionStatus.VersionSlotMinor, mask = 0xFF << 8},
                new BitFieldDef((int)eCommonReg.VersionSlot, 4, 0 , 4 ),//{eCommonVersionStatus.VersionSlotBuild, mask = 0x1F},
                
                // RegAbusSmplPer
                new BitFieldDef((int)eCommonReg.ABusSmplPer, 0, 16 , 31),//{eCommonAbusStatus.AbusSampleEstimatedPerNs, mask = 0xFFFF << 16},
                new BitFieldDef((int)eCommonReg.ABusSmplPer, 1, 0, 15),//{eCommonAbusStatus.AbusSampleEstimatedPerFs mask = 0xFFFF},
                // ABusCntrl
                new BitFieldDef((int)eCommonReg.ABusCntrl, 0,31 ),//{eCommonAbusCntrl.AbusSampleEnable, mask = 0x01 << 31},
                new BitFieldDef((int)eCommonReg.ABusCntrl, 1,25 ),//{eCommonAbusCntrl.AbusSampleClr, mask = 1 << 25},
                new BitFieldDef((int)eCommonReg.ABusCntrl, 2,22 , 24 ) ,//{eCommonAbusCntrl.AbusSampleSettleSel, mask = 0x7 << 22},
                new BitFieldDef((int)eCommonReg.ABusCntrl, 3,16 ,21 ),//{eCommonAbusCntrl.AbusSampleHoldSel, mask = 0x3F << 16},
                new BitFieldDef((int)eCommonReg.ABusCntrl, 4,16, 25 ),// {eCommonAbusCntrl.AbusSampleNsPerClk, mask = 0x3FF << 16},
                new BitFieldDef((int)eCommonReg.ABusCntrl, 5, 0, 10),


                new BitFieldDef(typeof(CommonTrigThreshldBF), 0, 14),//{eCommonCmpStatus.LevelUpdating, mask = 1 << ( 8 + CMP_MAX_INDEX )

                new BitFieldDef(typeof(CommonTrigThreshldBF), 1,12, 13),//{eCommonCmpStatus.CmpWriteIndex, mask = ( CMP_MAX_INDEX << 2 + 1) << 11
                new BitFieldDef(typeof(CommonTrigThreshldBF), 2,0, 11),//{eCommonCmpStatus.CmpLevelMV mask = 0xFFF}

                // RegTrigDirectionTerm
                new BitFieldDef((int)eCommonReg.TrigDirectionTerm,0 , 30),//{eCommonTxDriveCmp.TrigOut0DriveEnable, mask = 1 << ( TRIG_OUT_DRIVE_OFFSET + 0) },
                new BitFieldDef((int)eCommonReg.TrigDirectionTerm,1 , 29),//{eCommonTxDriveCmp.TrigOut1DriveEnable, mask = 1 << ( TRIG_OUT_DRIVE_OFFSET + 1) }, 
                new BitFieldDef((int)eCommonReg.TrigDirectionTerm,2 , 28),//{eCommonTxDriveCmp.TrigIn0DriveEnable, mask = 1 << ( TRIG_IN_DRIVE_OFFSET + 0) },
                new BitFieldDef((int)eCommonReg.TrigDirectionTerm,3 , 27),//{eCommonTxDriveCmp.TrigIn1DriveEnable, mask = 1 << ( TRIG_IN_DRIVE_OFFSET + 1) },       
                new BitFieldDef((int)eCommonReg.TrigDirectionTerm,4 , 26),//{eCommonTxDriveCmp.TrigIn2DriveEnable, mask = 1 << ( TRIG_IN_DRIVE_OFFSET + 2) },       
                new BitFieldDef((int)eCommonReg.TrigDirectionTerm,5 , 25),//{eCommonTxDriveCmp.TrigIn3DriveEnable, mask = 1 << ( TRIG_IN_DRIVE_OFFSET + 3) },       
                new BitFieldDef((int)eCommonReg.TrigDirectionTerm,6 , 24),//{eCommonTxDriveCmp.TrigIn4DriveEnable, mask = 1 << ( TRIG_IN_DRIVE_OFFSET + 4) },       
                new BitFieldDef((int)eCommonReg.TrigDirectionTerm,7 , 16),//{eCommonTxDriveCmp.TrigIn5DriveEnable, mask = 1 << ( TRIG_IN_DRIVE_OFFSET + 5) },       

                new BitFieldDef((int)eCommonReg.TrigDirectionTerm,13 , 10),//{eCommonTxDriveCmp.TrigOut0Termination, mask = 1 << ( TERM_OFFSET +0 ) }, 
                new BitFieldDef((int)eCommonReg.TrigDirectionTerm,10 , 9),//{eCommonTxDriveCmp.TrigOut1Termination, mask = 1 << ( TERM_OFFSET + 1)},    
                new BitFieldDef((int)eCommonReg.TrigDirectionTerm,8 , 8),//{eCommonTxDriveCmp.TrigIn0Termination, mask = 1 << ( TERM_OFFSET + 2) },   
                new BitFieldDef((int)eCommonReg.TrigDirectionTerm,12 , 2),//{eCommonTxDriveCmp.TrigIn1Termination, mask = 1 << ( TERM_OFFSET + 3)},   
                new BitFieldDef((int)eCommonReg.TrigDirectionTerm,11 , 1),//{eCommonTxDriveCmp.TrigIn2Termination, mask = 1 << ( TERM_OFFSET + 4)},   
                new BitFieldDef((int)eCommonReg.TrigDirectionTerm,9 , 0),//{eCommonTxDriveCmp.TrigIn3Termination, mask = 1 << ( TERM_OFFSET + 5)}, 
                
                // FlashCondCmd
                new BitFieldDef((int)eCommonReg.FlashCondCmd, 0, 28, 30),
                new BitFieldDef((int)eCommonReg.FlashCondCmd, 1, 0, 23),
                new BitFieldDef((int)eCommonReg.FlashCondCmd, 2, 24),
                new BitFieldDef((int)eCommonReg.FlashCondCmd, 3, 25),
                new BitFieldDef((int)eCommonReg.FlashCondCmd, 4, 25, 26),

                // FlashImage
                new BitFieldDef((int)eCommonReg.FlashImage, 0, 31),
                new BitFieldDef((int)eCommonReg.FlashImage, 1, 30),
                new BitFieldDef((int)eCommonReg.FlashImage, 2, 0),

                // CommonTrigBF
                new BitFieldDef(typeof(CommonTrigBF), 5,  0, 5),//{eCommonTrigIn.TrigInSelect, mask = 0x3F},
                new BitFieldDef(typeof(CommonTrigBF), 8,   17),//{eCommonTrigIn.RisingEdgeEventEnable, mask = 1 << 17},

                new BitFieldDef(typeof(CommonTrigBF), 4,   18),//{eCommonTrigIn.RisingEdgeEventStatus, mask = 1 << 18}, 
                new BitFieldDef(typeof(CommonTrigBF), 3,   19),//{eCommonTrigIn.RisingEdgeEventLatched, mask = 1 << 19},

                new BitFieldDef(typeof(CommonTrigBF), 2,  20 ),//{eCommonTrigIn.ThresholdStatus, mask = 1 << 20},
                new BitFieldDef(typeof(CommonTrigBF), 1, 21, 25),// {eCommonTrigIn.DigInThreshSel, mask = 0x1F << 21},

                new BitFieldDef(typeof(CommonTrigBF), 0, 26 , 31),// {eCommonTrigIn.DigInEdgeSel, mask = 0x1F  << 26}

                // Trigger control registers
                new BitFieldDef((int)eCommonReg.TrigOut0Ctrl, 7,8,10),
                new BitFieldDef((int)eCommonReg.TrigOut0Ctrl, 6,11),
                new BitFieldDef((int)eCommonReg.TrigOut1Ctrl, 7,8,10),
                new BitFieldDef((int)eCommonReg.TrigOut1Ctrl, 6,11),
                new BitFieldDef((int)eCommonReg.TrigInCtrl0, 7,8,10),
                new BitFieldDef((int)eCommonReg.TrigInCtrl0, 6,11),
                new BitFieldDef((int)eCommonReg.TrigInCtrl1, 7,8,10),
                new BitFieldDef((int)eCommonReg.TrigInCtrl1, 6,11),
                new BitFieldDef((int)eCommonReg.TrigInCtrl2, 7,8,10),
                new BitFieldDef((int)eCommonReg.TrigInCtrl2, 6,11),
                new BitFieldDef((int)eCommonReg.TrigInCtrl3, 7,8,10),
                new BitFieldDef((int)eCommonReg.TrigInCtrl3, 6,11),
                new BitFieldDef((int)eCommonReg.TrigInCtrl4, 7,8,10),
                new BitFieldDef((int)eCommonReg.TrigInCtrl4, 6,11),
                new BitFieldDef((int)eCommonReg.TrigInCtrl5, 7,8,10),
                new BitFieldDef((int)eCommonReg.TrigInCtrl5, 6,11),
                
                // PwrCntrl
                new BitFieldDef((int)eCommonReg.PwrCntrl, 0, 11),
                new BitFieldDef((int)eCommonReg.PwrCntrl, 1, 10),
                new BitFieldDef((int)eCommonReg.PwrCntrl, 2, 9),
                new BitFieldDef((int)eCommonReg.PwrCntrl, 3, 8),
                new BitFieldDef((int)eCommonReg.PwrCntrl, 4, 7),
                new BitFieldDef((int)eCommonReg.PwrCntrl, 5, 6),
                new BitFieldDef((int)eCommonReg.PwrCntrl, 6, 5),
                new BitFieldDef((int)eCommonReg.PwrCntrl, 7, 4),
                new BitFieldDef((int)eCommonReg.PwrCntrl, 8, 3),
                new BitFieldDef((int)eCommonReg.PwrCntrl, 9, 2),
                new BitFieldDef((int)eCommonReg.PwrCntrl, 10, 1),
                new BitFieldDef((int)eCommonReg.PwrCntrl, 11, 0),

                // PwrCntrlBreck
                new BitFieldDef((int)eCommonReg.PwrCntrlBreck, 0, 0, 5),
                new BitFieldDef((int)eCommonReg.PwrCntrlBreck, 1, 0),
                new BitFieldDef((int)eCommonReg.PwrCntrlBreck, 2, 1),
                new BitFieldDef((int)eCommonReg.PwrCntrlBreck, 3, 2),
                new BitFieldDef((int)eCommonReg.PwrCntrlBreck, 4, 3),
                new BitFieldDef((int)eCommonReg.PwrCntrlBreck, 5, 4),
                new BitFieldDef((int)eCommonReg.PwrCntrlBreck, 6, 5),

                // PldaDMA1Cntrl4
                new BitFieldDef((int)eCommonReg.PldaDMA1Cntrl4, 0, 5, 7),
                new BitFieldDef((int)eCommonReg.PldaDMA1Cntrl4, 1, 4),// {eDMA1Cntrl4.IsMimicInProgress, mask = 1 << 4},
                new BitFieldDef((int)eCommonReg.PldaDMA1Cntrl4, 2, 3),//{eDMA1Cntrl4.IsMaintenanceStatusUpdated, mask = 1 << 3},
                new BitFieldDef((int)eCommonReg.PldaDMA1Cntrl4, 3, 2),//{eDMA1Cntrl4.IsElecIdlePerLaneQuirkMet, mask = 1 << 2},
                new BitFieldDef((int)eCommonReg.PldaDMA1Cntrl4, 4, 1),//{eDMA1Cntrl4.IsPhyLinkUp, mask = 1 << 1},
                new BitFieldDef((int)eCommonReg.PldaDMA1Cntrl4, 5, 0),//{eDMA1Cntrl4.IsDataLinkUp, mask = 1 << 0},

                // LedControl
                new BitFieldDef((int)eCommonReg.LedControl, 0,0),//{eCommonLedControl.LedStaticControlOn, mask = 0x01 << 0},
                new BitFieldDef((int)eCommonReg.LedControl, 1,1),//{eCommonLedControl.LedBlinkOn, mask = 0x01 << 1},
                new BitFieldDef((int)eCommonReg.LedControl, 2,2),//{eCommonLedControl.LedShowSettings, mask = 0x01 << 2},
                new BitFieldDef((int)eCommonReg.LedControl, 3,0,1),//{eCommonLedControl.LedBrightness,  mask = 0x03}
            };
        }

        /// <summary>
        /// Full construction. It chains to the two-type constructor with the default status and
        /// event types so the definition tables exist first. The tables are then copied,
        /// customized, pruned to the BAR0 size and passed to the base class.
        /// </summary>
        public CommonRegisterSet(IRegManager manager, ICoreModule module, 
            string groupName, int baseAddr, CustomizeDefinitionsDelegate customizeDelegate)
            : this(typeof(CommonStatusBF),typeof(CommonEventBF)) {

            // The factory binds the base address, the module and Reg32.ConstructReg, so the base
            // class receives the settings it needs to create each register as a Reg32.
            RegFactory factory = new RegFactory(baseAddr, module, Reg32.ConstructReg);

            // Working copies, so the delegate and the pruning step edit lists rather than the
            // arrays held in RegisterDefinitions and BitFieldDefinitions.
            List<RegDef> tempRegisterDefinitions = new List<RegDef>(RegisterDefinitions);
            List<BitFieldDef> tempBitFieldDefinitions = new List<BitFieldDef>(BitFieldDefinitions);

            // Customization runs before any register object exists, so the version is read
            // directly from BAR0 at VERSION_SLOT rather than through the VersionSlot register.
            // Without a delegate, the version is never read.
            if (customizeDelegate != null) {
                // get a version number
                int fpgaVersion = ExtractFpgaVersion(module.ReadOffsetBAR0(VERSION_SLOT));
                // customize the register and bit field lists for this version
                customizeDelegate(fpgaVersion, tempRegisterDefinitions, tempBitFieldDefinitions);
            }

            // Pruning runs after customization, so it also drops out-of-range registers that the
            // delegate kept or changed.
            RemoveOutOfScopeRegisters(module.RegDriver, tempRegisterDefinitions);

            // typeof(eCommonReg) is passed with the edited lists. The index scheme
            // Registers[(int)eCommonReg.X], used throughout this class, depends on that enum.
            base.ConstructRegisters(manager, module, groupName, 
                factory, typeof(eCommonReg), tempRegisterDefinitions, tempBitFieldDefinitions);
        }

        /// <summary>
        /// Set initial values for registers when the session is created. 
        /// </summary>
        public override void SetInitialValues() {
            // Session start-up writes a fixed sequence: it clears the event clear register to 0,
            // pulses the driver-clear register with all 32 bits set and then zero, and leaves
            // CommandStatus with all bits set. The -1 and then 0 order on DriverClr matters,
            // because writing only -1 would leave every bit set.
            Registers[(int)eCommonReg.EventStatus_Breckenridge_Clear].Write32(0);
            // Write32(-1) sets all 32 bits (0xFFFFFFFF).
            Registers[(int)eCommonReg.EventStatus_Breckenridge_DriverClr].Write32(-1);
            Registers[(int)eCommonReg.EventStatus_Breckenridge_DriverClr].Write32(0);
            // CommandStatus is written with all ones and left that way, with no following zero
            // write.
            Registers[(int)eCommonReg.CommandStatus].Write32(-1);
        }

        /// <summary>
        /// Removes Carrier Common Register Offsets note 0x100 bitstream(DMA control) registers should be
        /// in the carrier register set. 
        /// </summary>
        /// <param name="fpgaVersion">Version from FPGA image.</param>
        /// <param name="registerDefinitions">Register definitions to be changed.</param>
        /// <param name="bitFieldDefinitions">Bit Field definitions to be changed.</param>
        public static void CustomizeForBreckenridgeCarrier(int fpgaVersion, 
            IList<RegDef> registerDefinitions, IList<BitFieldDef> bitFieldDefinitions) {
            // Only PwrCntrl is removed, whatever the FPGA version. Its bit fields stay in the
            // list, and RegArrayCommonCarrier and the PwrCntrl property then yield whatever the
            // base class puts in that slot.
            int[] regs = new int[] {
               (int)eCommonReg.PwrCntrl
            };
            // Removal is keyed by eCommonReg id, not by offset.
            RemoveRegisters(registerDefinitions, regs);
        }

        /// <summary>
        /// Removes non carrier Common Offsets note 0x100 bitstream(DMA control) registers should be
        /// in the carrier register set. 
        /// </summary>
        /// <param name="fpgaVersion">Version from FPGA image.</param>
        /// <param name="registerDefs">Register definitions to be changed.</param>
        /// <param name="bitFieldDefs">Bit Field definitions to be changed.</param>
        public static void CustomizeForCommonCarrier(int fpgaVersion,
            IList<RegDef> registerDefs, IList<BitFieldDef> bitFieldDefs) {

          
            // remove registers from the conventional common set:
            int[] regs = new int[] {
                (int) eCommonReg.PwrCntrlBreck,
                (int) eCommonReg.FlashImage,
                (int) eCommonReg.Reserved33
            };
            // Registers are removed first, and then three Command bit fields are removed, each
            // identified by the CommonCommandBF type and an eCommonCommands value. Like the
            // Breckenridge variant, this runs the same way for every FPGA version.
            RemoveRegisters(registerDefs, regs);
           
           
            // The Command register itself stays; only the SourceSelClr field definition is removed
            // from the working list.
            RemoveBitField(registerDefs, bitFieldDefs,
                typeof(CommonCommandBF), (int) eCommonCommands.SourceSelClr);
            RemoveBitField(registerDefs, bitFieldDefs,
                typeof(CommonCommandBF), (int) eCommonCommands.TempUpdate);
            RemoveBitField(registerDefs, bitFieldDefs,
                typeof(CommonCommandBF), (int) eCommonCommands.DigitalClr);
        }

        /// <summary>
        /// Extracts the FPGA version out of the common version slot.
        /// </summary>
        /// <param name="versionSlot">Common version slot</param>
        /// <returns>FPGA version from versionSlot</returns>
        protected int ExtractFpgaVersion(int versionSlot) {
            // Keeps bits 16..31 of the slot, which the VersionSlot bit fields split into Arch
            // (28..31), SubType (24..27) and Major (16..23). For example, 0x12345678 gives 0x1234.
            // When bit 31 is set, the shift sign-extends, but the 0xffff mask keeps the result in
            // the range 0..65535.
            return (versionSlot >> 16) & 0xffff;
        }

        /// <summary>
        /// Initialize accessors to registers defined in <see cref="RegisterDefinitions"/>.
        /// You should call the base version of this method if you are overriding it.
        /// </summary>
        protected override void InitializeRegisterAccessors() {
            // The base implementation runs first. The lookups below then read Registers by
            // eCommonReg index.
            base.InitializeRegisterAccessors();
            // Registers removed by a customize delegate or by pruning may leave their slot empty,
            // so each of these accessors can be null.
            PwrCntrl = Registers[(int)eCommonReg.PwrCntrl];
            PwrCntrlBreck = Registers[(int)eCommonReg.PwrCntrlBreck];
            // Any register whose slot holds something other than a Reg32 also gives null under
            // 'as'.
            FpgaReconfig = Registers[(int)eCommonReg.FpgaReconfig] as Reg32;
            PldaDma1Cntrl4 = Registers[(int)eCommonReg.PldaDMA1Cntrl4] as Reg32;
            LedControl = Registers[(int)eCommonReg.LedControl] as Reg32;

            // verify all is good from the register definition perspective
            IRegister regVersion = Registers[(int)eCommonReg.VersionSlot];
            // Checks that the table agrees with VERSION_SLOT, because the constructor reads the
            // version from that raw offset before registers exist. A missing VersionSlot register,
            // or one at another offset, would make that early read come from the wrong place.
            if (regVersion == null || regVersion.Offset != VERSION_SLOT) {
                // The message reports the actual offset in hex, or 0 when the register is missing.
                throw new InternalApplicationException(string.Format("VersionSlot.BARoffset (0x{0:x}) does not match VERSION_SLOT (0x430)", (regVersion == null) ? 0 : regVersion.Offset));
            }
        }

        /// <summary>
        /// Removes registers that are illegal based on current memory space size
        /// </summary>
        private void RemoveOutOfScopeRegisters(IRegDriver driver, 
            IList<RegDef> registerDefs) {
            // Session attribute id passed to GetSessionAttribute to obtain the BAR0 memory size.
            const int PXI_MEM_SIZE_BAR0 = 0x3FFF0231;
            // Ids are collected first and removed after the loop, because removing from a List<T>
            // while a foreach enumerates it throws InvalidOperationException.
            IList<int> foundatEnd = new List<int>();

            // The size is read from the driver's BAR0 session, not from any register.
            int memSize = driver.Session(AddressSpace.BAR0).GetSessionAttribute(PXI_MEM_SIZE_BAR0);
            // Pruning happens only when the reported size is at least 32768 bytes (0x8000). A
            // smaller or zero size leaves every definition in place.
            if (memSize >= (1024 * 32)) {
                ILogger logger = LogManager.RootLogger;
                // For example, with memSize 0x8000, only Reserved33 at 0xFFF0 is removed, since
                // every other offset in the table is below 0x800.
                foreach (RegDef regDef in registerDefs) {
                    // The comparison is >=, so a register whose offset equals memSize is also
                    // removed.
                    if (regDef.BARoffset >= memSize) {
                        logger.LogAppend(new LoggingEvent(LogLevel.DEBUG,
                            string.Format("Removing register '{0}' because offset (0x{1:x}) > memory size (0x{2:x})",
                            (eCommonReg)regDef.nameEnum, regDef.BARoffset, memSize)));
                        // Removal is by enum id, matching how RemoveRegisters is called elsewhere
                        // in this class.
                        foundatEnd.Add(regDef.nameEnum);
                    }
                }
                // RemoveRegisters is skipped when nothing is out of range.
                if (foundatEnd.Count > 0) {
                    RemoveRegisters(registerDefs, foundatEnd);
                }
            }
        }

        /// <summary>
        /// Array of all Common registers that precede <see cref="PwrCntrl"/>.
        /// </summary>
        public IRegister[] RegArrayCommon {
            // Each read allocates and fills a new array, so later changes to Registers do not show
            // up in an array obtained earlier.
            get {
                // The length is the numeric value of eCommonReg.PwrCntrl, so the array holds
                // indices 0 through PwrCntrl - 1.
                IRegister[] commonRegisters = new IRegister[(int)eCommonReg.PwrCntrl];

                // Array.Copy throws if Registers is shorter than that length. Removed registers
                // come across as whatever their slots hold.
                Array.Copy(Registers, commonRegisters, (int)eCommonReg.PwrCntrl);

                return commonRegisters;
            }
        }

        /// <summary>
        /// Array of Breckenridge Carrier specific Common registers starting with PwrCntrl
        /// </summary>
        public IRegister[] RegArrayCommonCarrier {
            // A new array is built on every read.
            get {
                // The length is the number of CommonCarrReg names. Any CommonCarrReg slot not
                // assigned below stays null.
                IRegister[] commonCarrierRegisters = new IRegister[Enum.GetNames(typeof(CommonCarrReg)).Length];
                // The two enums use different names and numbering, so each carrier slot is mapped
                // to its eCommonReg source by hand. Adding a CommonCarrReg member needs a matching
                // line here.
                commonCarrierRegisters[(int)CommonCarrReg.FpgaReconfig] = Registers[(int)eCommonReg.FpgaReconfig];
                commonCarrierRegisters[(int)CommonCarrReg.PLDADma1Cntrl4] = Registers[(int)eCommonReg.PldaDMA1Cntrl4];
                // The CommonCarrReg.PLDADma1Cntrl15 slot is filled from eCommonReg.PldaDMA1Cntrl6.
                commonCarrierRegisters[(int)CommonCarrReg.PLDADma1Cntrl15] = Registers[(int)eCommonReg.PldaDMA1Cntrl6];
                commonCarrierRegisters[(int)CommonCarrReg.PLDADma1Cntrl2] = Registers[(int)eCommonReg.PldaDMA1Cntrl2];
                commonCarrierRegisters[(int)CommonCarrReg.PLDADma1Cntrl1] = Registers[(int)eCommonReg.PldaDMA1Cntrl1];
                // The CommonCarrReg.PLDADma1Cntrl0 slot is filled from eCommonReg.PldaDMA1Temp.
                commonCarrierRegisters[(int)CommonCarrReg.PLDADma1Cntrl0] = Registers[(int)eCommonReg.PldaDMA1Temp];
                commonCarrierRegisters[(int)CommonCarrReg.PLDADma1Cntrl5] = Registers[(int)eCommonReg.PldaDMA1Cntrl5];
                commonCarrierRegisters[(int)CommonCarrReg.PLDADma1Cntrl3] = Registers[(int)eCommonReg.PldaDMA1Cntrl3];
                // These power and LED entries may be null when a customize delegate has removed
                // the matching definition.
                commonCarrierRegisters[(int)CommonCarrReg.PwrCntrl] = Registers[(int)eCommonReg.PwrCntrl];
                commonCarrierRegisters[(int)CommonCarrReg.PwrCntrlBreck] = Registers[(int)eCommonReg.PwrCntrlBreck];
                commonCarrierRegisters[(int) CommonCarrReg.LedControl] = Registers[(int) eCommonReg.LedControl];
                return commonCarrierRegisters;
            }
        }
    }
}
