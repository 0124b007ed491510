// The host's part: open an M9xxxxModule on the simulated hardware, initialize it, print what it
// reports and dispose it.
using System;
using System.Collections.Generic;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Breckenridge.Module.M9xxxx;
using Keysight.ModularInstruments.Core.Breckenridge.Registers;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;

public static class Program
{
    public static void Main()
    {
        // The module is given this one session both directly and wrapped in its register driver,
        // and the attribute and register values below are set on it before the module is
        // constructed from it.
        var session = new MockSession();
        session.SetSessionAttribute(0x3FFF0231, 0x10000);
        session.SetSessionAttribute((int)FeatureNIVisaAttribute.Chassis, 1);
        // Carrier FPGA 0.2.1.0, carrier board version 3, slot 5.
        session[CommonRegisterSet.VERSION_SLOT] = 0x02100305;

        // The using block disposes the module when the block ends, including when Initialize or
        // one of the queries inside it throws.
        using (var module = new M9xxxxModule(new CoreApiSession(), "PXI0::5-0.0::INSTR", (int)ModuleNameDeviceID.M9xxxx,
            session, new SessionRegDriver(session), new Dictionary<string, string> { { "Simulate", "1" } }))
        {
            module.Initialize();
            Console.WriteLine("About: {0}", module.About(true));
            Console.WriteLine("Slot: {0}", module.Slot);
            Console.WriteLine("Carrier FPGA: {0}", module.GetFpgaVersion(0));
            Console.WriteLine("Description: {0}", module.GetFpgaDescription(0));
            // This runs after initialization and the queries, so the listing includes any entries
            // logged during them.
            foreach (var item in module.ErrorLog.Items)
            {
                Console.WriteLine("{0}: {1}", item.Priority, item.Message);
            }
        }
    }
}
