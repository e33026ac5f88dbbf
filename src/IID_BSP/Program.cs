/*
 * Rewrites map files named on the command line; arguments starting with '/' are treated as
 * switches. For each file it marks which texture-info records carry SURF_NOPORTAL and notes the
 * file position of every brush side's 16-bit texture-info index. It then copies the file to a
 * "_proc.bsp" sibling and overwrites those indices in the copy only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IID_BSP.Helpers;

namespace IID_BSP
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                Console.WriteLine("No arguments passed!");
                Console.ReadKey(true);
                return;
            }

            // All switches are reported in a first pass, before any file is opened.
            foreach (string arg in args)
            {
                if (arg[0] == '/')
                {
                    switch (arg)
                    {
                        case "/42":
                            Console.WriteLine("You just lost the game.");
                            break;
                        default:
                            Console.WriteLine("Unknown switch \"" + arg + "\".");
                            break;
                    }
                    continue;
                }
            }

            foreach (string arg in args)
            {
                if (arg[0] == '/')
                    continue;

                BinaryReader br = new BinaryReader(new FileStream(arg, FileMode.Open));
                List<bool> isNoPortalTextureIndex = new List<bool>();
                // -17 means no flagged record has been seen yet; if none is found, no brush side
                // maps to true, so -17 is never written.
                int firstNoPortalTextureIndex = -17;

                br.BaseStream.Position = 104; // Texture info header.

                int texInfoOffset = br.ReadInt32();
                int texInfoLength = br.ReadInt32();

                br.BaseStream.Position = texInfoOffset;

                // Records are 72 bytes: 64 skipped, the 4-byte flags, then 4 more skipped. A
                // 720-byte lump gives 10 records, and the list index equals the record index.
                for (int i = 0; i < texInfoLength / 72; i++)
                {
                    br.BaseStream.Position += 64;
                    int flags = br.ReadInt32();
                    if (((SurfaceFlags)flags).ContainsFlags(SurfaceFlags.SURF_NOPORTAL))
                    {
                        isNoPortalTextureIndex.Add(true);
                        if (firstNoPortalTextureIndex == -17)
                            firstNoPortalTextureIndex = isNoPortalTextureIndex.Count - 1;
                    }
                    else
                        isNoPortalTextureIndex.Add(false);
                    br.BaseStream.Position += 4;
                }

                br.BaseStream.Position = 316;

                int brushSidesLength = br.ReadInt32();
                // Steps back from 320 to 312 to read the offset stored just before the length.
                br.BaseStream.Position -= 8;
                br.BaseStream.Position = br.ReadInt32();
                
                Dictionary<long, bool> brushSideTexInfoOffsets = new Dictionary<long, bool>();

                // Brush sides are 8 bytes, and each dictionary key is the file position of that
                // side's index.
                for (int i = 0; i < brushSidesLength / 8; i++)
                {
                    br.BaseStream.Position += 2;
                    if (!isNoPortalTextureIndex[br.ReadInt16()])
                        brushSideTexInfoOffsets.Add(br.BaseStream.Position - 2, false);
                    else
                        brushSideTexInfoOffsets.Add(br.BaseStream.Position - 2, true);
                    br.ReadInt32();
                }
                br.Close();

                // "map.bsp" becomes "map_proc.bsp", and File.Copy replaces any earlier copy.
                string filePathProcessed = arg.Substring(0, arg.Length - 4) + "_proc.bsp";

                File.Copy(arg, filePathProcessed, true);

                BinaryWriter bw = new BinaryWriter(new FileStream(filePathProcessed, FileMode.Open));
                foreach (var brushSideTexInfoOffset in brushSideTexInfoOffsets)
                {
                    bw.BaseStream.Position = brushSideTexInfoOffset.Key;
                    // Flagged sides now point at the first flagged record, and every other side
                    // points at record 0.
                    bw.Write((short)(brushSideTexInfoOffset.Value ? firstNoPortalTextureIndex : 0));
                }
                bw.Close();
            }
        }
    }
}
