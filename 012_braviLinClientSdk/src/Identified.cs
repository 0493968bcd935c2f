/*
 * Base for types built with an identifier string; its static Create always throws, naming T.
 */
using System;

internal class Identified<T>
{
	public static Identified<T> Create()
	{
		throw new Exception (StringTable.Get(38981) + typeof(T).ToString()); 
	}

	protected readonly string ident = null;
	protected Identified(string idt)
	{
		ident = idt;
	}
}
