namespace RecipeManager.Importer;

/// <summary>A yaml file found by <see cref="WackyFileScanner"/>.</summary>
internal class WackyFile
{
	public string FullPath;
	public string RelativePath;
	public WackyType Type;
	/// <summary>
	/// The file's contents, or the read error for a file that could not be read.
	/// </summary>
	public string Text;
}
