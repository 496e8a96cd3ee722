/*
 * Converter modes Normal, Inverted and List, fixed at values zero to two.
 */
namespace MelriLor.Shared
{
public enum StringToVisibilityConverterMode
	{
	Normal = 0,
	Inverted = 1,
	List = 2,
	}
}
