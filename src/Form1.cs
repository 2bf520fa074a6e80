/*
 * A Windows Forms tool that takes a URL and, for each listed .NET Framework version whose
 * caspol.exe is present, runs a batch file with that version and URL, then checks the batch output
 * for success. The constructor writes sdns.bat from an embedded resource into the current
 * directory. OK runs CheckURL, then setSecurity per version; each run's output goes to a
 * per-version log that CheckResult parses. Close deletes the batch file before closing.
 */
namespace Aras.Tools.Sdns
{
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Drawing;
	using System.IO;
	using System.Reflection;
	using System.Resources;
	using System.Runtime.CompilerServices;
	using System.Text;
	using System.Threading;
	using System.Windows.Forms;
	using System;

	public class Form1 : Form
	{
		private Label urlLabel;
		private TextBox urlTB;
		private Button okBtn;
		private Button closeBtn;
		private StatusBar statusBar;
		private StatusBarPanel statusBarPanel1;
		/// <summary>
		/// Full strings name the framework folders; only their first three characters (for example
		/// "2.0") reach the batch file and the log name.
		/// </summary>
		private string[] dotNetVersions = new string[] { "1.1.4322", "2.0.50727" };
		private Container components = null;

		public Form1()
		{
			this.InitializeComponent();
			this.statusBarPanel1.Text = string.Empty;
			// setSecurity and closeBtn_Click rebuild the batch path from the current directory, so
			// they expect it to match the one used here.
			this.CreateBatFile();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			ResourceManager manager = new ResourceManager(typeof(Form1));
			this.urlLabel = new Label();
			this.urlTB = new TextBox();
			this.okBtn = new Button();
			this.closeBtn = new Button();
			this.statusBar = new StatusBar();
			this.statusBarPanel1 = new StatusBarPanel();
			((ISupportInitialize)this.statusBarPanel1).BeginInit();
			base.SuspendLayout();
			this.urlLabel.Location = new Point(0x20, 0x18);
			this.urlLabel.Name = "urlLabel";
			this.urlLabel.Size = new Size(0x38, 0x17);
			this.urlLabel.TabIndex = 0;
			this.urlLabel.Text = "URL:";
			this.urlTB.Location = new Point(0x68, 0x18);
			this.urlTB.Name = "urlTB";
			this.urlTB.Size = new Size(0x138, 20);
			this.urlTB.TabIndex = 1;
			this.urlTB.Text = "";
			this.okBtn.Location = new Point(0x8f, 0x40);
			this.okBtn.Name = "okBtn";
			this.okBtn.TabIndex = 2;
			this.okBtn.Text = "OK";
			this.okBtn.Click += new EventHandler(this.okBtn_Click);
			this.closeBtn.Location = new Point(0xef, 0x40);
			this.closeBtn.Name = "closeBtn";
			this.closeBtn.TabIndex = 3;
			this.closeBtn.Text = "Close";
			this.closeBtn.Click += new EventHandler(this.closeBtn_Click);
			this.statusBar.Location = new Point(0, 0x6a);
			this.statusBar.Name = "statusBar";
			this.statusBar.Panels.AddRange(new StatusBarPanel[] { this.statusBarPanel1 });
			this.statusBar.ShowPanels = true;
			this.statusBar.Size = new Size(0x1c8, 0x16);
			this.statusBar.SizingGrip = false;
			this.statusBar.TabIndex = 4;
			this.statusBarPanel1.AutoSize = StatusBarPanelAutoSize.Spring;
			this.statusBarPanel1.Width = 0x1c8;
			base.AutoScaleBaseSize = new Size(5, 13);
			base.ClientSize = new Size(0x1c8, 0x80);
			base.Controls.Add(this.statusBar);
			base.Controls.Add(this.closeBtn);
			base.Controls.Add(this.okBtn);
			base.Controls.Add(this.urlTB);
			base.Controls.Add(this.urlLabel);
			base.FormBorderStyle = FormBorderStyle.FixedSingle;
			base.Icon = (Icon)manager.GetObject("$this.Icon");
			base.Name = "Form1";
			base.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Set .NET Security";
			((ISupportInitialize)this.statusBarPanel1).EndInit();
			base.ResumeLayout(false);
		}

		[STAThread]
		private static void Main()
		{
			Application.Run(new Form1());
		}

		private void okBtn_Click(object sender, EventArgs e)
		{
			if (this.CheckURL())
			{
				Cursor.Current = Cursors.WaitCursor;
				this.SetControlState(false);
				foreach (string version in this.dotNetVersions)
				{
					// The path climbs from the system directory into Microsoft.NET/Framework.
					// Versions without caspol.exe are skipped with no message, so if none exist
					// nothing runs.
					if (File.Exists(Path.Combine(Environment.SystemDirectory, string.Format(@"../Microsoft.NET/Framework/v{0}/caspol.exe", version))))
					{
						// For example "2.0.50727".Substring(0, 3) gives "2.0".
						this.statusBarPanel1.Text = string.Format("\tSetting security setting for .NET {0}", version.Substring(0, 3));
						this.setSecurity(version.Substring(0, 3));
					}
				}
				this.statusBarPanel1.Text = string.Empty;
				this.SetControlState(true);
				Cursor.Current = Cursors.Default;
				this.closeBtn.Focus();
			}
		}

		private void SetControlState(bool enabled)
		{
			this.urlTB.Enabled = enabled;
			this.okBtn.Enabled = enabled;
			this.closeBtn.Enabled = enabled;
		}

		private bool CheckURL()
		{
			string url = this.urlTB.Text.Trim();
			if (url.Length == 0)
			{
				MessageBox.Show("URL is not set. Please set it and try again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return false;
			}
			try
			{
				// Only the parse result matters: a malformed string throws and is reported below,
				// and the object is discarded.
				new Uri(url, true);
			}
			catch (Exception exception)
			{
				MessageBox.Show(string.Format("Wrong format of URL. Please try again.\n\nOriginal Exception: {0}", exception.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return false;
			}
			// The URL is passed as a batch argument, where these characters have meaning to cmd
			// (piping, redirection, escaping, variable expansion, grouping) and a space would
			// split the argument.
			if (url.IndexOfAny(new char[] { '&', '|', '<', '>', '^', '"', '%', '(', ')', ' ' }) >= 0)
			{
				MessageBox.Show("The URL contains characters that are not allowed. Please try again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return false;
			}
			return true;
		}

		private void setSecurity(string dnet)
		{
			string url = this.urlTB.Text.Trim();
			string arguments = string.Format("{0} {1} {1}", dnet, url);
			string batPath = Path.Combine(Directory.GetCurrentDirectory(), "sdns.bat");
			Process process = new Process {
				StartInfo = { FileName = batPath, Arguments = arguments, UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true }
			};
			process.Start();
			// The log is overwritten on each run. ReadToEnd blocks until the process closes its
			// output, so usually one pass of the loop captures everything.
			using (StreamWriter writer = File.CreateText(this.GetLogPath(dnet)))
			{
				while (!process.HasExited)
				{
					Thread.Sleep(500);
					writer.WriteLine(process.StandardOutput.ReadToEnd());
				}
			}
			process.Dispose();
			StringBuilder sb = new StringBuilder();
			if (!this.CheckResult(dnet, sb))
			{
				string text = null;
				if (sb.Length == 0)
				{
					text = string.Format("Failed to set security for .NET {0}", dnet);
				}
				else
				{
					text = sb.ToString();
				}
				MessageBox.Show(text, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		private bool CheckResult(string dnet, StringBuilder sb)
		{
			string logPath = this.GetLogPath(dnet);
			try
			{
				using (StreamReader reader = new StreamReader(logPath))
				{
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						line = line.Trim();
						// Each such line counts as successful only if the very next line is
						// "Success"; a line starting with "error" in any case is copied into sb
						// for the message box.
						if (line.StartsWith("Removed code group") || line.StartsWith("Added union code group"))
						{
							line = reader.ReadLine();
							if ((line == null) || (line.Trim() != "Success"))
							{
								return false;
							}
						}
						else if (line.ToLower().StartsWith("error"))
						{
							sb.Append(line);
							return false;
						}
					}
				}
			}
			catch (Exception)
			{
				// Any read failure yields this message instead of the generic one.
				sb.Append(string.Format("Failed to read from the log file '{0}'.\nPlease open it in a text editor to find out the result of security setting operation", logPath));
				return false;
			}
			return true;
		}

		private string GetLogPath(string dnet)
		{
			// For "2.0" this gives "sdns.NET 2.0.log" in the current directory.
			return Path.Combine(Directory.GetCurrentDirectory(), string.Format("sdns.NET {0}.log", dnet));
		}

		private void closeBtn_Click(object sender, EventArgs e)
		{
			try
			{
                // A failed delete is ignored so the form still closes.
                File.Delete(Path.Combine(Directory.GetCurrentDirectory(), "sdns.bat"));
			}
			catch (Exception)
			{
			}
			base.Close();
		}

		private void CreateBatFile()
		{
			// If the resource is missing, no batch file is written and nothing is reported.
			Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("sdns.sdns.txt");
			if (manifestResourceStream != null)
			{
				using (StreamWriter writer = new StreamWriter(Path.Combine(Directory.GetCurrentDirectory(), "sdns.bat")))
				{
					using (StreamReader reader = new StreamReader(manifestResourceStream))
					{
						string line;
						while ((line = reader.ReadLine()) != null)
						{
							writer.WriteLine(line);
						}
					}
				}
			}
		}
	}
}
