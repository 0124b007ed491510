using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.ABus;
using Keysight.ModularInstruments.Core.Board;
using Keysight.ModularInstruments.Core.Breckenridge.Board;
using Keysight.ModularInstruments.Core.Breckenridge.Events;
using Keysight.ModularInstruments.Core.Breckenridge.Module.M9xxxx.Registers;
using Keysight.ModularInstruments.Core.Events;
using Keysight.ModularInstruments.Core.FileSystem;
using Keysight.ModularInstruments.Core.Flash;
using Keysight.ModularInstruments.Core.License;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Keysight.ModularInstruments.Core.Breckenridge.Module.M9xxxx
{
	/// <summary>
	/// This class provides the API used to access and control PXIe modules.
	/// </summary>
	public class M9xxxxModule : CommonModule
	{
		public const string M9XXXX_ID = "M9xxxx";

		// Members used to display error message when unable to communicate with hardware
		private string mErrorMessage;

		#region Class construction
		/// <summary>
		/// Cannot be constructed externally, so just fill in constructor parameters of base class.
		/// FinishConstruction will be called later.
		/// </summary>
		/// <param name="visaSession"></param>
		/// <param name="regDriver"></param>
		public M9xxxxModule(IApiSession apiSession, string moduleName, Int32 deviceId, ISession visaSession, IRegDriver regDriver, Dictionary<string, string> options)
			: base(apiSession, moduleName, deviceId, visaSession, regDriver, options)
		{
			//Indicate that no properties are set, because no hardware values are cached in this object yet.
			this.SetPropertyChangePending(CorePropertyChanged.All);

			RegManager = new M9xxxxReg(ModuleName, this);

			//Allow object construction to complete.
			//The CoreFactory must call the FinishConstruction method object to finish
			//construction of the object.
			IsFinishedConstruction = false;
		}

#endregion

		#region Override required methods
		/// <summary>
		/// Settings cannot be applied to this module; reports the carrier FPGA error found during construction.
		/// </summary>
		/// <param name="forceApply"></param>
		public override void Apply(bool forceApply)
		{
			// This module never applies settings. FinishConstruction records the corrupt carrier
			// FPGA message, and every Apply throws it.
			ErrorLog.ThrowException(new HardwareInitializationException(mErrorMessage));
		}

		/// <summary>
		/// Update the local RegValues from the current cache of module and sub-object properties since the last Apply/UpdateRegValues call.
		/// This method should NOT access FPGA registers.
		/// However, it can read current register values omn the FPGA to obtain current settings, if necessary.
		/// 
		/// Since this base module doesn't contain a blind register interface (and for other reasons), this method does
		/// not call ApplyRegValuesToHw (as is performed in the M9019 module)
		/// </summary>
		/// <param name="ForceApply"></param>
		public override void UpdateRegValues(bool ForceApply)
		{
			//These software trigger calls are used to observe Reg value calculation in Interactive mode
			//(because ApplyRegValuesToHw will then not be called)

			SoftwareTriggerIfPropertySet(DebugTrigger.UpdateRegValuesEntry);
			if (this.AnyPropertyChangePending_CommonProperties || ForceApply)
			{
				UpdateRegValues_CommomProperties(ForceApply);
			}

			// The pending flags are set after the common properties are computed, so the next call
			// recomputes everything again.
			if (ForceApply)
			{
				this.SetPropertyChangePending(CorePropertyChanged.All);
			}

			SoftwareTriggerIfPropertySet(DebugTrigger.UpdateRegValuesExit);
		}

		/// <summary>
		/// Applies the RegValue byte array to the FPGA.  This method is called at the end of the CommonModule Apply method.
		/// Note that when using this method, Interactive mode will not apply.  Interactive mode is not recommended behavior
		/// for any new product.
		/// </summary>
		/// <param name="ForceApply"></param>
		public override void ApplyRegValuesToHw(bool ForceApply)
		{
			SoftwareTriggerIfPropertySet(DebugTrigger.ApplyRegValuesEntry);

			//Check if we are running as part of a recording
			if (this.IsRecording)
			{
				this.RecordingDriver.EnablePeerForwarding();
			}

			ApplyRegValuesToHw(this.ActiveDriver, this.Reg, ForceApply);

			if (IsRecording)
			{
				this.RecordingDriver.DisablePeerForwarding();
			}

			SoftwareTriggerIfPropertySet(DebugTrigger.ApplyRegValuesExit);
		}

		/// <summary>
		/// Perform relevant module level validations for the cached settings.
		/// </summary>
		/// <param name="throwExceptionOn"></param>
		/// <returns></returns>
		public override ModuleErrors ValidateModule(ModuleErrors throwExceptionOn)
		{
			return ModuleErrors.None;
		}

		protected override AbstractBoard CreateBoardCarrier()
		{
			// Geometry is passed to the flash driver as-is. ExtendedAddressMask selects the upper
			// address byte that goes through the extended address field.
			var carrierSpecificFlash = new NumonyxFlash(33554432u, 65536u, 512u, 65536u, 0u);
			carrierSpecificFlash.BusyBit = Reg.Status.Field(CommonStatusBF.FlashBusy);
			carrierSpecificFlash.ErrorBit = Reg.PluginCarrierRegisters.Error.Fields[1];
			carrierSpecificFlash.BusyLatencyDelay = 0.0001;
			carrierSpecificFlash.FlashBuffer = Reg.FlashBuf;
			carrierSpecificFlash.FlashReadDmaBuffer = Reg.FlashDmaBuf;
			carrierSpecificFlash.FlashLenReg = Reg.FlashLength;
			carrierSpecificFlash.FlashCommand = Reg.FlashCmd.Field(CommonFlashCmdBF.Command);
			carrierSpecificFlash.FlashByteAddr = Reg.FlashCmd.Field(CommonFlashCmdBF.ByteAddress);
			carrierSpecificFlash.FlashRdDestDma = Reg.FlashCmd.Field(CommonFlashCmdBF.DmaEnable);
			carrierSpecificFlash.ExtendedAddress = Reg.FlashCmd.Field(CommonFlashCmdBF.Reserved1);
			carrierSpecificFlash.ExtendedAddressMask = 0xFF000000u;

			// If the extended address field fails the test, the driver falls back to the other
			// reserved field. The failure is logged rather than thrown, so carrier creation still
			// goes on.
			var exception = carrierSpecificFlash.TestExtendedAddress(new int[2] { 3, 1 });
			if (exception != null)
			{
				carrierSpecificFlash.ExtendedAddress = Reg.FlashCmd.Field(CommonFlashCmdBF.Reserved0);
				ErrorLog.AddError(exception);
			}

			return (Carrier.CreateCarrier(this, carrierSpecificFlash, null, string.Format("{0}_{1}_{2}", ModelNumber, GetBoardTypeVersion(0), MinimumCarrierFpgaVersion)));

		}

		protected override AbstractBoard CreateBoardPlugIn(IBitField plugInJtagEnable, IBitField flashError, Reg32T<CommonPluginFlashCmdBF> flashCmdReg, Reg32 flashLockReg)
		{
			return (null);
		}

		public override void FinishConstruction()
		{
  			if (!this.IsFinishedConstruction)
			{
				base.FinishConstruction();
				try
				{
					// Call back into the base module to map appropriately and create the specific objects
					PostRegCreationInit(null, null, null, null);
					CoreEvents = new CommonCoreEvents(this.CommonReg);
					ABus = null; //no ABus on Treasure
					FileSystem = CreateBasicFileSystem();

					//Try to read the secure area
					//This motivates the creation of the licensing object in the BoardPxiExpress class
					//so that errors can be reported right after 'PocketVisa.Open'.
					var secureSettings = SecureSettings;

					// This function must be called before FinishConstruction of Board, because M9021 BPR construsttor depends on this result.
					DeduceModuleDeviceID();

					SetActive(true);
					
					// The corrupt-FPGA error is always logged after setup. The message is kept so
					// that Apply can report it.
					mErrorMessage = string.Format("The carrier FPGA image is corrupt. " +
						"Update the {0} (slot {1}) carrier FPGA before performing any setup or measurements.", this.ModelNumber, this.Slot);
					ErrorLog.AddError(new HardwareInitializationException(mErrorMessage));
				}
				finally
				{
					// Set in finally so that a failed setup is not retried on a second call.
					IsFinishedConstruction = true;
				}
			}
		}

		/// <summary>
		/// Initialize configuration hardware: Enable DMA and event pollers
		/// This function should be called during the Init method, NOT on construction.
		/// </summary>
		public override void InitializeHardware()
		{
			Reset(true);
			CoreEvents.EnableSubscribedEvents();
		}

		public override void RefreshMostRecentTemperature()
		{
		}

		protected override ILicenseProxy CreateLicenseProxy()
		{
			try
			{
				// If the license proxy cannot be created, the error is logged and a mock proxy is
				// returned, so construction continues.
				return LicenseProxy.GetInstance();
			}
			catch (Exception ex)
			{
				ErrorLog.AddError(ex);
				return new MockLicenseProxy();
			}
		}
		#endregion

		protected override void SetCapabilities()
		{
			mCapabilities.AddSupportInterface("IModule");
		}

		protected override IBitField LedStatusBitField
		{
			get { return this.Reg.PluginCarrierRegisters.Control.Fields[2]; }
		}

		protected override string GetBoardTypeVersion(int boardIndex)
		{
			if (boardIndex == (int)CoreBoardIndex.Carrier && !string.IsNullOrEmpty(this.CarrierBoardTypeVersion))
			{
				// Device ID 0 or 1 maps to board type 1, 2 maps to 2, and other values pass
				// through. If the read fails, the value stays 1. For example, a format of "X{0}"
				// with ID 2 gives "X2".
				int boardTypeId = 1;
				if (this.CommonReg.RegArrayCommon.Length > (int)eCommonReg.DeviceId)
				{
					IRegister deviceIdReg = this.CommonReg.GetRegCommon(eCommonReg.DeviceId);

					if (deviceIdReg != null)
					{
						try
						{
							int deviceId = deviceIdReg.Read32();
							switch (deviceId)
							{
								case 0:
								case 1:
									boardTypeId = 1;
									break;
								case 2:
									boardTypeId = 2;
									break;
								default:
									boardTypeId = deviceId; // default behavior for unknown id
									break;
							}
						}
						catch
						{
							// swallow all exceptions here.
						}
					}
				}

				return string.Format(this.CarrierBoardTypeVersion, boardTypeId);
			}
			else
			{
				return base.GetBoardTypeVersion(boardIndex);
			}
		}

		public string CarrierBoardTypeVersion { get; set; }

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					this.HardwareEvent -= HardwareEventHandler;
					if (this.ErrorLog != null)
					{
						this.ErrorLog.ErrorLogItemAdded -= ErrorLogItemAdded;
					}

				    LicenseProxy.ReleaseInstance();
				}
				catch(Exception ex)
				{
					if (this.ErrorLog != null)
					{
						this.ErrorLog.AddError(ex);
					}
				}
			}
			base.Dispose(disposing);
		}

		#region Private methods

	    protected string MinimumCarrierFpgaVersion
		{
			get { return "0.0.0.0"; }
		}

        internal M9xxxxReg Reg
        {
            get
            {
                return (M9xxxxReg)this.RegManager;
            }
        }

		private IFileSystem CreateBasicFileSystem()
		{
			IFileSystem fileSystem = new BasicFileSystem("Null", null, null, 0, null);
			// Backward compatibility:
			base.FileSystem = fileSystem; // Needed by NoMaskCalibrationFileManager constructor.
			return (fileSystem);
		}

		/// <summary>
		/// This function should be called BEFORE constructing sub-boards because M9021 BPR depends
		/// on this device ID;
		/// </summary>
		private void DeduceModuleDeviceID()
		{
			try
			{
				ICoreBoard carrier = GetBoard(CoreBoardIndex.Carrier);
				// File 9 on the carrier holds the model number. If it is empty, the stored backup
				// value is tried and written back to file 9, and if both are empty, M9XXXX_ID is
				// used.
				string moduleModelNumber = carrier.FileSystem.ReadFileAsString(9);
				if (string.IsNullOrEmpty(moduleModelNumber))
				{
					// to be backward compatible with M9018 or M9046 / M9046A / M9046AS factory case
					moduleModelNumber = GetValue("ModelNumberBackup", string.Empty);
					if (string.IsNullOrEmpty(moduleModelNumber))
					{
						moduleModelNumber = M9XXXX_ID;
					}
					else
					{
						carrier.FileSystem.WriteFile(9, moduleModelNumber); // Never happens in normal operation.
					}
				}
				foreach (var moduleDeviceId in Enum.GetValues(typeof(ModuleNameDeviceID)))
				{
					// The model number is used as a regex pattern against each enum name, and the
					// first match wins.
					if (Regex.IsMatch(moduleDeviceId.ToString(), moduleModelNumber, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
					{
						if (this.ModuleDeviceID == (int)moduleDeviceId)
                        {
                            break;
                        }

                        // The prefix is read before ModuleDeviceID changes, because FpgaPrefix
                        // depends on the device ID and the old prefix is needed for the
                        // replacement.
                        string defaultFpgaPrefix = FpgaPrefix;

						this.ModuleDeviceID = (int)moduleDeviceId;
                        ICoreFpga fpga = this.GetBoard(CoreBoardIndex.Carrier).Fpgas[0];

                        fpga.MinimumVersion = Regex.Replace(fpga.MinimumVersion, defaultFpgaPrefix, this.FpgaPrefix);
						break;
					}
				}
			}
			catch
			{
				// Any failure, such as reading the file or the board, leaves this fixed device ID.
				this.ModuleDeviceID = 4838;
			}
		}
		#endregion
	}
}
