/*
 * These xUnit tests drive the Form1 window directly: they create it, fill the URL text box, press
 * its buttons with PerformClick and check the captions of raised message boxes, control states,
 * the sdns.bat script and the log parsing done by the private CheckResult. Each test gets its own
 * temporary current directory, created in the constructor and deleted in Dispose.
 */
namespace Aras.Tools.Sdns.Tests
{
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Text;
	using System.Windows.Forms;
	using System;
	using Xunit;

	// Each test runs the program in a fresh current directory, as the program works there.
	public class Form1Tests : IDisposable
	{
		private readonly string oldDir = Directory.GetCurrentDirectory();
		private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public Form1Tests()
		{
			Directory.CreateDirectory(this.dir);
			Directory.SetCurrentDirectory(this.dir);
		}

		public void Dispose()
		{
			// The old directory is restored before the recursive delete, since the test directory
			// is still the process's current directory until then.
			Directory.SetCurrentDirectory(this.oldDir);
			Directory.Delete(this.dir, true);
		}

		private static Form1 ShowForm(string url)
		{
			Form1 form = new Form1();
			form.Show();
			form.Controls["urlTB"].Text = url;
			return form;
		}

		// Clicks the button and returns the captions of the message boxes it raised, closing each.
		private static List<string> Click(Form1 form, string button)
		{
			List<string> boxes = new List<string>();
			// A Windows Forms timer ticks on the UI thread, and a modal message box runs its own
			// message loop, so the ticks still fire while PerformClick is blocked inside the box.
			using (Timer timer = new Timer { Interval = 100 })
			{
				timer.Tick += delegate
				{
					// ToList copies the open forms first, because closing a box changes
					// Application.OpenForms during the loop.
					foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
					{
						boxes.Add(box.Text);
						box.Close();
					}
				};
				timer.Start();
				((Button)form.Controls[button]).PerformClick();
			}
			return boxes;
		}

		[Fact]
		public void StartShowsTheWindowAndWritesTheScript()
		{
			using (Form1 form = new Form1())
			{
				Assert.Equal("Set .NET Security", form.Text);
				Assert.NotNull(form.Icon);
			}
			string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sdns.txt");
			// Creating the form must write sdns.bat in the current directory, line for line equal
			// to sdns.txt beside the test assembly.
			Assert.Equal(File.ReadAllLines(script), File.ReadAllLines("sdns.bat"));
		}

		[Fact]
		public void OkWithValidUrlSkipsMissingRuntimes()
		{
			using (Form1 form = ShowForm("http://server/app/"))
			{
				Assert.Empty(Click(form, "okBtn"));
				Assert.True(form.Controls["urlTB"].Enabled && form.Controls["okBtn"].Enabled && form.Controls["closeBtn"].Enabled);
				Assert.Equal(string.Empty, ((StatusBar)form.Controls["statusBar"]).Panels[0].Text);
			}
		}

		[Fact]
		public void OkRefusesEmptyMalformedAndUnsafeUrls()
		{
			// The inputs are whitespace only, text that is no URL, and a URL containing '&'; each
			// must raise exactly one box captioned Error.
			foreach (string url in new string[] { " ", "not a url", "http://server/a&b/" })
			{
				using (Form1 form = ShowForm(url))
				{
					Assert.Equal(new string[] { "Error" }, Click(form, "okBtn"));
				}
			}
		}

		[Fact]
		public void CheckResultReadsTheLog()
		{
			using (Form1 form = new Form1())
			{
				// CheckResult is non-public, so it is reached through reflection with a version
				// string and a StringBuilder for error text.
				MethodInfo checkResult = typeof(Form1).GetMethod("CheckResult", BindingFlags.Instance | BindingFlags.NonPublic);
				Func<string, StringBuilder, bool> check = (log, sb) =>
				{
					if (log != null)
					{
						File.WriteAllText("sdns.NET 2.0.log", log);
					}
					return (bool)checkResult.Invoke(form, new object[] { "2.0", sb });
				};
				StringBuilder errors = new StringBuilder();
				// A log where every step is followed by Success passes. A missing Success fails
				// without adding error text, and an ERROR line fails and is copied into errors
				// without its newline.
				Assert.True(check("Removed code group from the Machine level.\nSuccess\nAdded union code group with \"-url\" membership condition to the Machine level.\nSuccess\n", errors));
				Assert.False(check("Added union code group with \"-url\" membership condition to the Machine level.\n\n", errors));
				Assert.Equal(string.Empty, errors.ToString());
				Assert.False(check("ERROR: Not a valid membership condition\n", errors));
				Assert.Equal("ERROR: Not a valid membership condition", errors.ToString());
				File.Delete("sdns.NET 2.0.log");
				errors.Length = 0;
				// A null log writes nothing, so the deleted file cannot be read and the method
				// reports the read failure.
				Assert.False(check(null, errors));
				Assert.StartsWith("Failed to read from the log file", errors.ToString());
			}
		}

		[Fact]
		public void CloseDeletesTheScriptAndClosesTheWindow()
		{
			// No using block here, because the close button itself must dispose the form.
			Form1 form = ShowForm(string.Empty);
			Assert.True(File.Exists("sdns.bat"));
			Assert.Empty(Click(form, "closeBtn"));
			Assert.True(form.IsDisposed);
			Assert.False(File.Exists("sdns.bat"));
		}
	}
}
