namespace cliext
{
	/// <summary>
	/// Tag types carry no data; only their inheritance chain matters, so an algorithm accepting a
	/// weaker tag also accepts every stronger one.
	/// </summary>
	internal class input_iterator_tag
	{	// marker for input iterators
		public input_iterator_tag(input_iterator_tag other)
		{	// construct by copy
		}

		public input_iterator_tag()
		{	// construct
		}
	}

	internal class output_iterator_tag
	{	// marker for output iterators
		public output_iterator_tag(output_iterator_tag other)
		{	// construct by copy
		}

		public output_iterator_tag()
		{	// construct
		}
	}

	/// <summary>
	/// Forward derives from input, not output, so forward iterators satisfy input requirements
	/// only.
	/// </summary>
	internal class forward_iterator_tag
		: input_iterator_tag
	{	// marker for forward iterators
		public forward_iterator_tag(forward_iterator_tag other)
		{	// construct by copy
		}

		public forward_iterator_tag()
		{	// construct
		}
	}

	internal class bidirectional_iterator_tag
		: forward_iterator_tag
	{	// marker for bdirectional iterators
		public bidirectional_iterator_tag(
			bidirectional_iterator_tag other)
		{	// construct by copy
		}

		public bidirectional_iterator_tag()
		{	// construct
		}
	}

	/// <summary>
	/// Random access sits at the bottom of the chain and therefore qualifies for every tag above
	/// it.
	/// </summary>
	internal class random_access_iterator_tag
		: bidirectional_iterator_tag
	{	// marker for random-access iterators
		public random_access_iterator_tag(
			random_access_iterator_tag other)
		{	// construct by copy
		}

		public random_access_iterator_tag()
		{	// construct
		}
	}

	internal class _Int_iterator_tag
	{	// marker for integrator iterators
		public _Int_iterator_tag(_Int_iterator_tag other)
		{	// construct by copy
		}

		public _Int_iterator_tag()
		{	// construct
		}
	}
}
