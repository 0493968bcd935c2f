/*
 * Lets protocol code ask for the ignition to be switched off or on, and wait for the answer. Each
 * request clears IgnitionSwitchEventHandled and raises its event. It then loops on the calling
 * thread until a handler sets the flag or 30 seconds pass. The one shared model in
 * ProtocolInteraction gives both sides the same events and flag.
 */
using System;
using welsaLix.Hardware;
using System.Diagnostics;
using System.ComponentModel;
using Newtonsoft.Json;

namespace welsaLix.Protocols.Helper
{
	public class ProtocolInteractionModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string name)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if ( handler != null )
				handler( this, new PropertyChangedEventArgs( name ) );
		}

		/// <summary>
		/// The empty delegates let Invoke run even with no subscribers.
		/// </summary>
		public event EventHandler IgnitionOffRequest = delegate { };
		public event EventHandler IgnitionOnRequest = delegate { };

		public bool IgnitionSwitchEventHandled { get; set; } = false;


		public bool IgnitionOff()
		{
			// Reset before raising, so that a confirmation left over from an earlier request
			// doesn't count for this one.
			IgnitionSwitchEventHandled = false;

			Stopwatch stopWatch = new Stopwatch();
			stopWatch.Start();
			IgnitionOffRequest.Invoke( null, EventArgs.Empty );
			while ( stopWatch.Elapsed.TotalSeconds < 30.0 )
			{
				if ( IgnitionSwitchEventHandled ) break;
			}
			stopWatch.Stop();

			if ( stopWatch.Elapsed.TotalSeconds >= 30.0 ) return false;

			return IgnitionSwitchEventHandled;
		}

		public bool IgnitionOn()
		{
			IgnitionSwitchEventHandled = false;

			Stopwatch stopWatch = new Stopwatch();
			stopWatch.Start();
			IgnitionOnRequest.Invoke( null, EventArgs.Empty );
			while ( stopWatch.Elapsed.TotalSeconds < 30.0 )
			{
				if ( IgnitionSwitchEventHandled ) break;
			}
			stopWatch.Stop();

			if ( stopWatch.Elapsed.TotalSeconds >= 30.0 ) return false;

			return IgnitionSwitchEventHandled;
		}
	}

	public static class ProtocolInteraction
	{
		public static ProtocolInteractionModel interactionModel = new ProtocolInteractionModel();
	}
}
