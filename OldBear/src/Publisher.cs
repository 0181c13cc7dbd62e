/*
 * Copies a build into a publish folder under a versioned name and records it in a list file named
 * after the product in that folder. Publish loads the existing list or starts a new one, computes
 * the file's checksum and size, and adds an item. Only then does it copy the file and rewrite the
 * list.
 */
namespace OldBear
{
	using System;
	using System.IO;

	public class Publisher
	{
		private readonly string _productName;
		private readonly string _baseUri;

		/// <summary>
		///     构造发布者
		/// </summary>
		/// <param name="productName">产品名称，用于生成发布文件名（用于升级检查）。</param>
		/// <param name="baseUri">下载文件地址，用于自动生成下载的URL。当为空时，不会生成URL。</param>
		public Publisher(string productName, string baseUri = null)
		{
			_productName = productName;
			_baseUri = baseUri;
		}

		/// <summary>
		///     提交一个可发布的版本
		/// </summary>
		/// <param name="publishDir">发布到目录</param>
		/// <param name="filePath">要发布的文件路径</param>
		/// <param name="version">发布版本</param>
		/// <returns>发布后的文件全路径</returns>
		public string Publish(string publishDir, string filePath, Version version)
		{
			Directory.CreateDirectory(publishDir);
			var publishPath = UpdateListPath(publishDir);

			PublishList list;
			if (File.Exists(publishPath))
			{
				list = PublishList.FromJsonFile(publishPath);
			}
			else
			{
				list = new PublishList();
			}

			var sourceFileName = Path.GetFileName(filePath);
			if (sourceFileName == null)
				throw new ArgumentException("filePath");

			string checksum;
			long fileSize;
			Checksum(filePath, out checksum, out fileSize);

			// With product "App", version text "1.2" and source "setup.msi", the published name is
			// "App-1.2.msi".
			var destFileName = GenFileName(sourceFileName, PublishItem.VersionToString(version));

			var item = new PublishItem(version, destFileName, _baseUri, fileSize, checksum);
			list.Add(item);

			var destFilePath = Path.Combine(publishDir, destFileName);
			// Overwrites any file already published under the same name; the list is saved only
			// after the copy succeeds.
			File.Copy(filePath, destFilePath, true);

			list.ToJsonFile(publishPath);
			return destFilePath;
		}

		private string GenFileName(string filename, string version)
		{
			return _productName + "-" + version + Path.GetExtension(filename);
		}

		private string UpdateListPath(string publishDir)
		{
			return Path.Combine(publishDir, _productName + ".publish");
		}

		/// <summary>
		/// One open stream serves both values: the checksum is computed from it, and Length gives
		/// the size.
		/// </summary>
		public static void Checksum(string filePath, out string checksum, out long fileSize)
		{
			using (var sourceFile = new FileStream(filePath, FileMode.Open, FileAccess.Read))
			{
				checksum = CryptoUtils.Sha1Checksum(sourceFile);
				fileSize = sourceFile.Length;
			}
		}
	}
}
