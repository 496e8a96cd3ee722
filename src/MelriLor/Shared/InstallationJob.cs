/*
 * The installation job recorded in InstallJob.xml: where the product is installed and whether it
 * was installed for all users. Load reads the file with XmlSerializer.
 */
using System.IO;
using System.Xml.Serialization;

namespace MelriLor.Shared
{
public class InstallationJob
	{
	public string DestinationDirectory;
	public bool InstallForAllUsers;

	public static InstallationJob Load(string path)
		{
		using(var stream = File.OpenRead(path))
			return (InstallationJob)new XmlSerializer(typeof(InstallationJob)).Deserialize(stream);
		}
	}
}
