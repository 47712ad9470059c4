using System.IO;

namespace MphRecomp.Import;

/// <summary>
/// A file that was asked for is not in the copied files.
/// </summary>
public sealed class SourceMissingException : IOException
{
	public string Path { get; }
	/// <summary>
	/// Path keeps the path exactly as it was asked for.
	/// </summary>
	public SourceMissingException(string path) : base($"{path}: not in the copied files") => Path = path;
}
