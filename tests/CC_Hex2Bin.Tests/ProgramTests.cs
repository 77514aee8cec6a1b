/*
 * Builds small Intel HEX inputs in a fresh temp folder, runs the tool on them through mono, and
 * checks the files it writes. Each test instance gets its own folder, created with an Objects
 * subfolder by the constructor and deleted with everything in it by Dispose. Helpers chain as
 * WriteHex, which uses Record and InObjects, then Run, which uses Start, then assertions that read
 * outputs through InObjects and Word.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace CC_Hex2Bin.Tests
{
    // Runs the built tool as its user does, `mono CC_Hex2Bin.exe <in> <out>`, in a temp folder holding the .hex it reads.
    public class ProgramTests : IDisposable
    {
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CC_Hex2Bin.exe");
        /// <summary>
        /// Twenty-five ASCII bytes, so WriteHex emits one full 16-byte data record and one of 9
        /// bytes.
        /// </summary>
        static readonly byte[] Data = Encoding.ASCII.GetBytes("The quick brown fox jumps");
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests() { Directory.CreateDirectory(Path.Combine(dir, "Objects")); }

        public void Dispose() { Directory.Delete(dir, true); }

        static string Record(int type, int address, byte[] data)
        {
            // Intel HEX layout: byte count, 16-bit address big-endian, record type, then the
            // payload.
            var bytes = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToList();
            // Checksum is the two's complement of the byte sum. For the end record, 00 00 00 01
            // sums to 1, so the checksum is 0xFF and the line is ":00000001FF".
            bytes.Add((byte)-bytes.Sum(b => b));
            return ":" + BitConverter.ToString(bytes.ToArray()).Replace("-", "");
        }

        // Objects/<name>.hex: extended linear address 0x0800, 16-byte data records from 0x1000 on, a start address record, the end record
        void WriteHex(string name, byte[] data)
        {
            // The upper address half 0x0800 combines with data offsets from 0x1000, so the first
            // byte sits at 0x08001000, the StartAddress the JSON reports.
            var lines = new List<string> { Record(4, 0, new byte[] { 0x08, 0x00 }) };
            for (int i = 0; i < data.Length; i += 16)
                lines.Add(Record(0, 0x1000 + i, new ArraySegment<byte>(data, i, Math.Min(16, data.Length - i)).ToArray()));
            lines.Add(Record(5, 0, new byte[] { 0x08, 0x00, 0x10, 0x01 }));
            lines.Add(Record(1, 0, new byte[0]));
            File.WriteAllLines(InObjects(name + ".hex"), lines);
        }

        Process Start(params string[] args)
        {
            // The arguments are joined with plain spaces; only the exe path is quoted.
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args))
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            return Process.Start(info);
        }

        void Run(string input, string output)
        {
            using (var process = Start(input, output))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        string InObjects(string name) { return Path.Combine(dir, "Objects", name); }

        /// <summary>
        /// Reads 32-bit word number index, so index 4 covers bytes 16 to 19, using the machine's
        /// byte order.
        /// </summary>
        static uint Word(byte[] bytes, int index) { return BitConverter.ToUInt32(bytes, index * 4); }

        [Fact]
        public void ConvertsDataRecordsToBinAndJson()
        {
            WriteHex("EVB", Data);
            // The .bin and .json are expected beside the input in Objects, not under the ENC
            // output path.
            Run("./Objects/EVB", "./Objects/ENC/EVB");

            Assert.Equal(Data, File.ReadAllBytes(InObjects("EVB.bin")));
            // FileSize is hex: 0x19 is the 25 data bytes.
            Assert.Equal("{\"Signature\":\"962\",\"FileSize\":\"19\",\"FileCRC\":\"d78ce11e\",\"StartAddress\":\"08001000\",\"EncMode\":\"0\"}",
                File.ReadAllText(InObjects("EVB.json")));
        }

        [Fact]
        public void WritesMbrOf2048Bytes()
        {
            WriteHex("EVB", Data);
            Run("./Objects/EVB", "./Objects/ENC/EVB");

            var mbr = File.ReadAllBytes(InObjects("EVB_mbr.bin"));
            Assert.Equal(2048, mbr.Length);
            // Word 4 is the image length, 25.
            Assert.Equal(new uint[] { 0, 0x5613C648, 0x08001000, 0x962, 25, 0xd78ce11e, 0, 0xFF },
                Enumerable.Range(0, 8).Select(i => Word(mbr, i)));
            // After the eight words, the remaining 2016 bytes must all be zero.
            Assert.All(mbr.Skip(32), b => Assert.Equal(0, b));
        }

        [Fact]
        public void ImageOverMaxSizeIsSignedAndSizedInMbrByItsFirst235520Bytes()
        {
            // This is 235620 bytes; Cut keeps only the first 235520.
            var big = Enumerable.Range(0, 235520 + 100).Select(i => (byte)(i * 7 % 251)).ToArray();
            WriteHex("Big", big);
            WriteHex("Cut", big.Take(235520).ToArray());
            Run("./Objects/Big", "./Objects/ENC/Big");
            Run("./Objects/Cut", "./Objects/ENC/Cut");

            // The two JSON files differ only in FileSize, 0x39800 = 235520 against 0x39864 =
            // 235620, so the CRC covers just the first 235520 bytes.
            Assert.Equal(File.ReadAllText(InObjects("Cut.json")).Replace("\"FileSize\":\"39800\"", "\"FileSize\":\"39864\""),
                File.ReadAllText(InObjects("Big.json")));
            Assert.Equal(235520u, Word(File.ReadAllBytes(InObjects("Big_mbr.bin")), 4));
        }

        [Fact]
        public void PacksEncodedImageAndJsonIntoOtaZip()
        {
            WriteHex("EVB", Data);
            Run("./Objects/EVB", "./Objects/ENC/EVB");

            using (var zip = ZipFile.OpenRead(InObjects("ENC/OTA_Image.zip")))
            {
                Assert.Equal(new[] { "EVB.bin", "EVB.json" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                var encoded = new MemoryStream();
                zip.GetEntry("EVB.bin").Open().CopyTo(encoded);
                // Encoding adds the position modulo 20, wrapping in a byte: byte 21 gets +1 and
                // byte 20 gets +0.
                Assert.Equal(Data.Select((b, i) => (byte)(b + i % 20)), encoded.ToArray());
                Assert.Equal(File.ReadAllText(InObjects("EVB.json")).Replace("\"EncMode\":\"0\"", "\"EncMode\":\"1\""),
                    new StreamReader(zip.GetEntry("EVB.json").Open()).ReadToEnd());
            }
            // The encoded pair ends up only inside the zip, with no loose copies left in ENC.
            Assert.False(File.Exists(InObjects("ENC/EVB.bin")));
            Assert.False(File.Exists(InObjects("ENC/EVB.json")));

            // A second run with another output name leaves the zip holding only the new pair.
            Run("./Objects/EVB", "./Objects/ENC/Other");
            using (var zip = ZipFile.OpenRead(InObjects("ENC/OTA_Image.zip")))
                Assert.Equal(new[] { "Other.bin", "Other.json" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
        }

        [Fact]
        public void WrongArgumentCountPrintsVersionAndExampleThenWaits()
        {
            using (var process = Start("./Objects/EVB"))
            {
                try
                {
                    Assert.Equal("Version:V0.0.7", process.StandardOutput.ReadLine());
                    Assert.Equal("Invalid parameters! ex. CC_Hex2Bin.exe .\\Objects\\EVB_M0p .\\Objects\\ENC\\EVB_M0p", process.StandardOutput.ReadLine());
                    // Still running after half a second means the tool is waiting rather than
                    // exiting.
                    Assert.False(process.WaitForExit(500));
                }
                finally
                {
                    // Killing in finally keeps a waiting mono process from outliving the test.
                    if (!process.HasExited) process.Kill();
                }
            }
        }
    }
}
