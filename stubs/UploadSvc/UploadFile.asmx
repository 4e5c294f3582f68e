<%@ WebService Language="C#" Class="UploadFile" %>
// Sample web service for trying the program: the kind of .asmx service that a user would package.
// It stores an uploaded file under the system's temp folder and answers with its size.
using System.IO;
using System.Web.Services;

[WebService(Namespace = "http://tempuri.org/")]
public class UploadFile : WebService
{
	[WebMethod]
	public long Upload(string fileName, byte[] contents)
	{
		string folder = Path.Combine(Path.GetTempPath(), "UploadSvc");
		Directory.CreateDirectory(folder);
		File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(fileName)), contents);
		return contents.LongLength;
	}
}
