/*
 * Pairs a file extension with its display description.
 */
namespace MelriLor.Shared
{
public struct AssociatedFileExtension
	{
	public string Extension;
	public string Description;
	}
}
