using System;
using System.Runtime.InteropServices;

namespace IID_BSP.Helpers
{
    [Flags]
    public enum SurfaceFlags
    {
        SURF_LIGHT = 0x0001,      // value will hold the light strength
        SURF_SKY2D = 0x0002,      // don't draw, indicates we should skylight + draw 2d sky but not draw the 3D skybox
        SURF_SKY = 0x0004,      // don't draw, but add to skybox
        SURF_WARP = 0x0008,      // turbulent water warp
        SURF_TRANS = 0x0010,      // translucent surface (i.e. glass)
        SURF_NOPORTAL = 0x0020,      // the surface can not have a portal placed on it
        SURF_TRIGGER = 0x0040,
        SURF_NODRAW = 0x0080,      // don't bother referencing the texture
        SURF_HINT = 0x0100,      // make a primary bsp splitter
        SURF_SKIP = 0x0200,      // completely ignore, allowing non-closed brushes
        SURF_NOLIGHT = 0x0400,      // Don't calculate light
        SURF_BUMPLIGHT = 0x0800,      // calculate three lightmaps for the surface for bumpmapping
        SURF_NOSHADOWS = 0x1000,      // Don't receive shadows
        SURF_NODECALS = 0x2000,      // Don't receive decals
        SURF_NOCHOP = 0x4000,      // Don't subdivide patches on this surface 
        SURF_HITBOX = 0x8000       // surface is part of a hitbox
    }

    public static class Utility
    {
        /// <summary>
        /// True when any bit of flag is set, not only when all of them are.
        /// </summary>
        public static bool ContainsFlags(this SurfaceFlags value, SurfaceFlags flag)
        {
            return (value & flag) != 0;
        }

        /// <summary>
        /// Maps each byte straight to the char with the same code, 0 to 255, with no text decoding.
        /// </summary>
        public static string ByteArrayToString(byte[] inb)
        {
            string result = "";
            foreach (byte c in inb)
            {
                result += ((char)c).ToString();
            }
            return result;
        }

        /// <summary>
        /// The layout comes from t, not TStruct; data must hold at least Marshal.SizeOf(t) bytes.
        /// Pinning keeps the array still while it is read through a raw pointer.
        /// </summary>
        public static TStruct GetStruct<TStruct>(byte[] data, Type t) where TStruct : new()
        {
            var rtn = GCHandle.Alloc(data, GCHandleType.Pinned);
            TStruct value = (TStruct)Marshal.PtrToStructure(rtn.AddrOfPinnedObject(), t);
            rtn.Free();

            return value;
        }

        public static byte[] GetBytes<TStruct>(TStruct data) where TStruct : struct
        {
            // Marshalled size, which can differ from the managed size.
            int TSize = Marshal.SizeOf(typeof(TStruct));
            byte[] value = new byte[TSize];

            var rtn = GCHandle.Alloc(value, GCHandleType.Pinned);
            // false because the buffer is new, so there is no old content to release.
            Marshal.StructureToPtr(data, rtn.AddrOfPinnedObject(), false);
            rtn.Free();

            return value;
        }
    }
}
