/// <summary>
/// Defines the literal command-line switch strings shared by the launcher.
/// </summary>
public static class CommandLineArgs
	{
	public const string CloseAllArgument="--closeall";
	public const string UnregisterCurrentArgument="--unregister:current";
	public const string UnregisterAllArgument="--unregister:all";
	public const string RpcArgument="--rpc";
	}
