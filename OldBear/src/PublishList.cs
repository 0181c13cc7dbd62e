/*
 * Keeps the publish list in memory as an ordered list of items, loads it from an indented JSON
 * file and writes it back. Add keeps one item per version string.
 */
namespace OldBear
{
	using System.Collections.Generic;
	using System.IO;
	using Newtonsoft.Json;

	/// <summary>
	///     发布列表（Product.publish），升级检查时读取
	/// </summary>
	public class PublishList
	{
		/// <summary>
		///     已发布的版本，按首次发布的顺序
		/// </summary>
		public List<PublishItem> Items { get; } = new List<PublishItem>();

		public static PublishList FromJsonFile(string path)
		{
			return JsonConvert.DeserializeObject<PublishList>(File.ReadAllText(path));
		}

		/// <summary>
		///     添加一个版本；同一版本已存在时替换它，因为该版本的文件刚被覆盖。
		/// </summary>
		public void Add(PublishItem item)
		{
			// Matching is by exact version text, so "1.0" and "1.0.0" count as different versions,
			// and a replaced item keeps its original position in the list.
			var index = Items.FindIndex(x => x.Version == item.Version);
			if (index >= 0)
			{
				Items[index] = item;
			}
			else
			{
				Items.Add(item);
			}
		}

		public void ToJsonFile(string path)
		{
			File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
		}
	}
}
