/*
 * Tests DwData and DwVm on a small script blob built in memory instead of scripts.bytes. Blob
 * assembles the header, a 128-byte character table, one map and one resource holding the grid, the
 * slot table and the event code, so a test can swap in its own code bytes. Printer collects what
 * the VM prints. Each VM test loads map 0, calls StepOnCell, then checks the printed text or a
 * register.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DragonWars.Vm;
using Xunit;

namespace DragonWars.Tests
{
    public class VmTests
    {
        sealed class Printer : DwNullHost
        {
            public string Text = "";
            public override void Print(string text) { Text += text; }
        }

        // A one-cell map (number 0, resource 70) whose event 1, at offset 11, runs the code: by default it says "hi" and ends.
        static byte[] Blob(params byte[] code)
        {
            var b = new List<byte>();
            // Writes a 16-bit value low byte first.
            void U16(int v) { b.Add((byte)v); b.Add((byte)(v >> 8)); }
            b.AddRange(new byte[] { (byte)'D', (byte)'W', (byte)'S', (byte)'C' });
            U16(1); U16(1);
            var chars = new byte[128]; chars[1] = (byte)'h'; chars[2] = (byte)'i';
            b.AddRange(chars);
            U16(1); b.AddRange(new byte[] { 0, 1, 1 }); U16(0); U16(3); U16(3);
            // grid, the slot table (step, triggers, event 1), then the code; "hi" is 00001 00010 00000
            var res = new List<byte> { 0x11, 0x00, 0x01, 9, 0, 10, 0, 11, 0, 0x5a, 0xff };
            res.AddRange(code.Length > 0 ? code : new byte[] { 0x77, 0x08, 0x80, 0x5a });
            // The resource length comes from res, so it follows the code given. By default that is
            // 11 + 4 = 15 bytes, the length the load test expects.
            U16(70); U16(res.Count); U16(0);
            b.AddRange(res);
            return b.ToArray();
        }

        [Fact]
        public void LoadReadsTheMapTableAndTheResources()
        {
            var d = DwData.Load(Blob());
            Assert.Equal(1, d.GetMap(0).Width);
            Assert.Equal(3, d.GetMap(0).SlotCount);
            Assert.Equal(15, d.Get(70).Length);
        }

        [Fact]
        public void LoadRefusesABlobWithoutTheHeader()
        {
            var blob = Blob();
            // Changing the fourth header byte, or passing a ten-byte blob, must make Load throw
            // FormatException.
            blob[3] = (byte)'X';
            Assert.Throws<FormatException>(() => DwData.Load(blob));
            Assert.Throws<FormatException>(() => DwData.Load(new byte[10]));
        }

        [Fact]
        public void SteppingOnTheCellRunsItsEventThroughTheHost()
        {
            var host = new Printer();
            var vm = new DwVm(DwData.Load(Blob()), host);
            vm.LoadMap(0);
            vm.StepOnCell();
            Assert.Equal("hi", host.Text);
        }

        [Fact]
        public void AGiveSaysStoredOnlyWhenTheMemberHadAFreeSlot()
        {
            foreach (bool full in new[] { false, true })
            {
                var host = new Printer();
                // narrow; compare 0 (zero set); give the item at 0; say "hi" only if the give set zero again
                var vm = new DwVm(DwData.Load(Blob(0x01, 0x3e, 0x00, 0x64, 0x45, 21, 0, 0x77, 0x08, 0x80, 0x5a)), host);
                vm.LoadMap(0);
                // In the full case, byte 11 of each of the ItemSlots slots is set. The give then
                // finds no free slot, so nothing is printed.
                for (int slot = 0; full && slot < DwVm.ItemSlots; slot++) vm.PartyMem[DwVm.ItemBase + DwVm.ItemSize * slot + 11] = 0x81;
                vm.StepOnCell();
                Assert.Equal(full ? "" : "hi", host.Text);
            }
        }

        [Fact]
        public void ANarrowShiftRightTakesNoBitFromTheNextRegister()
        {
            // narrow; R[0x70] = 2; R[0x71] = 1; shift R[0x70] right; end
            var vm = new DwVm(DwData.Load(Blob(0x01, 0x1a, 0x70, 2, 0x1a, 0x71, 1, 0x2c, 0x70, 0x5a)), new Printer());
            vm.LoadMap(0);
            vm.StepOnCell();
            // 2 shifted right is 1, so nothing came in from R[0x71], which holds 1.
            Assert.Equal(1, vm.R[0x70]);
        }
    }
}
