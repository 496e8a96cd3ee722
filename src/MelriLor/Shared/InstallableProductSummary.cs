/*
 * Describes an installable product: name, version, link, executable, shell names and file
 * extensions. MainExeName keys the App Paths lookup.
 */
namespace MelriLor.Shared
{
public struct InstallableProductSummary
	{
	public string ProductName;
	public string ProductVersion;
	public string ProductURL;
	public string MainExeName;
	public string ShellProgID;
	public string ExeSymlinkName;
	public AssociatedFileExtension[] FileExtensions;
	}
}
