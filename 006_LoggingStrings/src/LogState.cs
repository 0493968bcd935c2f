internal class LogState
{
	private static string privateLog = string.Empty;

	private static string publicLog = string.Empty;

	internal static string PrivateLog
	{
		get
		{
			return privateLog;
		}
		private set
		{
			privateLog = value;
		}
	}

	internal static string PublicLog
	{
		get
		{
			return publicLog;
		}
		set
		{
			publicLog = value;
		}
	}

	public LogState()
	{
	}
}
