using System.Collections.Generic;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Breckenridge.Module.M9xxxx;
using Keysight.ModularInstruments.Core.Breckenridge.Registers;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;

namespace Breckenridge.Tests
{
    /// <summary>Opens an M9xxxxModule on simulated hardware as its host does (simulated unless the
    /// options say otherwise: a real carrier waits 3 s for its supplies).</summary>
    internal static class TestModule
    {
        public const int Bar0SizeAttribute = 0x3FFF0231;

        public static MockSession Session(int bar0Size = 0x10000, int versionSlot = 0x02100305)
        {
            var session = new MockSession();
            session.SetSessionAttribute(Bar0SizeAttribute, bar0Size);
            session[CommonRegisterSet.VERSION_SLOT] = versionSlot;
            return session;
        }

        /// <summary>The device model, created before the module so the test keeps hold of it.</summary>
        public static HardwareSimulation Simulation(MockSession session)
        {
            var simulation = new HardwareSimulation(session, "M9xxxx", false);
            session.WriteNotify = simulation.WriteNotify;
            return simulation;
        }

        /// <summary>Records the (offset, value) of each driver write; the simulation still reacts.</summary>
        public static List<(int Offset, int Value)> RecordWrites(MockSession session)
        {
            var writes = new List<(int Offset, int Value)>();
            var simulation = session.WriteNotify;
            session.WriteNotify = (offset, value) => { writes.Add((offset, value)); simulation(offset, value); };
            return writes;
        }

        public static M9xxxxModule Create(MockSession session = null, Dictionary<string, string> options = null)
        {
            session = session ?? Session();
            return new M9xxxxModule(new CoreApiSession(), "PXI0::5-0.0::INSTR", (int)ModuleNameDeviceID.M9xxxx, session,
                new SessionRegDriver(session), options ?? new Dictionary<string, string> { { "Simulate", "1" } });
        }
    }
}
