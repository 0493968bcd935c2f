/*
 * Progress event data: a fixed percentage plus a Cancel flag handlers may set.
 */
using System;

namespace bravelia.Helpers
{
	public sealed class ProgressArgs : EventArgs
	{
		public readonly int Percent;
		public bool Cancel;

		public ProgressArgs(int percent)
		{
			Percent = percent;
		}
	}
}
