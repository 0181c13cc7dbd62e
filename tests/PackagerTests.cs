/*
 * Runs Packager against the stub WiX tools found four folders above the test output. One test
 * checks that Save writes both the .wxs source and the linked .msi into the current directory. The
 * other checks that a failing compile, or a path containing a quote, raises an exception.
 */
namespace Tests
{
	using System;
	using System.IO;
	using OldBear;
	using Xunit;

	public class PackagerTests
	{
		private static readonly string WixPath =
			Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "wix"));

		[Fact]
		public void SaveCompilesAndLinksIntoCurrentFolder()
		{
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			var package = new Package("Demo", "Demo App", "Demo Vendor", "1.2.3", "Demo package", Guid.NewGuid());
			package.AddFile(Path.Combine("build", "demo.exe"), "bin");
			package.AddStartMenuShortcut("Demo", "Starts the demo", "[ProductDir]bin\\demo.exe");

			var previous = Environment.CurrentDirectory;
			// The test switches into a fresh temp folder so the output files can be checked there,
			// and restores the previous directory in finally even if Save throws.
			Environment.CurrentDirectory = folder;
			try
			{
				Assert.Equal("Demo.msi", new Packager(WixPath).Save(package));
			}
			finally
			{
				Environment.CurrentDirectory = previous;
			}

			Assert.True(File.Exists(Path.Combine(folder, "Demo.wxs")));
			Assert.True(File.Exists(Path.Combine(folder, "Demo.msi")));
		}

		[Fact]
		public void CompileFailureAndQuotedPathThrow()
		{
			var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wxs");
			var packager = new Packager(WixPath);

			// The .wxs path does not exist, so the compile step fails, and the message is expected
			// to quote the candle command line including that path.
			var error = Assert.Throws<Exception>(() => packager.Save(missing, missing + ".msi"));
			Assert.Contains("'candle.exe -nologo", error.Message);
			Assert.Contains(missing, error.Message);

			Assert.Throws<ArgumentException>(() => packager.Save("de\"mo.wxs", "demo.msi"));
		}
	}
}
