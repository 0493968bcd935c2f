/*
 * Carries one parser message to event handlers: the constructor stamps the local creation time and
 * stores source, type and text, which only the class itself can change.
 */
using System;
using System.ComponentModel;

namespace bravelia.Helpers
{
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public sealed class ParserEventArgs : EventArgs
	{
		public DateTime TimeStamp { get; private set; }
		public object Source { get; private set; }
		public MessageType Type { get; private set; }
		public string Message { get; private set; }

		public ParserEventArgs(object source, MessageType type, string message)
        {
			TimeStamp = DateTime.Now;
			Source = source;
			Type = type;
			Message = message;
		}
	}
}
