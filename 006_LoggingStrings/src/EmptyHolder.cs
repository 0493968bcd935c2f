internal class EmptyHolder
{
	public EmptyHolder()
	{
	}
}
