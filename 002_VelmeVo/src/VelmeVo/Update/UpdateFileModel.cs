/*
 * Describes one file to update, deriving the file name, download URL and flattened temp and backup
 * paths from its slash-separated relative path.
 */
using System;

namespace VelmeVo.Update
{
	public class UpdateFileModel
	{
		public string Name { get; set; }

		public string Md5 { get; set; }

		public string Path { get; set; }

		public string TempFileFullName { get; set; }

		public string BakFileFullName { get; set; }

		public string Url { get; set; }

		public UpdateFileModel(string FullName, string Md5, string Url)
		{
			this.Path = FullName;
			this.Name = FullName.Substring(FullName.LastIndexOf('/') + 1);
			this.Md5 = Md5;
			this.Url = Url + "/" + FullName;
			// Replacing slashes flattens the path into one folder; for example, client/a/b.dll
			// becomes _temp/client_a_b.dll, and its Name is b.dll.
			this.TempFileFullName = "_temp/" + FullName.Replace("/", "_");
			this.BakFileFullName = "_bak/" + FullName.Replace("/", "_");
		}
	}
}
