// Designer support code that the widgets' Build methods call.
namespace Stetic
{
	internal class Gui
	{
		private static bool initialized;

		internal static void Initialize(Gtk.Widget widget)
		{
			if (!initialized)
			{
				initialized = true;
			}
		}
	}

	/// <summary>
	/// Makes a Bin request the size of its child and hand its own allocation on to the child.
	/// </summary>
	internal class BinContainer
	{
		private Gtk.Widget child;

		public static BinContainer Attach(Gtk.Bin bin)
		{
			BinContainer bc = new BinContainer();
			bin.SizeRequested += bc.OnSizeRequested;
			bin.SizeAllocated += bc.OnSizeAllocated;
			bin.Added += bc.OnAdded;
			return bc;
		}

		private void OnSizeRequested(object sender, Gtk.SizeRequestedArgs args)
		{
			if (child != null)
			{
				args.Requisition = child.SizeRequest();
			}
		}

		private void OnSizeAllocated(object sender, Gtk.SizeAllocatedArgs args)
		{
			if (child != null)
			{
				child.Allocation = args.Allocation;
			}
		}

		private void OnAdded(object sender, Gtk.AddedArgs args)
		{
			child = args.Widget;
		}
	}
}
