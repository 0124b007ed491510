/*
 * Tests the string keys a module accepts through GetValue and SetValue, on a module created and
 * then initialized the way a host opens it. Reads are checked against words placed directly in the
 * MockSession. Writes are checked through the register offsets the session records, through
 * register values, through settings read back, and through raw flash contents copied to a
 * temporary file. A second module opened on the same session shows which values outlive the first
 * one. Malformed values are expected to throw, either with a usage message or with the parse or
 * lookup exception, and that same exception object is also logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Keysight.ModularInstruments.Core.Breckenridge.Module.M9xxxx;
using Keysight.ModularInstruments.Core.Utility;
using Xunit;

namespace Breckenridge.Tests
{
    /// <summary>The module's diagnostic keys, on a module opened as the host opens it.</summary>
    public class DiagnosticKeyTests
    {
        /// <summary>
        /// Byte offset of the register named Reserved41, which the loop keys address by name.
        /// </summary>
        private const int Reserved41 = 0x448;

        /// <summary>
        /// Initialize must run before the keys are used. A null options set is passed straight on
        /// to TestModule.Create.
        /// </summary>
        private static M9xxxxModule Open(Keysight.ModularInstruments.Common.IO.MockSession session, Dictionary<string, string> options = null)
        {
            var module = TestModule.Create(session, options);
            module.Initialize();
            return module;
        }

        [Fact]
        public void GetValueReportsWhatTheHardwareAndOptionsHold()
        {
            var session = TestModule.Session();
            using (var module = Open(session, new Dictionary<string, string> { { "Simulate", "1" }, { "MyOption", "abc" } }))
            {
                var words = new Dictionary<int, int[]>();
                // Three buffers: 256 words at 0x1000, 256 at 0x1800 and 2048 at 0x2000. Each word
                // gets a distinct value, base*7 + i*0x01010101; word 1 at 0x1000 is 0x7000 +
                // 0x01010101 = 0x01017101. The words go at byte offsets base + 4*i, so they are
                // contiguous 32-bit words.
                foreach (var buffer in new[] { (0x1000, 256), (0x1800, 256), (0x2000, 2048) })
                {
                    words[buffer.Item1] = Enumerable.Range(0, buffer.Item2).Select(i => buffer.Item1 * 7 + i * 0x01010101).ToArray();
                    for (int i = 0; i < buffer.Item2; i++)
                    {
                        session[buffer.Item1 + 4 * i] = words[buffer.Item1][i];
                    }
                }

                // "FlashBuffer" and "RFFLASHBUFFER" in mixed case, along with "myoption" below,
                // show that key lookup ignores case.
                Assert.Equal(Support.FormatArray(words[0x1000], 4), module.GetValue("FlashBuffer"));
                Assert.Equal(Support.FormatArray(words[0x1800], 4), module.GetValue("RFFLASHBUFFER"));
                Assert.Equal(Support.FormatArray(words[0x2000], 4), module.GetValue("ABUSBUFFER"));
                // On a fresh session the asset number is empty, and the busy-latency delay
                // defaults to 0.0001.
                Assert.Equal(string.Empty, module.GetValue("ASSETNUMBER"));
                Assert.Equal(0.0001, double.Parse(module.GetValue("BUSYLATENCYDELAY")));
                Assert.Equal("null", module.GetValue("JTAG1"));
                Assert.Equal("null", module.GetValue("JTAG2"));
                Assert.Equal("1e3,1,10000,1024,1024", module.GetValue("ABUSLIMITS"));
                // The timing report is expected to list 100 reads for each of these registers
                // after initialization.
                string timing = module.GetValue("IOTIMING");
                Assert.Contains("Common.Event: 100 reads", timing);
                Assert.Contains("Common.ABusSmplPer: 100 reads", timing);
                // A key the module does not handle itself returns the option value passed to
                // Create.
                Assert.Equal("abc", module.GetValue("myoption"));
            }
        }

        [Fact]
        public void SetValueDrivesRegistersSettingsAndFlash()
        {
            var session = TestModule.Session();
            // A unique temporary path that the raw flash keys write to and read from. It is
            // removed in the outer finally even when an assertion fails.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                using (var module = Open(session))
                {
                    var writes = TestModule.RecordWrites(session);
                    // The value is the register name, the start, the end and the step: 3, 7 and 11
                    // are written, and 15 would pass the end of 12. The register is left holding
                    // the last value written.
                    module.SetValue("WriteLoop", "Reserved41,3,12,4");
                    Assert.Equal(new[] { 3, 7, 11 }, writes.Where(w => w.Offset == Reserved41).Select(w => w.Value));
                    Assert.Equal(11, session[Reserved41]);

                    session[Reserved41] = 0x5A5A;
                    // A ';' separator is accepted as well as ','. The read loop refreshes the
                    // register's cached Value32 from the session.
                    module.SetValue("READLOOP", "Reserved41;2");
                    Assert.Equal(0x5A5A, module.RegManager.FindRegister("*", "Reserved41").Value32);

                    module.SetValue("ENABLEABUSPOLLING", "0");
                    Assert.Equal("0", module.GetValue("EnableABusPolling"));

                    module.SetValue("AssetNumber", "AN-4711");
                    Assert.Equal("AN-4711", module.GetValue("ASSETNUMBER"));

                    // The delay is parsed in the invariant culture, whatever the current one.
                    var culture = CultureInfo.CurrentCulture;
                    // In de-DE the decimal separator is a comma, so a culture-dependent parse
                    // would not give 0.0025. The original culture is restored in finally so that
                    // later tests are not affected.
                    CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                    try
                    {
                        module.SetValue("BUSYLATENCYDELAY", "0.0025");
                    }
                    finally
                    {
                        CultureInfo.CurrentCulture = culture;
                    }
                    Assert.Equal(0.0025, module.GetBoard(0).Flash.BusyLatencyDelay);

                    // One flash block: the file's bytes swapped per 32-bit word, then erased bytes.
                    File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
                    module.SetValue("RAWFLASHWRITE", "0,10,1," + file + ",0,Endian32bitSwap");
                    // Deleting the file first ensures that what is read next comes from flash and
                    // not from the bytes written above.
                    File.Delete(file);
                    module.SetValue("RAWFLASHREAD", "0,10,1," + file);
                    var raw = File.ReadAllBytes(file);
                    // The read returns the whole 0x10000-byte block. Past the eight written bytes
                    // it holds 0xFF.
                    Assert.Equal(0x10000, raw.Length);
                    Assert.Equal(new byte[] { 4, 3, 2, 1, 8, 7, 6, 5, 0xFF }, raw.Take(9));
                    // Reading with the same swap option undoes the swap made on write, giving back
                    // the file's original order.
                    module.SetValue("RAWFLASHREAD", "0,10,1," + file + ",0,Endian32bitSwap");
                    Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, File.ReadAllBytes(file).Take(8));
                }

                // The asset number and the flash bytes stay in the simulated module for the next session.
                using (var module = Open(session))
                {
                    Assert.Equal("AN-4711", module.GetValue("ASSETNUMBER"));
                    module.SetValue("RAWFLASHREAD", "0,10,1," + file);
                    Assert.Equal(new byte[] { 4, 3, 2, 1 }, File.ReadAllBytes(file).Take(4));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Theory]
        [InlineData("RAWFLASHREAD", "0,10,1", "Usage: RawFlashRead")]
        [InlineData("RAWFLASHWRITE", "0;10;x.bin", "Usage: RawFlashWrite")]
        public void RawFlashKeysWithFewerThanFourTokensGiveTheUsage(string key, string value, string usage)
        {
            using (var module = Open(TestModule.Session()))
            {
                var ex = Assert.Throws<InternalApplicationException>(() => module.SetValue(key, value));
                Assert.StartsWith(usage, ex.Message);
            }
        }

        /// <summary>
        /// An unknown register name surfaces as a NullReferenceException, and an unparseable number
        /// as a FormatException.
        /// </summary>
        [Theory]
        [InlineData("WRITELOOP", "NoSuchRegister,0,2,1", typeof(NullReferenceException))]
        [InlineData("WRITELOOP", "Reserved41,0,two,1", typeof(FormatException))]
        [InlineData("READLOOP", "NoSuchRegister,2", typeof(NullReferenceException))]
        [InlineData("READLOOP", "Reserved41,many", typeof(FormatException))]
        public void LoopKeysReportBadRegistersAndNumbersThroughTheErrorLog(string key, string value, Type expected)
        {
            using (var module = Open(TestModule.Session()))
            {
                var ex = Assert.Throws(expected, () => module.SetValue(key, value));
                // The thrown exception is the same object as the last error-log entry, so each
                // failure is logged before it is rethrown.
                Assert.Same(ex, module.ErrorLog.Items.Last().Exception);
            }
        }
    }
}
