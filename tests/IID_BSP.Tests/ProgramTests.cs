/*
 * Builds small Source BSP maps in memory and runs the program's entry point on them through
 * reflection, with Console.Out swapped for a StringWriter. BuildMap produces both the input files
 * and the byte-exact expected outputs, so whole files are compared. FilesHere snapshots the
 * working directory before and after a run to show no file was written. The last test checks the
 * Utility helpers against the header layout BuildMap writes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using IID_BSP.Helpers;
using Xunit;

namespace IID_BSP.Tests
{
    // One class, so the tests that replace Console.Out never run side by side.
    public class ProgramTests
    {
        /// <summary>
        /// 1036 bytes: "VBSP" and the version (8), then 64 lump entries of 16 bytes, then the map
        /// revision (4).
        /// </summary>
        const int HeaderLength = 8 + 64 * 16 + 4;

        // A Source BSP map: header, texinfo lump (6), brush-side lump (19).
        static byte[] BuildMap(SurfaceFlags[] texInfoFlags, short[] brushSideTexInfos)
        {
            // Each texinfo is 72 bytes: 16 floats, the flags int and a texdata index.
            int texInfoLength = texInfoFlags.Length * 72;
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(Encoding.ASCII.GetBytes("VBSP"));
            w.Write(20);
            for (int lump = 0; lump < 64; lump++)
            {
                // Texinfo data starts right after the header and brush sides right after the
                // texinfo; every other lump has offset and length 0.
                w.Write(lump == 6 ? HeaderLength : lump == 19 ? HeaderLength + texInfoLength : 0);
                w.Write(lump == 6 ? texInfoLength : lump == 19 ? brushSideTexInfos.Length * 8 : 0);
                // The lump's own index goes in the version slot, so entry 6 reads back with
                // Version 6.
                w.Write(lump);
                w.Write(0);
            }
            w.Write(1);
            foreach (SurfaceFlags flags in texInfoFlags)
            {
                for (int i = 0; i < 16; i++)
                    w.Write(i + 0.5f);
                w.Write((int)flags);
                w.Write(7);
            }
            for (int i = 0; i < brushSideTexInfos.Length; i++)
            {
                // Only the texinfo index differs between input and expected maps; the plane
                // number, -1 and 1 stay fixed, so comparing whole files also checks that these
                // bytes are left alone.
                w.Write((ushort)(100 + i));
                w.Write(brushSideTexInfos[i]);
                w.Write((short)-1);
                w.Write((short)1);
            }
            return stream.ToArray();
        }

        static void Run(StringWriter output, params string[] args)
        {
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The args array is passed as the entry point's single parameter; any exception it
                // throws arrives wrapped in TargetInvocationException.
                typeof(Utility).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restored in finally so a throwing run doesn't leave later tests writing into
                // this StringWriter.
                Console.SetOut(console);
            }
        }

        static string[] FilesHere() => Directory.GetFiles(".", "*", SearchOption.AllDirectories);

        [Fact]
        public void ProcessesEachMapIntoProcCopy()
        {
            Directory.CreateDirectory("maps");
            var portalFlags = new[] { SurfaceFlags.SURF_LIGHT, SurfaceFlags.SURF_NOPORTAL | SurfaceFlags.SURF_NODRAW,
                SurfaceFlags.SURF_TRIGGER | SurfaceFlags.SURF_NODRAW, SurfaceFlags.SURF_SKY | SurfaceFlags.SURF_NOPORTAL, SurfaceFlags.SURF_TRANS };
            byte[] portalMap = BuildMap(portalFlags, new short[] { 0, 1, 2, 3, 4, 3 });
            var plainFlags = new[] { SurfaceFlags.SURF_SKY, SurfaceFlags.SURF_HINT };
            byte[] plainMap = BuildMap(plainFlags, new short[] { 1, 0, 1 });
            File.WriteAllBytes("maps/portal.bsp", portalMap);
            File.WriteAllBytes("maps/plain.bsp", plainMap);

            Run(new StringWriter(), "maps/portal.bsp", "/42", "maps/plain.bsp");

            // Texinfos 1 and 3 carry SURF_NOPORTAL and their sides are expected to become 1, all
            // others 0; the plain map has no SURF_NOPORTAL, so every side becomes 0. The "/42"
            // between the maps does not stop the second one being processed, and the source files
            // stay unchanged.
            Assert.Equal(BuildMap(portalFlags, new short[] { 0, 1, 0, 1, 0, 1 }), File.ReadAllBytes("maps/portal_proc.bsp"));
            Assert.Equal(BuildMap(plainFlags, new short[] { 0, 0, 0 }), File.ReadAllBytes("maps/plain_proc.bsp"));
            Assert.Equal(portalMap, File.ReadAllBytes("maps/portal.bsp"));
            Assert.Equal(plainMap, File.ReadAllBytes("maps/plain.bsp"));
        }

        [Fact]
        public void AnswersSwitchesWithoutWritingFiles()
        {
            string[] before = FilesHere();
            var output = new StringWriter();

            Run(output, "/42", "/x");

            Assert.Equal("You just lost the game." + Environment.NewLine + "Unknown switch \"/x\"." + Environment.NewLine, output.ToString());
            Assert.Equal(before, FilesHere());
        }

        [Fact]
        public void SaysSoWithoutArguments()
        {
            string[] before = FilesHere();
            var output = new StringWriter();

            // Input is redirected under a test, so the runtime's Console.ReadKey throws.
            var e = Assert.Throws<TargetInvocationException>(() => Run(output));

            Assert.IsType<InvalidOperationException>(e.InnerException);
            Assert.Equal("No arguments passed!" + Environment.NewLine, output.ToString());
            Assert.Equal(before, FilesHere());
        }

        [StructLayout(LayoutKind.Sequential)]
        struct Lump
        {
            public int Offset, Length, Version, FourCC;
        }

        [Fact]
        public void HelpersReadAndWriteMapBytes()
        {
            byte[] map = BuildMap(new[] { SurfaceFlags.SURF_NOPORTAL }, new short[] { 0 });
            // Lump 6's entry starts at 8 + 6 × 16 = 104 and spans 16 bytes, ending at 120.
            byte[] texInfoLump = map[104..120];

            Lump lump = Utility.GetStruct<Lump>(texInfoLump, typeof(Lump));

            Assert.Equal("VBSP", Utility.ByteArrayToString(map[0..4]));
            Assert.Equal((HeaderLength, 72, 6, 0), (lump.Offset, lump.Length, lump.Version, lump.FourCC));
            // GetBytes on the read struct must give back the same 16 bytes.
            Assert.Equal(texInfoLump, Utility.GetBytes(lump));
        }
    }
}
