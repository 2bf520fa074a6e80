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
			using (Timer timer = new Timer { Interval = 100 })
			{
				timer.Tick += delegate
				{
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
		public void StartShowsTheWindow()
		{
			using (Form1 form = new Form1())
			{
				Assert.Equal("Set .NET Security", form.Text);
				Assert.NotNull(form.Icon);
			}
		}

		[Fact]
		public void CloseClosesTheWindow()
		{
			Form1 form = ShowForm(string.Empty);
			Assert.Empty(Click(form, "closeBtn"));
			Assert.True(form.IsDisposed);
		}
	}
}
