namespace Keysight.ModularInstruments.Core.Breckenridge.Board
{
    #region Using Directives

    using Keysight.ModularInstruments.Core.Board;
    using Keysight.ModularInstruments.Core.Fpga;
    using Keysight.ModularInstruments.Core.Module;
    using Keysight.ModularInstruments.Core.Register;
    using Keysight.ModularInstruments.Core.Breckenridge.Module;
    using Keysight.ModularInstruments.Core.Flash;

    using System;
    using System.Collections.Generic;
    using System.Threading;

    #endregion

    /// <summary>
    /// Core AbstractCarrier Implementation that can be used for ALL ModDevs.
    /// </summary>
    public class CommonCarrier : AbstractCarrier
    {
        #region IBoard Members

        /// <summary>
        /// Constructor
        /// </summary>
        public CommonCarrier(INonvolatileFileSystem boardInfoFiles, AbstractFlash flash, uint blocksUsedForFpgaBitFile, IBitField fpgaVersionMajor, IBitField fpgaVersionMinor, IBitField fpgaVersionRev, ICoreModule parent, string minimumFpgaVersion, BoardVersionFormats boardVersionFormat)
            : base(boardInfoFiles, flash, blocksUsedForFpgaBitFile, fpgaVersionMajor, fpgaVersionMinor, fpgaVersionRev, parent, minimumFpgaVersion, boardVersionFormat)
        {
        }

        /// <summary>
        /// Builds the single FPGA of this carrier, tagging it with the device type read from the
        /// common FpgaType register.
        /// </summary>
        protected override ICoreFpga[] CreateFpgas(IBitField fpgaVersionMajor, IBitField fpgaVersionMinor, IBitField fpgaVersionRev, string fpgaMinimumVersion, AbstractFpgaBitFile fpgaBitFileDelegate)
        {
            // Stays NULL when the register reads zero or a value with no FpgaDeviceID member, so
            // an unknown device never gets an arbitrary enum value.
            FpgaDeviceID deviceId = FpgaDeviceID.NULL;
            int deviceTypeId = mParent.CommonReg.FpgaType.Read();
            if ((deviceTypeId != 0) && (Enum.IsDefined(typeof(FpgaDeviceID), deviceTypeId)))
            {
                deviceId = (FpgaDeviceID)deviceTypeId;
            }

            return new[] { new CommonFpga("FPGA", fpgaVersionMajor, fpgaVersionMinor, fpgaVersionRev, fpgaMinimumVersion, fpgaBitFileDelegate) { DeviceID = deviceId } };
        }

        /// <summary>
        /// Creates a file system instance that wraps the carrier flash.
        /// </summary>
        /// <param name="flash">The flash to use.</param>
        /// <returns>A file system instance for the flash.</returns>
        public static INonvolatileFileSystem CreateCarrierFlashFileSystem(AbstractFlash flash)
        {
            // Every carrier file system uses the same file table, built with isApogeeCompatible
            // false.
            List<NonvolatileFileInfo> fileInfo = CreateCarrierFlashFileInfo();
            return new FlashFileSystem(flash, fileInfo);
        }

        /// <summary>
        /// Constructs a Carrier from a core module
        /// </summary>
        /// <param name="module">The core module from which to construct the new carrier</param>
        /// <param name="flashError">The bit field that reports flash errors</param>
        /// <param name="minimumFpgaVersion">The minimum FPGA version required by this module. Format = 2.3.4.</param>
        /// <param name="boardVersionFormat">The format of the board version</param>
        /// <returns>An initialized carrier</returns>
        public static AbstractBoard CreateCarrier(AbstractCoreModule module, IBitField flashError, string minimumFpgaVersion, BoardVersionFormats boardVersionFormat)
        {
            // Creates a new flash interface and the fileSystem that uses it.
            CommonReg common = module.CommonReg;
            Reg32 version = common.GetRegCommon(eCommonReg.HardwareVersion);
            // Flash geometry is 16 MiB in 128 KiB blocks, so 16 * 1024 / 128 = 128 blocks.
            NumonyxFlash flash = new NumonyxFlash(16 * 1024 * 1024, 128 * 1024, 127, 32768, 4, flashError,
                false, common.GetRegCommon(eCommonReg.FlashControl).Field(3), common.GetRegCommon(eCommonReg.FlashBlockSelect).Field(0),
                common.GetRegCommon(eCommonReg.FlashBlockSelect).Field(1), common.GetRegCommon(eCommonReg.FlashBlockSelect).Field(2),
                common.GetRegCommon(eCommonReg.FlashStartAddress), common.FlashBuf, common.FlashDmaBuf);
            // The version register's fields 0, 1 and 2 become the FPGA major, minor and revision,
            // in that order.
            return new CommonCarrier(CreateCarrierFlashFileSystem(flash), flash, (uint)CommonCarrier.FlashBlocks.BlocksReservedForCommonCarrierBitFile, version.Field(0), version.Field(1), version.Field(2), module, minimumFpgaVersion, boardVersionFormat);
        }

        /// <summary>
        /// Creates the Carrier NonVolatile file definitions.
        /// </summary>
        public static List<NonvolatileFileInfo> CreateCarrierFlashFileInfo()
        {
            return CreateCarrierFlashFileInfo(false);
        }

        /// <summary>
        /// Block numbers used by the carrier file table; the first 32 blocks are reserved for the
        /// FPGA bit file.
        /// </summary>
        public enum FlashBlocks
        {
            BlocksReservedForCommonCarrierBitFile = 32,
            BlockNumSecureSettings = 127,
            /// <summary>
            /// 0x80 is block 128, one past the 128 blocks of the flash geometry set in
            /// CreateCarrier.
            /// </summary>
            BlockNumBoardInfoCarrier = 0x80,
            BlockNumLicenseStore = 0x81,
            BlockNumSecureSettingsBackup = 0x82,
        }

        /// <summary>
        /// Creates the Carrier NonVolatile file definitions.
        /// </summary>
        public static List<NonvolatileFileInfo> CreateCarrierFlashFileInfo(bool isApogeeCompatible)
        {
            // Initial capacity only; the list grows to nine entries, or eight when Apogee
            // compatible.
            List<NonvolatileFileInfo> fileInfo = new List<NonvolatileFileInfo>(3);

            // The board info files in block 0x80 follow one another, each starting where the
            // previous one ends.
            NonvolatileFileInfo tmp = new NonvolatileFileInfo((byte)FlashNvFileIndex.CarrierHardwareVersion, NonvolatileFileType.Generic, (ushort)FlashBlocks.BlockNumBoardInfoCarrier, 0, 0x40, "BoardVersion", true);
            fileInfo.Add(tmp);

            // SerialNumber is 0x40 - 4 = 60 bytes, so Notes starts at 0x40 + 60 = 124.
            tmp = new NonvolatileFileInfo((byte)FlashNvFileIndex.CarrierSerialNumber, NonvolatileFileType.Generic, (ushort)FlashBlocks.BlockNumBoardInfoCarrier, 0x40, (ushort)(0x40 - 4), "SerialNumber", true);
            fileInfo.Add(tmp);

            // Notes starts at 124 and runs 8192 bytes to offset 8316.
            tmp = new NonvolatileFileInfo((byte)FlashNvFileIndex.CarrierNotes, NonvolatileFileType.Generic, (ushort)FlashBlocks.BlockNumBoardInfoCarrier, 0x40 + 0x40 - 4, 8192, "Notes", true);
            fileInfo.Add(tmp);

            // Kept in the table after Notes, at offset 8316, even though it is marked false.
            tmp = new NonvolatileFileInfo((byte)FlashNvFileIndex.CarrierModuleSerialNumber, NonvolatileFileType.Generic, (ushort)FlashBlocks.BlockNumBoardInfoCarrier, 0x40 + 0x40 - 4 + 8192, 0x40, "ObsoleteModuleSerialNumber", false);
            fileInfo.Add(tmp);

            // Starts at 8384, which leaves a gap of 4 bytes after ObsoleteModuleSerialNumber ends
            // at 8316 + 0x40 = 8380.
            tmp = new NonvolatileFileInfo((byte)FlashNvFileIndex.CarrierUsageInfo, NonvolatileFileType.Generic, (ushort)FlashBlocks.BlockNumBoardInfoCarrier, 8384, 0x40, "MaximumTemperature", false);
            fileInfo.Add(tmp);

            // Counters sits at 0x6000 and User at 0x7000, each 0x1000 bytes, so they must not
            // overlap the generic files above.
            tmp = new NonvolatileFileInfo((byte)FlashNvFileIndex.CarrierCounters, NonvolatileFileType.Linear, (ushort)FlashBlocks.BlockNumBoardInfoCarrier, 0x6000, 0x1000, "Counters", true);
            fileInfo.Add(tmp);

            tmp = new NonvolatileFileInfo((byte)FlashNvFileIndex.CarrierUser, NonvolatileFileType.Generic, (ushort)FlashBlocks.BlockNumBoardInfoCarrier, 0x7000, 0x1000, "User", true);
            fileInfo.Add(tmp);

            // In Apogee mode there is no LicenseStore, and SecureSettings moves into block 0x81,
            // the block LicenseStore would use.
            if (!isApogeeCompatible)
            {
                // 0 * 0x400 * 0x10 is offset 0; each of these linear files takes 32 KiB at the
                // start of its own block.
                tmp = new NonvolatileFileInfo((byte)FlashNvFileIndex.CarrierLicenseStore, NonvolatileFileType.Linear, 0x81, 0 * 0x400 * 0x10, 32 * 0x400, "LicenseStore", true);
                fileInfo.Add(tmp);

                tmp = new NonvolatileFileInfo((byte)FlashNvFileIndex.CarrierSecureSettings, NonvolatileFileType.Linear, (ushort)FlashBlocks.BlockNumSecureSettings, 0 * 0x400 * 0x10, 32 * 0x400, "SecureSettings", true);
                fileInfo.Add(tmp);
            }
            else
            {
                tmp = new NonvolatileFileInfo((byte)FlashNvFileIndex.CarrierSecureSettings, NonvolatileFileType.Linear, 0x81, 0 * 0x400 * 0x10, 32 * 0x400, "SecureSettings", true);
                fileInfo.Add(tmp);
            }

            tmp = new NonvolatileFileInfo((byte)FlashNvFileIndex.CarrierSecureSettingsBackup, NonvolatileFileType.Linear, 0x82, 0 * 0x400 * 0x10, 32 * 0x400, "SecureSettingsBackup", true);
            fileInfo.Add(tmp);

            return fileInfo;
        }

        /// <summary>
        /// Toggles the plug-in module power (i.e. Slug Power). 
        /// This function will disable power to the plug-in module for the specified amount of time and then immediately restore it.
        /// After power has been restored the function will wait the specifed amount of delay.
        /// </summary>
        /// <param name="powerOffTimeMillisec">The time power will be off in milliseconds.</param>
        /// <param name="delayAfterPowerOnMillisec">The time after power is restored and before control is returned in milliseconds.</param>
        /// <param name="bitFileWriteProgressFunc">A callback function that will be called to provide status during power cycling.</param>
        public override void PowerCyclePlugIn(int powerOffTimeMillisec, int delayAfterPowerOnMillisec, BitFileWriteProgressDelegate bitFileWriteProgressFunc)
        {
            // The cast gives null when the register manager is not a CommonCarrierReg, and that is
            // treated as no software power control.
            CommonCarrierReg regs = this.mParent.RegManager as CommonCarrierReg;

            // Verify control is enabled
            if ((regs == null) || (regs.PwrCntrl == null))
            {
                // Thrown before any register is written, so the plug-in power is never changed.
                throw new Exception("You MUST POWER CYCLE THIS MODULE before proceeding! \n\r\n\rFailure to do so will leave this module in a non working condition.\n\rPower Cycling by hand is necessary because this module does not support software controlled power cycling of the plug-in board.");
            }

            // Turn off the power to the plug-in board
            regs.PwrCntrl.Field(CommonPwrCntrlBF.TurnOffP5V4).Write(1);

            // Calc the delay time
            int totalTimeMillisec = powerOffTimeMillisec + delayAfterPowerOnMillisec;

            // Increment value and delay time
            int stepDelayMillisec = Math.Max(1, totalTimeMillisec / 6);
            // Progress is reported in milliseconds against totalTimeMillisec. For example, with
            // 600 off and 300 on, the step is 150 ms: the off loop reports 0 to 450, and the on
            // loop reports 600 to 750.
            int progress = 0;

            // Delay the power off time
            do
            {
                // The do-while always sleeps at least one step, even when powerOffTimeMillisec is
                // 0 or negative.
                Thread.Sleep(stepDelayMillisec);

                if (bitFileWriteProgressFunc != null)
                {
                    bitFileWriteProgressFunc("Turning Off Slug.", progress, totalTimeMillisec);
                }

                progress += stepDelayMillisec;
            } while (progress < powerOffTimeMillisec);

            // Turn the power back on
            regs.PwrCntrl.Field(CommonPwrCntrlBF.TurnOffP5V4).Write(0);
            // Progress restarts at the power-off time so that the on phase begins at the same
            // value, whatever the off loop overshot.
            progress = powerOffTimeMillisec;

            // Wait for the module to turn back on then callback with 100%
            do
            {
                Thread.Sleep(stepDelayMillisec);

                if (bitFileWriteProgressFunc != null)
                {
                    bitFileWriteProgressFunc("Turning On Slug.", progress, totalTimeMillisec);
                }

                progress += stepDelayMillisec;
            } while (progress < totalTimeMillisec);

            if (bitFileWriteProgressFunc != null)
            {
                // The loops stop short of the total, so a final call always reports 100%.
                bitFileWriteProgressFunc("Turning On Slug.", totalTimeMillisec, totalTimeMillisec);
            }
        }
        #endregion
    }
}
