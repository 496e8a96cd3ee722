/*
 * Lets the assemblies that the bundle references load from the bundle's own folder: when the
 * runtime cannot find one, the AssemblyResolve handler looks there for a .dll or .exe of its name.
 */
using System;
using System.IO;
using System.Reflection;

public static class AssemblyResolver
	{
	public static void RegisterResolveHandlers(string bundleFullPath)
		{
		var folder = Path.GetDirectoryName(Path.GetFullPath(bundleFullPath));
		AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
			{
			var name = new AssemblyName(args.Name).Name;
			foreach(var extension in new[]{ ".dll", ".exe" })
				{
				var path = Path.Combine(folder, name + extension);
				if(File.Exists(path))
					return Assembly.LoadFrom(path);
				}
			return null;
			};
		}
	}
