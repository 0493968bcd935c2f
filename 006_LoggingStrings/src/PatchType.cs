namespace welsaLix.LivePatch
{
	public static class PatchType
	{
		public static readonly string FAST_LOGGER = ResourceStringLoader.pv(24346);

		public static readonly string LIVE_TUNING = ResourceStringLoader.pv(24558);
	}
}
