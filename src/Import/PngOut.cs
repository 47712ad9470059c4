using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

namespace MphRecomp.Import;

/// <summary>
/// Writes PNG from RGBA bytes and reads it back, with ImageSharp.
/// </summary>
public static class PngOut
{
	/// <summary>8-bit RGBA, with transparent pixels kept as they are.</summary>
	private static readonly PngEncoder Encoder = new()
	{
		ColorType = PngColorType.RgbWithAlpha,
		BitDepth = PngBitDepth.Bit8,
		TransparentColorMode = PngTransparentColorMode.Preserve,
	};

	public static void Write(string path, byte[] rgba, int width, int height)
	{
		// rgba must hold width * height * 4 bytes, row by row.
		using var img = Image.LoadPixelData<Rgba32>(rgba, width, height);
		using var fs = File.Create(path);
		img.SaveAsPng(fs, Encoder);
	}

	public static byte[] Read(string path, out int width, out int height)
	{
		using var img = Image.Load<Rgba32>(path);
		width = img.Width;
		height = img.Height;
		// Always 4 bytes per pixel, whatever format the file itself uses, because it is loaded as
		// Rgba32.
		var rgba = new byte[width * height * 4];
		img.CopyPixelDataTo(rgba);
		return rgba;
	}
}
