using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using QualaZo.Common.Settings;
using Xunit;

namespace Foundation.Tests
{
	public static class FormSettings
	{
		[Settings ("FoundationTests.Form.Speed", Invisible = false, Comment = "Highest speed read")]
		public static int Speed = 50;

		[Settings ("FoundationTests.Form.Enabled", Invisible = false)]
		public static bool Enabled = true;
	}

	public class FormTimings
	{
		[Settings ("Delays")]
		public TimeSpan[] Delays = { TimeSpan.FromSeconds (1), TimeSpan.FromSeconds (2) };
	}

	public class SettingsFormTests
	{
		static IEnumerable<Control> AllControls (Control parent)
		{
			foreach (Control child in parent.Controls) {
				yield return child;
				foreach (var grandChild in AllControls (child))
					yield return grandChild;
			}
		}

		[Fact]
		public void SettingsFormShowsASettingAndAppliesTheEditedValue ()
		{
			var assembly = typeof (FormSettings).Assembly;
			var configFile = Path.ChangeExtension (new System.Uri (assembly.CodeBase).LocalPath, ".config");
			File.Delete (configFile);
			SettingsInterop.Init (assembly);

			using (var form = new SettingsForm ()) {
				form.Show ();
				Application.DoEvents ();
				var speedBox = AllControls (form.SettingsPanel).OfType<TextBox> ().Single (box => box.Text == "50");
				Assert.Contains (AllControls (form.SettingsPanel).OfType<CheckBox> (), box => box.Checked);

				speedBox.Focus ();
				Application.DoEvents ();
				Assert.Equal ("Highest speed read.", form.CommentTextBox.Text);
				Assert.Equal ("50", form.DefaultValueLabel.Text);

				speedBox.Text = "65";
				((Button)form.AcceptButton).PerformClick ();
			}

			Assert.Equal (65, FormSettings.Speed);
			Assert.Contains ("65", File.ReadAllText (configFile));
			File.Delete (configFile);
		}

		[Fact]
		public void TimeSpanArraySettingOfAnInstanceIsSavedAndReadBack ()
		{
			var file = Path.Combine (Path.GetTempPath (), Guid.NewGuid () + ".config");
			try {
				var edited = new FormTimings ();
				edited.Delays [1] = TimeSpan.FromSeconds (7);
				InstanceSetting.Save ("FoundationTests.Timings", file, edited, new FormTimings (), null);

				var loaded = new FormTimings ();
				new InstanceSetting ("FoundationTests.Timings", "FoundationTests.Timings", file, loaded, new FormTimings ());
				Assert.Equal (new [] { TimeSpan.FromSeconds (1), TimeSpan.FromSeconds (7) }, loaded.Delays);
			} finally {
				File.Delete (file);
			}
		}
	}
}
