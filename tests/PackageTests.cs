using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WSSWebServicePackager;
using Xunit;

// What the program's window does. The start, Browse and the folder check run in this process
// through the form's own code; Generate and Upload Files needs the program's own folder (Temp,
// disco.exe), so it runs the built program and works its window as a user does.
public class PackageTests
{
	const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
	const string Address = "http://localhost:8085/UploadSvc/UploadFile.asmx";

	[Fact]
	public void StartOpensTheWindowWithItsFields()
	{
		string title = null, fields = null, address = null, status = null;
		RunWithTimer(window =>
		{
			title = window.Text;
			fields = string.Join(",", window.Controls.Cast<Control>().Select(control => control.Name));
			address = window.Controls["txtURLAsmx"].Text;
			status = window.Controls["stbEsnaf"].Text;
			window.Close();
		}, () => typeof(Package).GetMethod("Main", Hidden).Invoke(null, null));
		Assert.Equal("Package", title);
		Assert.Equal("btnGenerateAndUpload,btnBrowse,stbEsnaf,txtPathToISAPI,label2,txtURLAsmx,label1", fields);
		Assert.Equal(Address, address);
		Assert.Equal("Contoso Tools", status);
	}

	[Fact]
	public void BrowsePutsTheChosenFolderIntoThePathField()
	{
		string folder = NewFolder(), path = null;
		RunWithTimer(window =>
		{
			if (window.Text == "Browse For Folder")
				((Button)window.AcceptButton).PerformClick();
		}, () =>
		{
			var form = new Package();
			((FolderBrowserDialog)typeof(Package).GetField("fbrPathToISAPI", Hidden).GetValue(form)).SelectedPath = folder;
			Click(form, "btnBrowse_Click");
			path = form.Controls["txtPathToISAPI"].Text;
		});
		Assert.Equal(folder, path);
	}

	[Fact]
	public void GenerateStopsWithItsMessageOnAnEmptyOrMissingFolder()
	{
		var messages = new List<string>();
		RunWithTimer(window =>
		{
			// Mono's message box keeps its text in a field of its own.
			messages.Add((string)window.GetType().GetField("msgbox_text", Hidden).GetValue(window));
			window.Close();
		}, () =>
		{
			var form = new Package();
			foreach (string path in new[] { " ", Path.Combine(NewFolder(), "missing") })
			{
				form.Controls["txtPathToISAPI"].Text = path;
				Click(form, "btnGenerateAndUpload_Click");
			}
		});
		Assert.Equal(Enumerable.Repeat("Please enter the path to valid directory.", 2), messages);
	}

	[Fact]
	public void GenerateWritesBothPagesWithTheAddressesWrittenAtRequestTime()
	{
		string folder = NewFolder();
		string discoPage = Path.Combine(folder, "UploadFiledisco.aspx"), wsdlPage = Path.Combine(folder, "UploadFilewsdl.aspx");
		RunProgram((running, window) =>
		{
			// Points inside the path field and the button, from the designer code.
			Xdotool("mousemove --window " + window + " 20 147 click 1 type --delay 20 " + folder);
			Xdotool("mousemove --window " + window + " 188 195 click 1");
			for (int wait = 0; wait < 600 && !(File.Exists(discoPage) && File.Exists(wsdlPage)
				&& Directory.GetFiles(Temp).Length == 0); wait++)
				Thread.Sleep(100);
		});
		string disco = File.ReadAllText(discoPage), wsdl = File.ReadAllText(wsdlPage);
		foreach (string page in new[] { disco, wsdl })
		{
			Assert.StartsWith(" <%@ Page Language=\"C#\" Inherits=\"System.Web.UI.Page\"%>", page);
			Assert.DoesNotContain("<?xml", page);
		}
		const string atRequestTime = "=<% SPHttpUtility.AddQuote(SPHttpUtility.HtmlEncode(SPWeb.OriginalBaseUrl(Request)";
		Assert.Contains("<contractRef ref" + atRequestTime + " + \"?wsdl\"),Response.Output); %>  docRef" + atRequestTime + "),", disco);
		Assert.Matches("<soap address" + Escaped(atRequestTime) + ".*binding=\"q1:UploadFileSoap\"", disco);
		Assert.Matches("<soap address" + Escaped(atRequestTime) + ".*binding=\"q2:UploadFileSoap12\"", disco);
		Assert.DoesNotContain(Address, disco);
		Assert.Contains("<soap:address location" + atRequestTime + "),Response.Output); %> />", wsdl);
		Assert.Contains("<soap12:address location" + atRequestTime + "),Response.Output); %> />", wsdl);
		Assert.Empty(Directory.GetFiles(Temp));
	}

	[Fact]
	public void GenerateStopsWithItsMessageWhenDiscoWritesNoFiles()
	{
		bool exited = true;
		RunProgram((running, window) =>
		{
			// An address with no service behind it, typed over the one in the address field.
			Xdotool("mousemove --window " + window + " 20 50 click 1 key ctrl+a type --delay 20 " + Address.Replace("UploadFile", "Missing"));
			Xdotool("mousemove --window " + window + " 20 147 click 1 type --delay 20 " + NewFolder());
			// Waits for the message box: a top-level window that was not open before the click.
			string windows = Xdotool("search --onlyvisible --maxdepth 1 --name ^");
			Xdotool("mousemove --window " + window + " 188 195 click 1");
			for (int wait = 0; wait < 600 && !running.HasExited
				&& Xdotool("search --onlyvisible --maxdepth 1 --name ^") == windows; wait++)
				Thread.Sleep(100);
			exited = running.HasExited;
		});
		Assert.False(exited, "the program ended instead of showing its message");
		Assert.Empty(Directory.GetFiles(Temp));
	}

	// Temp beside the program as built with the tests.
	static readonly string Temp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp");

	// Starts the program as built beside the tests, with disco.exe (not the test runner's shadow
	// copy), hands it and its window to work, then ends it.
	static void RunProgram(Action<Process, string> work)
	{
		var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WSSWebServicePackager.exe") + "\"") { UseShellExecute = false };
		start.EnvironmentVariables["MONO_IOMAP"] = "all";
		using (Process running = Process.Start(start))
			try
			{
				work(running, Xdotool("search --sync --name ^Package$").Split('\n')[0]);
			}
			finally
			{
				if (!running.HasExited)
					running.Kill();
			}
	}

	// Runs work on an STA thread of its own; a timer started before the work hands every visible
	// open window to onWindow.
	static void RunWithTimer(Action<Form> onWindow, Action work)
	{
		Exception failure = null;
		var thread = new Thread(() =>
		{
			var timer = new System.Windows.Forms.Timer { Interval = 300 };
			timer.Tick += (sender, e) =>
			{
				foreach (Form window in Application.OpenForms.Cast<Form>().ToArray())
					if (window.Visible)
						onWindow(window);
			};
			timer.Start();
			try { work(); }
			catch (Exception error) { failure = error; }
			timer.Dispose();
		});
		thread.IsBackground = true;
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		Assert.True(thread.Join(60000), "the window was not closed");
		if (failure != null)
			throw failure;
	}

	static void Click(Package form, string handler)
	{
		typeof(Package).GetMethod(handler, Hidden).Invoke(form, new object[] { null, EventArgs.Empty });
	}

	static string Escaped(string text)
	{
		return System.Text.RegularExpressions.Regex.Escape(text);
	}

	static string NewFolder()
	{
		return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
	}

	// Each call is cut off after a minute, so a window that never opens fails the test.
	static string Xdotool(string arguments)
	{
		var start = new ProcessStartInfo("timeout", "60 xdotool " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
		using (Process xdotool = Process.Start(start))
		{
			string output = xdotool.StandardOutput.ReadToEnd();
			xdotool.WaitForExit();
			return output;
		}
	}
}
