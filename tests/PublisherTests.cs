/*
 * Publishes small text files that stand in for .msi builds into a temp folder and reads the
 * resulting publish list back. xUnit creates a new class instance for each test, so every test
 * gets its own _folder.
 */
namespace Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using OldBear;
	using Xunit;

	public class PublisherTests
	{
		private readonly string _folder =
			Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

		/// <summary>
		/// Writes the content as the file's text and returns its full path, so the file size equals
		/// the character count for ASCII content.
		/// </summary>
		private string Build(string name, string content)
		{
			var path = Path.Combine(_folder, name);
			File.WriteAllText(path, content);
			return path;
		}

		[Fact]
		public void PublishKeepsOneItemPerVersion()
		{
			var publishDir = Path.Combine(_folder, "publish");
			var publisher = new Publisher("Demo", "https://downloads.example.com/demo/");

			Assert.Equal(Path.Combine(publishDir, "Demo-1.0.0.msi"),
				publisher.Publish(publishDir, Build("a.msi", "old"), new Version(1, 0, 0)));
			publisher.Publish(publishDir, Build("b.msi", "abc"), new Version(1, 1, 0));
			// Republishing 1.0.0 with new content overwrites Demo-1.0.0.msi and replaces its list
			// entry in place. The list therefore still holds two items in first-published order,
			// and the first item's size is 4, the length of "new!".
			publisher.Publish(publishDir, Build("c.msi", "new!"), new Version(1, 0, 0));

			var items = PublishList.FromJsonFile(Path.Combine(publishDir, "Demo.publish")).Items;
			Assert.Equal(new[] { "1.0.0", "1.1.0" }, items.Select(i => i.Version));
			Assert.Equal(4, items[0].FileSize);
			Assert.Equal("new!", File.ReadAllText(Path.Combine(publishDir, "Demo-1.0.0.msi")));
			var second = items[1];
			Assert.Equal("Demo-1.1.0.msi", second.FileName);
			Assert.Equal(3, second.FileSize);
			// The expected value is the lowercase hex SHA-1 of the three bytes "abc" written for
			// version 1.1.0.
			Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", second.Checksum);
			// The base address ends with a slash, which is trimmed, so only one slash separates it
			// from the file name.
			Assert.Equal("https://downloads.example.com/demo/Demo-1.1.0.msi", second.Url);
			Assert.True(File.Exists(Path.Combine(publishDir, "Demo-1.1.0.msi")));
		}

		[Fact]
		public void PublishWithoutBaseUriWritesNoUrl()
		{
			var publishDir = Path.Combine(_folder, "publish");

			new Publisher("Demo").Publish(publishDir, Build("a.msi", "abc"), new Version(2, 0));

			// With no base address the null Url is left out of the JSON entirely, and it reads
			// back as null.
			Assert.DoesNotContain("Url", File.ReadAllText(Path.Combine(publishDir, "Demo.publish")));
			Assert.Null(PublishList.FromJsonFile(Path.Combine(publishDir, "Demo.publish")).Items.Single().Url);
		}
	}
}
