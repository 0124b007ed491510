using Keysight.ModularInstruments.Core.Board;
using Keysight.ModularInstruments.Core.Breckenridge.Module;
using Keysight.ModularInstruments.Core.Flash;
using Keysight.ModularInstruments.Core.Fpga;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Keysight.ModularInstruments.Core.Breckenridge.Board
{
    /// <summary>
    /// Breckenridge version of carrier
    /// </summary>
    public class Carrier : AbstractCarrier
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="Carrier"/> class.
        /// </summary>
        /// <param name="boardInfoFiles"><see cref="NonvolatileFileInfo"/> value for flash config file location.</param>
        /// <param name="flash">Flash that this board uses.</param>
        /// <param name="blocksUsedForFpgaBitFile">Blocks used for FpgaBitFile.</param>
        /// <param name="fpgaVersionMajor">Bit field for Fpga Code version Major</param>
        /// <param name="fpgaVersionMinor">Bit field for Fpga Code version Minor</param>
        /// <param name="fpgaVersionRev">Bit field for Fpga Code version Revision</param>
        /// <param name="parent">The <see cref="ICoreModule"/> that is the parent to this object</param>
        /// <param name="minimumFpgaVersion">The minimum fpga version (major.minor.revision)</param>
        /// <param name="boardVersionFormat">The board version format.</param>
        /// <param name="swapping">The data swapping used for the fpga bit file.</param>
        public Carrier(INonvolatileFileSystem boardInfoFiles, AbstractFlash flash, UInt32 blocksUsedForFpgaBitFile, IBitField fpgaVersionMajor, IBitField fpgaVersionMinor, IBitField fpgaVersionRev, ICoreModule parent,
            string minimumFpgaVersion, BoardVersionFormats boardVersionFormat, DataSwapping swapping)
            : base(boardInfoFiles, flash, new FpgaBitFileRaw(flash, blocksUsedForFpgaBitFile, swapping), fpgaVersionMajor, fpgaVersionMinor, fpgaVersionRev, parent,
                   minimumFpgaVersion, boardVersionFormat)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Create any fpgas inside of the carrier
        /// </summary>
        /// <param name="fpgaVersionMajor"> The fpga version Major, </param>
        /// <param name="fpgaVersionMinor"> The fpga version minor. </param>
        /// <param name="fpgaVersionRev"> The fpga version revision. </param>
        /// <param name="fpgaMinimumVersion"> The minimum fpga version. </param>
        /// <param name="fpgaBitFileDelegate"> The fpga bit file delegate.</param>
        /// <returns></returns>
        protected override ICoreFpga[] CreateFpgas(IBitField fpgaVersionMajor, IBitField fpgaVersionMinor, IBitField fpgaVersionRev, string fpgaMinimumVersion, AbstractFpgaBitFile fpgaBitFileDelegate)
        {
            // Stays Unknown when the type register reads 0 or a value not defined in FpgaDeviceID.
            FpgaDeviceID deviceID = FpgaDeviceID.Unknown;

            // Reads the hardware register each time a carrier is built, so it needs a live or
            // simulated register set.
            Int32 fpgaType = mParent.CommonReg.FpgaType.Read();
            if (fpgaType != 0 && Enum.IsDefined(typeof(FpgaDeviceID), fpgaType))
                deviceID = (FpgaDeviceID)fpgaType;

            return new ICoreFpga[]{
                new CommonFpga("FPGA", fpgaVersionMajor, fpgaVersionMinor, fpgaVersionRev, fpgaMinimumVersion, fpgaBitFileDelegate){DeviceID = deviceID}
            };
        }

        /// <summary>
        /// Powers on the carrier PSU
        /// </summary>
        /// <param name="carrierReg">The carrier register set</param>
        /// <param name="isSimulated">True if the carrier is running a simulated session</param>
        private static void PowerOnCarrierSupplies(CommonCarrierReg carrierReg, bool isSimulated)
        {
            // For debug, turn on VAdj1 supply to allow programming of FPGA
            var pwrCntrlField = carrierReg.PwrCntrlBreck.Field(CommonPwrCntrlBreckBF.Vall);
            // Writes 0x3F to the Vall field, which sets all six of its low bits and turns on the
            // supplies this field controls.
            pwrCntrlField.Write(0x3F);

            // For the small signal switch workaround, wait 3 sec
            if (!isSimulated)
                HiPerfTimer.BusyWait(3.0);
        }

        /// <summary>
        /// Cycle Power to the plugin
        /// </summary>
        /// <param name="powerOffTimeMillisec">The power off time milliseconds.</param>
        /// <param name="delayAfterPowerOnMillisec">The delay after power on milliseconds.</param>
        /// <param name="bitFileWriteProgressFunc">Bit file write progress function</param>
        public override void PowerCyclePlugIn(Int32 powerOffTimeMillisec, Int32 delayAfterPowerOnMillisec, BitFileWriteProgressDelegate bitFileWriteProgressFunc)
        {
            Module.CommonCarrierReg carrierReg = mParent.RegManager as CommonCarrierReg;
            // Without the carrier register set the plug-in power cannot be switched, so this
            // throws and the user has to cycle power by hand.
            if (carrierReg == null)
                throw new Exception("You MUST POWER CYCLE THIS MODULE before proceeding! \n\r\n\rFailure to do so will leave this module in a non working condition.\n\rPower Cycling by hand is necessary because this module does not support software controlled power cycling of the plug-in board.");

            Reg32T<CommonPwrCntrlBreckBF> vadj1 = carrierReg.PwrCntrlBreck;

            // Simply turn off the Vadj1 supply, sleep, then turn back on
            vadj1.Field(CommonPwrCntrlBreckBF.Vadj1).Write(0);
            // Example: an off time of 600 and an on delay of 1200 give a total of 1800, so each
            // step is 300 ms, with three steps off and three on.
            int totalDelay = powerOffTimeMillisec + delayAfterPowerOnMillisec;
            // Six progress steps span the whole cycle. Math.Max keeps the step at 1 ms or more, so
            // the loop cannot spin with a zero step.
            var stepDelayMillis = Math.Max(1, totalDelay/6);

            var numMillisSlept = 0;
            // The do loop always sleeps at least once, so even a zero off time keeps the supply
            // off for one step.
            do
            {
                Thread.Sleep(stepDelayMillis);
                if (bitFileWriteProgressFunc != null)
                    bitFileWriteProgressFunc("Turning Off Slug.", numMillisSlept, totalDelay);
                numMillisSlept += stepDelayMillis;
            } while (numMillisSlept < powerOffTimeMillisec);

            vadj1.Field(CommonPwrCntrlBreckBF.Vadj1).Write(1);
            // Restarts the count at the nominal off time, so progress stays on the 0 to total
            // scale even when the off loop went past it.
            numMillisSlept = powerOffTimeMillisec;
            do
            {
                Thread.Sleep(stepDelayMillis);
                if (bitFileWriteProgressFunc != null)
                    bitFileWriteProgressFunc("Turning On Slug.", numMillisSlept, totalDelay);
                numMillisSlept += stepDelayMillis;
            } while (numMillisSlept < totalDelay);

            // A last report at total/total lets the caller show completion, since the loop reports
            // before adding each step.
            if (bitFileWriteProgressFunc != null)
                bitFileWriteProgressFunc("Turning On Slug.", totalDelay, totalDelay);
        }

        /// <summary>
        /// Creates the carrier flash file system at a static location
        /// </summary>
        /// <param name="flash">The flash file system is initialized with</param>
        /// <returns></returns>
        public static INonvolatileFileSystem CreateCarrierFlashFileSystem(AbstractFlash flash)
        {
            List<NonvolatileFileInfo> breckenridgeFlashFileInfo = CreateFlashFileInfo();

            return new FlashFileSystem(flash, breckenridgeFlashFileInfo);
        }

        /// <summary>
        /// CreateCarrier is used to create an instance of the Breckenridge carrier
        /// </summary>
        /// <param name="module">The Keysight.ModularInstruments.Core.Breckenridge.Module.CommonModule used as parent object</param>
        /// <param name="flash">The Keysight.ModularInstruments.Core.Flash.AbstractFlash instance to initialize the carrier with</param>
        /// <param name="fileSystem">The file system</param>
        /// <param name="minimumFpgaVersion">The minimum fpga version (major.minor.revision)</param>
        /// <returns>Returns an instance of the Breckenridge carrier class</returns>
        public static AbstractBoard CreateCarrier(Breckenridge.Module.CommonModule module, AbstractFlash flash, INonvolatileFileSystem fileSystem, string minimumFpgaVersion)
        {
            Keysight.ModularInstruments.Core.Module.CommonReg commonReg = module.CommonReg;
            Reg32 fpgaVersion = commonReg.GetRegCommon(Keysight.ModularInstruments.Core.Module.eCommonReg.CommonFpgaVersion);

            if (fileSystem == null)
                fileSystem = CreateCarrierFlashFileSystem(flash);

            // When programming checks are bypassed, every type 1 block is given to the bit file;
            // otherwise the reserved 128 blocks are used.
            var fpgaBlocks = (UInt32)(module.GetBooleanValue("BypassAllFpgaProgrammingChecks", false) ? flash.Block1Count : (int)FlashBlocks.BlocksReservedForBreckenridgeCarrierBitFile);

            AbstractBoard carrier = new Carrier(
                fileSystem,
                flash,
                fpgaBlocks,
                fpgaVersion.Field(0),
                fpgaVersion.Field(1),
                fpgaVersion.Field(2),
                module,
                minimumFpgaVersion,
                BoardVersionFormats.KtInfiniiumFormat,
                DataSwapping.Word32)
                ;

            // The supplies are powered after the carrier object is built. The cast gives null if
            // the register set is not a CommonCarrierReg.
            PowerOnCarrierSupplies(commonReg as Breckenridge.Module.CommonCarrierReg, module.IsSimulated);

            return carrier;
        }

        /// <summary>
        /// Creates the carrier's platform specific data store.
        /// </summary>
        public static List<NonvolatileFileInfo> CreateFlashFileInfo()
        {
            // System Data File Sizes
            var carrierBoardInfoSize = 64u;           // 64 bytes
            // The carrier info files are packed one after another in block 253 and total
            // 64+64+64+64+8192+8192+4096 = 20736 bytes, well under one 65536 byte block.
            var carrierNotesSize = 8192u;             // 8K bytes
            var carrierUserSize = 8192u;              // 8K bytes
            var maximumTempSize = 64u;                // 64 bytes
            var fixtureCommandsSize = 4096u;          // 4K bytes

            // The initial capacity of 3 is only a hint; the list grows to the ten files added
            // below.
            var flashFiles = new List<NonvolatileFileInfo>(3);
            UInt32 fileOffset = 0; 

            // Carrier (on the module) files
            // Data files are in Block1 1s1 stored in 64K byte sectors
            var fileInfo = new NonvolatileFileInfo((int)NonvolatileFileId.BoardVersion,
                                                   NonvolatileFileType.Stream,
                                                   (int)FlashBlocks.CarrierBoardInfoBlock, 
                                                   fileOffset,              
                                                   carrierBoardInfoSize,
                                                   (int)FlashBlocks.ExtendedAddress,
                                                   "BoardVersion",
                                                   true);
            flashFiles.Add(fileInfo);
            // Each file starts where the previous one ends, so changing a size or the order moves
            // every later file and breaks existing data.
            fileOffset += fileInfo.SizeInBytes;

            fileInfo = new NonvolatileFileInfo((int)NonvolatileFileId.SerialNumber,
                                               NonvolatileFileType.Stream, 
                                               (int)FlashBlocks.CarrierBoardInfoBlock, 
                                               fileOffset,              
                                               carrierBoardInfoSize,
                                               (int)FlashBlocks.ExtendedAddress,
                                               "SerialNumber",
                                               true);
            flashFiles.Add(fileInfo);
            fileOffset += fileInfo.SizeInBytes;

            fileInfo = new NonvolatileFileInfo((int)NonvolatileFileId.ModelNumberBackup,
                                               NonvolatileFileType.Stream, 
                                               (int)FlashBlocks.CarrierBoardInfoBlock, 
                                               fileOffset,              
                                               carrierBoardInfoSize,
                                               (int)FlashBlocks.ExtendedAddress,
                                               "ModelNumberBackup",
                                               true);
            flashFiles.Add(fileInfo);
            fileOffset += fileInfo.SizeInBytes;

            fileInfo = new NonvolatileFileInfo((int)NonvolatileFileId.MaximumTemperature,
                                               NonvolatileFileType.Stream, 
                                               (int)FlashBlocks.CarrierBoardInfoBlock, 
                                               fileOffset,              
                                               maximumTempSize,
                                               (int)FlashBlocks.ExtendedAddress,
                                               "MaximumTemperature",
                                               false);
            flashFiles.Add(fileInfo);
            fileOffset += fileInfo.SizeInBytes;

            fileInfo = new NonvolatileFileInfo((int)NonvolatileFileId.Notes, NonvolatileFileType.Stream, (int)FlashBlocks.CarrierBoardInfoBlock, 
                fileOffset, carrierNotesSize, (int)FlashBlocks.ExtendedAddress, "Notes", true);
            flashFiles.Add(fileInfo);
            fileOffset += fileInfo.SizeInBytes;

            fileInfo = new NonvolatileFileInfo((int)NonvolatileFileId.User, NonvolatileFileType.Stream, (int)FlashBlocks.CarrierBoardInfoBlock, 
                fileOffset, carrierUserSize, (int)FlashBlocks.ExtendedAddress, "User", true);
            flashFiles.Add(fileInfo);
            fileOffset += fileInfo.SizeInBytes;

            fileInfo = new NonvolatileFileInfo((int)NonvolatileFileId.FixtureCommands,
                                               NonvolatileFileType.Raw, 
                                               (int)FlashBlocks.CarrierBoardInfoBlock, 
                                               fileOffset,              
                                               fixtureCommandsSize,
                                               (int)FlashBlocks.ExtendedAddress,
                                               "Counters",
                                               true);
            // The offset is not advanced after the last packed file; any file added after it must
            // add its size first.
            flashFiles.Add(fileInfo);

            // User and security data files
            // Data files are in Block1 stored in 64K byte sectors 
            fileInfo = new NonvolatileFileInfo((int)NonvolatileFileId.LicenseStore, 
                NonvolatileFileType.Raw, (int)FlashBlocks.LicenseStoreBlock, 0,            
                (int)FlashBlocks.FactoryFileSystemBlockSize, (int)FlashBlocks.ExtendedAddress, "LicenseStore", true);
            flashFiles.Add(fileInfo);
            fileInfo = new NonvolatileFileInfo((int)NonvolatileFileId.SecureSettings, NonvolatileFileType.Raw, (int)FlashBlocks.SecureSettingsBlock, 
                0, (int)FlashBlocks.FieldFileSystemBlockSize, (int)FlashBlocks.ExtendedAddress, "SecureSettings", true);
            flashFiles.Add(fileInfo);
            fileInfo = new NonvolatileFileInfo((int)NonvolatileFileId.SecureSettingsBackup, NonvolatileFileType.Raw, (int)FlashBlocks.SecureSettingsBackupBlock, 
                0, (int)FlashBlocks.FieldFileSystemBlockSize, (int)FlashBlocks.ExtendedAddress, "SecureSettingsBackup", true);
            flashFiles.Add(fileInfo);

            return flashFiles;
        }

        #endregion

        #region Enums

        /// <summary>
        /// Sizes for the different flash blocks
        /// </summary>
        public enum FlashBlocks
        {
            /// <summary>
            /// Flash size in bytes
            /// </summary>
            FlashSizeBytes = 16777216,
            /// <summary>
            /// Size of Block type one
            /// </summary>
            BlockType1Size = 65536,
            /// <summary>
            /// Number of Block type one
            /// </summary>
            BlockType1Count = 252,
            /// <summary>
            /// Block type two size
            /// </summary>
            BlockType2Size = 65536,
            /// <summary>
            /// Number of block type two
            /// </summary>
            BlockType2Count = 4,
            /// <summary>
            /// Number of block used by the FPGA
            /// </summary>
            BlocksReservedForBreckenridgeCarrierBitFile = 128,
            /// <summary>
            /// Extended address
            /// </summary>
            ExtendedAddress = 3,
            /// <summary>
            /// Self calibration file system block size
            /// </summary>
            FieldFileSystemBlockSize = 65536,
            /// <summary>
            /// Self calibration block
            /// </summary>
            FieldFileSystemBlock = 96,
            /// <summary>
            /// Self calibration file system size
            /// </summary>
            FieldFileSystemSize = 32,
            /// <summary>
            /// Factory file system block size
            /// </summary>
            FactoryFileSystemBlockSize = 65536,
            /// <summary>
            /// Factory file system block
            /// </summary>
            FactoryFileSystemBlock = 128,
            /// <summary>
            /// Factory file system size
            /// </summary>
            FactoryFileSystemSize = 124,
            /// <summary>
            /// Block used for secure settings stored in address 0xFC0000 (1s1), block 252
            /// </summary>
            SecureSettingsBlock = 252,
            /// <summary>
            /// Block used for carrier board information address 0xFD0000 (1s1), block 253
            /// </summary>
            CarrierBoardInfoBlock = 253,
            /// <summary>
            /// Block used for the factory license store address 0xFE0000 (1s1), block 254
            /// </summary>
            LicenseStoreBlock = 254,
            /// <summary>
            /// Block used for the secure settings backup address 0xFF0000 (1s1), block 255
            /// </summary>
            SecureSettingsBackupBlock = 255
        }
        #endregion
    }
}
