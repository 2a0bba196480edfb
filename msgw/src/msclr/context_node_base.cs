/*
 * Keeps objects registered with a marshal_context and disposes each disposable one when the
 * context is disposed.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace msclr
{
namespace interop
{
	internal class context_node_base
	{
		public context_node_base()
		{
		}

		public static bool _Needs_Context = true;
	}

	internal class marshal_context : System.IDisposable
	{
		internal readonly System.Collections.Generic.LinkedList<object> _clean_up_list = new System.Collections.Generic.LinkedList<object>();

		private void _free_strings()
		{
			// Entries that do not implement IDisposable are skipped. The list keeps its entries,
			// so a second Dispose disposes the same objects again.
			foreach (object obj in _clean_up_list)
			{
				System.IDisposable reference = obj as System.IDisposable;
				if (reference != null)
				{
					reference.Dispose();
				}
			}
		}

		public marshal_context() 
		{
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			// Call on client invoked Dispose
			{
				this._free_strings();
			} 
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
}
