/*
 * A Windows Forms tool that runs disco.exe against a web service .asmx URL and turns the generated
 * .disco and .wsdl files into ASP.NET pages. In those pages the hard-coded service address is
 * replaced by server code that writes the request's base URL through the SharePoint utilities. The
 * Browse button fills the target folder box. The Generate button does the whole run on the UI
 * thread: it clears a Temp folder under the application directory, runs disco.exe there, rewrites
 * both files, copies the two pages to the target folder and empties Temp again.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;


namespace WSSWebServicePackager
{
	/// <summary>
	/// Summary description for Package.
	/// </summary>
	public class Package : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtURLAsmx;
		private System.Windows.Forms.Label label2;
		/// <summary>
		/// Its RootFolder is MyComputer, so the dialog can browse every drive.
		/// </summary>
		private System.Windows.Forms.FolderBrowserDialog fbrPathToISAPI;
		private System.Windows.Forms.TextBox txtPathToISAPI;
		private System.Windows.Forms.Button btnBrowse;
		private System.Windows.Forms.Button btnGenerateAndUpload;
		private System.Windows.Forms.StatusBar stbEsnaf;
		private System.ComponentModel.Container components = null;

		public Package()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The container is released only on explicit disposal, never from the finalizer path.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.txtURLAsmx = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.fbrPathToISAPI = new System.Windows.Forms.FolderBrowserDialog();
			this.txtPathToISAPI = new System.Windows.Forms.TextBox();
			this.stbEsnaf = new System.Windows.Forms.StatusBar();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.btnGenerateAndUpload = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(384, 24);
			this.label1.TabIndex = 0;
			this.label1.Text = "Enter URL of Asmx File ( ex :http://localhost:8085/MyWebService.asmx )";
			// 
			// txtURLAsmx
			// 
			this.txtURLAsmx.Location = new System.Drawing.Point(8, 40);
			this.txtURLAsmx.Name = "txtURLAsmx";
			this.txtURLAsmx.Size = new System.Drawing.Size(384, 20);
			this.txtURLAsmx.TabIndex = 1;
			this.txtURLAsmx.Text = "http://localhost:8085/UploadSvc/UploadFile.asmx";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 80);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(384, 48);
			this.label2.TabIndex = 2;
			this.label2.Text = "Enter the path of the folder where to copy newly generated ServiceNamedisco.aspx" +
				" and ServiceNamewsdl.aspx files";
			// 
			// fbrPathToISAPI
			// 
			this.fbrPathToISAPI.RootFolder = System.Environment.SpecialFolder.MyComputer;
			// 
			// txtPathToISAPI
			// 
			this.txtPathToISAPI.Location = new System.Drawing.Point(8, 137);
			this.txtPathToISAPI.Name = "txtPathToISAPI";
			this.txtPathToISAPI.Size = new System.Drawing.Size(304, 20);
			this.txtPathToISAPI.TabIndex = 3;
			this.txtPathToISAPI.Text = "";
			// 
			// stbEsnaf
			// 
			this.stbEsnaf.Location = new System.Drawing.Point(0, 247);
			this.stbEsnaf.Name = "stbEsnaf";
			this.stbEsnaf.Size = new System.Drawing.Size(432, 22);
			this.stbEsnaf.TabIndex = 4;
			this.stbEsnaf.Text = "Contoso Tools";
			// 
			// btnBrowse
			// 
			this.btnBrowse.Location = new System.Drawing.Point(320, 136);
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.TabIndex = 5;
			this.btnBrowse.Text = "Browse";
			this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
			// 
			// btnGenerateAndUpload
			// 
			this.btnGenerateAndUpload.Location = new System.Drawing.Point(104, 184);
			this.btnGenerateAndUpload.Name = "btnGenerateAndUpload";
			this.btnGenerateAndUpload.Size = new System.Drawing.Size(168, 23);
			this.btnGenerateAndUpload.TabIndex = 6;
			this.btnGenerateAndUpload.Text = "Generate and Upload Files";
			this.btnGenerateAndUpload.Click += new System.EventHandler(this.btnGenerateAndUpload_Click);
			// 
			// Package
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(432, 269);
			this.Controls.Add(this.btnGenerateAndUpload);
			this.Controls.Add(this.btnBrowse);
			this.Controls.Add(this.stbEsnaf);
			this.Controls.Add(this.txtPathToISAPI);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.txtURLAsmx);
			this.Controls.Add(this.label1);
			this.Name = "Package";
			this.Text = "Package";
			this.ResumeLayout(false);

		}
		#endregion

		private void btnBrowse_Click(object sender, System.EventArgs e)
		{
			// The text box changes only when the user confirms with OK, so cancelling keeps the
			// typed path.
			if(fbrPathToISAPI.ShowDialog()==DialogResult.OK)
				txtPathToISAPI.Text=fbrPathToISAPI.SelectedPath;
		}

		/// <summary>
		/// Windows Forms dialogs such as FolderBrowserDialog need a single-threaded apartment.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Package());
		}

		private void btnGenerateAndUpload_Click(object sender, System.EventArgs e)
		{
			// A blank or missing folder stops the run before Temp or any file is touched.
			if(txtPathToISAPI.Text.Trim().Length==0 || 	Directory.Exists(txtPathToISAPI.Text)==false)
			{
				MessageBox.Show("Please enter the path to valid directory.");
				return;
			}
			string tempPath=Application.StartupPath + "\\Temp";
			// The URL is wrapped in quotes, with any inner quotes escaped, so disco.exe receives
			// it as one argument.
			string strArgument="\"" + txtURLAsmx.Text.Replace("\"", "\\\"") + "\"";
			string discoFilePath;
			string wsdlFilePath;

			string discoTextToReplace;
			string discoReplaceText;

			string discoTextToReplace1;
			string discoReplaceText1;

			string discoTextToReplace2;
			string discoReplaceText2;

			string discoTextToReplace3;
			string discoReplaceText3;

			string wsdlTextToReplace;
			string wsdlReplaceText;

			string wsdlTextToReplace1;
			string wsdlReplaceText1;

			string[] allFiles;

			string strFileName=Path.GetFileNameWithoutExtension(txtURLAsmx.Text);
			
			string discoFile=strFileName + ".disco"; //generated by disco.exe
			string wsdlFile=strFileName + ".wsdl";   //generated by disco.exe
			string discoFilename=strFileName + "disco.aspx";
			string wsdlFilename=strFileName + "wsdl.aspx";			


			// Temp is created if absent and then emptied, so leftover files from an earlier run
			// cannot pass the existence check after disco.exe runs.
			if(Directory.Exists(tempPath)==false)
			{
				Directory.CreateDirectory(tempPath);				
			}
			
			 allFiles=Directory.GetFiles(tempPath);
			 Directory.SetCurrentDirectory(tempPath);
 
			foreach (string file in allFiles) 
			{
				File.Delete(file);
				
			}

            ProcessStartInfo ProcessInfo=new ProcessStartInfo();
			ProcessInfo.WorkingDirectory=tempPath;
            ProcessInfo.FileName = Application.StartupPath + "\\disco.exe";
            ProcessInfo.Arguments = strArgument;
            Process discoProcess;
            discoProcess = Process.Start(ProcessInfo);

            // The loop polls until disco.exe ends, because ExitCode can only be read once the
            // process has exited.
            while(discoProcess.HasExited==false) 
			{
               
            }
            // The exit code is captured before Close releases the process handle.
            bool discoFailed=discoProcess.ExitCode!=0;
            discoProcess.Close();
            discoFilePath=tempPath + "\\" + discoFile;
			wsdlFilePath=tempPath + "\\" + wsdlFile;

			// A wrong or unreachable address leaves the .disco or .wsdl unwritten (Mono's disco.exe
			// still exits with 0): Temp is cleared and the run stops with a message.
			if(discoFailed || File.Exists(discoFilePath)==false || File.Exists(wsdlFilePath)==false)
			{
				foreach (string file in Directory.GetFiles(tempPath)) 
				{
					File.Delete(file);
				}
				MessageBox.Show("disco.exe could not generate the files from this URL.");
				return;
			}

			StreamReader discoSourceStream=File.OpenText(discoFilePath);
			string strDiscoXml=discoSourceStream.ReadToEnd();
			discoSourceStream.Close();

			// The XML declaration becomes page directives that load the SharePoint assembly and
			// set the response type to text/xml, so the page still serves XML.
			discoTextToReplace="<?xml version=\"1.0\" encoding=\"utf-8\"?>";
			
			discoReplaceText=" <%@ Page Language=\"C#\" Inherits=\"System.Web.UI.Page\"%> \r\n " + 
							" <%@ Assembly Name=\"Microsoft.SharePoint, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c\" %> \r\n " +
							" <%@ Import Namespace=\"Microsoft.SharePoint.Utilities\" %> \r\n " +
							" <%@ Import Namespace=\"Microsoft.SharePoint\" %> \r\n " +
							" <% Response.ContentType = \"text/xml\"; %>";

			// Replace matches ordinally and exactly. If disco.exe writes this element with
			// different spacing or attribute order, the text stays unchanged and the old address
			// remains.
			discoTextToReplace1="<contractRef ref=\"" + txtURLAsmx.Text + "?wsdl\" docRef=\"" + txtURLAsmx.Text + "\" xmlns=\"http://schemas.xmlsoap.org/disco/scl/\" />";
			// The attribute value is produced at request time, HTML-encoded and quoted, so the
			// address follows whatever URL the page is requested under.
			discoReplaceText1="<contractRef ref=<% SPHttpUtility.AddQuote(SPHttpUtility.HtmlEncode(SPWeb.OriginalBaseUrl(Request) + \"?wsdl\"),Response.Output); %>  docRef=<% SPHttpUtility.AddQuote(SPHttpUtility.HtmlEncode(SPWeb.OriginalBaseUrl(Request)),Response.Output); %>  xmlns=\"http://schemas.xmlsoap.org/disco/scl/\" />";

			// This covers the SOAP 1.1 binding (prefix q1, suffix Soap); the next pair covers SOAP
			// 1.2 (q2, Soap12). Both expect the tempuri.org namespace.
			discoTextToReplace2="<soap address=\"" + txtURLAsmx.Text + "\" xmlns:q1=\"http://tempuri.org/\" binding=\"q1:" + strFileName + "Soap\" xmlns=\"http://schemas.xmlsoap.org/disco/soap/\" />";
			discoReplaceText2="<soap address=<% SPHttpUtility.AddQuote(SPHttpUtility.HtmlEncode(SPWeb.OriginalBaseUrl(Request)),Response.Output); %>  xmlns:q1=\"http://tempuri.org/\" binding=\"q1:" + strFileName + "Soap\" xmlns=\"http://schemas.xmlsoap.org/disco/soap/\" />";

			discoTextToReplace3="<soap address=\"" + txtURLAsmx.Text + "\" xmlns:q2=\"http://tempuri.org/\" binding=\"q2:" + strFileName + "Soap12\" xmlns=\"http://schemas.xmlsoap.org/disco/soap/\" />";
			discoReplaceText3="<soap address=<% SPHttpUtility.AddQuote(SPHttpUtility.HtmlEncode(SPWeb.OriginalBaseUrl(Request)),Response.Output); %>  xmlns:q2=\"http://tempuri.org/\" binding=\"q2:" + strFileName + "Soap12\" xmlns=\"http://schemas.xmlsoap.org/disco/soap/\" />";

			strDiscoXml=strDiscoXml.Replace(discoTextToReplace,discoReplaceText);
			strDiscoXml=strDiscoXml.Replace(discoTextToReplace1,discoReplaceText1);
			strDiscoXml=strDiscoXml.Replace(discoTextToReplace2,discoReplaceText2);
			strDiscoXml=strDiscoXml.Replace(discoTextToReplace3,discoReplaceText3);

			StreamWriter discoNewStream=File.CreateText(tempPath + "\\" + discoFilename);
			discoNewStream.Write(strDiscoXml);
			discoNewStream.Close();


			StreamReader wsdlSourceStream=File.OpenText(wsdlFilePath );
			string strWsdlXml=wsdlSourceStream.ReadToEnd();
			wsdlSourceStream.Close();
			
			wsdlTextToReplace="<soap:address location=\"" + txtURLAsmx.Text + "\" />";
			wsdlReplaceText="<soap:address location=<% SPHttpUtility.AddQuote(SPHttpUtility.HtmlEncode(SPWeb.OriginalBaseUrl(Request)),Response.Output); %> />";
			
			wsdlTextToReplace1="<soap12:address location=\"" + txtURLAsmx.Text + "\" />";
			wsdlReplaceText1="<soap12:address location=<% SPHttpUtility.AddQuote(SPHttpUtility.HtmlEncode(SPWeb.OriginalBaseUrl(Request)),Response.Output); %> />";
		
			// The .wsdl starts with the same XML declaration, so it gets the same page directives.
			strWsdlXml=strWsdlXml.Replace(discoTextToReplace,discoReplaceText); // same as above	
			strWsdlXml=strWsdlXml.Replace(wsdlTextToReplace,wsdlReplaceText);
			strWsdlXml=strWsdlXml.Replace(wsdlTextToReplace1,wsdlReplaceText1);

			StreamWriter wsdlNewStream=File.CreateText(tempPath + "\\" + wsdlFilename);
			wsdlNewStream.Write(strWsdlXml);
			wsdlNewStream.Close();

			// Existing pages of the same name in the target folder are overwritten.
			File.Copy(tempPath + "\\" + discoFilename,txtPathToISAPI.Text + "\\" + discoFilename,true);
			File.Copy(tempPath + "\\" + wsdlFilename,txtPathToISAPI.Text + "\\" + wsdlFilename,true);


			// This removes the .disco, .wsdl and both generated pages from Temp; the only copies
			// left are in the target folder.
			allFiles=Directory.GetFiles(tempPath);
			Directory.SetCurrentDirectory(tempPath);
 
			foreach (string file in allFiles) 
			{
				File.Delete(file);				
			}

		}
	}
}
