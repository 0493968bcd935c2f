/*
 * Tracks completed steps against a total as a whole-number percentage.
 */
using System;

namespace welsaLix.Protocols.Helper
{
	public class Progression
	{
		public int Actual { get; set; } = 0;
		public int Total { get; set; } = 0;
		public int Progress
		{
			get
			{
				// Integer division truncates, so 3 of 8 gives 37; a zero Total gives 0.
				return ( Total != 0 ) ? ( 100 * Actual / Total ) : 0;
			}
		}
	}
}
