namespace cliext
{
	/// <summary>
	/// Marker classes are empty and exist only to be told apart by type.
	/// </summary>
	internal class ContainerMarker
	{
		public ContainerMarker()
		{	// do nothing
		}
	}

	internal class SequenceMarker
	{
		public SequenceMarker()
		{	// do nothing
		}
	}

	internal class TreeMarker
	{
		public TreeMarker()
		{	// do nothing
		}
	}

	internal class HashMarker
	{
		public HashMarker()
		{	// do nothing
		}
	}

	internal class ListMarker
	{
		public ListMarker()
		{	// do nothing
		}
	}

	/// <summary>
	/// Holds the comparer by reference; it is neither copied nor checked for null.
	/// </summary>
	internal class ComparerHolder
	{
		internal System.Collections.IComparer
			_Mycomp;

		public ComparerHolder(System.Collections.IComparer _Comp)
		{	// construct from predicate
			_Mycomp = _Comp;
		}
	}
}
