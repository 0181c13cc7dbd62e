/*
 * Holds one released version as it is stored in the publish list: version text, published file
 * name, an optional download URL, file size and SHA-1 checksum. The public constructor derives the
 * URL from a base address, and the private one lets Json.NET restore items by matching its
 * parameter names to the serialized properties. A trailing slash on the base is trimmed before
 * joining, so bases ending in "demo/" and "demo" both give "demo/Demo-1.1.0.msi".
 */
namespace OldBear
{
	using System;
	using Newtonsoft.Json;

	/// <summary>
	///     发布列表中的一个版本
	/// </summary>
	public class PublishItem
	{
		public string Version { get; }
		public string FileName { get; }

		/// <summary>
		///     下载地址；发布时没有baseUri则为空，且不写入发布列表。
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string Url { get; }

		public long FileSize { get; }
		public string Checksum { get; }

		/// <param name="version">发布版本</param>
		/// <param name="fileName">发布后的文件名</param>
		/// <param name="baseUri">下载文件地址，为空时不生成URL</param>
		/// <param name="fileSize">文件大小</param>
		/// <param name="checksum">文件的SHA-1校验和</param>
		public PublishItem(Version version, string fileName, string baseUri, long fileSize, string checksum)
			: this(VersionToString(version), fileName, baseUri == null ? null : baseUri.TrimEnd('/') + "/" + fileName,
				fileSize, checksum)
		{
		}

		/// <summary>
		///     从发布列表读回时使用
		/// </summary>
		[JsonConstructor]
		private PublishItem(string version, string fileName, string url, long fileSize, string checksum)
		{
			Version = version;
			FileName = fileName;
			Url = url;
			FileSize = fileSize;
			Checksum = checksum;
		}

		/// <summary>
		/// Version.ToString prints only the components that were set, so new Version(2, 0) gives
		/// "2.0" and new Version(1, 0, 0) gives "1.0.0".
		/// </summary>
		public static string VersionToString(Version version)
		{
			return version.ToString();
		}
	}
}
