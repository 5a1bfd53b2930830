using System.Drawing;
using System.IO;

namespace rfid_console.Properties
{
	/// <summary>
	/// The form's resources. The star icon is not in the tree: elrenex_star is a blank placeholder,
	/// a fully transparent 16x16 icon built here.
	/// </summary>
	internal static class Resources
	{
		private static Icon star;

		internal static Icon elrenex_star
		{
			get
			{
				if (star == null)
				{
					MemoryStream ico = new MemoryStream();
					BinaryWriter w = new BinaryWriter(ico);
					w.Write((short)0); w.Write((short)1); w.Write((short)1);	// icon directory: one image
					w.Write((byte)16); w.Write((byte)16); w.Write((short)0);	// 16x16, no palette
					w.Write((short)1); w.Write((short)32); w.Write(40 + 1024 + 64); w.Write(22);	// planes, 32 bpp, size, offset
					w.Write(40); w.Write(16); w.Write(32); w.Write((short)1); w.Write((short)32);	// bitmap header (height doubled)
					w.Write(new byte[24 + 1024 + 64]);	// rest of the header, transparent pixels, AND mask
					ico.Position = 0;
					star = new Icon(ico);
				}
				return star;
			}
		}
	}
}
