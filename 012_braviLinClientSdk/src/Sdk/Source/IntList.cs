/*
 * A growable int list that doubles its array when full, a binary tree node carrying a flag and a
 * symbol, and a holder for a pair of such nodes.
 */
using System;

internal class IntList
{
	private int[] items;

	private int count;

	public int Count => count;

	public int this[int index] => items[index];

	public IntList()
	{
		items = new int[16];
	}

	public int Add(int value)
	{
		if (count == items.Length)
		{
			int[] array = new int[count * 2];
			Array.Copy(items, 0, array, 0, count);
			items = array;
		}
		items[count] = value;
		// Returns the index the value went into, then advances the count, so the first Add returns
		// 0.
		return count++;
	}

	public int[] ToArray()
	{
		int[] array = new int[count];
		Array.Copy(items, 0, array, 0, count);
		return array;
	}
}
internal sealed class TreeNode
{
	internal bool Flag;

	internal ushort Symbol;

	internal TreeNode Left;

	internal TreeNode Right;
}
internal sealed class NodePair
{
	internal TreeNode First;

	internal TreeNode Second;
}
