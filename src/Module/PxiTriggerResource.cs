using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Trigger;
using System.Reflection;

namespace Keysight.ModularInstruments.Core.Breckenridge.Module
{
	public sealed class PxiTriggerResource : CommonCoreTrigger
	{
		private bool mOutputDriveEnabled;
		private PxiTrigger mPxiTriggerSelect;


		public PxiTriggerResource(LogicalTrigger whichTrig, double resolution, ICoreModule moduleBase)
			: this(whichTrig, resolution, moduleBase, CommonTriggerSupportedSources(whichTrig), CommonTriggerSourceToSelect)
		{
		}

		//This is the constructor that's called by the product code.
		public PxiTriggerResource(LogicalTrigger whichTrig, double resolution, ICoreModule moduleBase, TriggerSource[] supportedSources, MapTriggerSourceToSelect mapTriggerSourceDelegate)
			: base(whichTrig, resolution, moduleBase, supportedSources, mapTriggerSourceDelegate)
		{
			// Runs in the constructor so that every resource starts as an output on PXI line 0
			// with drive off, and with property changes marked pending.
			ResetProperties();
		}

		/// <summary>
		/// Null means the resource is free. A PxiBackplaneTrigger sets this on attach and clears it
		/// on detach.
		/// </summary>
		public ICoreTrigger PxiBackplaneBinding { get; set; }

		public override string TriggerType
		{
			get { return "PxiTriggerResource"; }
		}

		public override bool OutputDriveEnabled
		{
			get
			{
				return mOutputDriveEnabled;
			}
			set
			{
				// this property stores its value in the trigger reg object calling update reg values is not needed.
				SetIfPropertyChanged(ref mOutputDriveEnabled, value, TriggerPropertyChanged.PropTrioutdrv);
			}
		}

		public override PxiTrigger PxiTriggerSelect
		{
			get
			{
				return mPxiTriggerSelect;
			}
			set
			{
				SetIfPropertyChanged(ref mPxiTriggerSelect, value, TriggerPropertyChanged.PropTrioup);
			}
		}

		public override void GenerateTrigger()
		{
			// Now that we have a physical resource we need to generate a trigger through it.
			mModuleBase.GenerateEvent(ModuleEvent.SigElecGenTrigOut, 0);
		}

		/// <summary>
		/// Method to Reset this object's properties to the hardware's default values.  Alters the local cache of the
		/// property values.
		/// </summary>
		public override void ResetProperties()
		{
			//This method is used by the software to indicate that the calculation of the RegValues should now discard
			//the current hardware state and begin at a known state. RegValues are then passed to the hardware.

			base.ResetProperties();
			Direction = TriggerDirection.Out;
			OutputDriveEnabled = false;
			PxiTriggerSelect = PxiTrigger.PxiLine0;

		}

		public override void UpdateRegValues(bool ForceApply)
		{
			if (ForceApply)
			{
				// Marks every property pending, so all fields below and in the base class are
				// rewritten even if they are unchanged.
				this.SetPropertyChangePending(TriggerPropertyChanged.PropAll);
			}

			if (this.PropertyChangePending(TriggerPropertyChanged.PropTrioutdrv))
			{
				// Fields 6 and 7 of the common trigger register hold drive enable and line select.
				// They are written before the base class call so that the base pass includes them.
				mTrigRegCommonBFs.Field(6u).Value = mOutputDriveEnabled ? 1 : 0;
			}
			if (this.PropertyChangePending(TriggerPropertyChanged.PropTrioup))
			{
				mTrigRegCommonBFs.Field(7u).Value = (int)mPxiTriggerSelect;
			}
			base.UpdateRegValues(ForceApply);
		}
	}
}
