using Gtk;

namespace Connex {

	/// <summary>
	/// Modal message with an OK button over the given window. Run returns the response and closes
	/// the dialog.
	/// </summary>
	public class OkDialog {

		private readonly MessageDialog dialog;

		public OkDialog(Window parent) : this(parent, MessageType.Info, ButtonsType.Ok) {
		}

		protected OkDialog(Window parent, MessageType type, ButtonsType buttons) {
			this.dialog = new MessageDialog(parent, DialogFlags.Modal | DialogFlags.DestroyWithParent, type, buttons, string.Empty);
		}

		public void SetMessage(string text) {
			this.dialog.Text = text;
		}

		public int Run() {
			int response = this.dialog.Run();
			this.dialog.Destroy();
			return response;
		}
	}

	/// <summary>
	/// Modal question with Yes and No buttons; Run returns ResponseType.Yes or ResponseType.No.
	/// </summary>
	public class YesNoDialog : OkDialog {

		public YesNoDialog(Window parent) : base(parent, MessageType.Question, ButtonsType.YesNo) {
		}
	}

	/// <summary>
	/// File chooser for a firmware file. CallFirmwareChooser returns the chosen path, or
	/// string.Empty when the chooser is cancelled.
	/// </summary>
	public class FirmwareChooser {

		private readonly FileChooserDialog dialog;

		public FirmwareChooser(Window parent, string title) {
			this.dialog = new FileChooserDialog(title, parent, FileChooserAction.Open,
				"Cancel", ResponseType.Cancel, "Open", ResponseType.Accept);
		}

		public void SetFilters(string name, params string[] patterns) {
			FileFilter filter = new FileFilter();
			filter.Name = name;
			foreach (string pattern in patterns) {
				filter.AddPattern(pattern);
			}
			this.dialog.AddFilter(filter);
		}

		public string CallFirmwareChooser() {
			string fileName = this.dialog.Run() == (int)ResponseType.Accept ? this.dialog.Filename : string.Empty;
			this.dialog.Destroy();
			return fileName;
		}
	}
}
